using System;
using System.Collections.Generic;
using System.Linq;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Index;
using EvleDor.Core.Ai.Memory;
using EvleDor.Core.Ai.Pane;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Agent
{
    /// <summary>A file type and how many files of it the folder holds.</summary>
    public sealed class ScanCount
    {
        public string Name { get; set; } = "";
        public int Count { get; set; }
    }

    /// <summary>A file the scan lists, with its recorded date when there is one.</summary>
    public sealed class ScanFile
    {
        public string Name { get; set; } = "";
        public string Folder { get; set; } = "";
        public string Date { get; set; } = "";
        public int Versions { get; set; }
    }

    /// <summary>
    /// What a scan found, already summarized and named, so the card renders a number rather than a file
    /// list. <see cref="Reachable"/> false is the honest answer for a folder the app cannot read, which is a
    /// different thing from an empty folder.
    /// </summary>
    public sealed class ProjectScanResult
    {
        public bool Reachable { get; set; }
        public int Files { get; set; }
        public int Read { get; set; }
        public int Reading { get; set; }
        public int Unread { get; set; }
        public List<ScanCount> Types { get; set; } = new List<ScanCount>();
        public List<ScanCount> Consultants { get; set; } = new List<ScanCount>();
        public List<ScanFile> Current { get; set; } = new List<ScanFile>();
        public List<ScanFile> Newest { get; set; } = new List<ScanFile>();
    }

    /// <summary>
    /// "Scan the project", read for the people rather than the indexer: what kinds of document are here,
    /// which discipline they belong to, and which files are the newest versions. Read-only, no provider
    /// and no tokens — never an action.
    /// </summary>
    public sealed class ProjectScan
    {
        /// <summary>How many rows a list shows.</summary>
        public const int TypeLines = 6;
        public const int FileLines = 5;

        private readonly IClock _clock;
        private readonly object _gate = new object();
        /// <summary>
        /// Keyed case-insensitively, so the same folder typed with different letter case reuses one
        /// index and its progress rather than starting a second one.
        /// </summary>
        private readonly Dictionary<string, ProjectIndex> _indexes = new Dictionary<string, ProjectIndex>(StringComparer.OrdinalIgnoreCase);

        public ProjectScan(IClock clock = null) { _clock = clock ?? new SystemClock(); }

        public ProjectScanResult Read(string folder)
        {
            try
            {
                string f = (folder ?? "").Trim();
                // An unreachable share, or a folder judged too broad, returns a result with
                // Reachable false. The card can then tell "cannot read" apart from "empty". The
                // probe is given 3000 as its limit.
                if (!ShareProbe.IsReachable(f, 3000) || PaneProjectFolder.IsTooBroad(f)) return new ProjectScanResult();

                // One index per folder, kept between scans; its snapshot and progress are read under the gate.
                lock (_gate)
                {
                    ProjectIndex index;
                    // The index is created on the first scan of a folder and kept afterwards, so
                    // later scans read its snapshot instead of rebuilding it.
                    if (!_indexes.TryGetValue(f, out index)) _indexes[f] = index = new ProjectIndex(f, _clock);
                    List<ProjectIndex.DocInfo> docs = index.Snapshot();
                    IndexProgress p = index.Progress(false);
                    ProjectCatalog catalog = ProjectCatalog.Build(f, docs, ProjectIndex.ScopeFolders(f));
                    // Summarizing stays inside the lock so that the snapshot, the progress and the
                    // catalog all come from the same moment of the index.
                    return Summarize(catalog, docs, p.NotReached);
                }
            }
            catch (Exception ex)
            {
                VsLog.Exception("ProjectScan.Read", ex);
                return new ProjectScanResult();   // a scan that fails shows the empty result, not an error row
            }
        }

        private static ProjectScanResult Summarize(ProjectCatalog catalog, List<ProjectIndex.DocInfo> docs, int notReached)
        {
            List<ProjectCatalog.Entry> all = catalog.Visible.ToList();
            // Reading starts at the count of documents the index has not reached yet, and the loop
            // below adds the ocr_pending ones to it.
            ProjectScanResult r = new ProjectScanResult { Reachable = true, Files = all.Count, Reading = notReached };

            // Each document by its index state: still being read, read, or not read; unsupported ones are left out.
            foreach (ProjectIndex.DocInfo d in docs)
            {
                // The state strings must match the index's states exactly. Any state not listed
                // here, other than "unsupported", is counted as unread.
                if (d.State == "ocr_pending") r.Reading++;
                else if (d.State == "ok" || d.State == "ocr" || d.State == "ocr_partial") r.Read++;
                else if (d.State != "unsupported") r.Unread++;
            }

            // Types are grouped without regard to case and shown in upper case, so "pdf" and "PDF"
            // make one row. Ties are broken by name so the order stays stable, and at most
            // TypeLines rows are kept.
            r.Types = all.Where(e => e.Type.Length > 0)
                         .GroupBy(e => e.Type, StringComparer.OrdinalIgnoreCase)
                         .Select(g => new ScanCount { Name = g.Key.ToUpperInvariant(), Count = g.Count() })
                         .OrderByDescending(c => c.Count).ThenBy(c => c.Name, StringComparer.Ordinal).Take(TypeLines).ToList();

            // "other" and "archive" are left out of the discipline counts. Each group is named
            // after its first entry's Discipline.
            r.Consultants = all.Where(e => e.DisciplineId.Length > 0 && e.DisciplineId != "other" && e.DisciplineId != "archive")
                               .GroupBy(e => e.DisciplineId, StringComparer.Ordinal)
                               .Select(g => new ScanCount { Name = g.First().Discipline, Count = g.Count() })
                               .OrderByDescending(c => c.Count).ThenBy(c => c.Name, StringComparer.Ordinal).ToList();

            // The newest versions — where the project is standing now — then the dated files: by recorded
            // date when there is one, then by path.
            Dictionary<string, int> sizes = all.Where(e => e.InVersionSet).GroupBy(e => e.Group).ToDictionary(g => g.Key, g => g.Count());
            // The lookup in sizes cannot miss, because both this query and sizes are filtered on
            // InVersionSet. Dropping that filter from either one would throw KeyNotFoundException.
            r.Current = all.Where(e => e.InVersionSet && e.Current && e.DisciplineId != "archive")
                           .OrderByDescending(e => e.DocDate ?? DateTime.MinValue).ThenBy(e => e.Rel, StringComparer.Ordinal).Take(FileLines)
                           .Select(e => ToFile(e, sizes[e.Group])).ToList();
            // Undated files are left out here. Versions is passed as 0 because this list does not
            // group files by version set.
            r.Newest = all.Where(e => e.DocDate.HasValue && e.DisciplineId != "archive")
                          .OrderByDescending(e => e.DocDate.Value).ThenBy(e => e.Rel, StringComparer.Ordinal).Take(FileLines)
                          .Select(e => ToFile(e, 0)).ToList();
            return r;
        }

        private static ScanFile ToFile(ProjectCatalog.Entry e, int versions)
        {
            return new ScanFile
            {
                Name = e.Name,
                Folder = e.Folder,
                Date = e.DocDate.HasValue ? e.DocDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "",
                Versions = versions,
            };
        }
    }
}
