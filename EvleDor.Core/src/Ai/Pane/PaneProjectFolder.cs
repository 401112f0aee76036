/*
 * Decides which folder on disk the pane treats as a model's project folder. The three-argument
 * Resolve prefers an explicit model link whose folder exists. Otherwise the folder-only Resolve
 * tries the project setup's answer, then the deepest known project containing the folder, then a
 * parent that holds documents. A folder judged too broad, such as a drive root or a user profile
 * folder, becomes "". PaneFolder wraps the result, and an empty folder there means a link is
 * needed and a notice is shown. The two static override delegates are shared state that replace
 * the project list and extend the too-broad set whenever they are set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvleDor.Core.Ai.Config;
using EvleDor.Core.Ai.Index;
using EvleDor.Core.Ai.Wizard;

namespace EvleDor.Core.Ai.Pane
{
    public static class PaneProjectFolder
    {
        /// <summary>
        /// Result holder: an empty Folder is the sole signal that no usable project folder was
        /// found.
        /// </summary>
        public sealed class PaneFolder
        {
            public string Folder { get; set; } = "";

            public bool NeedsLink
            {
                get { return Folder.Length == 0; }
            }

            /// <summary>
            /// Returns two localized lines joined by a newline only when a link is needed, and ""
            /// otherwise. WithLinkNotice relies on that empty string.
            /// </summary>
            public string NoticeHe
            {
                get
                {
                    if (!NeedsLink) return "";
                    return Core.Infra.L.T("solrivel.wizard.link.pane.notice1") + "\n" + Core.Infra.L.T("solrivel.wizard.link.pane.notice2");
                }
            }
        }

        /// <summary>
        /// ProbeDepth limits HasDocument to three subfolder levels below the start folder.
        /// ProbeFolderCap stops it after 400 folders in total, whatever the depth.
        /// </summary>
        internal const int ProbeDepth = 3;
        internal const int ProbeFolderCap = 400;

        /// <summary>
        /// When set, KnownProjectsOverride replaces ProjectRegistry.List() in KnownProjectHolding,
        /// and ExtraBroadFoldersOverride adds folders that IsTooBroad rejects. When null, the
        /// registry is used and no extra folders are rejected.
        /// </summary>
        internal static Func<IEnumerable<KnownProject>> KnownProjectsOverride;
        internal static Func<IEnumerable<string>> ExtraBroadFoldersOverride;

        /// <summary>
        /// A link wins only if its folder still exists on disk. Any exception from the link lookup
        /// is swallowed and resolution falls back to the model folder alone.
        /// </summary>
        public static string Resolve(string modelFolder, string modelKey, string modelPath = null)
        {
            try
            {
                ModelLink link = ModelLinks.Find(modelKey, modelPath);
                if (link != null && Directory.Exists(link.Folder)) return link.Folder;
            }
            catch (Exception)
            {
            }
            return Resolve(modelFolder);
        }

        /// <summary>
        /// True whenever a link record is found, even if its folder no longer exists. A failing
        /// lookup counts as not linked.
        /// </summary>
        public static bool IsLinked(string modelKey, string modelPath = null)
        {
            try { return ModelLinks.Find(modelKey, modelPath) != null; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The order is setup result, then known project, then parent with documents, then the
        /// broadness check. An empty, relative or missing folder is returned trimmed but otherwise
        /// unchanged, skipping the broadness check. Example: model in C:\Jobs\A\Models with no
        /// supported documents, no setup or known-project match, and a supported document in
        /// C:\Jobs\A, gives C:\Jobs\A.
        /// </summary>
        public static string Resolve(string modelFolder)
        {
            string folder = (modelFolder ?? "").Trim();
            try
            {
                if (folder.Length == 0 || !Path.IsPathRooted(folder) || !Directory.Exists(folder)) return folder;
                string norm = Normalize(folder);
                string project = Normalize(ProjectSetup.Resolve(norm));
                // The setup answer is used only when it is non-empty and differs from the folder
                // itself. Otherwise the later steps still get a chance.
                if (project.Length > 0 && !Same(project, norm)) return project;
                string holding = KnownProjectHolding(norm);
                if (holding != null) return holding;
                if (!HasDocument(norm))
                {
                    string parent = Path.GetDirectoryName(norm);
                    // Only one level up is tried, and a too-broad parent such as a drive root is
                    // never chosen even if it holds documents.
                    if (!string.IsNullOrEmpty(parent) && !IsTooBroad(parent) && HasDocument(parent))
                        return Normalize(parent);
                }
                return IsTooBroad(norm) ? "" : norm;
            }
            catch (Exception)
            {
                // On any failure the trimmed input is returned as is, not "".
                return folder;
            }
        }

        public static PaneFolder Evaluate(string modelFolder, string modelKey, string modelPath)
        {
            return new PaneFolder { Folder = Resolve(modelFolder, modelKey, modelPath) };
        }

        /// <summary>
        /// Joins the four values with '|', so a change in folder, key, path or linked folder
        /// changes the result. A null value contributes nothing, and a failing link lookup gives an
        /// empty linked part.
        /// </summary>
        public static string ChangeKey(string modelFolder, string modelKey, string modelPath)
        {
            string linked = "";
            try { linked = ModelLinks.Find(modelKey, modelPath)?.Folder ?? ""; }
            catch (Exception) { }
            return modelFolder + "|" + modelKey + "|" + modelPath + "|" + linked;
        }

        /// <summary>
        /// Adds the link notice only when projectFolder is empty. An empty answer becomes the
        /// notice alone; otherwise a blank line separates the answer from the notice.
        /// </summary>
        public static string WithLinkNotice(string answer, string projectFolder)
        {
            string body = answer ?? "";
            string notice = new PaneFolder { Folder = projectFolder ?? "" }.NoticeHe;
            if (notice.Length == 0) return body;
            return body.Length == 0 ? notice : body + "\n\n" + notice;
        }

        public static bool MayRegister(string folder)
        {
            return !string.IsNullOrWhiteSpace(folder) && !IsTooBroad(folder);
        }

        /// <summary>
        /// Picks the longest, and so deepest, known project folder that equals the folder or is one
        /// of its ancestors. Entries that are null, blank, unnormalizable, too broad or missing are
        /// skipped. A failing project list gives null.
        /// </summary>
        private static string KnownProjectHolding(string folder)
        {
            IEnumerable<KnownProject> known;
            try
            {
                known = (KnownProjectsOverride != null ? KnownProjectsOverride() : ProjectRegistry.List())
                        ?? Enumerable.Empty<KnownProject>();
            }
            catch (Exception)
            {
                return null;
            }
            string best = null;
            foreach (KnownProject kp in known)
            {
                if (kp == null || string.IsNullOrWhiteSpace(kp.Folder)) continue;
                string knownFolder;
                try { knownFolder = Normalize(kp.Folder); }
                catch (Exception) { continue; }
                if (knownFolder.Length == 0 || IsTooBroad(knownFolder)) continue;
                // Appending the separator stops C:\Jobs\A from matching C:\Jobs\AB, while
                // C:\Jobs\A\Models still matches. The comparison ignores case.
                if (!Same(knownFolder, folder) &&
                    !folder.StartsWith(knownFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!Directory.Exists(knownFolder)) continue;
                if (best == null || knownFolder.Length > best.Length) best = knownFolder;
            }
            return best;
        }

        /// <summary>
        /// Model files are excluded so that a folder holding only .rvt or .rfa files does not count
        /// as having documents.
        /// </summary>
        private static bool IsModelFile(string path)
        {
            string ext = Path.GetExtension(path) ?? "";
            return ext.Equals(".rvt", StringComparison.OrdinalIgnoreCase) ||
                   ext.Equals(".rfa", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Breadth-first search that stores each folder's depth in the queue and returns true at
        /// the first supported non-model file. Folders at depth 3 have their files checked but
        /// their subfolders are not queued.
        /// </summary>
        internal static bool HasDocument(string folder)
        {
            var queue = new Queue<KeyValuePair<string, int>>();
            queue.Enqueue(new KeyValuePair<string, int>(folder, 0));
            int visited = 0;
            while (queue.Count > 0 && visited < ProbeFolderCap)
            {
                KeyValuePair<string, int> current = queue.Dequeue();
                visited++;
                try
                {
                    foreach (string file in Directory.EnumerateFiles(current.Key))
                        if (IndexTextReader.IsSupported(file) && !IsModelFile(file)) return true;
                    if (current.Value >= ProbeDepth) continue;
                    foreach (string sub in Directory.EnumerateDirectories(current.Key))
                    {
                        string name = Path.GetFileName(sub);
                        // Subfolders whose names start with '.' or '$' are never searched.
                        if (name.StartsWith(".", StringComparison.Ordinal) || name.StartsWith("$", StringComparison.Ordinal)) continue;
                        queue.Enqueue(new KeyValuePair<string, int>(sub, current.Value + 1));
                    }
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Matches are exact, so a subfolder of a rejected folder is not itself too broad.
        /// </summary>
        internal static bool IsTooBroad(string folder)
        {
            string norm = Normalize(folder);
            if (norm.Length == 0) return true;

            string root = Normalize(Path.GetPathRoot(norm) ?? "");
            if (Same(root, norm)) return true;

            // UNC paths with at most two segments are rejected. Example: \\srv\share splits into 2
            // parts and is too broad, while \\srv\share\job has 3 and is allowed.
            if (norm.StartsWith(@"\\", StringComparison.Ordinal))
            {
                int serverParts = norm.TrimStart('\\').Split('\\').Length;
                if (serverParts <= 2) return true;
            }

            foreach (var special in new[]
                     {
                         Environment.SpecialFolder.UserProfile,
                         Environment.SpecialFolder.MyDocuments,
                         Environment.SpecialFolder.Desktop,
                         Environment.SpecialFolder.DesktopDirectory,
                         Environment.SpecialFolder.CommonDocuments,
                         Environment.SpecialFolder.CommonDesktopDirectory,
                         Environment.SpecialFolder.MyPictures,
                         Environment.SpecialFolder.MyMusic,
                         Environment.SpecialFolder.MyVideos,
                         Environment.SpecialFolder.LocalApplicationData,
                         Environment.SpecialFolder.ApplicationData,
                         Environment.SpecialFolder.ProgramFiles,
                         Environment.SpecialFolder.ProgramFilesX86,
                         Environment.SpecialFolder.Windows
                     })
            {
                string path;
                try { path = Normalize(Environment.GetFolderPath(special)); }
                catch (Exception) { continue; }
                if (path.Length > 0 && Same(path, norm)) return true;
            }

            try
            {
                IEnumerable<string> extras = ExtraBroadFoldersOverride != null
                    ? ExtraBroadFoldersOverride()
                    : Enumerable.Empty<string>();
                foreach (string raw in extras)
                {
                    string path = Normalize(raw);
                    if (path.Length > 0 && Same(path, norm)) return true;
                }
            }
            catch (Exception)
            {
            }

            // The Downloads folder under the profile and the profile's parent folder are also
            // rejected. A failure here leaves the result false.
            try
            {
                string profile = Normalize(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                if (profile.Length > 0)
                {
                    if (Same(Normalize(Path.Combine(profile, "Downloads")), norm)) return true;
                    string parent = Path.GetDirectoryName(profile);
                    if (!string.IsNullOrEmpty(parent) && Same(Normalize(parent), norm)) return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns the input into a full path, so relative input is resolved against the current
        /// directory, and strips trailing separators. A bare root such as C:\ keeps its separator.
        /// Path.GetFullPath can throw on invalid input, which is why callers wrap this in try.
        /// </summary>
        private static string Normalize(string folder)
        {
            string raw = (folder ?? "").Trim();
            if (raw.Length == 0) return "";
            string full = Path.GetFullPath(raw);
            string root = Path.GetPathRoot(full) ?? "";
            if (full.Length <= root.Length) return full;
            return full.TrimEnd('\\', '/');
        }
    }
}
