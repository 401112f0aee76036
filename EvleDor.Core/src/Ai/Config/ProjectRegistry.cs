using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Config
{
    /// <summary>
    /// Where the known projects live: <c>%LOCALAPPDATA%\EvleDor\solrivel-projects.json</c>.
    /// </summary>
    public static class ProjectRegistry
    {
        public const int MaxProjects = 40;
        public const string FileName = "solrivel-projects.json";

        public static string FilePath
        {
            get
            {
                if (PathOverride.Length > 0)
                {
                    return PathOverride;
                }

                return Path.Combine(StoragePaths.LocalBase, "EvleDor", FileName);
            }
        }
        /// <summary>
        /// A non-empty override replaces the whole path, not just the folder.
        /// </summary>
        public static string PathOverride { get; set; } = "";

        // ----- Reading -----

        /// <summary>The saved projects, most recent first.</summary>
        public static List<KnownProject> List()
        {
            return Read().Projects.OrderByDescending((KnownProject p) => p.LastUsedUtc).ToList();
        }

        // ----- Writing -----

        /// <summary>
        /// Record that this project was just used, with no structure to speak of.
        /// </summary>
        public static void Touch(string folder, DateTimeOffset? now = null)
        {
            string key = Normalize(folder);
            if (key.Length == 0)
            {
                return;
            }

            // Touch updates only LastUsedUtc; a new entry made here has no name or team, so Trim
            // may drop it first.
            Update(file => { Use(file, key, now ?? DateTimeOffset.UtcNow); Trim(file); });
        }

        /// <summary>
        /// Record the project the shell has actually opened, with a real name, so the navigator has a
        /// title and Name records don't have to read the folder name first.
        /// </summary>
        public static void TouchNamed(string folder, string name, DateTimeOffset? now = null)
        {
            string key = Normalize(folder);
            if (key.Length == 0)
            {
                return;
            }

            string label = (name ?? "").Trim();
            Update(file =>
            {
                KnownProject p = Use(file, key, now ?? DateTimeOffset.UtcNow);
                if (label.Length > 0)
                {
                    p.Name = label;
                }

                Trim(file);
            });
        }

        public static KnownProject Find(string id)
        {
            return string.IsNullOrEmpty(id) ? null : Read().Projects.FirstOrDefault((KnownProject p) => p.Id == id);
        }

        // ----- Selection -----

        /// <summary>The project to end up in: the remembered one if it's still here, else the freshest.</summary>
        public static KnownProject Selected()
        {
            ProjectRegistryFile file = Read();
            KnownProject current = file.Projects.FirstOrDefault((KnownProject p) => p.Id == file.Selected);
            return current ?? file.Projects.OrderByDescending((KnownProject p) => p.LastUsedUtc).FirstOrDefault();
        }

        /// <summary>Make <paramref name="id"/> the project to open next — it stays in the list.</summary>
        public static void Select(string id, DateTimeOffset? now = null)
        {
            // The early Find avoids a write when the id is unknown; the check is repeated inside
            // because the file can change before Update reads it.
            if (Find(id) == null)
            {
                return;
            }

            Update(file =>
            {
                KnownProject p = file.Projects.FirstOrDefault((KnownProject x) => x.Id == id);
                if (p == null)
                {
                    return;
                }

                file.Selected = p.Id;
                p.LastUsedUtc = now ?? DateTimeOffset.UtcNow;
            });
        }

        // ----- Saving and removing -----

        /// <summary>
        /// Save a project's name and team, under its folder. Empty <paramref name="id"/> creates one.
        /// </summary>
        public static ProjectSaveStatus Save(
            string id,
            string name,
            string folder,
            IEnumerable<string> team,
            out string savedId,
            DateTimeOffset? now = null)
        {
            savedId = "";
            string key = Normalize(folder);
            if (key.Length == 0)
            {
                return ProjectSaveStatus.NoFolder;
            }

            string label = (name ?? "").Trim();
            List<string> emails = CleanTeam(team);
            var status = ProjectSaveStatus.Failed;
            var made = "";
            // Update may run the lambda up to five times; status and made hold only the last
            // attempt's outcome, and Failed is returned if no write succeeded.
            if (!Update(file => status = SaveInto(file, (id ?? "").Trim(), label, key, emails, now ?? DateTimeOffset.UtcNow, out made)))
            {
                return ProjectSaveStatus.Failed;
            }

            savedId = made;
            return status;
        }

        internal static ProjectSaveStatus SaveInto(
            ProjectRegistryFile file,
            string id,
            string name,
            string folder,
            List<string> team,
            DateTimeOffset now,
            out string savedId)
        {
            savedId = "";
            KnownProject current = id.Length > 0
                ? file.Projects.FirstOrDefault((KnownProject p) => p.Id == id)
                : null;
            if (id.Length > 0 && current == null)
            {
                return ProjectSaveStatus.NotFound;
            }

            // A second entry on the same folder, other than the one being saved, is either refused
            // when it is configured or folded in, so one folder never holds two entries.
            KnownProject onFolder = file.Projects.FirstOrDefault(
                (KnownProject p) => !ReferenceEquals(p, current) && Same(p.Folder, folder));
            if (onFolder != null && Configured(file, onFolder))
            {
                return ProjectSaveStatus.DuplicateFolder;
            }

            if (onFolder != null)
            {
                if (current == null)
                {
                    // Saving with no id onto a folder that only has a drive-by entry adopts that
                    // entry and its id instead of making another.
                    current = onFolder;
                }
                else
                {
                    // Saving an existing project onto a folder held by an unconfigured entry
                    // removes that entry; the saved project keeps its own id.
                    file.Projects.Remove(onFolder);
                }
            }

            if (current == null)
            {
                current = new KnownProject { Folder = folder, Id = NewId(file, folder), LastUsedUtc = now };
                file.Projects.Add(current);
            }

            current.Folder = folder;
            current.Name = name.Length > 0 ? name : FolderLeaf(folder);
            current.Team = team;
            savedId = current.Id;
            // The first saved project becomes the selected one when nothing valid is selected yet.
            if (!file.Projects.Any((KnownProject p) => p.Id == file.Selected))
            {
                file.Selected = current.Id;
            }

            Trim(file);
            return ProjectSaveStatus.Ok;
        }

        public static bool Remove(string id)
        {
            KnownProject p = Find(id);
            return p != null && Update(file => Drop(file, (KnownProject x) => x.Id == p.Id));
        }

        /// <summary>Forget a folder that's gone for good — used by the Projects tab.</summary>
        public static void Forget(string folder)
        {
            string key = Normalize(folder);
            if (key.Length == 0)
            {
                return;
            }

            Update(file =>
            {
                Drop(file, (KnownProject p) => Same(p.Folder, key));
                if (file.Request != null && Same(file.Request.Folder, key))
                {
                    file.Request = null;
                }
            });
        }

        // ----- Asking another run to reopen -----

        /// <summary>
        /// Ask the running shell to open <paramref name="folder"/>, and remember it as the one to come
        /// back to — that's what makes the kebab's "go back" come through.
        /// </summary>
        public static void RequestOpen(string folder, DateTimeOffset? now = null)
        {
            string key = Normalize(folder);
            if (key.Length == 0)
            {
                return;
            }

            DateTimeOffset at = now ?? DateTimeOffset.UtcNow;
            Update(file =>
            {
                Use(file, key, at);
                Trim(file);
                // A request carries the time it was made; PendingRequest only reports it to a
                // shell whose last seen time is older.
                file.Request = new ProjectRequest { Folder = key, AtUtc = at };
            });
        }

        public static void RequestLinkModel(ModelRequest model, DateTimeOffset? now = null)
        {
            if (model == null || model.Id.Trim().Length == 0)
            {
                return;
            }

            DateTimeOffset at = now ?? DateTimeOffset.UtcNow;
            // A model request replaces any pending open request; the empty Folder keeps
            // PendingRequest from reporting it.
            Update(file => file.Request = new ProjectRequest { Folder = "", AtUtc = at, Model = model });
        }

        // ----- Letting the embedded shell follow -----

        /// <summary>
        /// The model-link request that's newer than what the shell has already acted on, or <c>null</c>.
        /// </summary>
        public static ModelRequest PendingModelRequest(DateTimeOffset seenUtc)
        {
            ProjectRequest r = Read().Request;
            // Only a linking model request with a non-empty id and newer than seenUtc is returned.
            return r?.Model == null || !r.Model.Link || r.Model.Id.Length == 0 || r.AtUtc <= seenUtc ? null : r.Model;
        }

        /// <summary>
        /// The project-browser request that's newer than what the shell has already acted on, or
        /// <c>null</c>. Reading only — clearing it after acting on it is the shell's business.
        /// </summary>
        public static ProjectRequest PendingRequest(DateTimeOffset seenUtc)
        {
            ProjectRequest r = Read().Request;
            return r == null || r.Folder.Length == 0 || r.AtUtc <= seenUtc ? null : r;
        }

        // ----- The rows and the sidebar -----

        public static string DisplayName(KnownProject p)
        {
            if (p == null)
            {
                return "";
            }

            return p.Name.Trim().Length > 0 ? p.Name.Trim() : FolderLeaf(p.Folder);
        }

        public static string FolderLeaf(string folder)
        {
            // Trimming again after Normalize also strips a drive root's separator, so "C:\" yields
            // "C:".
            string path = Normalize(folder).TrimEnd('\\', '/');
            int cut = path.LastIndexOfAny(new[] { '\\', '/' });
            return cut < 0 || cut >= path.Length - 1 ? path : path.Substring(cut + 1);
        }

        // ----- Pure helpers -----

        public static List<string> CleanTeam(IEnumerable<string> team)
        {
            var cleaned = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in team ?? Enumerable.Empty<string>())
            {
                string item = (raw ?? "").Trim();
                if (item.Length > 0 && seen.Add(item))
                {
                    cleaned.Add(item);
                }
            }

            return cleaned;
        }

        /// <summary>
        /// A stable id for a folder — the same folder gets the same one on every machine, which is what
        /// lets Name records, qualified ids, and the selected project mean the same project everywhere.
        /// </summary>
        public static string IdFor(string folder)
        {
            // Upper-casing before hashing matches Same's case-insensitive comparison, so C:\A and
            // c:\a get one id.
            string key = Normalize(folder).ToUpperInvariant();
            if (key.Length == 0)
            {
                return "";
            }

            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
                // The first 8 hash bytes give 16 hex digits after the "p", e.g. "p" followed by 16
                // lowercase hex characters.
                return "p" + BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
            }
        }

        public static bool Same(string a, string b)
        {
            return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
        }

        public static string Normalize(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                return "";
            }

            string path = folder.Trim();
            try
            {
                path = Path.GetFullPath(path);
            }
            catch (Exception)
            {
                // A path we can't parse is still a path we can compare, byte for byte.
            }

            // A drive root is the one place a trailing separator is the path.
            return path.Length > 3 ? path.TrimEnd('\\', '/') : path;
        }

        // ----- The file -----

        internal static string NewId(ProjectRegistryFile file, string folder)
        {
            string id = IdFor(folder);
            // When the folder's hash id is already taken, a random id of the same "p" + 16 hex
            // shape is used, so that entry is not stable across machines.
            return file.Projects.Any((KnownProject p) => p.Id == id) ? "p" + Guid.NewGuid().ToString("N").Substring(0, 16) : id;
        }

        /// <summary>Record a use of a folder, reusing its entry — so "remove" means remove.</summary>
        private static KnownProject Use(ProjectRegistryFile file, string folder, DateTimeOffset at)
        {
            KnownProject entry = file.Projects.FirstOrDefault((KnownProject p) => Same(p.Folder, folder));
            if (entry == null)
            {
                entry = new KnownProject { Folder = folder, Id = NewId(file, folder) };
                file.Projects.Add(entry);
            }
            else
            {
                entry.Folder = folder;
            }

            entry.LastUsedUtc = at;
            return entry;
        }

        internal static void Drop(ProjectRegistryFile file, Func<KnownProject, bool> which)
        {
            // Clearing Selected first lets Selected() fall back to the freshest remaining project
            // instead of pointing at an id that is gone.
            if (file.Projects.Any((KnownProject p) => which(p) && p.Id == file.Selected))
            {
                file.Selected = "";
            }

            file.Projects.RemoveAll(new Predicate<KnownProject>(which));
        }

        /// <summary>Whether an entry is somebody's project, worth a slot rather than drive-by clutter.</summary>
        private static bool Configured(ProjectRegistryFile file, KnownProject p)
        {
            return p.Name.Length > 0 || p.Team.Count > 0 || p.Id == file.Selected;
        }

        /// <summary>
        /// Hold the list to <see cref="MaxProjects"/> — dropping the ones that are only in it by
        /// accident first, the oldest of those leading.
        /// </summary>
        private static void Trim(ProjectRegistryFile file)
        {
            // Configured entries are always kept; room is how many unconfigured slots remain, e.g.
            // 35 configured leaves 5 for the newest drive-by folders. If configured ones exceed
            // 40, room goes negative and no unconfigured entry survives.
            int room = MaxProjects - file.Projects.Count((KnownProject p) => Configured(file, p));
            file.Projects = file.Projects
                .OrderByDescending((KnownProject p) => p.LastUsedUtc)
                .ToList()
                .Where((KnownProject p) => Configured(file, p) || room-- > 0)
                .ToList();
        }

        private static ProjectRegistryFile Read()
        {
            return Read(false);
        }

        /// <summary>
        /// With <paramref name="strict"/>, IO and access errors escape to the caller instead of
        /// reading as an empty list.
        /// </summary>
        private static ProjectRegistryFile Read(bool strict)
        {
            try
            {
                string path = FilePath;
                if (!File.Exists(path))
                {
                    return new ProjectRegistryFile();
                }

                ProjectRegistryFile file = MiniJson.Deserialize<ProjectRegistryFile>(File.ReadAllText(path)) ?? new ProjectRegistryFile();
                // Entries with a null or blank folder are dropped on read, so every project in
                // memory has a usable folder.
                file.Projects = (file.Projects ?? new List<KnownProject>())
                    .Where((KnownProject p) => p != null && Normalize(p.Folder).Length > 0)
                    .ToList();
                file.Selected = file.Selected ?? "";
                // An id has to name one project: a missing or repeated one is rebuilt from the folder.
                var claimed = new HashSet<string>(StringComparer.Ordinal);
                foreach (KnownProject p in file.Projects)
                {
                    p.Name = p.Name ?? "";
                    p.Team = CleanTeam(p.Team);
                    p.Id = p.Id ?? "";
                    if (p.Id.Length == 0 || claimed.Contains(p.Id))
                    {
                        p.Id = IdFor(p.Folder);
                    }

                    claimed.Add(p.Id);
                }

                return file;
            }
            catch (Exception ex) when (!strict || !(ex is IOException || ex is UnauthorizedAccessException))
            {
                VsLog.Write("ProjectRegistry.Read: " + ex.GetType().Name);
                return new ProjectRegistryFile();
            }
        }

        /// <summary>
        /// Read, change and write back under one retried replace, so a write survives the file being
        /// open in another run.
        /// </summary>
        private static bool Update(Action<ProjectRegistryFile> change)
        {
            // The path is read once so every retry writes to the same file even if PathOverride
            // changes meanwhile.
            string path = FilePath;
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    // Each attempt re-reads the file and reapplies the change, so a write made by
                    // another run between attempts is kept rather than overwritten with a stale
                    // copy.
                    ProjectRegistryFile file = Read(true);
                    change(file);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // A random suffix keeps two runs writing at once from sharing one temp file.
                    string temp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
                    File.WriteAllText(temp, MiniJson.Serialize(file));
                    if (File.Exists(path))
                    {
                        // Replace swaps the whole file in one step, so a reader sees either the
                        // old list or the new one, never a half-written one.
                        File.Replace(temp, path, null);
                    }
                    else
                    {
                        File.Move(temp, path);
                    }

                    return true;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Five attempts in all, sleeping 40, 80, 120 and 160 ms between them (400 ms
                    // at most); only IO and access errors retry, anything else from the change
                    // escapes.
                    if (attempt == 4)
                    {
                        VsLog.Write("ProjectRegistry.Update: " + ex.GetType().Name);
                        return false;
                    }

                    System.Threading.Thread.Sleep(40 * (attempt + 1));
                }
            }

            return false;
        }
    }

    /// <summary>What the Projects tab's save came to.</summary>
    public enum ProjectSaveStatus
    {
        Ok,
        NoFolder,
        /// <summary>The folder already has a configured project on it.</summary>
        DuplicateFolder,
        /// <summary>The id named one that isn't there — a stale form from before a removal.</summary>
        NotFound,
        Failed
    }
}
