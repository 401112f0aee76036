/*
 * Turns text chunks into typed requirements by asking an inference provider for JSON that matches
 * a fixed schema, then filtering the answers. Run checks the privacy rule and the batch ceilings
 * and tidies the existing requirement file first. It then walks the chunks in order: skipped
 * chunks are marked processed without any call, and the rest get two provider calls whose results
 * are merged. Each candidate then passes the gate, anchor verification with one hinted retry, and
 * duplicate checks. The call and token counters are instance state that is reset at each run and
 * checked before every provider call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Model;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Ai.Questions;
using EvleDor.Core.Ai.Resolve;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Extract
{
    // =====================================================================
    // The extraction job. Per pending chunk: send the text with the output
    // schema to the provider → RequirementGate → AnchorVerifier → admit to the
    // typed requirement file, or refuse (open question for high-signal ones).
    // A processed chunk id is never re-processed. Cancellation between chunks.
    // =====================================================================
    public sealed class ExtractionJob
    {
        /// <summary>
        /// Required; the constructor throws when it is null.
        /// </summary>
        private readonly IInferenceProvider _provider;
        /// <summary>
        /// Falls back to an emitter that discards questions. Question cleanup in Tidy works only
        /// when this is a QuestionQueue.
        /// </summary>
        private readonly IQuestionEmitter _questions;
        /// <summary>
        /// Null means no ceilings: both the batch check and the budget check then always pass.
        /// </summary>
        private readonly ExtractionRunLimits _limits;
        /// <summary>
        /// Counts provider calls in the current run, including failed ones. Reset at the start of
        /// each Run.
        /// </summary>
        private int _calls;
        /// <summary>
        /// Sums input and output tokens of successful calls only. Reset at the start of each Run.
        /// </summary>
        private long _tokens;
        /// <summary>
        /// The axis table used by the gate and by duplicate detection during Run. Tidy builds its
        /// own default table.
        /// </summary>
        private readonly AxisTable _axes = AxisTable.Default();

        // Output structure sent with every call.
        private const string SchemaJson =
            "{\r\n" +
            "  \"type\": \"object\",\r\n" +
            "  \"additionalProperties\": false,\r\n" +
            "  \"required\": [\"requirements\"],\r\n" +
            "  \"properties\": {\r\n" +
            "    \"requirements\": {\r\n" +
            "      \"type\": \"array\",\r\n" +
            "      \"items\": {\r\n" +
            "        \"type\": \"object\",\r\n" +
            "        \"additionalProperties\": false,\r\n" +
            "        \"required\": [\"rawSnippet\",\"axis\",\"valueKind\",\"value\",\"valueHigh\",\"disjuncts\",\"operator\",\"unit\",\"scopeText\",\"authorityTier\",\"mandatory\",\"costImpact\",\"uncertain\"],\r\n" +
            "        \"properties\": {\r\n" +
            "          \"rawSnippet\": { \"type\": \"string\", \"description\": \"verbatim source substring, copied exactly from the chunk\" },\r\n" +
            "          \"axis\": { \"type\": \"string\", \"description\": \"one of acoustic_rw, thermal_u, glazing_thickness, frame_thickness_mm, galvanization_micron, fire_rating, railing_height, standard_ref; a new name only when none of these fits. standard_ref only when the text cites a named standard (ת\\\"י, ISO, EN...). A measurable axis needs its number and unit; a mention without a number (a fire door, galvanized steel) is not a requirement. Counts of items, hardware lists and report statistics are not requirements: leave them out\" },\r\n" +
            "          \"valueKind\": { \"type\": \"string\", \"enum\": [\"None\",\"Single\",\"Range\",\"Disjunction\",\"CrossReference\"] },\r\n" +
            "          \"value\": { \"type\": [\"number\",\"null\"] },\r\n" +
            "          \"valueHigh\": { \"type\": [\"number\",\"null\"] },\r\n" +
            "          \"disjuncts\": { \"type\": \"array\", \"items\": { \"type\": \"string\" } },\r\n" +
            "          \"operator\": { \"type\": \"string\", \"enum\": [\"\",\"≥\",\"≤\",\">\",\"<\",\"=\"] },\r\n" +
            "          \"unit\": { \"type\": \"string\" },\r\n" +
            "          \"scopeText\": { \"type\": \"string\" },\r\n" +
            "          \"authorityTier\": { \"type\": \"string\", \"enum\": [\"Office\",\"Developer\",\"Contractor\",\"Fabricator\",\"Consultant\",\"Authority\",\"Standard\"] },\r\n" +
            "          \"mandatory\": { \"type\": \"boolean\" },\r\n" +
            "          \"costImpact\": { \"type\": \"boolean\" },\r\n" +
            "          \"uncertain\": { \"type\": \"boolean\" }\r\n" +
            "        }\r\n" +
            "      }\r\n" +
            "    }\r\n" +
            "  }\r\n" +
            "}";

        /// <summary>
        /// Only the provider is mandatory. A missing emitter or missing limits relax the behaviour
        /// instead of failing.
        /// </summary>
        public ExtractionJob(IInferenceProvider provider, IQuestionEmitter questions,
                             ExtractionRunLimits limits = null)
        {
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            _questions = questions ?? new NullQuestionEmitter();
            _limits = limits; // null = no run cap
        }

        /// <summary>
        /// Per-run counters. A chunk is counted in at most one of the skip counters or in
        /// ChunksConsidered, and already-processed chunks are counted nowhere.
        /// </summary>
        public sealed class ExtractionSummary
        {
            public int ChunksConsidered { get; set; }
            public int ChunksSkippedOperatorUnsafe { get; set; }
            public int ChunksSkippedNonCandidate { get; set; }
            public int ChunksSkippedPrivacy { get; set; }
            public int RequirementsAdmitted { get; set; }
            public int AnchorRejected { get; set; }
            public int AnchorRetrySucceeded { get; set; }
            public int UncertainRouted { get; set; }
            public int GateRejected { get; set; }
            public int DuplicatesMerged { get; set; }
            public int ProviderFailures { get; set; }
            public bool Cancelled { get; set; }
            public bool RunLimitReached { get; set; }
        }

        // When the provider trains on data, only chunks of sample documents are sent.
        public Task<Result<ExtractionSummary>> Run(IReadOnlyList<AiChunk> chunks,
                                                   RequirementFile output, bool isSampleFolder = false,
                                                   Action<int, int> progress = null,
                                                   CancellationToken ct = default)
            => Run(chunks, output, _ => isSampleFolder, progress, ct);

        /// <summary>
        /// The order of steps matters. The privacy and batch checks can fail the whole run before
        /// any state changes. Tidy rewrites the file before the admitted-id and source sets are
        /// built from it. The per-chunk loop then appends to output.Requirements and records
        /// processed ids, so a later run skips work already done.
        /// </summary>
        public async Task<Result<ExtractionSummary>> Run(IReadOnlyList<AiChunk> chunks,
                                                         RequirementFile output,
                                                         Func<string, bool> isSampleForDoc,
                                                         Action<int, int> progress = null,
                                                         CancellationToken ct = default)
        {
            var summary = new ExtractionSummary();
            // A null predicate treats every document as non-sample. With a provider that trains on
            // data, this fails the run.
            var sampleForDoc = isSampleForDoc ?? (_ => false);
            if (_provider == null)
                return Result<ExtractionSummary>.Failure("ai.noProvider", "לא הוגדר ספק AI.");
            // A missing privacy descriptor counts as not training on data.
            var trainsOnData = _provider.Privacy?.TrainsOnData == true;
            if (trainsOnData)
            {
                var anySample = false;
                // Each document hash is tested once; repeated chunks of the same document do not
                // call the predicate again.
                var seenDocs = new HashSet<string>(StringComparer.Ordinal);
                foreach (var c in chunks)
                    if (seenDocs.Add(c.DocHash) && sampleForDoc(c.DocHash)) { anySample = true; break; }
                if (!anySample)
                {
                    // The gate is consulted here only to get the error code and Hebrew message for
                    // a refusal already decided above.
                    var gate = PrivacyGate.CheckExtractionAllowed(_provider, false);
                    return Result<ExtractionSummary>.Failure(gate.ErrorCode, gate.UserMessageHe,
                        detail: gate.Detail);
                }
            }
            // The cast yields null when the emitter is not a QuestionQueue, and Tidy then leaves
            // questions untouched.
            Tidy(chunks, output, _questions as QuestionQueue);
            var processed = new HashSet<string>(output.ProcessedChunkIds, StringComparer.Ordinal);
            var admittedIds = new HashSet<string>(StringComparer.Ordinal);
            // The source key (document, axis, normalized snippet) blocks a second requirement from
            // the same text even when its tier, and so its id, differs.
            var admittedSources = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in output.Requirements)
            { admittedIds.Add(r.Id); admittedSources.Add(SourceKey(r)); }
            // Only chunks that will actually be sent are counted, so a batch that is mostly
            // already processed can pass even when the full list exceeds the ceilings.
            var limitCheck = CheckBatchLimits(chunks, processed, trainsOnData, sampleForDoc);
            if (!limitCheck.Ok)
                return Result<ExtractionSummary>.Failure(limitCheck.ErrorCode, limitCheck.UserMessageHe);
            _calls = 0; _tokens = 0;
            var total = chunks.Count;
            var done = 0;
            // Reports zero of total before any work. done counts every chunk reached, including
            // skipped ones, so the final report equals total unless the run stops early.
            progress?.Invoke(done, total);
            foreach (var chunk in chunks)
            {
                // Cancellation is checked only between chunks; the calls for a chunk already
                // started run to completion.
                if (ct.IsCancellationRequested) { summary.Cancelled = true; break; }
                done++;
                if (processed.Contains(chunk.ChunkId)) { progress?.Invoke(done, total); continue; }
                // Privacy-skipped chunks are not marked processed, so they can be sent on a later
                // run with a provider that does not train on data.
                if (trainsOnData && !sampleForDoc(chunk.DocHash))
                {
                    summary.ChunksSkippedPrivacy++;
                    progress?.Invoke(done, total);
                    continue;
                }
                // The chunk is marked processed after the question is emitted, so the same
                // question is not raised again on the next run.
                if (chunk.OperatorUnsafe)
                {
                    summary.ChunksSkippedOperatorUnsafe++;
                    _questions.Emit(QuestionKind.OperatorUnsafe, chunk.ChunkId,
                        "כיוון הטקסט בקטע לא חד-משמעי ליד אופרטור (≥/≤) — אשר את הקריאה הנכונה לפני חילוץ אוטומטי.");
                    processed.Add(chunk.ChunkId);
                    progress?.Invoke(done, total);
                    continue;
                }
                if (chunk.Disposition == ChunkDisposition.NoRequirementsPrefilter)
                {
                    summary.ChunksSkippedNonCandidate++;
                    processed.Add(chunk.ChunkId);
                    progress?.Invoke(done, total);
                    continue;
                }
                // Two calls are needed for the dual pass. For example, with MaxCalls 400 and 399
                // calls made, 401 > 400 stops the run here.
                if (!HasBudgetFor(2)) { summary.RunLimitReached = true; break; }
                summary.ChunksConsidered++;
                var lites = await ExtractDualPass(chunk.Text, ct).ConfigureAwait(false);
                // Null means both passes failed at the provider. The chunk stays unprocessed and
                // is retried on a later run.
                if (lites == null) { summary.ProviderFailures++; progress?.Invoke(done, total); continue; }
                foreach (var lite in lites)
                {
                    // The gate runs before anchoring, so a candidate it rejects never costs a
                    // retry call.
                    var axisCheck = RequirementGate.Check(lite, _axes, chunk.Text); // null = admissible
                    if (axisCheck != null)
                    {
                        summary.GateRejected++;
                        VsLog.Write($"ai.extract: gate REJECT chunk={chunk.ChunkId} reason={axisCheck}");
                        continue;
                    }
                    var anchored = AnchorVerifier.Verify(lite.RawSnippet, chunk.Text);
                    if (!anchored)
                    {
                        // The break leaves only the candidate loop; the check after the loop then
                        // leaves the chunk loop.
                        if (!HasBudgetFor(1)) { summary.RunLimitReached = true; break; }
                        var retry = await ExtractOnceWithAnchorHint(chunk.Text, lite, ct).ConfigureAwait(false);
                        if (retry != null && AnchorVerifier.Verify(retry.RawSnippet, chunk.Text))
                        {
                            summary.AnchorRetrySucceeded++;
                            // Only the snippet is taken from the retry; the value, unit and other
                            // fields of the first answer are kept.
                            lite.RawSnippet = retry.RawSnippet;
                            anchored = true;
                        }
                    }
                    if (!anchored)
                    {
                        summary.AnchorRejected++;
                        VsLog.Write($"ai.extract: anchor REJECT chunk={chunk.ChunkId}");
                        // Only high-signal candidates raise a question; other unanchored ones are
                        // just counted and logged.
                        if (IsHighSignal(lite))
                            _questions.Emit(QuestionKind.AnchoringFailure, chunk.ChunkId,
                                "המערכת חשדה בדרישה שלא ניתן היה לאמת מול הטקסט — בדוק ידנית את הקטע.");
                        continue;
                    }
                    var req = BuildRequirement(lite, chunk);
                    // Compared against the whole file, including requirements admitted earlier in
                    // this run from other chunks.
                    if (output.Requirements.Exists(x =>
                        RequirementGate.SameFinding(x, req, _axes))) { summary.DuplicatesMerged++; continue; }
                    // The && short-circuits: a known id skips the source check. A new id with a
                    // known source is recorded in admittedIds but not admitted.
                    if (admittedIds.Add(req.Id) && admittedSources.Add(SourceKey(req)))
                    {
                        output.Requirements.Add(req);
                        summary.RequirementsAdmitted++;
                        // Uncertain requirements are still admitted; the question is keyed by
                        // requirement id, which Tidy later uses to drop it once the requirement is
                        // gone.
                        if (req.Uncertain)
                        {
                            summary.UncertainRouted++;
                            _questions.Emit(QuestionKind.UncertainExtraction, req.Id,
                                "המודל לא היה בטוח בדרישה שחולצה — אשר או תקן.");
                        }
                    }
                }
                // A chunk cut short by the budget is not marked processed. The next run sends it
                // again, and anything already admitted from it is caught by the duplicate checks.
                if (summary.RunLimitReached) break;
                processed.Add(chunk.ChunkId);
                progress?.Invoke(done, total);
            }
            // Written back on every exit path of the loop, so progress survives cancellation and
            // budget stops.
            output.ProcessedChunkIds = new List<string>(processed);
            output.UpdatedAt = DateTimeOffset.UtcNow;
            VsLog.Write(
                $"ai.extract: considered={summary.ChunksConsidered} opUnsafe={summary.ChunksSkippedOperatorUnsafe} " +
                $"admitted={summary.RequirementsAdmitted} anchorRejected={summary.AnchorRejected} " +
                $"anchorRetryOk={summary.AnchorRetrySucceeded} uncertain={summary.UncertainRouted} " +
                $"gateRejected={summary.GateRejected} merged={summary.DuplicatesMerged} " +
                $"privacySkipped={summary.ChunksSkippedPrivacy} " +
                $"providerFail={summary.ProviderFailures} cancelled={summary.Cancelled} " +
                $"calls={_calls} tokens={_tokens} limitReached={summary.RunLimitReached}");
            return Result<ExtractionSummary>.Success(summary);
        }

        // Two model calls per chunk; the results are merged by normalized snippet and axis.
        private async Task<List<RequirementLite>> ExtractDualPass(string chunkText, CancellationToken ct)
        {
            var pass1 = await ExtractOnce(chunkText, ct).ConfigureAwait(false);
            var pass2 = await ExtractOnce(chunkText, ct).ConfigureAwait(false);
            if (pass1 == null && pass2 == null) return null;
            var merged = new List<RequirementLite>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var list in new[] { pass1, pass2 })
            {
                if (list == null) continue;
                foreach (var x in list)
                {
                    // The key is the normalized snippet plus axis, so the same text under two axes
                    // yields two candidates.
                    var key = AnchorVerifier.Normalize(x.RawSnippet) + "|" + (x.Axis ?? "");
                    if (seen.Add(key)) merged.Add(x);
                }
            }
            return merged;
        }

        private async Task<List<RequirementLite>> ExtractOnce(string chunkText, CancellationToken ct)
        {
            // A failed call gives null; a successful call with unparseable JSON gives an empty
            // list from ParseResponse.
            var call = await CallProvider(chunkText, ct).ConfigureAwait(false);
            if (!call.Ok) return null;
            return ParseResponse(call.Value.Json);
        }

        private async Task<Result<InferenceResult>> CallProvider(string text, CancellationToken ct)
        {
            // Counted before the call, so a failed call still uses budget.
            _calls++;
            var call = await _provider.ExtractStructured(text, SchemaJson, ct).ConfigureAwait(false);
            if (call.Ok) _tokens += call.Value.TokensIn + call.Value.TokensOut;
            return call;
        }

        /// <summary>
        /// The token ceiling is compared with tokens already spent, not with the size of the next
        /// call. The call ceiling includes the calls asked for.
        /// </summary>
        private bool HasBudgetFor(int calls)
            => _limits == null ||
               (_calls + calls <= _limits.MaxCalls && _tokens < _limits.MaxTokens);

        private Result<Unit> CheckBatchLimits(IReadOnlyList<AiChunk> chunks,
            HashSet<string> processed, bool trainsOnData, Func<string, bool> isSampleForDoc)
        {
            if (_limits == null) return Result.Success();
            // Pages are keyed by document and page index, so page 0 of two documents counts as two
            // pages. Example: two documents with pages 0 and 1 give 2 documents and 4 pages.
            var documents = new HashSet<string>(StringComparer.Ordinal);
            var pages = new HashSet<string>(StringComparer.Ordinal);
            foreach (var chunk in chunks)
            {
                // The same skip rules as the main loop, so the count reflects chunks that would be
                // sent.
                if (processed.Contains(chunk.ChunkId) || chunk.OperatorUnsafe
                    || chunk.Disposition == ChunkDisposition.NoRequirementsPrefilter) continue;
                if (trainsOnData && !isSampleForDoc(chunk.DocHash)) continue;
                documents.Add(chunk.DocHash);
                pages.Add($"{chunk.DocHash}#{chunk.PageIndex}");
            }
            if (documents.Count <= _limits.MaxDocuments && pages.Count <= _limits.MaxPages)
                return Result.Success();
            return Result.Failure(ExtractionRunLimits.ExceededCode,
                $"הריצה חסומה: {documents.Count} מסמכים ו-{pages.Count} עמודים, " +
                $"מעל התקרה של {_limits.MaxDocuments} מסמכים ו-{_limits.MaxPages} עמודים. " +
                "בחר פחות מסמכים ונסה שוב.");
        }

        // One targeted retry when an instance fails anchoring.
        private async Task<RequirementLite> ExtractOnceWithAnchorHint(string chunkText,
            RequirementLite failed, CancellationToken ct)
        {
            // The Hebrew instruction asks for the exact verbatim source snippet and is placed
            // before the chunk text in the same single call.
            const string hint = "העתק את מקטע-המקור המדויק (verbatim) שממנו נובעת הדרישה, כפי שהוא מופיע בטקסט:\n";
            var retryText = hint + chunkText;
            var call = await CallProvider(retryText, ct).ConfigureAwait(false);
            if (!call.Ok) return null;
            var lites = ParseResponse(call.Value.Json);
            if (lites == null || lites.Count == 0) return null;
            foreach (var lite in lites)
                if (lite.Axis == failed.Axis) return lite;
            // When no instance shares the failed axis, the retry yields nothing.
            return null;
        }

        private static List<RequirementLite> ParseResponse(string json)
        {
            try
            {
                var resp = MiniJson.Deserialize<ExtractionResponse>(json);
                // A null response or null list becomes an empty list, so callers see zero
                // requirements rather than a failure.
                return resp?.Requirements ?? new List<RequirementLite>();
            }
            catch (Exception ex)
            {
                // Only the exception type is logged, not the response text.
                VsLog.Write($"ai.extract: response parse failed ({ex.GetType().Name})");
                return new List<RequirementLite>();
            }
        }

        // Returns true when the pass changed something.
        public static bool Tidy(IReadOnlyList<AiChunk> chunks, RequirementFile output, QuestionQueue queue)
        {
            // Uses a fresh default table rather than the instance table, because the method is
            // static.
            var axes = AxisTable.Default();
            // Only documents present in this chunk set are affected; requirements of other
            // documents are kept.
            var docsInRun = new HashSet<string>(chunks.Select(c => c.DocHash), StringComparer.Ordinal);
            var chunkIds = new HashSet<string>(chunks.Select(c => c.ChunkId), StringComparer.Ordinal);
            // Drop requirements of re-read documents whose chunk is no longer in the chunk set.
            var droppedReread = output.Requirements.RemoveAll(r =>
                r.Anchor != null && docsInRun.Contains(r.Anchor.DocHash)
                && !chunkIds.Contains(r.Anchor.ChunkId));
            if (droppedReread > 0)
                VsLog.Write($"ai.extract: dropped {droppedReread} requirement(s) of re-read chunks");
            var textById = new Dictionary<string, string>(StringComparer.Ordinal);
            // A duplicate chunk id keeps the text of its last occurrence.
            foreach (var c in chunks) textById[c.ChunkId] = c.Text;
            // The gate, applied retroactively: remove earlier requirements it now rejects.
            var dropped = output.Requirements.RemoveAll(r =>
                r.Anchor != null
                && textById.TryGetValue(r.Anchor.ChunkId, out var t)
                && RequirementGate.Check(new RequirementLite
                {
                    Axis = r.Axis, Value = r.Value, ValueHigh = r.ValueHigh, Unit = r.Unit,
                    RawSnippet = r.RawSnippet, ValueKind = r.ValueKind, Disjuncts = r.Disjuncts
                }, axes, t) != null);
            // Drop restatements of the same finding.
            var deduped = new List<Requirement>();
            // Keeps the first of each group of same findings in file order. Example: 4
            // requirements where the second and fourth match give 3, adding 1 to dropped.
            foreach (var r in output.Requirements)
            {
                if (!deduped.Exists(x => RequirementGate.SameFinding(x, r, axes))) deduped.Add(r);
            }
            // dropped now holds the gate removals plus the dedupe removals.
            dropped += output.Requirements.Count - deduped.Count;
            output.Requirements = deduped;
            if (dropped > 0) VsLog.Write($"ai.extract: gate dropped {dropped} earlier requirement(s)");
            // Drop open questions whose chunk is no longer in the chunk set, or whose requirement is gone.
            var droppedQ = 0;
            if (queue != null)
            {
                var liveReqIds = new HashSet<string>(output.Requirements.Select(r => r.Id), StringComparer.Ordinal);
                // && binds tighter than ||, so this reads as (operator-unsafe or anchoring
                // question whose chunk is absent) or (uncertainty question whose requirement id is
                // gone).
                droppedQ = queue.DropOpen(q => (q.Kind == QuestionKind.OperatorUnsafe
                        || q.Kind == QuestionKind.AnchoringFailure) && !chunkIds.Contains(q.SubjectHash)
                    || q.Kind == QuestionKind.UncertainExtraction && !liveReqIds.Contains(q.SubjectHash));
                if (droppedQ > 0)
                    VsLog.Write($"ai.extract: dropped {droppedQ} open question(s) about re-read chunks");
            }
            // True if any of the three passes removed something.
            return droppedReread + dropped + droppedQ > 0;
        }

        /// <summary>
        /// A null anchor contributes an empty document part, because null concatenates as empty.
        /// </summary>
        private static string SourceKey(Requirement r)
            => r.Anchor?.DocHash + "|" + r.Axis + "|" + AnchorVerifier.Normalize(r.RawSnippet);

        private Requirement BuildRequirement(RequirementLite lite, AiChunk chunk)
        {
            // The id uses the normalized snippet, so snippets that differ only in what Normalize
            // removes get the same id.
            var norm = AnchorVerifier.Normalize(lite.RawSnippet);
            var tier = lite.AuthorityTier.ToString();
            // A null axis is hashed as empty, matching the empty axis stored below.
            var id = Ids.RequirementId(chunk.DocHash, lite.Axis ?? "", tier, norm);
            return new Requirement
            {
                Id = id,
                Anchor = new RequirementAnchor
                {
                    DocHash = chunk.DocHash, Page = chunk.PageIndex,
                    LineFirst = chunk.LineFirst, LineLast = chunk.LineLast, ChunkId = chunk.ChunkId
                },
                RawSnippet = lite.RawSnippet,
                Axis = lite.Axis ?? "",
                ValueKind = lite.ValueKind,
                Value = lite.Value,
                ValueHigh = lite.ValueHigh,
                Disjuncts = lite.Disjuncts ?? new List<string>(),
                Operator = lite.Operator ?? "",
                Unit = lite.Unit ?? "",
                ScopeText = lite.ScopeText ?? "",
                AuthorityTier = lite.AuthorityTier,
                Mandatory = lite.Mandatory,
                CostImpact = lite.CostImpact,
                Uncertain = lite.Uncertain,
                ProviderLabel = _provider.Label
            };
        }

        // High-signal candidates get an open question when anchoring fails.
        private static bool IsHighSignal(RequirementLite lite)
        {
            // Any numeric value counts as high signal, whatever the axis.
            if (lite.Value.HasValue) return true;
            var a = (lite.Axis ?? "").ToLowerInvariant();
            // Substring match on the lower-cased axis, so both fire_rating and acoustic_rw
            // qualify.
            return a.Contains("standard") || a.Contains("fire") || a.Contains("mamad") || a.Contains("acoustic");
        }

        /// <summary>
        /// Used when no emitter is given, so Run can emit without null checks.
        /// </summary>
        private sealed class NullQuestionEmitter : IQuestionEmitter
        {
            public void Emit(QuestionKind kind, string subjectHash, string promptHe) { }
        }
    }
}
