using System;
using System.IO;

namespace EvleDor.Core.Store
{
    /// <summary>
    /// PURE decision for WHICH folder to store the project's .evledor under — no Revit
    /// references, so it's unit-testable. The discovery probe (see ProjectFolder) feeds it.
    ///
    /// A workshared LOCAL model's PathName is the user's working copy (often on the Desktop), but
    /// BasicFileInfo.CentralPath reveals the team's central folder — where the single, shared
    /// .evledor must live so every teammate reads/writes the SAME notebooks. The central path
    /// is only authoritative when it names a DISK path: a cloud workshared project
    /// (CentralPath = "https://…") has no local folder to auto-pick, so the caller must prompt or
    /// fail — never guess.
    /// </summary>
    public static class ProjectFolderDecision
    {
        public enum Source
        {
            /// <summary>Workshared local: CentralPath folder wins (ignores local PathName).</summary>
            CentralFolder,
            /// <summary>Local file or a central path we can't open (cloud): use our own folder next to it.</summary>
            LocalFolder,
            /// <summary>No usable path at all (unsaved / cloud-only with no file): prompt on Add, fail on Read.</summary>
            NeedsPromptOrFail
        }

        public sealed class Decision
        {
            public Source Source { get; }
            /// <summary>The folder (when Source is one of the two concrete ones) — never null then.</summary>
            public string Folder { get; }
            /// <summary>Human-readable reason for the log line.</summary>
            public string ReasonToken { get; }

            public Decision(Source source, string folder, string reasonToken)
            {
                Source = source;
                Folder = folder;
                ReasonToken = reasonToken;
            }
        }

        /// <summary>
        /// Decide the folder given the probe results. <paramref name="documentPathName"/> is
        /// Document.PathName (may be blank); <paramref name="documentPathExistsOnDisk"/> is whether
        /// it actually exists; <paramref name="isWorkshared"/> from BasicFileInfo;
        /// <paramref name="centralUserVisiblePath"/> is BasicFileInfo.CentralPath ('' when local or
        /// unreadable).
        /// </summary>
        public static Decision Decide(string documentPathName, bool documentPathExistsOnDisk, bool isWorkshared, string centralUserVisiblePath)
        {
            // 1. Workshared local: a real central path wins over the local working copy.
            if (isWorkshared && !string.IsNullOrWhiteSpace(centralUserVisiblePath) && IsDiskPath(centralUserVisiblePath))
            {
                // GetDirectoryName returns null for a root such as "C:\", so a root path falls
                // through to the document's own folder.
                var centralFolder = TryGetDirectory(centralUserVisiblePath);
                if (!string.IsNullOrEmpty(centralFolder))
                    return new Decision(Source.CentralFolder, centralFolder, "workshared-local → central folder");
            }

            // 2. Non-workshared or couldn't read central: prefer the document's own disk folder.
            if (!string.IsNullOrWhiteSpace(documentPathName) && documentPathExistsOnDisk)
            {
                // Reached for a workshared model too when its central path is a URL or has no
                // directory; the reason token then records that.
                var localFolder = TryGetDirectory(documentPathName);
                if (!string.IsNullOrEmpty(localFolder))
                    return new Decision(Source.LocalFolder, localFolder,
                        isWorkshared ? "workshared, cloud/no-disk central → local folder" : "local model → own folder");
            }

            // 3. Nothing workable: cloud-workshared with no usable path, or unsaved. Caller prompts/fails.
            return new Decision(Source.NeedsPromptOrFail, null,
                isWorkshared ? "cloud-workshared, no disk path → prompt" : "unsaved model → fail");
        }

        /// <summary>Only a real on-disk absolute path (drive letter or UNC) counts — cloud URLs, empty, and "Untitled*" don't.</summary>
        public static bool IsDiskPath(string path)
        {
            // Checked before any prefix test, so whitespace-only input is never treated as a path.
            if (string.IsNullOrWhiteSpace(path)) return false;
            var p = path.Trim();
            // Block cloud/network model URLs that carry a protocol identifier
            if (p.IndexOf("://", StringComparison.Ordinal) > 0) return false;
            // Any string starting with two backslashes counts, without checking that a server name
            // follows.
            if (p.StartsWith("\\\\", StringComparison.Ordinal)) return true; // UNC
            // Only an absolute drive path qualifies; "C:file" (drive-relative) and relative paths
            // are rejected.
            if (p.Length >= 3 && char.IsLetter(p[0]) && p[1] == ':' && (p[2] == '\\' || p[2] == '/')) return true;
            return false;
        }

        /// <summary>GetDirectoryName, but null (not a throw) for invalid inputs.</summary>
        private static string TryGetDirectory(string path)
        {
            // GetDirectoryName throws on invalid characters under .NET Framework; those are turned
            // into null so Decide falls to the next rule.
            try { return Path.GetDirectoryName(path); }
            catch { return null; }
        }
    }
}
