using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Config {
    /// <summary>One project's admin-approved document folders (normalized paths). Stored by project folder.</summary>
    public sealed class AiFolderGrantEntry {
        /// <summary>
        /// Compared ordinally, so every writer must go through ProjectKey to get the upper-cased
        /// form.
        /// </summary>
        public string ProjectKey { get; set; } = "";          // normalized project folder, upper-case
        public List<string> Folders { get; set; } = new List<string>();
    }

    /// <summary>The per-user file of admin folder grants. Never in any project file.</summary>
    public sealed class AiFolderGrantFile {
        public int SchemaVersion { get; set; } = 1;
        public List<AiFolderGrantEntry> Projects { get; set; } = new List<AiFolderGrantEntry>();
    }

    /// <summary>
    /// Per-user admin folder grants — which project-named folders are approved for AI search. A project file's
    /// <c>aiConfig.DocumentFolders</c> entry is only honored when an admin has granted that exact folder here; this is
    /// the hard boundary blocking the <c>DocumentFolders: ["C:\"]</c> exfiltration (the write-then-read path traversal).
    /// Stored in the per-user local AppData folder.
    /// </summary>
    public static class AiFolderGrants {
        public const string FileName = "ai-folder-grants.json";

        /// <summary>Test seam (blank = default local AppData <c>ai-folder-grants.json</c>).</summary>
        public static string PathOverride { get; set; } = "";

        public static string FilePath() {
            if (!string.IsNullOrEmpty(PathOverride)) return PathOverride;
            return System.IO.Path.Combine(
                System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), @"Garvavel\EvleDor"),
                FileName);
        }

        /// <summary>Upper-cased key for a project folder (the grant scope): the normalized path, or the trimmed input
        /// when it is not a fully-qualified path.</summary>
        public static string ProjectKey(string projectFolder) {
            // Upper-casing lets two spellings of one project folder share a grant entry; a
            // non-qualified input still gets a key, only an empty or blank one is refused.
            var norm = AiConfigResolver.NormalizeFolder(projectFolder);
            return (norm ?? (projectFolder ?? "").Trim()).ToUpperInvariant();
        }

        public static List<string> GrantedFor(string projectFolder) {
            try {
                var key = ProjectKey(projectFolder);
                // An empty key means no project, so nothing is granted.
                if (key.Length == 0) return new List<string>();
                var file = LoadFile();
                var entry = file.Projects.FirstOrDefault(p => string.Equals(p.ProjectKey, key, StringComparison.Ordinal));
                return entry?.Folders != null ? new List<string>(entry.Folders) : new List<string>();
            } catch (Exception ex) { Infra.VsLog.Exception("AiFolderGrants.GrantedFor", ex); return new List<string>(); }
        }

        /// <summary>Grant <paramref name="folder"/> for <paramref name="projectFolder"/>. False on a bad path / failure.</summary>
        public static bool Grant(string projectFolder, string folder) {
            try {
                var norm = AiConfigResolver.NormalizeFolder(folder); if (norm == null) return false;
                var key = ProjectKey(projectFolder); if (key.Length == 0) return false;
                var file = LoadFile();
                var entry = file.Projects.FirstOrDefault(p => string.Equals(p.ProjectKey, key, StringComparison.Ordinal));
                // The project entry is created on its first grant; duplicate folders are skipped
                // case-insensitively.
                if (entry == null) { entry = new AiFolderGrantEntry { ProjectKey = key }; file.Projects.Add(entry); }
                if (!entry.Folders.Any(f => string.Equals(f, norm, StringComparison.OrdinalIgnoreCase))) entry.Folders.Add(norm);
                return SaveFile(file);
            } catch (Exception ex) { Infra.VsLog.Exception("AiFolderGrants.Grant", ex); return false; }
        }

        /// <summary>Revoke a grant. False on a bad path / failure.</summary>
        public static bool Revoke(string projectFolder, string folder) {
            try {
                var norm = AiConfigResolver.NormalizeFolder(folder); if (norm == null) return false;
                var key = ProjectKey(projectFolder); if (key.Length == 0) return false;
                var file = LoadFile();
                var entry = file.Projects.FirstOrDefault(p => string.Equals(p.ProjectKey, key, StringComparison.Ordinal));
                // Nothing to revoke counts as success and writes nothing.
                if (entry == null) return true;
                entry.Folders.RemoveAll(f => string.Equals(f, norm, StringComparison.OrdinalIgnoreCase));
                return SaveFile(file);
            } catch (Exception ex) { Infra.VsLog.Exception("AiFolderGrants.Revoke", ex); return false; }
        }

        private static AiFolderGrantFile LoadFile() {
            var path = FilePath();
            AiFolderGrantFile file;
            try {
                // A missing or unparsable file reads as an empty grant list, so a damaged file
                // revokes every grant rather than failing.
                if (!File.Exists(path)) return new AiFolderGrantFile();
                file = MiniJson.Deserialize<AiFolderGrantFile>(File.ReadAllText(path)) ?? new AiFolderGrantFile();
            } catch (Exception ex) { Infra.VsLog.Exception("AiFolderGrants.Load", ex); return new AiFolderGrantFile(); }
            // Null lists from the JSON are replaced so callers can use Projects and Folders
            // without null checks.
            if (file.Projects == null) file.Projects = new List<AiFolderGrantEntry>();
            foreach (var p in file.Projects) if (p.Folders == null) p.Folders = new List<string>();
            return file;
        }

        /// <summary>
        /// Exceptions propagate to Grant / Revoke, which log them and return false.
        /// </summary>
        private static bool SaveFile(AiFolderGrantFile file) {
            var path = FilePath();
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            File.WriteAllText(path, MiniJson.Serialize(file));   // tiny; a plain write is fine
            return true;
        }
    }
}
