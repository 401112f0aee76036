using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Ingest;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Index
{
    /// <summary>
    /// The whole project in one table: one row for every file under the
    /// project folder, sorted by path.
    ///
    /// Files the classifier cannot read still appear: the index promises
    /// every file, not every readable file.
    ///
    /// The persisted catalog holds no read text and no per-page entries: a
    /// file the classifier read gets one record with its page count.
    /// </summary>
    internal sealed class ProjectCatalog
    {
        internal const string FileName = "catalog-v1.jsonl";

        public sealed class Entry
        {
            public string Rel { get; set; } = "";
            public string Folder { get; set; } = "";
            public string Name { get; set; } = "";
            public string Type { get; set; } = "";      // lower-case extension, "" none
            public long Size { get; set; }
            public string Date { get; set; } = "";      // document date
            public int Pages { get; set; }              // 0 unless the file was read
            public string DisciplineId { get; set; } = "";
            public string Discipline { get; set; } = "";
            // Set by the version resolution.
            public bool InVersionSet { get; set; }
            public bool Current { get; set; }
            public string Group { get; set; } = "";
            public string Basis { get; set; } = "";
            public string Revision { get; set; } = "";
            public string Reader { get; set; } = "";    // read | NeedsOcr | failed | unsupported | duplicate
            public string DuplicateOf { get; set; } = "";
            public List<string> Members { get; set; } = new List<string>(); // files inside a zip
            internal string FullPath = "";              // runtime only
            internal System.DateTime? DocDate;          // runtime only
            internal bool Private;                      // not persisted
        }

        internal string Project = "";
        public List<Entry> Entries { get; } = new List<Entry>();

        internal const int MaxFiles = 20000;
        internal const int MaxMembers = 300;

        // One walk over every root, merged by full path: a root inside
        // another root (a workspace inside the project folder) must not
        // be listed twice.
        internal static ProjectCatalog Build(string project,
            IReadOnlyList<ProjectIndex.DocInfo> docs, IEnumerable<string> roots)
        {
            var catalog = new ProjectCatalog { Project = project };
            var byRel = new Dictionary<string, ProjectIndex.DocInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in docs) byRel[d.Rel] = d;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Prefix of the root's own name, so a root named `Projects_2025`
            // does not report `Projects_2025x/a.dwg` as `x/a.dwg`.
            string norm = project.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            foreach (string rawRoot in roots ?? new[] { project })
            {
                if (string.IsNullOrWhiteSpace(rawRoot)) continue;
                var stack = new Stack<string>();
                stack.Push(rawRoot);
                // The MaxFiles cap is checked per directory and per file, so a walk stops partway
                // once 20000 rows exist. Later roots then add nothing, because the outer loop only
                // skips past them.
                while (stack.Count > 0 && catalog.Entries.Count < MaxFiles)
                {
                    string dir = stack.Pop();
                    try
                    {
                        dirs.Add(dir);
                        foreach (string file in Directory.EnumerateFiles(dir))
                        {
                            if (catalog.Entries.Count >= MaxFiles) break;
                            // A file already listed through an outer root is skipped here, keyed
                            // by full path and ignoring case. This is what keeps a nested root
                            // from listing a file twice.
                            if (!seen.Add(file)) continue;
                            FileInfo fi;
                            try { fi = new FileInfo(file); }
                            catch (Exception) { continue; } // unreadable file: skipped
                            // A file outside the project folder keeps its full path as Rel. Its
                            // Folder then comes from the '/' split only, so a Windows path with
                            // only backslashes gets Folder "".
                            string rel = file.StartsWith(norm, StringComparison.OrdinalIgnoreCase)
                                ? file.Substring(norm.Length).Replace('\\', '/')
                                : file;
                            string ext = (fi.Extension ?? "").TrimStart('.').ToLowerInvariant();
                            var e = new Entry
                            {
                                Rel = rel,
                                Name = fi.Name,
                                Type = ext,
                                Size = fi.Length,
                                FullPath = file,
                                Folder = rel.Contains("/") ? rel.Substring(0, rel.LastIndexOf('/')) : "",
                                Date = fi.LastWriteTimeUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                            };
                            var disc = DisciplineOf(e.Folder);
                            e.DisciplineId = disc.Id;
                            e.Discipline = disc.NameHe;

                            // Index states map to Reader values: "ok" becomes read, "scanned"
                            // becomes NeedsOcr, "unsupported" stays unsupported, and any other
                            // state becomes failed. A file the index never saw counts as failed if
                            // its reader supports it, and as unsupported otherwise.
                            if (byRel.TryGetValue(rel, out var info))
                            {
                                e.Pages = info.Pages;
                                e.Private = info.Private;
                                e.Reader = info.State == "ok" ? "read"
                                    : info.State == "scanned" ? "NeedsOcr"
                                    : info.State == "unsupported" ? "unsupported"
                                    : "failed";
                            }
                            else e.Reader = IndexTextReader.IsSupported(file) ? "failed" : "unsupported";

                            // Zip members are read before the entry is added, so a zip counts as
                            // one toward MaxFiles however many members it holds.
                            if (ext == "zip") catalog.FillZip(e, fi);
                            catalog.Entries.Add(e);
                        }
                        foreach (string sub in Directory.EnumerateDirectories(dir))
                        {
                            string name = Path.GetFileName(sub);
                            // Names starting with '.' or '$' are never descended into. Files
                            // directly inside the root are still listed whatever the root's name
                            // is.
                            if (name.StartsWith(".", StringComparison.Ordinal)
                                || name.StartsWith("$", StringComparison.Ordinal))
                                continue; // hidden folders, Recycle Bin
                            stack.Push(sub);
                        }
                    }
                    catch (Exception) { } // unreadable directory: skipped with its children
                }
            }
            // The document date replaces the file-system date set above. Every Date shown
            // therefore comes from DocumentDates.Show, and that date is also what version ranking
            // uses.
            foreach (var e in catalog.Entries)
            {
                var doc = byRel.TryGetValue(e.Rel, out var i) ? i.FirstText : "";
                e.DocDate = DocumentDates.Of(e.FullPath, doc);
                e.Date = DocumentDates.Show(e.DocDate);
            }
            // Every enumeration above is OS order.
            catalog.Entries.Sort((a, b) => string.CompareOrdinal(a.Rel, b.Rel));
            // This step must run before ResolveVersions, which leaves out entries marked
            // "duplicate".
            catalog.MarkZipDuplicates(dirs);
            catalog.ResolveVersions(byRel);
            return catalog;
        }

        // The folder name is itself the cheapest discipline label there is,
        // and the one working folders actually carry: the first folder name
        // along the path that names a discipline wins.
        private static ConsultantField DisciplineOf(string folder)
        {
            foreach (var c in (folder ?? "").Split('/'))
            {
                if (c.Length == 0) continue;
                var field = ProjectDisciplines.Classify(c);
                // Only the first folder that names a discipline counts. With "arch/struct/x.dwg"
                // the file is filed under whatever "arch" classifies as, and deeper folders are
                // ignored.
                if (field.Id != ProjectDisciplines.Other.Id) return field;
            }
            return ProjectDisciplines.Other;
        }

        private void FillZip(Entry e, FileInfo fi)
        {
            try
            {
                // A zip over 200 MiB (209,715,200 bytes) gets no Members at all, so searches never
                // match inside it.
                if (fi.Length > 200L * 1024 * 1024) return; // too big to open
                // The file is shared for ReadWrite and Delete, so a zip another program has open
                // can still be listed.
                using (var fs = new FileStream(fi.FullName, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var zip = new System.IO.Compression.ZipArchive(
                    fs, System.IO.Compression.ZipArchiveMode.Read))
                {
                    foreach (var m in zip.Entries)
                    {
                        // Entries ending in '/' are folder records, not files, and are skipped.
                        // The member list stops at MaxMembers (300), so later members are never
                        // searchable.
                        if (m.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
                        e.Members.Add(m.FullName);
                        if (e.Members.Count >= MaxMembers) break;
                    }
                }
            }
            catch (Exception) { } // not a readable zip: listed as the zip only
        }

        // A zip with a folder of its own name beside it is the same drop
        // seen twice: listed once.
        private void MarkZipDuplicates(HashSet<string> dirs)
        {
            foreach (var e in Entries.Where(x => x.Type == "zip"))
            {
                string parent = Path.GetDirectoryName(e.FullPath) ?? "";
                string expand = Path.Combine(parent, Path.GetFileNameWithoutExtension(e.Name));
                // The Directory.Exists check also catches a sibling folder the walk never visited,
                // such as a hidden folder, one past the MaxFiles cap, or one under an unreadable
                // parent.
                if (dirs.Contains(expand) || Directory.Exists(expand))
                {
                    e.Reader = "duplicate";
                    string rootNorm = Project.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                    e.DuplicateOf = expand.StartsWith(rootNorm, StringComparison.OrdinalIgnoreCase)
                        ? expand.Substring(rootNorm.Length).Replace('\\', '/') : expand;
                }
            }
        }

        // Version sets and the current file in each, as DocumentVersions
        // ranks them; only sets of more than one file are marked.
        private void ResolveVersions(Dictionary<string, ProjectIndex.DocInfo> byRel)
        {
            var candidates = new List<DocumentVersions.Candidate>();
            var byPath = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            // Zips and zip duplicates never join a version set, so Versions never groups them.
            foreach (var e in Entries.Where(x => x.Reader != "duplicate" && x.Type != "zip"))
            {
                // DateTime.MinValue stands for a file that has vanished or cannot be read. Such a
                // file still takes part in the ranking.
                DateTime when = DateTime.MinValue;
                try
                {
                    var fi = new FileInfo(e.FullPath);
                    if (fi.Exists) when = fi.LastWriteTimeUtc;
                }
                catch (Exception) { }
                candidates.Add(new DocumentVersions.Candidate
                {
                    Path = e.FullPath,
                    FirstText = byRel.TryGetValue(e.Rel, out var i) ? i.FirstText : "",
                    LastWriteUtc = when,
                    DocDate = e.DocDate
                });
                byPath[e.FullPath] = e;
            }
            // Group labels are numbered v1, v2, … in the order DocumentVersions.Resolve returns
            // the sets. Only sets of two or more files take a number, so the labels have no gaps.
            int n = 0;
            foreach (var set in DocumentVersions.Resolve(candidates).Where(g => g.Count > 1))
            {
                n++;
                foreach (var r in set)
                {
                    if (!byPath.TryGetValue(r.Doc.Path, out var e)) continue;
                    e.InVersionSet = true;
                    e.Group = "v" + n.ToString(CultureInfo.InvariantCulture);
                    e.Current = r.Current;
                    e.Basis = r.Basis;
                    e.Revision = r.Revision.HasValue ? r.Revision.Value.ToString(CultureInfo.InvariantCulture) : "";
                }
            }
        }

        // One JSON line per entry, written to a temp file and swapped in.
        // Private entries are left out.
        internal void Persist()
        {
            try
            {
                string dir = StoragePaths.IndexDir(Project);
                Directory.CreateDirectory(dir);
                var sb = new StringBuilder();
                foreach (var e in Entries.Where(x => !x.Private))
                    sb.Append(MiniJson.Serialize(e)).Append('\n');
                // A unique tmp name, so a leftover tmp of another process
                // is never in the way.
                string target = Path.Combine(dir, FileName);
                string tmp = Path.Combine(dir, "~catalog-v1." + Guid.NewGuid().ToString("N") + ".tmp");
                // The file is written as UTF-8 with no BOM. Each line holds one JSON object, the
                // jsonl form that FileName names.
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                // File.Replace swaps the target in one step. File.Move is used only when no
                // catalog exists yet, because Replace needs an existing target.
                if (File.Exists(target)) File.Replace(tmp, target, null);
                else File.Move(tmp, target);
            }
            catch (Exception) { } // cache write failure must never break a build
        }

        // Folding for name comparison: quotes are dropped (they may join
        // two letters typed in Hebrew), the other marks split words, and
        // case is folded. Both sides of the comparison share it, so
        // `enter.txt` and `ENTER.TXT` hit each other.
        internal static string Fold(string s)
        {
            var sb = new StringBuilder();
            // Case is folded before the marks are tested, so only letters and digits survive and
            // every run of other characters becomes a single space. For example, `A-1_B.dwg` folds
            // to `a 1 b dwg`.
            string l = (s ?? "").ToLowerInvariant();
            for (int i = 0; i < l.Length; i++)
                switch (l[i])
                {
                    case '"': case '\'': case '״': case '׳': break;
                    default: sb.Append(char.IsLetterOrDigit(l[i]) ? l[i] : ' '); break;
                }
            return string.Join(" ", sb.ToString().Split(new[] { ' ' },
                StringSplitOptions.RemoveEmptyEntries));
        }

        // Exact duplicates do not take answer space with the same row
        // twice: the index lists once, the build says how many.
        internal IEnumerable<Entry> Visible => Entries.Where(e => e.Reader != "duplicate");
        internal HashSet<string> DuplicateRels() =>
            new HashSet<string>(Entries.Where(e => e.Reader == "duplicate").Select(e => e.Rel),
                StringComparer.OrdinalIgnoreCase);

        // One folder's contents: its subfolders with the visible files
        // beneath each, and its direct files.
        internal (List<(string Name, int Count)> Folders, List<Entry> Files, bool Found) ListFolder(string folder)
        {
            // Both '\\' and '/' are taken as separators, and slashes at either end are trimmed. An
            // empty folder means the project root, which always counts as found.
            string prefix = (folder ?? "").Trim().Replace('\\', '/').Trim('/');
            string head = prefix.Length == 0 ? "" : prefix + "/";
            var files = new List<Entry>();
            var dirs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            bool found = prefix.Length == 0;
            foreach (var e in Visible)
            {
                // The '/' added to the prefix stops "arch" from matching "archive/…". A folder
                // with no visible files reports not found.
                if (head.Length > 0 && !e.Rel.StartsWith(head, StringComparison.OrdinalIgnoreCase)) continue;
                found = true;
                string rest = e.Rel.Substring(head.Length);
                int cut = rest.IndexOf('/');
                if (cut < 0) files.Add(e);
                else
                {
                    string d = rest.Substring(0, cut);
                    // Each count is the number of visible files anywhere below that subfolder, not
                    // only its direct files.
                    dirs[d] = (dirs.TryGetValue(d, out int n) ? n : 0) + 1;
                }
            }
            var folders = dirs.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
                .Select(k => (k.Key, k.Value)).ToList();
            return (folders, files, found);
        }

        // The file part of a query: type / discipline / file-name words /
        // floor. One place for the parse.
        // Tokens that mean "drawings" rather than naming one drawing: with
        // no extension of their own they read as a type request for every
        // file a drawing is.
        static readonly HashSet<string> DrawingWords = new HashSet<string>(
            NavigationVocabulary.DrawingWords, StringComparer.Ordinal);
        static readonly string[] DrawingTypes = { "dwg", "dwf", "dwfx", "dxf", "pdf" };
        // Words that name a file type.
        static readonly Dictionary<string, string> TypeAlias = NavigationVocabulary.TypeAliases();

        // A parsed query.
        sealed class ParsedQuery
        {
            public HashSet<string> Types = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public string Disc = "";
            public List<Regex> Floors = new List<Regex>();
            public List<string> Words = new List<string>();
            public string Interpreted = "";
        }

        internal sealed class FindResult
        {
            public List<Entry> Files = new List<Entry>();
            public List<(Entry File, string Member)> Members = new List<(Entry, string)>();
            public int ExcludedDuplicates;   // exact duplicates left out of Files
            public string Interpreted = "";  // what the request was understood to mean
            public string Fallback = "";     // why the match list is wider than the words asked
        }

        // How the user's words read, under one label, so each finding
        // can show what it was asked.
        private ParsedQuery Parse(string query)
        {
            var q = new ParsedQuery();
            // Extensions are valid as type tokens only if some file or zip member in the project
            // has them. A word like "pdf" in a project with no PDFs therefore falls through to the
            // other checks.
            var types = new HashSet<string>(
                Entries.Select(e => e.Type).Concat(
                    Entries.SelectMany(e => e.Members.Select(m => ExtOf(m)))),
                StringComparer.OrdinalIgnoreCase);
            string discLabel = "";
            // Leading dots are trimmed after folding. Fold has already turned '.' into a space, so
            // a token such as ".dwg" arrives as "dwg".
            var toks = Fold(query).Split(new[] { ' ' },
                StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.TrimStart('.')).ToList();
            for (int i = 0; i < toks.Count; i++)
            {
                var tok = toks[i];
                string bare = NavQuery.StripPrefix(tok);
                string nxt = i + 1 < toks.Count ? toks[i + 1] : "";
                // An extension the project holds is the tightest token there is.
                if (q.Types.Count == 0 && types.Contains(tok)
                    && tok.Length >= 2 && tok.Length <= 5)
                    q.Types.Add(tok);
                else if (q.Types.Count == 0 && TypeAlias.TryGetValue(bare,
                    out string mapped)) q.Types.Add(mapped);
                else if (DrawingWords.Contains(tok) || DrawingWords.Contains(bare))
                {
                    if (q.Types.Count == 0)
                        foreach (var d in DrawingTypes) q.Types.Add(d);
                }
                else
                {
                    // A floor word followed by a number uses up that number as well, so "floor 3"
                    // gives one filter and not a floor filter plus the name word "3".
                    Regex floorRx = FloorRx(tok, nxt, out bool used) ?? FloorRx(bare, "", out _);
                    if (floorRx != null)
                    {
                        q.Floors.Add(floorRx);
                        if (used) i++;
                    }
                    else
                    {
                        if (q.Disc.Length == 0)
                        {
                            // First match wins: the token, then its bare form.
                            foreach (var c in new[] { tok, bare })
                            {
                                var field = ProjectDisciplines.Classify(c);
                                // The "archive" discipline is never taken from a query. The word
                                // stays a name word and matches folders named that way.
                                if (field.Id != ProjectDisciplines.Other.Id && field.Id != "archive")
                                {
                                    q.Disc = field.Id;
                                    discLabel = field.NameHe;
                                    break;
                                }
                            }
                            // A token read as the discipline is not also searched as a name word.
                            // A second discipline word becomes a name word because Disc is already
                            // set.
                            if (q.Disc.Length > 0) continue;
                        }
                        q.Words.Add(tok);
                    }
                }
            }
            q.Interpreted =
                (q.Types.Count > 0 ? "type=" + string.Join("/", q.Types) + " " : "")
                + (q.Disc.Length > 0 ? "discipline=" + discLabel + " " : "")
                + (q.Floors.Count > 0 ? "floor filter " : "")
                + (q.Words.Count > 0 ? "name/folder words=" + string.Join(",", q.Words) : "");
            return q;
        }
        static readonly string[] Ordinals = NavigationVocabulary.Ordinals;
        // The floor's own label, so a word and its hyphen/space variants
        // (`קומה 1`, `קומה-1`, `ק1`, `fl1`) reach one pattern.
        const string FloorLead = "(?<![\\p{L}\\d])(?:קומה|קומת|ק|fl|l|floor|level|lvl)\\s*";
        static Regex FloorRx(string w, string next, out bool usedNext)
        {
            usedNext = false;
            // A floor word followed by its number.
            if (NavigationVocabulary.IsFloorWord(w) && next.Length > 0
                && int.TryParse(next, NumberStyles.None, CultureInfo.InvariantCulture, out int ord))
            {
                usedNext = true;
                return NumRx(ord);
            }
            // A short prefix followed by one or two digits, with leading zeros allowed, reads as a
            // floor number. For example, "fl03" gives floor 3, while "fl100" does not match.
            var m = Regex.Match(w, "^(?:ק|fl|l)0*(\\d{1,2})$");
            if (m.Success) return NumRx(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
            // Each Ordinals slot can hold several spellings joined by '|', and the slot index is
            // the floor number. Slot 0 is never used.
            int as_ord = Array.FindIndex(Ordinals, o => o.Length > 0 && ("|" + o + "|").Contains("|" + w + "|"));
            if (as_ord > 0) return NumRx(as_ord);
            if (NavigationVocabulary.IsBasementWord(w))
                return new Regex("מרתף|basement|bsmt|(?<![\\p{L}\\d])b0?1(?![\\d])", RegexOptions.IgnoreCase);
            if (NavigationVocabulary.IsGroundWord(w))
                return new Regex("קרקע|ground|(?<![\\p{L}\\d])gf(?![\\p{L}\\d])"
                    + "|(?<![\\p{L}\\d])(?:קומה|קומת|ק|fl|l|floor|level|lvl)\\s*0+(?![\\d])",
                    RegexOptions.IgnoreCase);
            if (NavigationVocabulary.IsRoofWord(w))
                return new Regex("(?<![\\p{L}])גג|roof", RegexOptions.IgnoreCase);
            return null;
        }
        static Regex NumRx(int n) =>
            new Regex(FloorLead + "0*" + n.ToString(CultureInfo.InvariantCulture)
                + "(?![\\d])"
                + (n >= 1 && n < Ordinals.Length ? "|" + "(?<![\\p{L}])(?:" + Ordinals[n] + ")(?![\\p{L}])" : ""),
                RegexOptions.IgnoreCase);

        // Floor, type and discipline words narrow the search, but when
        // together they match nothing, the name words alone are tried; when
        // no file holds all name words, the files holding some of them are
        // listed, closest first, and the answer says so.
        internal FindResult Find(string query)
        {
            var q = Parse(query);
            var result = Run(q);
            result.Interpreted = q.Interpreted;
            // The wider search runs only when a filter was in force and name words remain.
            // Otherwise there is nothing less strict left to try.
            if (result.Files.Count == 0 && result.Members.Count == 0
                && (q.Types.Count > 0 || q.Disc.Length > 0 || q.Floors.Count > 0)
                && q.Words.Count > 0)
            {
                var wide = Run(new ParsedQuery { Words = q.Words });
                if (wide.Files.Count > 0 || wide.Members.Count > 0)
                {
                    wide.Interpreted = q.Interpreted;
                    wide.Fallback = "the type / discipline / floor words matched nothing; these files match the name words only";
                    return wide;
                }
            }
            // The partial-match fallback needs at least two words, since with one word "some of
            // them" is the same as "all of them". It also runs on the filtered result, so it
            // ignores the filters.
            if (result.Files.Count == 0 && result.Members.Count == 0 && q.Words.Count >= 2)
            {
                // Results are ranked by the number of query words found in the path.
                // OrderByDescending keeps ties in path order, and the list is capped at 40.
                var some = Visible
                    .Select(e => (File: e, Hits: q.Words.Count(w => Fold(e.Rel).IndexOf(w, StringComparison.Ordinal) >= 0)))
                    .Where(x => x.Hits > 0)
                    .OrderByDescending(x => x.Hits)
                    .Take(40)
                    .Select(x => x.File).ToList();
                if (some.Count > 0)
                {
                    result.Files = some;
                    result.Fallback = "no file holds all the words; these hold some of them (closest first)";
                }
            }
            return result;
        }

        private FindResult Run(ParsedQuery q)
        {
            var result = new FindResult();
            foreach (var e in Entries)
            {
                bool hit = Matches(e.Rel, e.DisciplineId, e.Type, q);
                // Duplicates are counted when they match but are never listed, and their zip
                // members are not searched.
                if (e.Reader == "duplicate")
                {
                    if (hit) result.ExcludedDuplicates++;
                    continue;
                }
                if (hit) result.Files.Add(e);
                // Members are searched with the zip's own discipline, with a path formed as the
                // zip's Rel joined to the member name.
                foreach (var m in e.Members)
                    if (Matches(e.Rel + "/" + m, e.DisciplineId, ExtOf(m), q))
                        result.Members.Add((e, m));
            }
            return result;
        }

        private static string ExtOf(string name) =>
            (Path.GetExtension(name ?? "") ?? "").TrimStart('.').ToLowerInvariant();

        // Every part of the query must hold; an empty query matches nothing.
        private static bool Matches(string rel, string disciplineId, string type, ParsedQuery q)
        {
            if (q.Types.Count > 0 && !q.Types.Contains(type)) return false;
            if (q.Disc.Length > 0 && !string.Equals(disciplineId, q.Disc, StringComparison.Ordinal)) return false;
            string folded = Fold(rel);
            foreach (var w in q.Words)
            {
                if (folded.IndexOf(w, StringComparison.Ordinal) >= 0) continue;
                string bare = NavQuery.StripPrefix(w);
                // A word matches only if its bare form does, and the bare form counts only when it
                // differs from the word.
                if (bare == w || folded.IndexOf(bare, StringComparison.Ordinal) < 0) return false;
            }
            foreach (var floor in q.Floors)
                if (!floor.IsMatch(folded)) return false;
            // A query made only of floor words needs at least one floor to match. An empty query
            // matches nothing.
            if (q.Types.Count == 0 && q.Disc.Length == 0 && q.Words.Count == 0)
                return q.Floors.Count > 0;
            return true;
        }

        // Version sets of the files whose path holds every query word:
        // the current version first, then by document date. When no hit
        // belongs to a version set, the first hits form one list.
        internal List<List<Entry>> Versions(string query)
        {
            var words = Fold(query).Split(new[] { ' ' },
                StringSplitOptions.RemoveEmptyEntries)
                .Select(w => Fold(System.IO.Path.GetFileNameWithoutExtension(w) ?? w))
                .Where(w => w.Length > 0).ToList();
            var hits = Visible
                .Where(e => words.Count > 0 && words.All(w => Fold(e.Rel).Contains(w))).ToList();
            var groups = new List<List<Entry>>();
            foreach (var set in hits.Where(e => e.InVersionSet).GroupBy(e => e.Group))
                groups.Add(Visible.Where(e => e.Group == set.Key)
                    .OrderByDescending(e => e.Current).ThenByDescending(e => e.DocDate ?? DateTime.MinValue).ToList());
            if (groups.Count == 0 && hits.Count > 0)
                groups.Add(hits.Take(12).ToList());
            return groups;
        }
}
}
