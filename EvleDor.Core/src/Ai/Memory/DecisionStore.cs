/*
 * Keeps one project's decisions as files in a shared directory, caches them by file name, and
 * answers subject lookups and text searches. Refresh loads only file names it has not seen before.
 * A version counter, bumped for each newly cached file, tells Find when to rebuild its BM25 index.
 * Write validates a draft and writes it through a temp file and a rename. It then reads the file
 * back to confirm it verifies and adds it to the cache. All cache and index state is guarded by
 * one lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Index;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Memory
{
    internal sealed class DecisionStore : IDecisionStore
    {
        internal const int MaxQuoteChars = 2000;
        internal const int MinQuoteTokens = 2;
        internal const int MinQuoteLetters = 6;
        private const int MaxIdAttempts = 5;

        private readonly string _project;
        private readonly IClock _clock;
        private readonly string _author;
        private readonly object _lock = new object();

        /// <summary>
        /// Keyed by file name. A null value marks a file that failed to parse; it stays cached so
        /// it is not parsed again, and it keeps being counted as ignored. A name once cached is
        /// never read again or removed.
        /// </summary>
        private readonly Dictionary<string, StoredDecision> _cache =
            new Dictionary<string, StoredDecision>(StringComparer.Ordinal);
        /// <summary>
        /// _version grows with each file added to the cache, and the index is rebuilt whenever
        /// _bm25Version differs from it. _bm25Docs holds the indexed records, and a hit's Doc is an
        /// index into that list.
        /// </summary>
        private int _version;
        private int _bm25Version = -1;
        private Bm25 _bm25;
        private List<StoredDecision> _bm25Docs = new List<StoredDecision>();

        /// <summary>
        /// Set only when a Refresh scan completes. It counts files whose names are not decision
        /// names plus files that failed to parse. Files that could not be read are not counted.
        /// </summary>
        internal int IgnoredFileCount { get; private set; }
        /// <summary>
        /// Replaceable share check. Write calls it just before writing, and again after a write
        /// error to tell an offline share from other failures.
        /// </summary>
        internal Func<string, bool> Probe = p => ShareProbe.IsReachable(p, 3000);
        /// <summary>
        /// When false, Refresh does nothing and Write fails with memory.share_offline.
        /// </summary>
        internal bool Reachable { get; set; } = true;
        internal double? MinCoverage { get; set; }
        internal bool UseDates { get; set; } = true;
        internal bool UseEquivalents { get; set; } = true;
        internal bool UseAttributes { get; set; } = true;

        internal DecisionStore(string project, IClock clock, string author)
        {
            _project = project ?? "";
            _clock = clock;
            _author = DecisionFile.OneLine(author);
        }

        private string Dir { get { return StoragePaths.DecisionsDir(_project); } }

        /// <summary>
        /// The message is the localized text for the code; detail carries the specific reason.
        /// </summary>
        private static Result<DecisionRecord> Fail(string code, string detail = null)
        {
            return Result<DecisionRecord>.Failure(code, L.T(MemoryCodesK.KeyOf(code)), detail);
        }

        /// <summary>
        /// Any exception ends the scan quietly and leaves IgnoredFileCount as it was.
        /// </summary>
        internal void Refresh()
        {
            if (_project.Length == 0 || !Reachable) return;
            lock (_lock)
            {
                try
                {
                    if (!Directory.Exists(Dir)) return;
                    int ignoredNow = 0;
                    foreach (string full in Directory.EnumerateFiles(Dir))
                    {
                        string name = Path.GetFileName(full);
                        if (!DecisionFile.IsCandidateName(name)) { ignoredNow++; continue; }

                        StoredDecision cached;
                        if (_cache.TryGetValue(name, out cached))
                        {
                            if (cached == null) ignoredNow++;
                            continue;
                        }

                        string text;
                        // An unreadable file is skipped without being cached, so the next Refresh
                        // tries it again.
                        try { text = ReadShared(full); }
                        catch (IOException) { continue; }
                        catch (UnauthorizedAccessException) { continue; }

                        StoredDecision rec;
                        if (DecisionFile.TryParse(name, text, out rec)) _cache[name] = rec;
                        else { _cache[name] = null; ignoredNow++; }
                        _version++;
                    }
                    IgnoredFileCount = ignoredNow;
                }
                catch (Exception) { }
            }
        }

        private static string ReadShared(string path)
        {
            byte[] bytes = SourceTextReader.ReadAllShared(path);
            // No BOM is emitted, and invalid bytes are replaced rather than thrown on. A leading
            // BOM stays in the string, and TryParse strips it.
            return new UTF8Encoding(false, false).GetString(bytes);
        }

        private List<StoredDecision> AllRecords()
        {
            return _cache.Values.Where(v => v != null).Select(v => v).ToList();
        }

        /// <summary>
        /// Only verified records with a well-formed Supersedes id count, so an unverified file
        /// cannot hide another record.
        /// </summary>
        private static HashSet<string> SupersededIds(List<StoredDecision> all)
        {
            var s = new HashSet<string>(StringComparer.Ordinal);
            foreach (StoredDecision d in all)
                if (d.Verified && DecisionFile.IsId(d.Supersedes)) s.Add(d.Supersedes);
            return s;
        }

        private DecisionRecord ToRecord(StoredDecision d, List<StoredDecision> all, HashSet<string> superseded)
        {
            // A record is flagged ambiguous if it supersedes something, or if another record with
            // a different id shares its subject key, whether that record is superseded or not.
            string key = HebrewText.SubjectKey(d.Subject);
            bool ambiguous = !string.IsNullOrEmpty(d.Supersedes) ||
                             all.Any(o => !ReferenceEquals(o, d) && o.Id != d.Id &&
                                          HebrewText.SubjectKey(o.Subject) == key);
            return d.ToRecord(superseded.Contains(d.Id) ? "superseded" : "active", ambiguous);
        }

        /// <summary>
        /// Returns every non-superseded record whose subject key equals the given one, newest
        /// Created first, then by id descending. Created is stored as the round-trip form of a UTC
        /// instant, so ordinal order follows time. An empty key or any exception gives an empty
        /// list.
        /// </summary>
        public IReadOnlyList<DecisionRecord> OnSubject(string subject)
        {
            try
            {
                Refresh();
                lock (_lock)
                {
                    List<StoredDecision> all = AllRecords();
                    HashSet<string> sup = SupersededIds(all);
                    string key = HebrewText.SubjectKey(subject);
                    if (key.Length == 0) return new List<DecisionRecord>();
                    return all.Where(d => !sup.Contains(d.Id) && HebrewText.SubjectKey(d.Subject) == key)
                              .OrderByDescending(d => d.Created, StringComparer.Ordinal)
                              .ThenByDescending(d => d.Id, StringComparer.Ordinal)
                              .Select(d => ToRecord(d, all, sup))
                              .ToList();
                }
            }
            catch (Exception) { return new List<DecisionRecord>(); }
        }

        public IReadOnlyList<DecisionRecord> Find(string query, int max)
        {
            try
            {
                if (max <= 0 || string.IsNullOrWhiteSpace(query)) return new List<DecisionRecord>();
                Refresh();
                lock (_lock)
                {
                    List<StoredDecision> all = AllRecords();
                    HashSet<string> sup = SupersededIds(all);

                    // Only non-superseded records are indexed, in file-name order, so a given set
                    // of records always gets the same indexes. The subject appears twice in the
                    // first text, which weights it above the quote and source.
                    if (_bm25 == null || _bm25Version != _version)
                    {
                        _bm25Docs = all.Where(d => !sup.Contains(d.Id))
                                       .OrderBy(d => d.FileName, StringComparer.Ordinal)
                                       .ToList();
                        _bm25 = new Bm25();
                        for (int i = 0; i < _bm25Docs.Count; i++)
                        {
                            StoredDecision d = _bm25Docs[i];
                            _bm25.Add(i.ToString(CultureInfo.InvariantCulture),
                                      d.Subject + " " + d.Subject + " " + d.Quote + " " + d.Source,
                                      d.Subject + " " + d.Quote);
                        }
                        _bm25Version = _version;
                    }

                    // The coverage gate is MinCoverage when set, otherwise the index default.
                    double gate = MinCoverage ?? Bm25.DefaultMinCoverage;
                    _bm25.UseEquivalents = UseEquivalents;
                    _bm25.UseAttributes = UseAttributes;

                    string rest = query;
                    // DateRefs.Find pulls the date references out of the query and puts the
                    // remaining words in rest. With dates off, rest stays the full query.
                    List<DateRef> dates = UseDates ? DateRefs.Find(query, out rest)
                                                   : new List<DateRef>();
                    if (dates.Count == 0)
                        return _bm25.Search(query, max, gate)
                                    .Select(h => ToRecord(_bm25Docs[h.Doc], all, sup))
                                    .ToList();

                    // Date matches come first, in ByDate order. Text hits on the remaining words
                    // follow, without duplicates, and the list is cut to max.
                    var picked = new List<int>();
                    foreach (int i in ByDate(dates, rest, gate))
                        if (!picked.Contains(i)) picked.Add(i);
                    foreach (Bm25.Hit h in _bm25.Search(rest, max, gate))
                        if (!picked.Contains(h.Doc)) picked.Add(h.Doc);
                    return picked.Take(max)
                                 .Select(i => ToRecord(_bm25Docs[i], all, sup))
                                 .ToList();
                }
            }
            catch (Exception) { return new List<DecisionRecord>(); }
        }

        /// <summary>
        /// A record's dates are those found in its source name plus its own Date field, each added
        /// once.
        /// </summary>
        private static List<DateRef> RecordDates(StoredDecision d)
        {
            List<DateRef> dates = DateRefs.Find(d.Source);
            DateRef? own = DateRefs.FromIsoDate(d.Date);
            if (own != null && !dates.Contains(own.Value)) dates.Add(own.Value);
            return dates;
        }

        /// <summary>
        /// Picks every indexed record with a date matching any query date. If the rest of the query
        /// has content words and the gate is above zero, a record stays only if an ungated search
        /// of the rest finds it. Order is by score descending (zero when not found), then newer
        /// Created, then index.
        /// </summary>
        private IEnumerable<int> ByDate(List<DateRef> dates, string rest, double gate)
        {
            var hit = new List<int>();
            for (int i = 0; i < _bm25Docs.Count; i++)
            {
                List<DateRef> recDates = RecordDates(_bm25Docs[i]);
                if (recDates.Any(r => dates.Any(q => q.Matches(r)))) hit.Add(i);
            }
            if (hit.Count == 0) return hit;

            var scored = _bm25.Search(rest, int.MaxValue, 0).ToDictionary(h => h.Doc, h => h);
            if (HebrewText.ContentTokens(rest).Count > 0 && gate > 0)
                hit = hit.Where(i => scored.ContainsKey(i)).ToList();

            return hit.OrderByDescending(i =>
                         { Bm25.Hit h; return scored.TryGetValue(i, out h) ? h.Score : 0.0; })
                      .ThenByDescending(i => _bm25Docs[i].Created, StringComparer.Ordinal)
                      .ThenBy(i => i);
        }

        /// <summary>
        /// Any exception from WriteCore becomes memory.write_failed with the exception type name as
        /// detail.
        /// </summary>
        public Result<DecisionRecord> Write(DecisionDraft draft)
        {
            try { return WriteCore(draft); }
            catch (Exception ex) { return Fail("memory.write_failed", ex.GetType().Name); }
        }

        private Result<DecisionRecord> WriteCore(DecisionDraft draft)
        {
            if (draft == null) return Fail("memory.no_subject", "null_draft");
            if (string.IsNullOrWhiteSpace(_project)) return Fail("memory.no_project", null);

            string subject = (draft.Subject ?? "").Trim();
            if (subject.Length == 0) return Fail("memory.no_subject", null);

            if (ProductFeedbackGuard.IsAboutProduct(subject, draft.Quote))
                return Fail("memory.product_feedback", null);

            if (!Reachable) return Fail("memory.share_offline", "offline_at_open");

            if (!DecisionApprovals.TryConsume(draft, _clock))
                return Fail("memory.not_approved", null);

            string quote = (draft.Quote ?? "").Trim();
            if (quote.Length > MaxQuoteChars) return Fail("memory.quote_not_anchored", "too_long");
            if (!QuoteShapeOk(quote)) return Fail("memory.quote_not_anchored", "too_short");

            // The quote must appear in the draft's SourceText. When SourcePath is given, the quote
            // must also appear in that file. The file's text, kind and name then replace the
            // defaults: line kind and the name 'conversation'.
            if (!QuoteAnchor.Verify(quote, draft.SourceText))
                return Fail("memory.quote_not_anchored", "not_in_source_text");

            string text = draft.SourceText ?? "";
            SourceKind kind = SourceKind.Lines;
            string sourceName = "conversation";
            if (!string.IsNullOrWhiteSpace(draft.SourcePath))
            {
                SourceText read = SourceTextReader.Read(draft.SourcePath);
                if (!read.Ok) return Fail("memory.quote_not_anchored", "source_unreadable");
                if (!QuoteAnchor.Verify(quote, read.Text))
                    return Fail("memory.quote_not_anchored", "not_in_source_file");
                text = read.Text;
                kind = read.Kind;
                sourceName = Path.GetFileName(draft.SourcePath);
            }

            IReadOnlyList<string> secretKeys = KeyPatternFilter.Find(subject + "\n" + quote);
            if (secretKeys.Count > 0)
                return Fail("memory.secret_in_text", string.Join(",", secretKeys));

            // Supersede rules: if active decisions exist on this subject, Supersedes must name one
            // of them. If none exist, a given Supersedes must name some verified, non-superseded
            // record on any subject. The detail 'count=N' reports how many active decisions exist.
            string supersedes = (draft.Supersedes ?? "").Trim();
            if (supersedes.Length > 0 && !DecisionFile.IsId(supersedes))
                return Fail("memory.needs_supersedes", "bad_id");

            IReadOnlyList<DecisionRecord> active = OnSubject(subject);
            if (active.Count > 0)
            {
                if (supersedes.Length == 0 || !active.Any(r => r.Id == supersedes))
                    return Fail("memory.needs_supersedes", "count=" + active.Count.ToString(CultureInfo.InvariantCulture));
            }
            else if (supersedes.Length > 0)
            {
                bool valid;
                lock (_lock)
                {
                    List<StoredDecision> all = AllRecords();
                    HashSet<string> sup = SupersededIds(all);
                    valid = all.Any(d => d.Id == supersedes && d.Verified && !sup.Contains(d.Id));
                }
                if (!valid) return Fail("memory.needs_supersedes", "unknown_id");
            }

            string anchor = QuoteAnchor.ComputeAnchor(quote, text, kind);

            if (!Probe(_project)) return Fail("memory.share_offline", null);

            // The id and Date use the local calendar day, while Created is the UTC instant in
            // round-trip form.
            DateTime nowUtc = _clock.UtcNow;
            DateTime local = TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc), TimeZoneInfo.Local);
            string date = local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            var record = new StoredDecision
            {
                Date = date,
                Author = _author,
                Source = sourceName,
                Anchor = anchor,
                Supersedes = supersedes,
                Status = "active",
                Subject = subject,
                Created = DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture),
                Quote = quote,
            };

            string finalPath = "";
            string tempFull = null;
            try
            {
                Directory.CreateDirectory(Dir);
                int attempt = 0;
                while (true)
                {
                    // Each attempt gets a fresh id. The temp name starts with '~' and ends in
                    // '.tmp', so IsCandidateName rejects it and Refresh never parses it. CreateNew
                    // never overwrites an existing file, and Flush(true) pushes the bytes to disk
                    // before the rename.
                    record.Id = DecisionFile.NewId(date);
                    byte[] content = new UTF8Encoding(false).GetBytes(DecisionFile.Format(record));

                    tempFull = Path.Combine(Dir, "~" + record.Id + "." + Guid.NewGuid().ToString("N") + ".tmp");
                    using (var fs = new FileStream(tempFull, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        fs.Write(content, 0, content.Length);
                        fs.Flush(true);
                    }

                    finalPath = Path.Combine(Dir, record.Id + ".md");
                    try
                    {
                        // File.Move throws IOException when the target exists. On that collision
                        // the temp file is deleted and a new id is tried. ++attempt runs only when
                        // the target exists, so the fifth collision makes attempt reach 5 and the
                        // exception escapes to the outer catch.
                        File.Move(tempFull, finalPath);
                        tempFull = null;
                        break;
                    }
                    catch (IOException) when (File.Exists(finalPath) && ++attempt < MaxIdAttempts)
                    {
                        TryDelete(tempFull);
                        tempFull = null;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // After an IO or access error, any temp file is deleted and the share is probed
                // again: reachable gives write_failed, unreachable gives share_offline. Other
                // exception types reach Write's catch.
                if (tempFull != null) TryDelete(tempFull);
                return Probe(_project)
                    ? Fail("memory.write_failed", ex.GetType().Name)
                    : Fail("memory.share_offline", ex.GetType().Name);
            }

            StoredDecision reread;
            try
            {
                // Requiring Verified on the re-read file confirms both the stored hash and the
                // id-to-name match. The name passed in equals the cache key Refresh would use.
                if (!DecisionFile.TryParse(record.Id + ".md", ReadShared(finalPath), out reread)
                    || !reread.Verified)
                    return Fail("memory.write_failed", "read_back");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return Fail("memory.write_failed", "read_back_" + ex.GetType().Name);
            }

            DecisionRecord result;
            List<StoredDecision> allNow;
            HashSet<string> supNow;
            lock (_lock)
            {
                // Bumping _version makes the next Find rebuild the index with the new record.
                _cache[reread.FileName] = reread;
                _version++;

                allNow = AllRecords();
                supNow = SupersededIds(allNow);
                result = ToRecord(reread, allNow, supNow);
            }
            // The view is written outside the lock, from the snapshot taken inside it.
            DecisionView.Write(_project, allNow, supNow);
            result.HadEarlier = !string.IsNullOrEmpty(result.Supersedes);
            return Result<DecisionRecord>.Success(result);
        }

        private static void TryDelete(string path)
        {
            try { File.Delete(path); } catch (Exception) { }
        }

        /// <summary>
        /// Works on the normalized quote, splitting it at spaces. It counts tokens that hold at
        /// least one letter or digit, and totals those characters. If normalization leaves 'ok go'
        /// unchanged, that gives 2 tokens and 4 characters, under 6, so it is rejected. 'use red
        /// paint' gives 3 tokens and 11 characters, so it is accepted.
        /// </summary>
        internal static bool QuoteShapeOk(string q)
        {
            string t = QuoteAnchor.Norm(q);
            if (t.Length == 0) return false;
            int tokens = 0, letters = 0;
            foreach (string raw in t.Split(new[] { ' ' }))
            {
                int len = 0;
                foreach (char c in raw) if (char.IsLetterOrDigit(c)) len++;
                if (len > 0) tokens++;
                letters += len;
            }
            return tokens >= MinQuoteTokens && letters >= MinQuoteLetters;
        }
    }
}
