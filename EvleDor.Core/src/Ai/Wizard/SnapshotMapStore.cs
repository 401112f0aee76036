/*
 * Stores a flat map from short keys to rooted folder paths in a JSON file, by default under
 * StoragePaths.RoamingRoot. Lookup and Record share one lock per instance and reread the file on
 * every call. Record writes only when the stored folder changes, emitting keys in sorted order
 * through a temp file that replaces the target. Lookup turns read failures into null and Record
 * turns any failure into false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Wizard
{
    public sealed class SnapshotMapStore
    {
        public const string FileName = "snapshot-map.json";
        public const int MaxKeyLength = 79;

        private readonly string _path;
        private readonly object _lock = new object();

        public SnapshotMapStore(string path = null)
        {
            _path = string.IsNullOrWhiteSpace(path) ? DefaultPath : path;
        }

        public static string DefaultPath
        {
            get { return Path.Combine(Ai.Frozen.StoragePaths.RoamingRoot, FileName); }
        }

        public string FilePath
        {
            get { return _path; }
        }

        /// <summary>
        /// Rejects empty keys, keys over 79 characters, "." and "..", and any character the
        /// platform forbids in file names, such as '/'.
        /// </summary>
        public static bool IsSafeKey(string k)
        {
            if (string.IsNullOrEmpty(k) || k.Length > MaxKeyLength) return false;
            if (k == "." || k == "..") return false;
            char[] bad = Path.GetInvalidFileNameChars();
            for (int i = 0; i < k.Length; i++)
            {
                if (Array.IndexOf(bad, k[i]) >= 0) return false;
            }
            return true;
        }

        /// <summary>
        /// A null key is looked up as "". A missing entry, a blank folder and any read failure all
        /// give null.
        /// </summary>
        public string Lookup(string key)
        {
            lock (_lock)
            {
                string folder;
                try { Read().TryGetValue(key ?? "", out folder); }
                catch (Exception) { return null; }
                return string.IsNullOrWhiteSpace(folder) ? null : folder;
            }
        }

        public bool Record(string key, string folder)
        {
            try
            {
                if (!IsSafeKey(key)) return false;
                string clean = (folder ?? "").Trim();
                // Only rooted folders are stored; a blank or relative folder such as "work\a"
                // returns false without touching the file.
                if (clean.Length == 0 || !Path.IsPathRooted(clean)) return false;
                lock (_lock)
                {
                    Dictionary<string, string> map = Read();
                    string existing;
                    // The same folder already stored under the key, compared ordinally, returns
                    // true without rewriting the file.
                    if (map.TryGetValue(key, out existing) &&
                        string.Equals(existing, clean, StringComparison.Ordinal))
                    {
                        return true;
                    }
                    map[key] = clean;
                    Write(map);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A parse failure yields an empty map, so a corrupt file behaves as if no mappings exist
        /// and the next Record overwrites it; an I/O or access failure is thrown to the caller.
        /// </summary>
        private Dictionary<string, string> Read()
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                if (!File.Exists(_path)) return map;
                string text = File.ReadAllText(_path, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(text)) return map;
                Dictionary<string, string> parsed = MiniJson.Deserialize<Dictionary<string, string>>(text);
                if (parsed != null)
                {
                    foreach (KeyValuePair<string, string> kv in parsed)
                    {
                        // Entries with a null key or value are skipped rather than stored.
                        if (kv.Key != null && kv.Value != null) map[kv.Key] = kv.Value;
                    }
                }
            }
            catch (IOException) { throw; }
            catch (UnauthorizedAccessException) { throw; }
            catch (Exception) { }
            return map;
        }

        private void Write(Dictionary<string, string> map)
        {
            string dir = Path.GetDirectoryName(_path) ?? "";
            if (dir.Length > 0) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            sb.Append("{\n");
            // Keys are written in ordinal order, one per line with two-space indentation, so
            // identical maps produce identical text.
            List<string> keys = map.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
            for (int i = 0; i < keys.Count; i++)
            {
                sb.Append("  ").Append(MiniJson.Serialize(keys[i])).Append(": ")
                  .Append(MiniJson.Serialize(map[keys[i]]))
                  .Append(i + 1 < keys.Count ? ",\n" : "\n");
            }
            sb.Append("}\n");
            string tmp = _path + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(_path)) File.Replace(tmp, _path, null);
                else File.Move(tmp, _path);
            }
            finally
            {
                // Removes a temp file left behind when Replace or Move failed; a failure to delete
                // it is ignored, and the original exception still reaches the caller.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
            }
        }
    }
}
