using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvleDor.Core.Ai.Ingest;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Config
{
    /// <summary>
    /// The per-project setup the team shares: the project's documents root and folders, written in
    /// the project's store folder as <c>project.json</c>.
    /// </summary>
    public sealed class ProjectSetup
    {
        public const string FileName = "project.json";

        public int Version { get; set; } = 1;

        /// <summary>The project's name.</summary>
        public string Name { get; set; } = "";

        /// <summary>
        /// The project root to index from. Empty means the opened folder is the whole project.
        /// </summary>
        public string DocumentsRoot { get; set; } = "";

        /// <summary>
        /// The submitted folders, each under <see cref="DocumentsRoot"/>. Empty means the root itself
        /// and everything under it.
        /// </summary>
        public List<string> Folders { get; set; } = new List<string>();

        /// <summary>When, and by which Windows account, the shell last wrote it.</summary>
        public DateTimeOffset SavedUtc { get; set; }

        public string SavedBy { get; set; } = "";

        public static string PathFor(string folder)
        {
            return Path.Combine(VsInfo.StoreFolderFor(folder), FileName);
        }

        public static ProjectSetup Load(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                return null;
            }

            try
            {
                string file = PathFor(folder);
                if (!File.Exists(file))
                {
                    return null;
                }

                ProjectSetup setup = MiniJson.Deserialize<ProjectSetup>(File.ReadAllText(file));
                if (setup == null)
                {
                    return null;
                }

                setup.Folders = setup.Folders ?? new List<string>();
                setup.Name = setup.Name ?? "";
                setup.DocumentsRoot = setup.DocumentsRoot ?? "";
                return setup;
            }
            catch (Exception ex)
            {
                VsLog.Exception("ProjectSetup.Load", ex);
                return null;
            }
        }

        public static Result<Unit> Save(string folder, ProjectSetup setup)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                {
                    return Result<Unit>.Failure(
                        "project.noFolder",
                        "תיקיית הפרויקט לא נמצאה.",
                        null);
                }

                setup.SavedUtc = DateTimeOffset.UtcNow;
                // An existing SavedBy is kept, so the account that first wrote the setup stays
                // recorded on later saves.
                if (setup.SavedBy.Length == 0)
                {
                    setup.SavedBy = Environment.UserName ?? "";
                }

                string file = PathFor(folder);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // The fixed temp name is copied over the target and then deleted; two saves at
                // once share this temp file.
                string temp = file + ".tmp";
                File.WriteAllText(temp, MiniJson.Serialize(setup));
                File.Copy(temp, file, true);
                File.Delete(temp);
                return Result<Unit>.Success(Unit.Value);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                VsLog.Exception("ProjectSetup.Save", ex);
                return Result<Unit>.Failure(
                    "project.setupSaveFailed",
                    "לא הצלחתי לשמור את הגדרת הפרויקט בתיקייה.",
                    ex.Message);
            }
        }

        // ----- The opened folder and a fresh machine -----

        /// <summary>
        /// The folder the project is actually about: a folder this machine opened redirects to the one
        /// its project setup points at — and stays itself everywhere else, including when the shared
        /// folder can't be reached.
        /// </summary>
        public static string Resolve(string opened)
        {
            string trimmed = (opened ?? "").Trim();
            if (trimmed.Length == 0)
            {
                return "";
            }

            ProjectSetup setup = Load(trimmed);
            // An empty DocumentsRoot means the opened folder is the project, so no redirect
            // happens.
            if (setup == null || setup.DocumentsRoot.Length == 0)
            {
                return trimmed;
            }

            string root = AiConfigResolver.NormalizeFolder(setup.DocumentsRoot);
            // An unreachable or unparseable root falls back to the opened folder rather than
            // failing.
            return root != null && System.IO.Directory.Exists(root) ? root : trimmed;
        }

        /// <summary>
        /// <see cref="Folders"/> resolved against <paramref name="root"/>, kept under it and now on disk,
        /// without repeats.
        /// </summary>
        public List<string> FoldersUnder(string root)
        {
            var found = new List<string>();
            foreach (string raw in Folders)
            {
                // Rooted entries are skipped so every folder is relative to the root; the IsUnder
                // check also drops entries that climb out with "..".
                if (string.IsNullOrWhiteSpace(raw) || Path.IsPathRooted(raw))
                {
                    continue;
                }

                string folder = AiConfigResolver.NormalizeFolder(Path.Combine(root, raw));
                if (folder == null
                    || !ProjectDisciplines.IsUnder(root, folder)
                    || !Directory.Exists(folder)
                    || found.Contains(folder, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                found.Add(folder);
            }

            return found;
        }

        /// <summary>How many readable documents a folder holds, up to <paramref name="cap"/>.</summary>
        public static int CountDocuments(string folder, int cap = 999)
        {
            int count = 0;
            try
            {
                foreach (string file in ProjectScope.FilesUnder(folder))
                {
                    string extension = Path.GetExtension(file);
                    if (extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase)
                        || extension.Equals(".docx", StringComparison.OrdinalIgnoreCase)
                        || extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
                    {
                        // Counting stops at cap, so the result is never above it; a cap of 0 or
                        // less still stops at the first matching file.
                        if (++count >= cap)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                // A folder vanishing mid-count is a number that doesn't show, not a page that doesn't load.
            }

            return count;
        }
    }
}
