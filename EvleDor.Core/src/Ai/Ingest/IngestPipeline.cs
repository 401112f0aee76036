using System;
using System.Collections.Generic;
using System.IO;
using EvleDor.Core.Ai.Model;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Ingest
{
    /// <summary>
    /// Indexes a folder into a self-contained "mini-RAG", offline and with no COM or 3rd-party
    /// parser (ADR-002): pdf → <see cref="MiniPdf"/> (ADR-005 classifies each page <c>ExtractedText</c>/
    /// <c>NeedsOcr</c>/<c>Skipped</c>), docx/xlsx/pptx → <c>MiniDocx</c>/<c>MiniXlsx</c>/<c>MiniPptx</c>.
    /// <para><b>Resumable + incremental (ADR-004):</b> the registry keys each document by its
    /// content hash. A second run skips unchanged files; a document whose stored extraction
    /// predates the current <see cref="GateVersion"/> is re-extracted with the current gate.</para>
    ///
    /// <para><b>Atomicity:</b> a document's chunks are appended to its chunk file and
    /// SAVED <i>before</i> the registry gains its entry. If the chunk-file write fails, the
    /// document is NOT registered, so the next run retries it — the old order (registry first,
    /// chunks second) could leave a registered document with no chunk file, which every later run
    /// skipped as already-indexed: permanent, silent index loss.</para>
    /// </summary>
    public sealed class IngestPipeline
    {
        /// <summary>The current chunk-gate version. Documents extracted under an older gate are
        /// re-extracted on the next run.</summary>
        public const int GateVersion = 1;

        private readonly AiStore _store;

        public IngestPipeline(AiStore store)
        {
            _store = store;
        }

        /// <summary>Ingests <paramref name="filePaths"/> (files; the caller expands folders). Every
        /// per-file failure is recorded and skipped — the run never aborts. Returns counts for the
        /// UI/log.</summary>
        public Result<IngestSummary> Ingest(
            IReadOnlyList<string> filePaths,
            Action<int, int>? progress = null,
            System.Threading.CancellationToken cancel = default)
        {
            var summary = new IngestSummary();

            try
            {
                var registry = _store.LoadRegistry();

                // 1) Keep only the supported formats.
                var candidates = new List<string>();
                foreach (var f in filePaths)
                {
                    if (!Supported.Contains(Path.GetExtension(f))) continue;
                    candidates.Add(f);
                }

                int total = candidates.Count;
                int done = 0;
                progress?.Invoke(done, total);

                var seenThisRun = new List<AiDocEntry>();

                foreach (var file in candidates)
                {
                    if (cancel.IsCancellationRequested) { summary.Cancelled = true; break; }

                    ProcessOne(file, registry, summary, seenThisRun);

                    done++;
                    progress?.Invoke(done, total);
                }

                // Revision guess over everything known (this run + previously indexed).
                summary.RevisionsSuperseded += GuessRevisionChains(registry);

                _store.SaveRegistry(registry);

                VsLog.Write(
                    $"ai.ingest: docs={summary.DocumentsProcessed} skipped={summary.DocumentsSkipped} " +
                    $"chunkWriteFailed={summary.DocumentsChunkWriteFailed} " +
                    $"pages(extracted={summary.PagesExtracted},needsOcr={summary.PagesNeedOcr},skipped={summary.PagesSkipped}) " +
                    $"chunks={summary.ChunksTotal} candidate={summary.ChunksCandidate} opUnsafe={summary.ChunksOperatorUnsafe} " +
                    $"superseded={summary.RevisionsSuperseded} cancelled={summary.Cancelled}");

                return Result<IngestSummary>.Success(summary);
            }
            catch (Exception ex)
            {
                VsLog.Exception("IngestPipeline.Ingest", ex);
                // Carry a capped failure reason: this is a whole-run fault, not a per-file skip.
                return Result<IngestSummary>.Failure("ai.ingestFailed", "טחינת המסמכים נכשלה.",
                    IngestReason.Of(ex));
            }
        }

        // ---------------- per-file ----------------

        private void ProcessOne(string path, AiRegistry registry, IngestSummary summary, List<AiDocEntry> seenThisRun)
        {
            // First read — failures here (a transient lock, a cloud-sync hydration, momentary AV)
            // must NOT permanently skip a file: one retry after a short pause, then a capped skip
            // REASON, never an abort.
            byte[] bytes = ReadWithRetry(path, out string? failReason);
            if (bytes == null)
            {
                summary.DocumentsSkipped++;
                VsLog.Write(
                    "ai.ingest: skip locked/unreadable file (" + failReason + ")");
                return;
            }

            string hash = Ids.DocumentContentHash(bytes);

            // Already known (possibly under another path) and extracted with the CURRENT gate →
            // just ensure this path is recorded, then skip.
            AiDocEntry? existing = registry.Documents.Find(d => d.ContentHash == hash);

            // A stale extraction (any GateVersion < current) → treat as new: re-extract with the
            // CURRENT gate. Purge the stale entry + its pages.
            AiDocEntry? stale = null;
            if (existing != null && existing.GateVersion < GateVersion)
            {
                stale = existing;
                // Removing the stale entry before re-extraction means the document stays
                // unregistered if the chunk write fails below, so the next run retries it under
                // the current gate.
                registry.Documents.Remove(existing);
                registry.Pages.RemoveAll(p => p.DocHash == hash);
                // A stale entry could already be in seenThisRun when the same content appears
                // under a second path in this run; removing it keeps the list free of a purged
                // entry.
                seenThisRun.Remove(existing);
                existing = null;
            }

            if (existing != null)
            {
                if (!existing.Paths.Exists(pp => string.Equals(pp, path, StringComparison.OrdinalIgnoreCase)))
                    existing.Paths.Add(path);
                if (!seenThisRun.Contains(existing)) seenThisRun.Add(existing);
                summary.DocumentsProcessed++; // counted as "handled"; chunks unchanged
                return;
            }

            string ext = Path.GetExtension(path).ToLowerInvariant();
            var entry = new AiDocEntry
            {
                ContentHash = hash,
                Paths = { path },
                FirstSeenUtc = DateTimeOffset.UtcNow,
                Kind = ext.TrimStart('.'),
                GateVersion = GateVersion
            };
            if (stale != null)
            {
                // A stale re-index keeps its first-seen time, revision link, superseded flag and
                // all known paths, so the gate bump changes only the extracted text and pages.
                entry.FirstSeenUtc = stale.FirstSeenUtc;   // a re-index never shows as newly seen
                entry.RevisionOf = stale.RevisionOf;
                entry.Superseded = stale.Superseded;
                foreach (var p in stale.Paths)
                    if (!entry.Paths.Exists(pp => string.Equals(pp, p, StringComparison.OrdinalIgnoreCase)))
                        entry.Paths.Add(p);
            }

            var pages = new List<AiPageRecord>();
            var chunkFile = new AiChunkFile { DocHash = hash };
            // The counter is shared by every page of the document, so each page's chunks continue
            // the numbering: a PDF whose first two kept pages hold 10 and 4 lines gives the third
            // page a start of 15.
            int globalLine = 1; // 1-based line number across this document (stable citation anchor)

            switch (ext)
            {
                case ".pdf":
                    // An extension outside these four cases leaves chunkFile empty, yet the
                    // document is still registered; only Supported keeps such files out of this
                    // path.
                    ExtractPdf(bytes, hash, entry, pages, chunkFile, summary, ref globalLine);
                    break;
                case ".docx":
                    ExtractDocx(bytes, hash, entry, pages, chunkFile, summary, ref globalLine);
                    break;
                case ".xlsx":
                    ExtractXlsx(bytes, hash, entry, pages, chunkFile, summary, ref globalLine);
                    break;
                case ".pptx":
                    ExtractPptx(bytes, hash, entry, pages, chunkFile, summary, ref globalLine);
                    break;
            }

            // Chunks first, THEN the registry entry: a chunk-file write failure must leave the
            // document unregistered so the next run retries it — never registered-but-chunkless,
            // which every later run treated as done (permanent silent index loss).
            var saveChunks = _store.SaveChunks(chunkFile);
            // On failure nothing is added to registry.Documents or Pages, so the collected pages
            // are dropped along with the entry and the next run rebuilds both.
            if (!saveChunks.Ok)
            {
                summary.DocumentsChunkWriteFailed++;
                VsLog.Write($"ai.ingest: chunk-file write FAILED for a {ext.TrimStart('.')} doc " +
                    $"({saveChunks.ErrorCode}) — document not registered");
                return;
            }

            registry.Documents.Add(entry);
            registry.Pages.AddRange(pages);
            seenThisRun.Add(entry);
            summary.DocumentsProcessed++;
            summary.ChunksTotal += chunkFile.Chunks.Count;
            foreach (var c in chunkFile.Chunks)
            {
                if (c.IsCandidate) summary.ChunksCandidate++;
                if (c.OperatorUnsafe) summary.ChunksOperatorUnsafe++;
            }
        }

        // ---------------- pdf ----------------

        private void ExtractPdf(
            byte[] bytes, string hash, AiDocEntry entry, List<AiPageRecord> pages,
            AiChunkFile chunkFile, IngestSummary summary, ref int globalLine)
        {
            MiniPdf.PdfResult res = MiniPdf.Extract(bytes);
            // An encrypted PDF records one Skipped page at index 0 even when the parser returned
            // page text, so its pages never reach the chunker.
            if (res.FatalReason == "encrypted")
            {
                entry.PageCount = 0;
                pages.Add(new AiPageRecord { DocHash = hash, PageIndex = 0, State = AiPageState.Skipped, Reason = "encrypted" });
                summary.PagesSkipped++;
                return;
            }
            // A fatal reason with some pages recovered falls through and indexes what was read;
            // only a fatal reason with no pages at all is a whole-document skip.
            if (res.FatalReason != null && res.Pages.Count == 0)
            {
                entry.PageCount = 0;
                pages.Add(new AiPageRecord { DocHash = hash, PageIndex = 0, State = AiPageState.Skipped, Reason = res.FatalReason });
                summary.PagesSkipped++;
                return;
            }

            entry.PageCount = res.PageCount;

            foreach (MiniPdf.PdfPageText pg in res.Pages)
            {
                AiPageState state = MapVerdict(pg.Verdict);
                pages.Add(new AiPageRecord
                {
                    DocHash = hash,
                    PageIndex = pg.PageIndex,
                    State = state,
                    Reason = pg.Reason,
                    GlyphCount = pg.GlyphCount,
                    GarbageRatio = Math.Round(pg.GarbageRatio, 3)
                });
                CountPage(state, summary);

                if (state == AiPageState.ExtractedText || state == AiPageState.Ocrd)
                {
                    if (pg.Lines.Count > 0)
                    {
                        System.Collections.Generic.List<AiChunk> pageChunks = Chunker.ChunkPage(hash, pg.PageIndex, pg.Lines, globalLine, false);
                        chunkFile.Chunks.AddRange(pageChunks);
                        // Only pages that produced chunks advance the line counter; NeedsOcr and
                        // Skipped pages add no lines.
                        globalLine += pg.Lines.Count;
                    }
                }
            }
        }

        // ---------------- docx ----------------

        private void ExtractDocx(
            byte[] bytes, string hash, AiDocEntry entry, List<AiPageRecord> pages,
            AiChunkFile chunkFile, IngestSummary summary, ref int globalLine)
        {
            MiniDocx.DocxResult res = MiniDocx.Extract(bytes);
            // A docx has no page layout here, so the whole body counts as page 0, including when
            // extraction fails below.
            entry.PageCount = 1;

            if (!res.Ok || res.Lines.Count == 0)
            {
                pages.Add(new AiPageRecord { DocHash = hash, PageIndex = 0, State = AiPageState.Skipped, Reason = res.Reason ?? "empty" });
                summary.PagesSkipped++;
                return;
            }

            int glyphs = CountGlyphs(res.Lines);
            pages.Add(new AiPageRecord { DocHash = hash, PageIndex = 0, State = AiPageState.ExtractedText, GlyphCount = glyphs });
            summary.PagesExtracted++;

            System.Collections.Generic.List<AiChunk> chunks = Chunker.ChunkPage(hash, 0, res.Lines, globalLine, true);
            chunkFile.Chunks.AddRange(chunks);
            globalLine += res.Lines.Count;
        }

        // ---------------- xlsx ----------------

        private void ExtractXlsx(
            byte[] bytes, string hash, AiDocEntry entry, List<AiPageRecord> pages,
            AiChunkFile chunkFile, IngestSummary summary, ref int globalLine)
        {
            MiniXlsx.XlsxResult res = MiniXlsx.Extract(bytes);
            if (!res.Ok || res.Sheets.Count == 0)
            {
                entry.PageCount = 0;
                pages.Add(new AiPageRecord { DocHash = hash, PageIndex = 0, State = AiPageState.Skipped, Reason = res.Reason ?? "empty" });
                summary.PagesSkipped++;
                return;
            }

            entry.PageCount = res.Sheets.Count;

            for (int s = 0; s < res.Sheets.Count; s++)
            {
                MiniXlsx.XlsxSheet sheet = res.Sheets[s];
                int glyphs = CountGlyphs(sheet.Rows);

                // A sheet whose rows hold only empty strings has zero glyphs and is recorded as
                // Skipped rather than chunked.
                AiPageState state = glyphs > 0 ? AiPageState.ExtractedText : AiPageState.Skipped;
                pages.Add(new AiPageRecord
                {
                    DocHash = hash,
                    PageIndex = s,
                    State = state,
                    Reason = state == AiPageState.Skipped ? "empty-sheet" : null,
                    GlyphCount = glyphs
                });
                CountPage(state, summary);

                if (state == AiPageState.ExtractedText)
                {
                    System.Collections.Generic.List<AiChunk> chunks =
                        Chunker.ChunkPage(hash, s, sheet.Rows, globalLine, true);
                    chunkFile.Chunks.AddRange(chunks);
                    globalLine += sheet.Rows.Count;
                }
            }
        }

        // ---------------- pptx ----------------

        private void ExtractPptx(
            byte[] bytes, string hash, AiDocEntry entry, List<AiPageRecord> pages,
            AiChunkFile chunkFile, IngestSummary summary, ref int globalLine)
        {
            Readers.MiniPptx.PptxResult res = Readers.MiniPptx.Extract(bytes);
            if (!res.Ok || res.Slides.Count == 0)
            {
                entry.PageCount = 0;
                pages.Add(new AiPageRecord { DocHash = hash, PageIndex = 0, State = AiPageState.Skipped, Reason = res.Reason ?? "empty" });
                summary.PagesSkipped++;
                return;
            }
            entry.PageCount = res.Slides.Count;

            for (int s = 0; s < res.Slides.Count; s++)
            {
                System.Collections.Generic.List<string> lines = Readers.MiniPptx.SlideLines(res.Slides[s]);
                int glyphs = CountGlyphs(lines);
                AiPageState state = glyphs > 0 ? AiPageState.ExtractedText : AiPageState.Skipped;
                pages.Add(new AiPageRecord
                {
                    DocHash = hash,
                    PageIndex = s,
                    State = state,
                    Reason = state == AiPageState.Skipped ? "empty-slide" : null,
                    GlyphCount = glyphs
                });
                CountPage(state, summary);

                if (state == AiPageState.ExtractedText)
                {
                    chunkFile.Chunks.AddRange(Chunker.ChunkPage(hash, s, lines, globalLine, true));
                    globalLine += lines.Count;
                }
            }
        }

        // ---------------- heuristics ----------------

        /// <summary>
        /// Chains among all registry documents whose filenames are ≥80% alike (Levenshtein on the
        /// normalized stem): the document with the EARLIER modified date is marked
        /// <c>Superseded</c> and linked <c>RevisionOf</c> → the other. <b>Never</b> auto-deletes
        /// anything (ADR-001) — it only flags, so retrieval can demote superseded revisions.
        /// Returns how many documents were newly marked superseded. Public static so tests can
        /// drive it directly.
        /// </summary>
        public static int GuessRevisionChains(AiRegistry registry)
        {
            int marked = 0;
            var docs = registry.Documents;
            // Every pair is compared once, O(n²) over the whole registry, and this runs after
            // every ingest including previously indexed documents.
            for (int i = 0; i < docs.Count; i++)
            {
                for (int j = i + 1; j < docs.Count; j++)
                {
                    AiDocEntry a = docs[i], b = docs[j];
                    // Two entries with equal hashes are skipped so a document is never linked to
                    // itself.
                    if (a.ContentHash == b.ContentHash) continue;

                    string stemA = StemOf(a), stemB = StemOf(b);
                    // A name made only of digits and separators normalizes to empty and is
                    // excluded, so files like "2023-01.pdf" never chain together.
                    if (stemA.Length == 0 || stemB.Length == 0) continue;

                    double sim = NameSimilarity(stemA, stemB);
                    // Example: stems "budgetplan" and "budgetplans" differ by 1 edit over max
                    // length 11, similarity 0.909, so they chain; "report" vs "reports" gives 1 −
                    // 1/7 = 0.857.
                    if (sim < 0.8) continue;

                    // The earlier-modified one is the presumed older revision.
                    AiDocEntry older = IsOlder(a, b) ? a : b;
                    AiDocEntry newer = ReferenceEquals(older, a) ? b : a;

                    // Flags are only set, never cleared, so a document once superseded stays so
                    // even if its newer match later disappears.
                    if (!older.Superseded)
                    {
                        older.Superseded = true;
                        marked++;
                    }
                    // With three or more alike names, RevisionOf is overwritten by each later
                    // pair, so it ends up pointing at whichever older document was compared last.
                    if (newer.RevisionOf != older.ContentHash)
                        newer.RevisionOf = older.ContentHash;
                }
            }
            return marked;
        }

        private static bool IsOlder(AiDocEntry a, AiDocEntry b)
        {
            DateTimeOffset ma = ModTimeOf(a);
            DateTimeOffset mb = ModTimeOf(b);
            if (ma != mb) return ma < mb;
            return a.FirstSeenUtc <= b.FirstSeenUtc; // tie → first-seen decides, deterministic
        }

        private static DateTimeOffset ModTimeOf(AiDocEntry entry)
        {
            // Only the first recorded path is consulted; a missing or unreadable file falls back
            // to FirstSeenUtc, which can put a file-time and a first-seen time against each other.
            if (entry.Paths.Count > 0)
            {
                string path = entry.Paths[0];
                try
                {
                    if (File.Exists(path))
                        return new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);
                }
                catch
                {
                    // Fall back to first-seen below.
                }
            }
            return entry.FirstSeenUtc;
        }

        /// <summary>Normalized filename stem of the document's first path, used for revision
        /// guessing (see <see cref="NormalizeStem"/>).</summary>
        private static string StemOf(AiDocEntry entry)
        {
            if (entry.Paths.Count == 0) return "";
            return NormalizeStem(Path.GetFileNameWithoutExtension(entry.Paths[0]) ?? "");
        }

        /// <summary>Drops digits, '_', '-', ' ' and '.' and lower-cases the rest. A revision's
        /// number is exactly what distinguishes it, so it must not affect the comparison.</summary>
        private static string NormalizeStem(string stem)
        {
            var sb = new System.Text.StringBuilder(stem.Length);
            foreach (char c in stem)
            {
                if (char.IsDigit(c)) continue;
                if (c == '_' || c == '-' || c == ' ' || c == '.') continue;
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>Similarity in [0,1] from Levenshtein distance: 1 − dist ÷ max(len). Identical
        /// strings → 1. Classic 2-row DP.</summary>
        public static double NameSimilarity(string a, string b)
        {
            if (a == b) return 1.0;
            if (a.Length == 0 || b.Length == 0) return 0.0;
            int dist = Levenshtein(a, b);
            int max = Math.Max(a.Length, b.Length);
            // The result is in [0,1] because Levenshtein distance never exceeds the longer length;
            // for example "abc" vs "xyz" gives distance 3, similarity 0.
            return 1.0 - ((double)dist / max);
        }

        private static int Levenshtein(string a, string b)
        {
            int n = a.Length, m = b.Length;
            int[] prev = new int[m + 1];
            int[] cur = new int[m + 1];
            for (int j = 0; j <= m; j++) prev[j] = j;

            for (int i = 1; i <= n; i++)
            {
                cur[0] = i;
                for (int j = 1; j <= m; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    cur[j] = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + cost);
                }
                // After the swap prev holds the row just finished, which is why the final answer
                // is read from prev rather than cur.
                var tmp = prev; prev = cur; cur = tmp;
            }
            return prev[m];
        }

        // ---------------- small helpers ----------------

        private static AiPageState MapVerdict(MiniPdf.PdfPageVerdict v)
        {
            switch (v)
            {
                case MiniPdf.PdfPageVerdict.ExtractedText: return AiPageState.ExtractedText;
                case MiniPdf.PdfPageVerdict.NeedsOcr: return AiPageState.NeedsOcr;
                // Any PDF verdict other than the two listed, including values added later, is
                // counted as Skipped.
                default: return AiPageState.Skipped;
            }
        }

        private static void CountPage(AiPageState state, IngestSummary summary)
        {
            switch (state)
            {
                case AiPageState.ExtractedText:
                case AiPageState.Ocrd:
                    summary.PagesExtracted++;
                    break;
                case AiPageState.NeedsOcr:
                // Ocrd and OcrdLow are never produced by MapVerdict; they are counted here for
                // page states set elsewhere.
                case AiPageState.OcrdLow:
                    summary.PagesNeedOcr++;
                    break;
                default:
                    summary.PagesSkipped++;
                    break;
            }
        }

        private static int CountGlyphs(IReadOnlyList<string> lines)
        {
            int n = 0;
            foreach (string line in lines)
                if (line != null) n += line.Length;
            return n;
        }

        /// <summary>
        /// The formats the toolkit supports — the ONLY files ingestion touches. Folders
        /// commonly also hold utility files (.xls, .xml, .txt, .zip); walking them added
        /// extraction "skipped" noise to every run.
        /// </summary>
        private static readonly HashSet<string> Supported =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".pdf", ".docx", ".xlsx", ".pptx"
            };

        /// <summary>
        /// Reads a file, allowing one retry after a short pause: a transient lock or a cloud-sync
        /// hydration hiccup must not permanently skip a file. Returns null with a capped reason
        /// on failure — never throws, never aborts the run. <paramref name="failReason"/> names
        /// the LAST failure mode for the diagnostics log.
        /// </summary>
        private static byte[]? ReadWithRetry(string path, out string? failReason)
        {
            failReason = null;
            // Only an IOException on the first attempt loops; the size checks and other exceptions
            // return at once, so the final return below is reached only if both attempts hit the
            // retry catch path.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    // FileShare.ReadWrite lets the read proceed while another process still has
                    // the file open for writing.
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // The declared length is checked first so an oversize file is rejected
                        // without copying any of it.
                        if (fs.Length > IngestLimits.MaxInputBytes)
                        {
                            failReason = "too-large";
                            return null;
                        }
                        using (var ms = new MemoryStream())
                        {
                            // Bounded read: Length above is a point-in-time read against a file that
                            // may be actively rewritten — the live stream may have grown.
                            if (!IngestLimits.BoundedCopy(fs, ms, IngestLimits.MaxInputBytes))
                            {
                                failReason = "too-large";
                                return null;
                            }
                            return ms.ToArray();
                        }
                    }
                }
                catch (IOException) when (attempt == 0)
                {
                    System.Threading.Thread.Sleep(150); // transient share-lock / hydration pause
                }
                catch (IOException) { failReason = "locked"; return null; }
                catch (UnauthorizedAccessException) { failReason = "access-denied"; return null; }
                catch (Exception) { failReason = "read-error"; return null; }
            }
            failReason = "locked"; return null;
        }

        /// <summary>Progress + outcome counters for one ingest run.</summary>
        public sealed class IngestSummary
        {
            public int DocumentsProcessed { get; set; }
            public int DocumentsSkipped { get; set; }
            /// <summary>Documents whose chunk file failed to write — left unregistered for retry.</summary>
            public int DocumentsChunkWriteFailed { get; set; }
            public int PagesExtracted { get; set; }   // also counts Ocrd
            public int PagesNeedOcr { get; set; }     // also counts OcrdLow
            public int PagesSkipped { get; set; }
            public int ChunksTotal { get; set; }
            public int ChunksCandidate { get; set; }
            public int ChunksOperatorUnsafe { get; set; }
            public int RevisionsSuperseded { get; set; }
            public bool Cancelled { get; set; }
        }
    }

    /// <summary>
    /// Maps an ingest exception to a short, stable, PII-free reason token. Type-level only —
    /// never a message, a stack, or a path.
    /// </summary>
    internal static class IngestReason
    {
        public static string Of(Exception ex)
        {
            switch (ex)
            {
                case UnauthorizedAccessException _: return "access-denied";
                case FileNotFoundException _: return "not-found";
                case DirectoryNotFoundException _: return "dir-not-found";
                case PathTooLongException _: return "path-too-long";
                // This case must stay below FileNotFoundException, DirectoryNotFoundException and
                // PathTooLongException, which derive from IOException and would otherwise never be
                // matched.
                case IOException _: return "io-error";
                case OutOfMemoryException _: return "out-of-memory";
                // The fallback is the exception type name only, so no message or path text leaves
                // this method.
                default: return ex.GetType().Name;
            }
        }
    }
}
