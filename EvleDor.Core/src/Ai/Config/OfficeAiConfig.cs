using System;
using System.IO;
using System.Threading;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Config {
    /// <summary>
    /// The per-user OFFICE AI configuration file — local AppData (<c>%LOCALAPPDATA%\Vitruvius\EvleDor\office-ai-config.json</c>),
    /// SEPARATE from any project's <c>schedule.json</c>. It is the single place that holds provider choice, endpoints,
    /// models and API keys: a project file never carries any of them (rule: never keys in a project file).
    ///
    /// <para><b>API keys at rest:</b> the key fields are serialized as <i>Windows DPAPI, current-user</i> ciphertext
    /// (<c>GeminiKeyProtected</c> / <c>OpenAiKeyProtected</c> / <c>PastedKeyProtected</c>); the plain key fields are
    /// written empty. DPAPI is per account on a single machine: a blob is unreadable elsewhere and on re-install, and
    /// such a user re-enters the key once. Other users and machine-wide services are NOT claimed to be boxed out,
    /// and this is not a defense against malware or a stolen session running as the user. <c>Load</c> accepts a
    /// file with plain keys present and rewrites it in protected form right away; a blob it cannot read here
    /// degrades to "no key" and is reported through the <c>keyUnreadable</c> flag.
    /// </para>
    /// </summary>
    public static class OfficeAiConfig {
        public const string FileName = "office-ai-config.json";

        /// <summary>The reconnect notice surfaced (at most once) when a saved key is present but unreadable this user.</summary>
        public const string ReconnectMessageHe = "מפתח ה-AI של המשרד לא נקרא במחשב הזה. צריך לחבר אותו מחדש.";

        /// <summary>The central <see cref="UserDpapi"/> purpose tag: keeps an ai-config blob from being confused with
        /// other protected values. Changing it orphans every saved key — don't.</summary>
        private const string Entropy = "EvleDor.office-ai-config.v1";

        /// <summary>Test seam: when non-empty, use this path instead of the default.</summary>
        public static string PathOverride { get; set; } = "";

        public static string FilePath() {
            if (!string.IsNullOrEmpty(PathOverride)) return PathOverride;
            return System.IO.Path.Combine(
                System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), @"Garvavel\EvleDor"),
                FileName);
        }

        /// <summary>The shared office <see cref="AiConfig"/> (DPAPI-unprotecting the API keys), or null when no file / it fails.</summary>
        public static AiConfig Load() { bool unreadable; return Load(out unreadable); }

        public static AiConfig Load(out bool keyUnreadable) {
            keyUnreadable = false;
            try {
                var path = FilePath();
                if (!File.Exists(path)) return null;
                var text = File.ReadAllText(path);
                var c = MiniJson.Deserialize<AiConfig>(text);
                // The same text is read twice: once as the config and once for the sealed blob
                // fields, which AiConfig does not carry.
                if (c == null) return null;

                // A plain key a dev hand-wrote is trusted as-is; a sealed blob is opened through the canonical
                // accessor. A pre-DPAPI file has plain keys and no sealed fields.
                var sealed_ = MiniJson.Deserialize<ProtectedKeys>(text) ?? new ProtectedKeys();
                bool plainOnDisk = false, anyUnreadable = false;
                c.GeminiKey = Open(c.GeminiKey, sealed_.GeminiKeyProtected, ref plainOnDisk, ref anyUnreadable);
                c.OpenAiKey = Open(c.OpenAiKey, sealed_.OpenAiKeyProtected, ref plainOnDisk, ref anyUnreadable);
                c.PastedKey = Open(c.PastedKey, sealed_.PastedKeyProtected, ref plainOnDisk, ref anyUnreadable);
                keyUnreadable = anyUnreadable;
                if (anyUnreadable) VsLog.Write("OfficeAiConfig.Load: a saved key could not be decrypted for this user; treated as no key.");

                // Upgrade a file with a plain-text key to protected form on this read.
                if (plainOnDisk && !Write(path, c)) VsLog.Write("OfficeAiConfig.Load: could not encrypt the plain-text key in place.");
                return c;
            } catch (Exception ex) { VsLog.Exception("OfficeAiConfig.Load", ex); return null; }
        }

        /// <summary>One key field resolved from (plain, protected-blob). Returns the usable plain value; sets
        /// <paramref name="unreadable"/> only when a real (non-empty) blob fails to unprotect on this account.</summary>
        private static string Open(string plain, string sealedValue, ref bool plainOnDisk, ref bool unreadable) {
            if (plain == null) plain = "";
            if (!string.IsNullOrEmpty(sealedValue)) {
                // When a blob exists it wins over any plain value, which is only flagged so the
                // next write removes it.
                if (plain.Length > 0) plainOnDisk = true;                          // a stray plain key gets rewritten protected
                var opened = UserDpapi.TryUnprotectString(sealedValue, Entropy);
                if (opened == null) { unreadable = true; return ""; }              // treat as no key
                return opened;
            }
            if (plain.Length > 0) plainOnDisk = true;                              // a hand-written / pre-DPAPI plain key (or "" = no key)
            return plain;
        }

        public static bool Save(AiConfig config) {
            try {
                var path = FilePath();
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                // The timestamp is stamped on the caller's object, not only the written copy.
                config.UpdatedAt = DateTimeOffset.UtcNow;
                return Write(path, config);
            } catch (Exception ex) { VsLog.Exception("OfficeAiConfig.Save", ex); return false; }
        }

        /// <summary>Write <paramref name="config"/> to <paramref name="path"/> with the three API keys replaced by their
        /// DPAPI blobs (never plain), atomically (temp + replace-in-place). A clone with the raw keys emptied is
        /// serialized and the three sealed blobs are spliced into the same JSON object.</summary>
        private static bool Write(string path, AiConfig config) {
            try {
                var keys = new ProtectedKeys {
                    GeminiKeyProtected = Seal(config.GeminiKey),
                    OpenAiKeyProtected = Seal(config.OpenAiKey),
                    PastedKeyProtected = Seal(config.PastedKey),
                };
                // Keys are emptied on a clone so the caller's config keeps its usable plain keys
                // after the write.
                var copy = config.Clone();
                copy.GeminiKey = "";
                copy.OpenAiKey = "";
                copy.PastedKey = "";
                // Serialize the key-free copy, then splice the protected blobs in before the last '}' of the
                // outer JSON object.
                var plain = MiniJson.Serialize(copy).TrimEnd();
                var protectedJson = MiniJson.Serialize(keys).Trim();
                // Drops the closing brace of the config object and the opening brace of the key
                // object, joining them into one object; this assumes both serialize as non-empty
                // JSON objects.
                var payload = plain.Substring(0, plain.Length - 1).TrimEnd() + "," + protectedJson.Substring(1);

                // A unique temp name keeps concurrent writers from clobbering each other's partial
                // file.
                var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try { File.WriteAllText(tmp, payload); SwapIn(tmp, path); }
                finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { } }
                return true;
            } catch (Exception ex) { VsLog.Exception("OfficeAiConfig.Write", ex); return false; }
        }

        /// <summary>Replace-in-place swap behind a bounded retry covering a concurrent reader's transient share lock;
        /// the temp name is a fresh GUID per write.</summary>
        private static void SwapIn(string tmp, string path) {
            for (int attempt = 1; ; attempt++) {
                try {
                    // File.Replace needs an existing target; for a first write the move is used
                    // instead.
                    if (File.Exists(path)) File.Replace(tmp, path, null);
                    else File.Move(tmp, path);
                    return;
                } catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < 20) {
                    Thread.Sleep(25 * attempt);
                }
            }
        }

        /// <summary>The sealed blob for a plain key, or "" when there is no key (empty never writes a blob).
        /// The ONE place this file applies the central <see cref="UserDpapi"/> primitive to a key.</summary>
        private static string Seal(string key) => string.IsNullOrEmpty(key) ? "" : UserDpapi.ProtectString(key, Entropy);

        /// <summary>The DPAPI blob fields spliced into the on-disk file, read back from the same JSON text.</summary>
        private sealed class ProtectedKeys {
            public string GeminiKeyProtected { get; set; } = "";
            public string OpenAiKeyProtected { get; set; } = "";
            public string PastedKeyProtected { get; set; } = "";
        }
    }
}
