using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Meetings.Workspace
{
    /// <summary>
    /// Runs a recorded meeting through transcription, term correction and
    /// summary, and names the flow's outcome states on the wire.
    /// </summary>
    public static class MeetingFlow
    {
        /// <summary>
        /// Maps each flow state to its wire key. Any state without its own case, IoError included,
        /// falls through to "io-error".
        /// </summary>
        public static string Wire(FlowState s)
        {
            switch (s)
            {
                case FlowState.Ok: return "ok";
                case FlowState.MeetingUnavailable: return "meeting-unavailable";
                case FlowState.ConsentLocalOnly: return "consent-local-only";
                case FlowState.NoAudio: return "no-audio";
                case FlowState.TranscriptFailed: return "transcript-failed";
                default: return "io-error";
            }
        }

        /// <summary>
        /// Chunk length in seconds for a cloud speech provider: Azure OpenAI
        /// gets 120-second chunks, every other provider 30.
        /// </summary>
        public static double ChunkSecFor(CloudSpeechProvider p)
        {
            // Every provider except Azure OpenAI gets 30-second chunks. A new provider therefore
            // starts at 30 unless it is added here.
            return p == CloudSpeechProvider.AzureOpenAi ? 120 : 30;
        }

        /// <summary>
        /// A cloud engine may transcribe only when the meeting's recorded
        /// consent is "cloud"; a local engine is always allowed. Called before
        /// any network work.
        /// </summary>
        public static bool ConsentAllows(MeetingMeta meta, ITranscriptionEngine engine)
        {
            // Only a cloud engine needs consent. A local engine passes whatever the meeting
            // records.
            if (engine.Info.Kind != EngineKind.Cloud) return true;
            // This is an exact, case-sensitive match. A null, empty or differently cased value all
            // refuse cloud transcription.
            return meta.ConsentSentence == "cloud";
        }

        /// <summary>
        /// Run the complete pass for one meeting:
        /// <b>load meta → consent check → transcribe (sequentially, with
        /// wall-clock offsets across parts) → save transcript → term
        /// detection → optional auto-apply → summary</b>, and hand
        /// everything back in one value.
        /// </summary>
        public static async Task<FlowResult> RunAsync(MeetingStore store, string id,
            ITranscriptionEngine engine, FlowOptions options = null,
            IProgress<FlowProgress> progress = null, CancellationToken ct = default(CancellationToken))
        {
            // A null options argument behaves exactly like default options, so later reads of
            // options.Pipeline need no null check.
            options = options ?? new FlowOptions();
            var res = new FlowResult();

            WorkspaceResult<MeetingMeta> meta = store.Load(id);
            string dir = store.FolderOf(id);
            // A meeting whose record fails to load is reported as unavailable before anything else
            // is checked or touched.
            if (!meta.Ok || dir == null)
            {
                res.State = FlowState.MeetingUnavailable;
                return res;
            }

            // Consent is checked before any part is listed or registered, so a refused cloud run
            // leaves the record unchanged.
            if (!ConsentAllows(meta.Value, engine))
            {
                res.State = FlowState.ConsentLocalOnly;
                return res;
            }

            List<string> parts = RecorderIngest.SpeechParts(dir);
            res.PartCount = parts.Count;
            // No speech parts means no pipeline is built and nothing is written.
            if (parts.Count == 0)
            {
                res.State = FlowState.NoAudio;
                return res;
            }

            // So a deletion can find and remove every one of them.
            foreach (string d in parts) store.RegisterMedia(id, d);

            // One pipeline instance serves every part in order. Parts are never run in parallel,
            // because each offset depends on the parts before it.
            var pipeline = new TranscriptionPipeline(engine, options.Pipeline);
            Transcript all = null;
            double offset = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                // Cancellation is checked between parts. A part already inside the pipeline relies
                // on the pipeline honouring ct.
                ct.ThrowIfCancellationRequested();
                string path = Path.Combine(dir, parts[i]);
                int part = i + 1;
                // The pipeline's own progress restarts for every part, so it
                // is wrapped with the part number and the part count.
                IProgress<PipelineProgress> inner = progress == null ? null
                    : new PartProgress(progress, part, parts.Count);
                Transcript t = await pipeline.RunAsync(path, inner, ct).ConfigureAwait(false);

                // The part's length comes from its file size first, and the transcript's own
                // duration is used only when that yields nothing. This keeps the timeline on file
                // time even when the engine reports less.
                double partDur = WavSeconds(path);
                if (partDur <= 0) partDur = t.DurationSec;

                if (t.State == TranscriptState.SilentInput)
                {
                    // A silent part contributes no text, but the clock still
                    // advances so the later parts land on their true
                    // wall-clock times.
                    res.SilentParts++;
                    offset += partDur;
                    continue;
                }
                if (t.State != TranscriptState.Ok)
                {
                    // Hand back which part refused and why, so the screen
                    // can say "part 2 of 3" instead of a bare failure.
                    res.State = FlowState.TranscriptFailed;
                    res.Transcript = t;
                    res.FailedPart = part;
                    return res;
                }

                // The first part with text becomes the merged transcript itself. Its engine name,
                // kind and flags therefore carry the first spoken part's values.
                if (all == null)
                {
                    all = t;
                    // Shift runs before AddRange so that every appended segment is already on the
                    // meeting-wide clock.
                    Shift(t.Segments, offset);
                }
                else
                {
                    Shift(t.Segments, offset);
                    all.Segments.AddRange(t.Segments);
                    // The merged transcript has timestamps only if every spoken part had them.
                    all.HasTimestamps &= t.HasTimestamps;
                    all.ChunkCount += t.ChunkCount;
                    all.SeamDuplicatesRemoved += t.SeamDuplicatesRemoved;
                }
                // Example: parts of 30 s and 45 s put the third part's segments at +75 s.
                offset += partDur;
            }

            // Every part was silent. This is reported as a failed transcript that carries the
            // total elapsed time, and nothing is saved.
            if (all == null)
            {
                res.State = FlowState.TranscriptFailed;
                res.Transcript = new Transcript
                {
                    State = TranscriptState.SilentInput,
                    DurationSec = offset,
                    EngineName = engine.Info.Name,
                    EngineKind = engine.Info.Kind
                };
                return res;
            }
            // The duration is the summed part lengths, silent parts included, not the end time of
            // the last segment.
            all.DurationSec = offset;
            // Speaker turns are rebuilt from the shifted segments, so turns can join across a part
            // boundary.
            all.Turns = SpeakerTurns.Merge(all.Segments, options.Pipeline.SpeakerMergeGapSec);
            res.Transcript = all;

            // The raw transcript is saved before term correction, so a later provider failure
            // still leaves a transcript on disk.
            if (store.SaveTranscript(id, all) != WorkspaceState.Ok)
            {
                res.State = FlowState.IoError;
                return res;
            }

            if (options.Provider != null
                && options.Glossary != null && options.Glossary.Count > 0)
            {
                // Term correction runs only with a provider and a non-empty glossary. Otherwise
                // res.Terms stays null and auto-apply is skipped.
                res.Terms = await TermCorrector.CorrectAsync(all.Segments, options.Glossary,
                    options.Provider, options.Terms, ct).ConfigureAwait(false);
            }

            // Auto-apply accepts every pending candidate at once; the
            // corrected transcript is saved again only when it changed.
            if (options.AutoApplyTerms && res.Terms != null && res.Terms.PendingCount > 0)
            {
                int auto = res.Terms.AcceptAll(false);
                res.Terms.AutoAccepted = auto;
                List<TranscriptSegment> patched = res.Terms.Corrected;
                // The corrected list is used only when it lines up one-to-one with the saved
                // segments. A length mismatch silently keeps the uncorrected transcript.
                if (auto > 0 && patched.Count == all.Segments.Count)
                {
                    all.Segments = patched;
                    all.Turns = SpeakerTurns.Merge(all.Segments, options.Pipeline.SpeakerMergeGapSec);
                    if (store.SaveTranscript(id, all) != WorkspaceState.Ok)
                    {
                        res.State = FlowState.IoError;
                        return res;
                    }
                }
            }

            if (options.Provider != null && options.Summarize)
            {
                // A summary failure does not change the flow state. The caller reads res.Summary
                // and res.SummarySaved.
                await SummarizeAndSave(store, id, all, options, res, ct).ConfigureAwait(false);
            }

            res.State = FlowState.Ok;
            return res;
        }

        /// <summary>
        /// Resume after human review: apply the accepted subset of
        /// <paramref name="terms"/> onto the saved transcript, save it, then
        /// summarize — without re-transcribing. When nothing was accepted the
        /// saved transcript is left untouched.
        /// </summary>
        public static async Task<FlowResult> ApplyCorrectionsAsync(MeetingStore store, string id,
            TermCorrectionResult terms, FlowOptions options = null, CancellationToken ct = default(CancellationToken))
        {
            options = options ?? new FlowOptions();
            var res = new FlowResult { Terms = terms };

            WorkspaceResult<Transcript> loaded = store.LoadTranscript(id);
            if (!loaded.Ok)
            {
                res.State = FlowState.MeetingUnavailable;
                return res;
            }
            Transcript t = loaded.Value;
            res.Transcript = t;

            // Nothing accepted, either by review or by auto-apply, means no write. The stored
            // transcript and summary stay as they were.
            if (terms == null || (terms.AcceptedCount == 0 && terms.AutoAccepted == 0))
            {
                res.State = FlowState.Ok;
                return res;
            }

            List<TranscriptSegment> patched = terms.Corrected;
            // A corrected list that no longer matches the saved segment count is treated as stale
            // against this transcript and is refused.
            if (patched.Count != t.Segments.Count)
            {
                res.State = FlowState.MeetingUnavailable;
                return res;
            }
            t.Segments = patched;
            t.Turns = SpeakerTurns.Merge(t.Segments, options.Pipeline.SpeakerMergeGapSec);

            if (store.SaveTranscript(id, t) != WorkspaceState.Ok)
            {
                res.State = FlowState.IoError;
                return res;
            }

            if (options.Provider != null && options.Summarize)
            {
                await SummarizeAndSave(store, id, t, options, res, ct).ConfigureAwait(false);
            }
            res.State = FlowState.Ok;
            return res;
        }

        private static async Task SummarizeAndSave(MeetingStore store, string id, Transcript t,
            FlowOptions options, FlowResult res, CancellationToken ct)
        {
            // The summary is saved only when it succeeded, so a failed summary never overwrites a
            // previously saved one.
            res.Summary = await MeetingSummarizer.SummarizeAsync(t, options.Provider, options.Summary,
                ct).ConfigureAwait(false);
            if (res.Summary.State == SummaryState.Ok)
            {
                res.SummarySaved = store.SaveSummary(id, res.Summary) == WorkspaceState.Ok;
            }
        }

        // ------------------------------------------------------------- internals

        private sealed class PartProgress : IProgress<PipelineProgress>
        {
            /// <summary>
            /// Wraps per-part pipeline progress with the part number, so the counts seen by the
            /// caller are 1-based.
            /// </summary>
            private readonly IProgress<FlowProgress> _to;
            private readonly int _part;
            private readonly int _count;
            public PartProgress(IProgress<FlowProgress> to, int part, int count)
            { _to = to; _part = part; _count = count; }
            public void Report(PipelineProgress p)
            { _to.Report(new FlowProgress { Part = _part, PartCount = _count, InPart = p }); }
        }

        private static void Shift(List<TranscriptSegment> segs, double offset)
        {
            // A zero offset is a no-op, so the first part keeps its own times.
            if (offset <= 0) return;
            foreach (TranscriptSegment s in segs)
            {
                // Untimed segments are left alone, and so are their words.
                if (!s.HasTime) continue;
                s.StartSec += offset;
                s.EndSec += offset;
                if (s.Words == null) continue;
                foreach (WordTiming w in s.Words)
                {
                    w.StartSec = w.StartSec + offset;
                    w.EndSec = w.EndSec + offset;
                }
            }
        }

        /// <summary>
        /// Estimates seconds from file size. Example: a 320,044-byte file gives (320044 − 44) /
        /// 32000 = 10 s.
        /// </summary>
        private static double WavSeconds(string path)
        {
            try
            {
                const int header = 44;
                // A file no larger than the header clamps to 0 rather than going negative.
                long data = Math.Max(0, new FileInfo(path).Length - header);
                return data / 32000d;
            }
            catch { return 0; }
        }
    }
}
