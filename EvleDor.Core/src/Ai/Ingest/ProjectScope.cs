/*
 * Decides and records which project folders are in scope for search and generation. FoldersFor and
 * CandidatesFor read the same two sources in the same order: the saved project setup first, then
 * the folder grants lying under the project. Save writes both sources: it revokes and adds grants
 * to match the checked folders and, when a setup exists without a documents root, stores the
 * chosen folders relative to the project. Documents and FilesUnder turn a folder list into the
 * supported document files, walking each tree lazily and skipping any subfolder that cannot be
 * listed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvleDor.Core.Ai.Config;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Ingest
{
    // Which folders the search and every generation tool sees for a project: the folders
    // saved in the project setup, else the folder grants under the project, else the
    // whole project folder.
    public static class ProjectScope
    {
        /// <summary>
        /// Extensions are compared case-insensitively, so a file ending in .PDF counts the same as
        /// .pdf.
        /// </summary>
        private static readonly HashSet<string> Supported = new HashSet<string>(
            new[] { ".pdf", ".docx", ".xlsx", ".pptx" }, System.StringComparer.OrdinalIgnoreCase);

        public static List<string> FoldersFor(string projectFolder)
        {
            // Load can yield null, in which case the null-conditional leaves saved null and the
            // grants are consulted instead.
            List<string> saved = ProjectSetup.Load(projectFolder)?.FoldersUnder(projectFolder);
            if (saved != null && saved.Count > 0) return saved;
            // Existing folder grants under the project.
            List<string> under = AiFolderGrants.GrantedFor(projectFolder)
                .Where(f => ProjectDisciplines.IsUnder(projectFolder, f) && System.IO.Directory.Exists(f)).ToList();
            // With neither saved folders nor grants under the project, the whole project folder is
            // the scope, so the list is never empty.
            return under.Count > 0 ? under : new List<string> { projectFolder };
        }

        public static Result<List<string>> Save(string projectFolder, IList<string> chosen)
        {
            // Validation runs before any grant is touched, so a rejected call leaves grants and
            // setup as they were.
            if (string.IsNullOrEmpty(projectFolder) || !System.IO.Directory.Exists(projectFolder))
                return Result<List<string>>.Failure("project.noFolder", "תיקיית הפרויקט לא נמצאה.");
            if (chosen == null || chosen.Count == 0)
                return Result<List<string>>.Failure("scope.empty", "צריך לסמן לפחות תיקייה אחת.");

            var normalised = new List<string>();
            foreach (string f in chosen)
            {
                string norm = AiConfigResolver.NormalizeFolder(f);
                // One folder outside the project or missing from disk rejects the whole selection
                // rather than being dropped.
                if (norm == null || !ProjectDisciplines.IsUnder(projectFolder, norm) || !System.IO.Directory.Exists(norm))
                    return Result<List<string>>.Failure("scope.outside", "אחת התיקיות לא נמצאת בתוך תיקיית הפרויקט.");
                // Duplicates differing only in letter case collapse to the first spelling seen.
                if (!normalised.Contains(norm, System.StringComparer.OrdinalIgnoreCase)) normalised.Add(norm);
            }
            // Bring the folder grants in line with the checkbox state. Only folders under
            // this project are touched; grants elsewhere are left alone.
            foreach (string prior in AiFolderGrants.GrantedFor(projectFolder))
                if (ProjectDisciplines.IsUnder(projectFolder, prior)
                    && !normalised.Contains(prior, System.StringComparer.OrdinalIgnoreCase))
                    AiFolderGrants.Revoke(projectFolder, prior);
            // Grants are revoked before new ones are added, so a grant failure here returns after
            // those revocations have already happened.
            foreach (string f in normalised)
                if (!AiFolderGrants.Grant(projectFolder, f))
                    return Result<List<string>>.Failure("scope.saveFailed", "לא הצלחתי לשמור את בחירת התיקיות.");
            ProjectSetup setup = ProjectSetup.Load(projectFolder);
            if (setup != null && setup.DocumentsRoot.Length == 0)
            {
                string root = projectFolder.TrimEnd('\\', '/');
                // Paths are stored relative to the project: with root C:\P, the folder
                // C:\P\Arch\Plans becomes Arch\Plans, and the project folder itself becomes empty
                // and is left out.
                setup.Folders = normalised.Select(f => f.Substring(root.Length).TrimStart('\\', '/')).Where(r => r.Length > 0).ToList();
                Result<Unit> wrote = ProjectSetup.Save(projectFolder, setup);
                if (!wrote.Ok) return Result<List<string>>.Failure(wrote.ErrorCode, wrote.UserMessageHe, wrote.Detail);
            }
            return Result<List<string>>.Success(normalised);
        }

        public static List<string> Documents(IEnumerable<string> folders)
        {
            // De-duplication uses the full path, ignoring case, so overlapping folders such as a
            // folder and its own subfolder list each file once, under the path first met.
            var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var files = new List<string>();
            foreach (string folder in folders)
            {
                // An error while walking one folder ends that folder only; files already collected
                // from it and from other folders are kept.
                try
                {
                    foreach (string p in FilesUnder(folder))
                        if (Supported.Contains(System.IO.Path.GetExtension(p)) && seen.Add(System.IO.Path.GetFullPath(p))) files.Add(p);
                }
                catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException || ex is System.Security.SecurityException) { }
            }
            return files;
        }

        // Every file under the folder, read as it is walked; a subfolder that cannot be read is
        // passed over on its own.
        internal static IEnumerable<string> FilesUnder(string folder)
        {
            // An explicit stack instead of recursion keeps deep trees from growing the call stack;
            // subfolders pushed last are walked first.
            var pending = new Stack<string>();
            pending.Push(folder);
            while (pending.Count > 0)
            {
                string dir = pending.Pop();
                string[] files;
                try
                {
                    // Files are gathered into an array inside the try and yielded after it,
                    // because C# does not allow yield return inside a try block that has a catch
                    // clause.
                    files = System.IO.Directory.GetFiles(dir);
                    foreach (string sub in System.IO.Directory.GetDirectories(dir)) pending.Push(sub);
                }
                catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException || ex is System.Security.SecurityException) { continue; }
                // Callers that stop early, such as the capped count in ProjectDisciplines, stop
                // the walk as well, since the next directory is read only when more items are
                // requested.
                foreach (string file in files) yield return file;
            }
        }

        public static List<FolderCandidate> CandidatesFor(string projectFolder)
        {
            List<FolderCandidate> all = ProjectDisciplines.Suggest(projectFolder);
            List<string> chosen = ProjectSetup.Load(projectFolder)?.FoldersUnder(projectFolder) ?? new List<string>();
            if (chosen.Count == 0)
                chosen = AiFolderGrants.GrantedFor(projectFolder)
                    .Where(f => ProjectDisciplines.IsUnder(projectFolder, f)).ToList();
            // With nothing saved or granted, the Include defaults set by classification are left
            // untouched.
            if (chosen.Count == 0) return all;
            foreach (FolderCandidate c in all)
            {
                string norm = AiConfigResolver.NormalizeFolder(c.Path);
                // Each candidate's Include is replaced by whether its normalised path is among the
                // chosen folders, ignoring case.
                c.Include = norm != null && chosen.Any(g => string.Equals(g, norm, System.StringComparison.OrdinalIgnoreCase));
            }
            return all;
        }
    }
}
