/*
 * Keeps a JSON file of links from a model key to a folder, holding kind, path, title and link
 * time, and limited to the 400 newest entries. Readers go through Read and Load; Link and Unlink
 * go through Update, which reloads the file, applies the change, writes a temp file and swaps it
 * in, retrying on I/O and access errors. The file sits under StoragePaths.LocalBase unless
 * PathOverride is non-empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using EvleDor.Core.Ai.Config;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Wizard
{
    public sealed class ModelLink
    {
        public string Key { get; set; } = "";      public string Kind { get; set; } = ModelIdentity.KindFile;
        public string Folder { get; set; } = "";   public string Path { get; set; } = "";
        public string Title { get; set; } = "";    public DateTimeOffset LinkedUtc { get; set; }
    }

    public sealed class ModelLinksFile
    {
        public int Version { get; set; } = 1;
        public List<ModelLink> Links { get; set; } = new List<ModelLink>();
    }

    public static class ModelLinks
    {
        public const string FileName = "model-links.json";
        public const int MaxLinks = 400;

        public static string PathOverride { get; set; } = "";
        public static string FilePath
        {
            get { return PathOverride.Length > 0 ? PathOverride : Path.Combine(StoragePaths.LocalBase, "EvleDor", FileName); }
        }

        /// <summary>
        /// An exact ordinal key match wins. The path lookup runs only when the key is blank,
        /// considers only file-kind links, and compares ProjectRegistry.Normalize forms
        /// case-insensitively; a non-blank key with no match returns null.
        /// </summary>
        public static ModelLink Find(string key, string path = null)
        {
            string k = (key ?? "").Trim();
            List<ModelLink> links = Read().Links;
            if (k.Length > 0)
            {
                ModelLink byKey = links.FirstOrDefault(l => string.Equals(l.Key, k, StringComparison.Ordinal));
                if (byKey != null) return byKey;
            }
            if (k.Length == 0 && !string.IsNullOrWhiteSpace(path))
            {
                return links.FirstOrDefault(l => l.Kind == ModelIdentity.KindFile && l.Path.Length > 0 &&
                    string.Equals(ProjectRegistry.Normalize(l.Path), ProjectRegistry.Normalize(path), StringComparison.OrdinalIgnoreCase));
            }
            return null;
        }
        public static List<ModelLink> List()
        {
            return Read().Links.OrderByDescending(l => l.LinkedUtc).ToList();
        }
        /// <summary>
        /// Returns false for a folder that normalizes to blank or a blank Id. A link with the same
        /// key is replaced, not duplicated, and a cloud link stores no path.
        /// </summary>
        public static bool Link(ModelIdentity model, string folder, DateTimeOffset? now = null)
        {
            string f = ProjectRegistry.Normalize(folder);
            string key = (model.Id ?? "").Trim();
            if (f.Length == 0 || key.Length == 0) return false;
            return Update(file =>
            {
                file.Links.RemoveAll(l => l.Key == key);
                file.Links.Add(new ModelLink
                {
                    Key = key, Kind = ModelIdentity.NormalizeKind(model.Kind), Folder = f,
                    Path = model.IsCloud ? "" : (model.Path ?? "").Trim(),
                    Title = (model.Title ?? "").Trim(),
                    LinkedUtc = now ?? DateTimeOffset.UtcNow
                });
                // Sorting newest first before Take drops the oldest links past 400; a link stamped
                // with an older explicit time can itself be dropped here.
                file.Links = file.Links.OrderByDescending(l => l.LinkedUtc).Take(MaxLinks).ToList();
            });
        }

        public static bool Unlink(string key)
        {
            string k = (key ?? "").Trim();
            if (k.Length == 0) return false;
            return Update(file => file.Links.RemoveAll(l => l.Key == k));
        }
        /// <summary>
        /// Any failure is logged by exception type only and read as an empty file, so Find and List
        /// do not throw on a bad file.
        /// </summary>
        private static ModelLinksFile Read()
        {
            try { return Load(); }
            catch (Exception e) { VsLog.Write("ModelLinks.Read: " + e.GetType().Name); return new ModelLinksFile(); } }

        private static ModelLinksFile Load()
        {
            string p = FilePath; if (!File.Exists(p)) return new ModelLinksFile();
            ModelLinksFile file = MiniJson.Deserialize<ModelLinksFile>(File.ReadAllText(p)) ?? new ModelLinksFile();
            // Entries without a key or folder are dropped on load and so disappear at the next
            // write.
            file.Links = (file.Links ?? new List<ModelLink>()).Where(l => l != null && l.Key.Length > 0 && l.Folder.Length > 0).ToList();
            return file;
        }

        private static bool Update(Action<ModelLinksFile> change)
        {
            string path = FilePath;
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    ModelLinksFile file;
                    // A parse or other non-I/O failure starts from an empty file, so this write
                    // overwrites an unreadable one; I/O and access errors fall through to the
                    // retry loop.
                    try { file = Load(); }
                    catch (Exception le) when (!(le is IOException || le is UnauthorizedAccessException))
                    { VsLog.Write("ModelLinks.Update: " + le.GetType().Name); file = new ModelLinksFile(); }
                    change(file);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    string tmp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
                    File.WriteAllText(tmp, MiniJson.Serialize(file));
                    // The complete temp file replaces the target in one step, so the target is
                    // never left half-written.
                    if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
                    return true;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    if (attempt == 4) { VsLog.Write("ModelLinks.Update: " + ex.GetType().Name); return false; }
                    // Waits 40, 80, 120 and 160 ms between the five attempts; after the fifth
                    // failure it logs and returns false.
                    Thread.Sleep(40 * (attempt + 1));
                }
            }
            return false;
        }
    }
}
