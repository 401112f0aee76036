using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Index.Ocr;
using EvleDor.Core.Ai.Memory;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Index
{
    // the project's retrieval index, built from the project root and its subfolders, capped at a few
    // thousand files. Refreshed on demand within a tight budget.
    // BM25 over the Hebrew tokenizer, passages of a few lines each. Built on raw text (digits and
    // table values included), safe on a project with no index - a thin index is still an index.
    internal sealed class ProjectIndex
    {
        internal const int MaxFiles = 5000;
        internal const int PassageLines = 3;
        internal const int PassageChars = 600;
        internal const int SnippetChars = 200;
        internal static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(60);
        internal static Func<string, IReadOnlyList<string>> ScopeFolders = p => new[] {p};
        internal static TimeSpan RefreshBudget = TimeSpan.FromSeconds(10);
        internal static TimeSpan OcrWait = TimeSpan.FromSeconds(6); // enough for a page or two; the rest lands in the background.
        internal static Func<bool> OcrPossible = () =>
            IntPtr.Size == 8 && !LocalOcr.KnownUnavailable && LocalOcr.FindFolder() != null;
        internal const string FileName = "index-v1.jsonl";
        internal const string ReadingKey = "solrivel.memory.index_reading";

        public sealed class Header
        {
            public int V { get; set; }

            public int Tok { get; set; }

            public string BuiltUtc { get; set; } = "";
        }

        public sealed class Passage
        {
            public string Anchor { get; set; } = "";

            public string Text { get; set; } = "";
        }

        public sealed class Doc
        {
            public string Path { get; set; } = "";

            public long Size { get; set; }

            public string Mtime { get; set; } = "";

            public string State { get; set; } = "";

            public List<Passage> Passages { get; set; } = new List<Passage>();
        }

        internal const string StatePending = "ocr_pending";
        internal sealed class DocInfo
        {
            public string Rel = "", FullPath = "", State = "";
            public long Size;
            public DateTime MtimeUtc;
            public string FirstText = "";
            public int Pages;
            public bool Private;
        }

        internal sealed class WideHit
        {
            public string Rel = "", FullPath = "", Anchor = "", Text = "";
            public double Score;
            public DateTime MtimeUtc;
        }

        internal int Extractions { get; private set; }
        internal double? MinCoverage { get; set; } // test: the BM25 coverage floor; production uses the default.
        private readonly string _project;
        private readonly IClock _clock;
        private readonly object _lock = new object();
        private Dictionary<string, Doc> _docs = new Dictionary<string, Doc>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _private = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // files not everyone on the project may read; indexed for this machine only.
        private bool _loaded;
        private DateTime _lastRefreshUtc = DateTime.MinValue;
        private Bm25 _bm25;
        private List<(Doc doc, Passage passage)> _passages = new List<(Doc, Passage)>();
        private bool _incomplete; // the last scan hit the budget - finish it from the cached work on the next read.
        private int _notReached; // files the last scan carried over without opening them.
        private readonly ConcurrentQueue<Doc> _ocrDone = new ConcurrentQueue<Doc>(); // finished background pages, handed over here.
        private readonly AutoResetEvent _ocrSignal = new AutoResetEvent(false); // one page finished: a waiting read looks again.

        internal ProjectIndex(string project, IClock clock)
        {
            _project = project ?? "";
            _clock = clock;
        }

        private string IndexFile => Path.Combine(StoragePaths.IndexDir(_project), FileName);

        // who may read a file is file-system truth, not AI policy: a file anyone on the project may open is built
        // into the shared index; one that is not goes into this machine's own index file, which nothing else reads.
        internal string UserIndexFile => Path.Combine(UserIndexDir(_project), FileName);

        internal static string UserIndexDir(string project)
        {
            var key = (project ?? "").TrimEnd('\\', '/').ToUpperInvariant();
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var digest = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                var hex = new StringBuilder();
                // The first 12 digest bytes become 24 hex characters for the folder name. The key
                // is trimmed of trailing separators and upper-cased first, so "C:\Proj\" and
                // "c:\proj" map to the same folder.
                for (var i = 0; i < 12; i++) hex.Append(digest[i].ToString("x2", CultureInfo.InvariantCulture));
                return Path.Combine(StoragePaths.LocalRoot, "index", hex.ToString());
            }
        }

        internal IReadOnlyList<SearchHit> Search(string query, int max)
        {
            var hits = new List<SearchHit>();
            try
            {
                if (_project.Length == 0 || max <= 0 || string.IsNullOrWhiteSpace(query)) return hits;
                lock (_lock)
                {
                    EnsureFresh();
                }
                // This wait happens outside the lock, so other readers are not held up while this
                // question waits up to OcrWait for background pages.
                WaitForOcr(OcrWait); // a scanned file OCRs in the background; wait briefly so its pages show up in this same question.
                lock (_lock) // EnsureFresh released the lock a while ago; the maps may have moved on since.
                {
                    DrainOcr(); // whatever the background finished is in; the rest keeps going after this answer.
                    var pending = PendingDocumentsLocked(out var firstPending);
                    var result = new List<SearchHit>();
                    if (_bm25 == null && pending == 0) return hits;
                    // With documents still pending, one of the max slots goes to the reading
                    // notice appended below. For example, max 5 gives four content hits plus one
                    // notice; max 1 keeps its single slot for content.
                    var content = _bm25 != null
                        ? _bm25.Search(query, pending > 0 && max > 1 ? max - 1 : max, MinCoverage ?? Bm25.DefaultMinCoverage)
                        : new List<Bm25.Hit>();
                    foreach (var h in content)
                    {
                        // The hit's Doc field is the ordinal position RebuildBm25 gave the
                        // passage, so it indexes _passages directly. The two are only valid as a
                        // pair rebuilt together.
                        var (doc, passage) = _passages[h.Doc];
                        var full = FullPathOf(doc.Path);
                        result.Add(new SearchHit
                        {
                            Path = full,
                            FileName = Path.GetFileName(full),
                            Anchor = passage.Anchor,
                            Score = h.Score,
                            Snippet = Snippet(passage.Text, h.MatchedTokens)
                        });
                    }
                    if (pending > 0)
                    {
                        var full = FullPathOf(firstPending);
                        result.Add(new SearchHit
                        {
                            Path = full,
                            FileName = Path.GetFileName(full),
                            Anchor = "",
                            Score = 0,
                            Snippet = string.Format(CultureInfo.InvariantCulture, L.T(ReadingKey), pending)
                        });
                    }
                    return result;
                }
            }
            catch (Exception) { return hits; } // never throws into the agent.
        }

        // every document in the index: its plain path, what it says (from its own text - no OCR, nothing opened twice),
        // when it was written, and whether it is this machine's own rather than shared with the project.
        // No OCR: a scanned file simply shows what little has been read so far - it never opens a picture here.
        internal List<DocInfo> Snapshot()
        {
            var docs = new List<DocInfo>();
            try
            {
                lock (_lock)
                {
                    EnsureFresh();
                    foreach (var doc in _docs.Values.OrderBy(d => d.Path, StringComparer.Ordinal))
                    {
                        var first = new StringBuilder();
                        var pages = new HashSet<string>(StringComparer.Ordinal);
                        foreach (var p in doc.Passages)
                        {
                            // The 2500 cap is checked before appending, so FirstText can run over
                            // it by up to one passage (PassageChars plus a newline).
                            if (first.Length < 2500) first.Append(p.Text).Append('\n');
                            var comma = p.Anchor.IndexOf(',');
                            var paren = p.Anchor.IndexOf(" (", StringComparison.Ordinal);
                            // A page is counted by its anchor head: "page 3, ..." and "page 3
                            // (OCR)" both reduce to "page 3". Anchors not starting with "page "
                            // add nothing, so Pages is 0 for non-paged files.
                            if (p.Anchor.StartsWith("page ", StringComparison.Ordinal))
                                pages.Add(p.Anchor.Substring(0, comma > 0 ? comma : (paren > 0 ? paren : p.Anchor.Length)));
                        }
                        long ticks = 0;
                        // An Mtime that does not parse leaves ticks at 0, which becomes
                        // DateTime.MinValue rather than an exception.
                        long.TryParse(doc.Mtime, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks);
                        docs.Add(new DocInfo
                        {
                            Rel = doc.Path,
                            FullPath = FullPathOf(doc.Path),
                            State = doc.State,
                            Size = doc.Size,
                            FirstText = first.ToString(),
                            MtimeUtc = ticks > 0 ? new DateTime(ticks, DateTimeKind.Utc) : DateTime.MinValue,
                            Pages = pages.Count,
                            Private = _private.Contains(doc.Path)
                        });
                    }
                }
            }
            catch (Exception) { }
            return docs;
        }

        // the wide, single read: every span the query's words touch, closed around the match, joined, hard-capped.
        internal const int WideChars = 1200;
        internal List<WideHit> SearchWide(string query, int max, Func<string, bool> skipDoc = null)
        {
            var result = new List<WideHit>();
            try
            {
                if (_project.Length == 0 || max <= 0 || string.IsNullOrWhiteSpace(query)) return result;
                lock (_lock)
                {
                    EnsureFresh();
                    if (_bm25 == null) return result;
                    var used = new HashSet<Passage>(); // a passage already opened later is not re-handed.
                    var hits = new List<(int item, double score)>(); // the same relevance gate the rest of the index uses first...
                    // This asks for three times max, because passages swallowed into an earlier
                    // hit's span or skipped by skipDoc are dropped below.
                    foreach (var h in _bm25.Search(query, max * 3, MinCoverage ?? Bm25.DefaultMinCoverage))
                        hits.Add((h.Doc, h.Score));
                    if (hits.Count == 0) // ...then, if nothing covered, the same search with a lower bar.
                        foreach (var h in _bm25.Search(query, max * 3, 0.35)) hits.Add((h.Doc, h.Score));
                    if (hits.Count == 0) // nothing at all - a title in a lookup table, a name the tokenizer rejects -
                        hits.AddRange(SubstringFallback(query, max * 3)); // the whole-word fallback.
                    foreach (var hit in hits)
                    {
                        if (result.Count >= max) break;
                        var (doc, passage) = _passages[hit.item];
                        if (used.Contains(passage)) continue;
                        if (skipDoc != null && skipDoc(doc.Path)) continue; // already read for this question - it won't fill the window twice.
                        var sb = new StringBuilder();
                        var pos = doc.Passages.IndexOf(passage);
                        // IndexOf returns -1 only if the passage is not in its doc's list;
                        // Math.Max then starts from the doc's first passage.
                        for (var i = Math.Max(0, pos); i < doc.Passages.Count && sb.Length < WideChars; i++)
                        {
                            // The span keeps growing forward only while the anchor head before the
                            // first comma stays the same. It stops at WideChars or where that head
                            // changes, such as a new page.
                            if (i > pos && doc.Passages[i].Anchor.Split(',')[0] != passage.Anchor.Split(',')[0]) break;
                            if (sb.Length > 0) sb.Append('\n');
                            sb.Append(doc.Passages[i].Text);
                            // Passages added here are marked, so a later hit landing inside this
                            // span is skipped rather than returned twice.
                            used.Add(doc.Passages[i]);
                        }
                        long ticks = 0;
                        long.TryParse(doc.Mtime, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks);
                        var text = sb.ToString();
                        result.Add(new WideHit
                        {
                            Rel = doc.Path,
                            FullPath = FullPathOf(doc.Path),
                            Anchor = passage.Anchor,
                            Score = hit.score,
                            Text = text.Length > WideChars ? text.Substring(0, WideChars) : text,
                            MtimeUtc = ticks > 0 ? new DateTime(ticks, DateTimeKind.Utc) : DateTime.MinValue
                        });
                    }
                }
            }
            catch (Exception) { }
            return result;
        }

        // a title inside a lookup table, a name with no word: the passages whose text holds the query's words,
        // ranked by how many of its words the hit covers and by how often they occur.
        private List<(int item, double score)> SubstringFallback(string query, int max)
        {
            var rs = new List<(int item, double score)>();
            var tokens = HebrewText.ContentTokens(query).Distinct(StringComparer.Ordinal).ToList();
            // If the query has no content tokens (all stop words, for instance), it falls back to
            // every token rather than giving up.
            if (tokens.Count == 0) tokens = HebrewText.Tokenize(query).Distinct(StringComparer.Ordinal).ToList();
            if (tokens.Count == 0) return rs;
            // Each word is matched by its shortest stem of three or more characters, so inflected
            // forms still hit. A word with no such stem is matched as itself.
            var targets = tokens.Select(t => HebrewText.Stems(t).Where(x => x.Length >= 3).OrderBy(x => x.Length).FirstOrDefault() ?? t).ToList();
            // At least half the distinct words must appear, rounded up: 1 word needs 1, 3 words
            // need 2, 4 words need 2.
            var need = Math.Max(1, (targets.Count + 1) / 2);
            var found = new List<(int, double)>();
            for (var i = 0; i < _passages.Count; i++)
            {
                // The passage is re-tokenized and joined with spaces, so matching runs on the same
                // normalized forms as the query, not on raw punctuation.
                var text = string.Join(" ", HebrewText.Tokenize(_passages[i].passage.Text));
                var cov = 0;
                var gap = 0;
                foreach (var t in targets)
                {
                    var at = text.IndexOf(t, StringComparison.Ordinal);
                    if (at >= 0)
                    {
                        cov++;
                        // Occurrences across all words share one counter capped at 50. This keeps
                        // the frequency part below one extra covered word.
                        while (at >= 0 && gap < 50) { gap++; at = text.IndexOf(t, at + t.Length, StringComparison.Ordinal); }
                    }
                }
                // Coverage outweighs frequency: two words with 50 occurrences score 250, below
                // three words with a single occurrence each (301).
                if (cov >= need) found.Add((i, cov * 100.0 + gap));
            }
            return found.OrderByDescending(x => x.Item2).Take(max).ToList();
        }

        // the exact pages or rows one anchor names, capped. Null when the document is not in the index.
        internal string PageText(string relOrFull, string anchorOrRange, int maxChars, out string shownAnchor)
        {
            shownAnchor = "";
            try
            {
                lock (_lock)
                {
                    EnsureFresh();
                    Doc doc = null;
                    var rel = RelPathOf(relOrFull ?? "");
                    // If the relative path is not found, the first indexed file with the same file
                    // name, case-insensitive, is used instead.
                    if (!_docs.TryGetValue(rel, out doc))
                        doc = _docs.Values.FirstOrDefault(d => string.Equals(Path.GetFileName(d.Path), Path.GetFileName(relOrFull ?? ""), StringComparison.OrdinalIgnoreCase));
                    if (doc == null || doc.Passages.Count == 0) return null;
                    var a = (anchorOrRange ?? "").Trim();
                    int from = 0, to = 0;
                    bool byPage = false;
                    // This accepts "page 4", "page4", "4", "4-6" and "4–6" (en dash). A bare
                    // number only counts as a page range when it is the whole anchor. A number
                    // followed by other text does not count unless the anchor starts with "page".
                    var m = Regex.Match(a, @"^(?:page\s*)?(\d+)\s*(?:[-–]\s*(\d+))?", RegexOptions.IgnoreCase);
                    if (m.Success && (a.StartsWith("page", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(a, @"^\d+(\s*[-–]\s*\d+)?$")))
                    {
                        from = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                        to = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : from;
                        byPage = true;
                    }
                    var sb = new StringBuilder();
                    var start = 0;
                    if (!byPage && a.Length > 0)
                    {
                        var byRef = doc.Passages.FindIndex(p => string.Equals(p.Anchor, a, StringComparison.OrdinalIgnoreCase));
                        // An anchor matched exactly starts the read at that passage and continues
                        // forward up to maxChars. An unmatched anchor starts from the document's
                        // beginning.
                        if (byRef >= 0) start = byRef;
                    }
                    for (var i = start; i < doc.Passages.Count && sb.Length < maxChars; i++)
                    {
                        var p = doc.Passages[i];
                        if (byPage)
                        {
                            var pm = Regex.Match(p.Anchor, @"^page (\d+)");
                            // In page mode, passages whose anchor does not begin "page N" are
                            // skipped, so a non-paged file returns "" here, not null.
                            if (!pm.Success) continue;
                            var pg = int.Parse(pm.Groups[1].Value, CultureInfo.InvariantCulture);
                            if (pg < from || pg > to) continue;
                        }
                        // For a range, the shown anchor is the requested range, such as "page
                        // 4-6". For a single page it is the first matched passage's page head.
                        if (sb.Length == 0) shownAnchor = byPage ? (to != from ? "page " + from + "-" + to : p.Anchor.Split(',')[0]) : p.Anchor;
                        if (sb.Length > 0) sb.Append('\n');
                        sb.Append(p.Text);
                    }
                    // An empty string means the document is indexed but nothing matched the
                    // anchor. Null means the document itself was not found.
                    if (sb.Length == 0) return "";
                    return sb.Length > maxChars ? sb.ToString(0, maxChars) : sb.ToString();
                }
            }
            catch (Exception) { return null; }
        }

        internal int PendingDocuments
        {
            get
            {
                lock (_lock) { DrainOcr(); return PendingDocumentsLocked(out var ignore); }
            }
        }

        // where the index is: what it already knows (never the disk), and - on the agent's own later calls - whether
        // the pages a background refresh skipped for the budget have been read since.
        internal IndexProgress Progress(bool advance)
        {
            try
            {
                lock (_lock)
                {
                    // Progress only triggers a scan when asked to advance, once loaded, and only
                    // when the last scan was cut short. Otherwise it reports what is held in
                    // memory.
                    if (advance && _loaded && _incomplete) EnsureFresh();
                    DrainOcr();
                    var ocr = 0;
                    var withText = 0;
                    foreach (var d in _docs.Values)
                    {
                        // A pending document counts only as OCR-pending, never as having text,
                        // even if it held passages before.
                        if (d.State == StatePending) ocr++;
                        else if (d.Passages != null && d.Passages.Count > 0) withText++;
                    }
                    return new IndexProgress
                    {
                        Started = _loaded,
                        Total = _docs.Count + _notReached,
                        OcrPending = ocr,
                        NotReached = _notReached,
                        WithText = withText
                    };
                }
            }
            catch (Exception) { return new IndexProgress(); }
        }

        private static bool SafeOcrPossible()
            // A custom test/provider hook must not crash an otherwise read-only search.
            { try { return OcrPossible(); } catch (Exception) { return false; } }

        private int PendingDocumentsLocked(out string first)
        {
            first = "";
            var n = 0;
            foreach (var d in _docs.Values.OrderBy(d => d.Path, StringComparer.Ordinal))
                if (d.State == StatePending) { if (n == 0) first = d.Path; n++; }
            // The out value names only a file actually marked pending. When the whole count comes
            // from files never reached, it stays "".
            return n + _notReached; // a scan cut short never even reached some files - they count as pending too.
        }

        private void WaitForOcr(TimeSpan budget)
        {
            if (budget <= TimeSpan.Zero) return; // the read said not to wait: whatever OCR has not finished is for later.
            var clock = Stopwatch.StartNew();
            while (true)
            {
                lock (_lock)
                {
                    DrainOcr();
                    if (!_docs.Values.Any(d => d.State == StatePending)) break;
                }
                var left = budget - clock.Elapsed;
                if (left <= TimeSpan.Zero) return;
                // AutoResetEvent releases one waiter per Set and may be set with nothing pending.
                // The loop therefore re-checks the maps after each wake instead of trusting the
                // signal.
                _ocrSignal.WaitOne(left);
            }
        }

        private void QueueOcr()
        {
            bool possible = false, decided = false;
            foreach (var d in _docs.Values.ToList())
            {
                // A file marked scanned is retried once OCR is possible.
                bool table = d.State == "scanned";
                if (d.State != StatePending && !table) continue; // not needing a background page.
                // OcrPossible is called at most once per pass, and never when no document needs
                // OCR.
                if (!decided) { possible = SafeOcrPossible(); decided = true; } // asked once, and only for a page that could use it.
                // Without OCR, a pending file is downgraded to "scanned", so progress stops
                // counting it as in flight. The next pass with OCR available re-queues it.
                if (!possible) { if (d.State == StatePending) d.State = "scanned"; continue; } // say it plainly instead of drawing it forever.
                var key = OcrKey(d);
                if (table) d.State = StatePending;
                var rel = d.Path;
                var size = d.Size;
                // Path, size and mtime are captured now, so the callback describes the file as it
                // was queued, whatever _docs holds by the time it finishes.
                var mtime = d.Mtime;
                BackgroundReader.Enqueue(new BackgroundReader.Job
                {
                    Key = key,
                    Path = FullPathOf(rel),
                    Done = outcome =>
                    {
                        // Done runs on the background reader's thread. It only enqueues and
                        // signals, and _docs is touched only under the lock in DrainOcr.
                        _ocrDone.Enqueue(FromOcr(rel, size, mtime, outcome)); // only the enqueue - the main thread applies it.
                        _ocrSignal.Set();
                    }
                });
            }
        }

        /// <summary>
        /// The key includes size and mtime, so a rewritten file gets a new job instead of matching
        /// the old one.
        /// </summary>
        private string OcrKey(Doc d) => FullPathOf(d.Path) + "|" + d.Size.ToString(CultureInfo.InvariantCulture) + "|" + d.Mtime;

        private static Doc FromOcr(string rel, long size, string mtime, OcrReader.Outcome o)
        {
            var r = new Doc { Path = rel, Size = size, Mtime = mtime };
            switch (o.State)
            {
                case "ok":
                case "ocr":
                case "ocr_partial":
                    r.State = o.State;
                    r.Passages = BuildPassages(o.Text, o.Kind);
                    break;
                case "ocr_unavailable": r.State = "scanned"; break; // retried the next time OCR is there.
                // ocr_failed is not "scanned" or pending, so QueueOcr never picks it up again.
                case "ocr_failed": r.State = "ocr_failed"; break; // durable, so a background read does not OCR it every pass.
                case "too_large": r.State = "too_large"; break;
                default: r.State = "error"; break;
            }
            return r;
        }

        private void DrainOcr()
        {
            bool any = false;
            while (_ocrDone.TryDequeue(out var doc))
            {
                if (!_docs.TryGetValue(doc.Path, out var current)) continue; // gone, or rewritten since: don't put a stale page in.
                // A result for a file whose size or mtime no longer matches is dropped, and the
                // fresh extraction stands.
                if (current.Size != doc.Size || current.Mtime != doc.Mtime) continue;
                _docs[doc.Path] = doc;
                any = true;
            }
            // Bm25 is rebuilt and written once per drain, not once per page.
            if (any) { RebuildBm25(); Persist(); }
        }

        private string FullPathOf(string rel)
            => Path.IsPathRooted(rel) ? rel : Path.Combine(_project, rel.Replace('/', Path.DirectorySeparatorChar));

        private string RelPathOf(string full)
        {
            // The match is on project root plus separator, so a sibling folder like "ProjX" does
            // not pass as inside "Proj". Paths outside the root come back unchanged.
            var prefix = _project.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full.Substring(prefix.Length).Replace('\\', '/') : full;
        }

        internal void EnsureFresh()
        {
            if (!_loaded)
            {
                var shared = LoadFile(IndexFile);
                var user = LoadFile(UserIndexFile); // this machine's own: the same project, the files only it indexes.
                // For a path present in both files, this machine's own row wins.
                foreach (var kv in user) shared[kv.Key] = kv.Value;
                _docs = shared;
                _private = new HashSet<string>(user.Keys, StringComparer.OrdinalIgnoreCase);
                _loaded = true;
                RebuildBm25();
            }
            DrainOcr(); // a background finish is adopted before anyone reads.
            // An unfinished scan retries on the next read - from the cached work, not a restart from zero.
            var now = _clock.UtcNow;
            // Between refreshes, reads are served from memory for RefreshInterval. An incomplete
            // scan skips that wait, so each read continues it.
            if (_lastRefreshUtc != DateTime.MinValue && !_incomplete && now - _lastRefreshUtc < RefreshInterval) return;
            _lastRefreshUtc = now;
            var changed = Refresh();
            QueueOcr(); // scanned files the OCR model can read - never on this thread.
            // QueueOcr runs even when nothing changed, so files marked scanned are retried once
            // OCR becomes possible.
            if (changed) { RebuildBm25(); Persist(); }
        }

        private static Dictionary<string, Doc> LoadFile(string path)
        {
            var m = new Dictionary<string, Doc>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(path)) return m;
                var lines = File.ReadAllLines(path, new UTF8Encoding(false));
                if (lines.Length == 0) return m;
                var header = MiniJson.Deserialize<Header>(lines[0]);
                // A missing or different header version or tokenizer version makes the whole file
                // count as absent, and the next refresh rebuilds it.
                if (header == null || header.V != 1 || header.Tok != 1) return m; // stale: rebuild.
                for (var i = 1; i < lines.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(lines[i])) continue;
                    var doc = MiniJson.Deserialize<Doc>(lines[i]);
                    // One unreadable row discards the whole file rather than keeping a partial
                    // set.
                    if (doc == null || string.IsNullOrEmpty(doc.Path)) return new Dictionary<string, Doc>(StringComparer.OrdinalIgnoreCase);
                    if (doc.Passages == null) doc.Passages = new List<Passage>();
                    m[doc.Path] = doc;
                }
                return m;
            }
            catch (Exception) { return new Dictionary<string, Doc>(StringComparer.OrdinalIgnoreCase); }
        }

        // Walks the whole read surface within a tight budget; keeps whatever it finished; reuses cache rows whose
        // file is unchanged. Returns whether the index changed.
        private bool Refresh()
        {
            // With the share unreachable, _docs, _private and _incomplete stay as they were, and
            // nothing is persisted.
            if (!ShareProbe.IsReachable(_project, 3000)) return false; // gone at read time: keep the cached index, never crash.
            var files = ListFiles();
            var changed = false;
            var next = new Dictionary<string, Doc>(StringComparer.OrdinalIgnoreCase);
            var priv = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var mine = ReadAcl.Readers(_project);
            var sw = Stopwatch.StartNew();
            bool partial = false;
            int notReached = 0;
            foreach (var f in files)
            {
                var rel = RelPathOf(f.FullName);
                var mtime = f.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
                // a file everyone who reads the project may open is built once into the shared index; one they may
                // not goes into this machine's own file.
                if (!ReadAcl.CoversRoot(ReadAcl.Readers(f.FullName), mine)) priv.Add(rel);
                // A row is reused only when both length and last-write ticks match. Either one
                // changing forces a new extraction.
                if (_docs.TryGetValue(rel, out var prev) && prev.Size == f.Length && prev.Mtime == mtime)
                {
                    next[rel] = prev;
                    continue;
                }
                if (sw.Elapsed > RefreshBudget) // never open a file once the budget is spent - a network share or a
                {                               // corrupt file can stall the reader for far longer than the cut-off.
                    partial = true;
                    // A file never seen before that the budget cuts off is not added. It only
                    // raises NotReached, so it shows as pending, not as missing.
                    if (prev != null) next[rel] = prev; else notReached++;
                    continue;
                }
                next[rel] = Extract(f, rel, mtime);
                changed = true;
            }
            // Removals are caught here; they change no row inside the loop.
            if (next.Count != _docs.Count || _docs.Keys.Any(k => !next.ContainsKey(k))) changed = true;
            if (!priv.SetEquals(_private)) changed = true; // a file changed its read access: the split files must be rewritten.
            _docs = next;
            _private = priv;
            _incomplete = partial;
            _notReached = notReached;
            return changed;
        }

        // file enumeration under the file cap: the cap counts what is *visible* - what is *answerable* is the
        // extraction cap below it.
        private List<FileInfo> ListFiles()
        {
            var result = new List<FileInfo>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Paths are deduplicated across roots, so overlapping scope folders do not list a file
            // twice.
            foreach (var root in ScopeFolders(_project) ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(root)) continue;
                var stack = new Stack<string>();
                stack.Push(root);
                // MaxFiles counts supported files listed, not files extracted. Once it is reached,
                // the remaining folders are not walked.
                while (stack.Count > 0 && result.Count < MaxFiles)
                {
                    var dir = stack.Pop();
                    try
                    {
                        foreach (var file in Directory.EnumerateFiles(dir))
                        {
                            if (result.Count >= MaxFiles) break;
                            if (!(IndexTextReader.IsSupported(file) || OcrReader.IsImage(file))) continue; // never note a file just to ignore it later.
                            if (!seen.Add(file)) continue;
                            try { result.Add(new FileInfo(file)); } catch (Exception) { }
                        }
                        foreach (var sub in Directory.EnumerateDirectories(dir))
                        {
                            var name = Path.GetFileName(sub);
                            // Folders starting with "." or "$" are not descended into.
                            if (name.StartsWith(".", StringComparison.Ordinal) || name.StartsWith("$", StringComparison.Ordinal)) continue;
                            stack.Push(sub);
                        }
                    }
                    catch (Exception) { } // an unreadable folder is skipped.
                }
            }
            return result;
        }

        private Doc Extract(FileInfo f, string rel, string mtime)
        {
            Extractions++;
            var d = new Doc { Path = rel, Size = f.Length, Mtime = mtime };
            // Files over 120 MB are never sent to OCR; 20 MB is the separate cap for reading text
            // directly.
            bool ocr = (OcrReader.IsImage(f.FullName) || OcrReader.IsPdf(f.FullName)) && !(f.Length > 120L * 1024 * 1024);
            if (OcrReader.IsImage(f.FullName)) { d.State = ocr ? StatePending : "too_large"; return d; } // a picture is read by OCR only.
            // A non-image over 20 MB is not read here. If OCR may take it, it is queued; otherwise
            // it is marked too_large.
            if (f.Length > 20 * 1024 * 1024) { d.State = ocr ? StatePending : "too_large"; return d; } // picked later by a machine that can.
            var read = OcrReader.IsPdf(f.FullName) ? SourceTextReader.Read(f.FullName)
                : IndexTextReader.Read(f.FullName);
            if (!read.Ok)
            {
                d.State = read.Reason == "scanned" ? (ocr ? StatePending : "scanned")
                    : read.Reason == "unsupported" ? "unsupported"
                    : read.Reason == "too_large" ? "too_large" : "error";
                return d;
            }
            d.State = "ok";
            // BuildPassages is asked for OCR-style page anchors only when the reader reports its
            // text came from OCR.
            d.Passages = BuildPassages(read.Text, read.Kind, read.Reason == "ocr");
            return d;
        }

        // Passage cut: consecutive lines into a window of PassageLines, truncated at PassageChars, never across
        // a page; empty lines dropped, VTT cue headers are never passage text.
        internal static List<Passage> BuildPassages(string text, SourceKind kind, bool ocr = false)
        {
            var result = new List<Passage>();
            var lines = QuoteAnchor.SplitLines(text);
            var window = new List<int>();
            void Flush()
            {
                if (window.Count == 0) return;
                var sb = new StringBuilder();
                foreach (var li in window) { if (sb.Length > 0) sb.Append('\n'); sb.Append(lines[li].Text.Trim()); }
                var t = sb.ToString();
                if (t.Length > PassageChars) t = t.Substring(0, PassageChars);
                // OCR text gets "page N (OCR)" anchors, which PageText's "^page (\d+)" still
                // matches and Snapshot counts as page N.
                result.Add(new Passage { Anchor = ocr ? "page " + lines[window[0]].Page.ToString(CultureInfo.InvariantCulture) + " (OCR)" : QuoteAnchor.AnchorOf(lines, window[0], kind), Text = t });
                window.Clear();
            }
            int currentPage = -1;
            for (var i = 0; i < lines.Count; i++)
            {
                var t = lines[i].Text.Trim();
                if (t.Length == 0) continue;
                // In VTT files, header lines, cue timing lines and bare cue numbers are left out
                // of passage text.
                if (kind == SourceKind.Vtt && (QuoteAnchor.IsVttCue(t) || t.StartsWith("WEBVTT", StringComparison.Ordinal) || t.All(char.IsDigit))) continue;
                // A page change flushes the window, so no passage ever spans two pages, even with
                // fewer than PassageLines lines.
                if (lines[i].Page != currentPage) { Flush(); currentPage = lines[i].Page; }
                window.Add(i);
                if (window.Count == PassageLines) Flush();
            }
            Flush();
            return result;
        }

        private void RebuildBm25()
        {
            var b = new Bm25();
            var pass = new List<(Doc, Passage)>();
            // Ordering by path makes passage numbering, and so Bm25 ids, the same on every rebuild
            // for the same documents.
            foreach (var doc in _docs.Values.OrderBy(d => d.Path, StringComparer.Ordinal))
            {
                foreach (var p in doc.Passages)
                {
                    b.Add(pass.Count.ToString(CultureInfo.InvariantCulture),
                        Path.GetFileNameWithoutExtension(doc.Path) + " " + p.Text);
                    pass.Add((doc, p));
                }
            }
            _bm25 = b;
            _passages = pass;
        }

        // Atomic swap - an interrupted build leaves the old index in place.
        private void Persist()
        {
            var shared = _docs.Values.OrderBy(d => d.Path, StringComparer.Ordinal).ToList();
            WriteIndex(StoragePaths.IndexDir(_project), IndexFile, shared.Where(d => !_private.Contains(d.Path)));
            // the personal file only while something is in it, or while one is still there to replace: with nothing in
            // it, a leftover file is emptied instead of sitting there stale forever.
            var own = shared.Where(d => _private.Contains(d.Path)).ToList();
            // The personal file is written when it has rows, or rewritten empty when it already
            // exists, so a file that went public no longer lingers there.
            if (own.Count > 0 || File.Exists(UserIndexFile)) WriteIndex(UserIndexDir(_project), UserIndexFile, own);
        }

        private void WriteIndex(string dir, string file, IEnumerable<Doc> docs)
        {
            string tmp = null;
            try
            {
                Directory.CreateDirectory(dir);
                var sb = new StringBuilder();
                sb.Append(MiniJson.Serialize(new Header
                {
                    V = 1,
                    Tok = 1,
                    BuiltUtc = DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture)
                })).Append('\n');
                foreach (var d in docs) sb.Append(MiniJson.Serialize(d)).Append('\n');
                // The temp file sits in the target folder, so Replace and Move stay on one volume.
                tmp = Path.Combine(dir, "~index-v1." + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                // File.Replace needs an existing destination; the first write uses Move instead.
                if (File.Exists(file)) File.Replace(tmp, file, null);
                else File.Move(tmp, file);
                // Clearing tmp after a successful swap keeps the finally block from deleting the
                // live index.
                tmp = null;
            }
            catch (Exception) { /* best effort; the previous index stays */ }
            finally
            {
                if (tmp != null) { try { File.Delete(tmp); } catch (Exception) { } }
            }
        }

        // ~200 characters around the match when one is there, else the passage head.
        private static string Snippet(string text, List<string> matchedTokens)
        {
            if (text.Length <= SnippetChars) return text;
            var stems = new HashSet<string>(matchedTokens.SelectMany(HebrewText.Stems), StringComparer.Ordinal);
            var matchAt = 0;
            var scan = 0;
            while (scan < text.Length)
            {
                while (scan < text.Length && char.IsWhiteSpace(text[scan])) scan++;
                var s = scan;
                while (scan < text.Length && !char.IsWhiteSpace(text[scan])) scan++;
                // This is reached only after trailing whitespace, when scan equals the length, so
                // the loop still ends.
                if (scan <= s) continue;
                foreach (var t in HebrewText.Tokenize(text.Substring(s, scan - s)))
                    if (HebrewText.Stems(t).Overlaps(stems)) { matchAt = s; scan = text.Length; break; }
            }
            // The window opens 50 characters before the match and is clamped to fit. For example,
            // in a 600-character text with a match at 580, it starts at min(530, 400) = 400. With
            // no match it starts at 0.
            var start = Math.Max(0, Math.Min(matchAt - 50, text.Length - SnippetChars));
            return text.Substring(start, SnippetChars);
        }
    }
}
