/*
 * Turns a recording into a Transcript. The path overload checks the file, reads WAV itself or
 * hands other formats to an optional decoder, then calls the in-memory overload, which maps
 * out-of-memory to FileTooLarge. The core resamples, rejects silence, finds speech, plans chunks
 * and sends each speech chunk to the engine. It then shifts the returned times onto the recording,
 * stitches the seams and merges speaker turns. Refusals come back through Fail, while the first
 * failing chunk stops the run with its index; cancellation surfaces as an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EvleDor.Core.Ai.Meetings
{
    /// <summary>
    /// The whole machine: audio in, a time-stamped <see cref="Transcript"/> out.
    /// Dead air is skipped by the chunker, speech stitched back, seams
    /// de-duplicated, speakers merged into turns.
    ///
    /// It never throws for a bad recording: every refusal comes back as a
    /// <see cref="TranscriptState"/> with the audio kept and a key for the right
    /// next step.
    /// </summary>
    public sealed class TranscriptionPipeline
    {
        private readonly ITranscriptionEngine _engine;
        private readonly PipelineOptions _opt;

        public TranscriptionPipeline(ITranscriptionEngine engine, PipelineOptions options = null)
        {
            // The engine is required; missing options fall back to defaults.
            _engine = engine ?? throw new ArgumentNullException(nameof(engine));
            _opt = options ?? new PipelineOptions();
        }

        /// <summary>Transcribe a recording that is already on disk.</summary>
        public async Task<Transcript> RunAsync(string audioPath,
                                               IProgress<PipelineProgress> progress = null,
                                               CancellationToken ct = default)
        {
            // Made first so that even a failure carries the engine name, kind, draft flag and WER
            // class.
            Transcript t = NewTranscript();
            PcmAudio pcm;

            // Every read below is guarded.
            try
            {
                // A missing path reports UnreadableAudio with detail "missing", not EmptyFile.
                if (string.IsNullOrWhiteSpace(audioPath) || !System.IO.File.Exists(audioPath))
                    return Fail(t, TranscriptState.UnreadableAudio, "missing");

                // The zero size is checked before the size cap, and neither case tries to decode.
                long size = new System.IO.FileInfo(audioPath).Length;
                if (size == 0)              return Fail(t, TranscriptState.EmptyFile, null);
                if (size > _opt.MaxFileBytes) return Fail(t, TranscriptState.FileTooLarge, null);

                // A .wav extension always goes to WavCodec, even if a decoder is set; other
                // extensions are read only by a decoder that accepts the path.
                if (System.IO.Path.GetExtension(audioPath).Equals(".wav", StringComparison.OrdinalIgnoreCase))
                    pcm = WavCodec.Read(audioPath);
                else if (_opt.Decoder != null && _opt.Decoder.CanDecode(audioPath))
                    pcm = _opt.Decoder.Decode(audioPath);
                else
                    return Fail(t, TranscriptState.UnsupportedFormat, null);
            }
            catch (Exception e) when (e is System.IO.InvalidDataException || e is System.IO.IOException
                                      || e is UnauthorizedAccessException || e is ArgumentException
                                      || e is IndexOutOfRangeException || e is OutOfMemoryException)
            {
                // Only the exception's type name, e.g. "IOException", is kept as detail.
                return Fail(t, TranscriptState.UnreadableAudio, e.GetType().Name);
            }

            return await RunAsync(pcm, progress, ct).ConfigureAwait(false);
        }

        /// <summary>Transcribe audio already in memory.</summary>
        public async Task<Transcript> RunAsync(PcmAudio input,
                                               IProgress<PipelineProgress> progress = null,
                                               CancellationToken ct = default)
        {
            // A fresh transcript is returned, so anything set before the failure, such as
            // DurationSec, is dropped.
            try { return await RunCoreAsync(input, progress, ct).ConfigureAwait(false); }
            catch (OutOfMemoryException)
            {
                return Fail(NewTranscript(), TranscriptState.FileTooLarge, "out-of-memory");
            }
        }

        private async Task<Transcript> RunCoreAsync(PcmAudio input, IProgress<PipelineProgress> progress,
                                                    CancellationToken ct)
        {
            Transcript t = NewTranscript();
            if (input == null || input.Samples.Length == 0)
                return Fail(t, TranscriptState.EmptyFile, null);

            // Duration and all chunk times from here on are at the pipeline rate, not the input's.
            PcmAudio audio = WavCodec.ToPipelineRate(input);
            t.DurationSec = audio.DurationSec;

            // Finding out there is nothing here is half the value.
            if (LevelNormalizer.Measure(audio.Samples, audio.Rate).PeakDb < _opt.Speech.NoSignalPeakDb)
                return Fail(t, TranscriptState.SilentInput, null);

            float[] leveled = _opt.NormalizeBeforeVad
                ? LevelNormalizer.Normalize(audio.Samples, _opt.Normalize, audio.Rate).Samples
                : audio.Samples;

            // If NormalizeBeforeVad is set, detection and the chunk samples both come from the
            // leveled copy.
            List<TimeRange> speech = SpeechDetector.Detect(leveled, audio.Rate, _opt.Speech);
            // A signal that passed the peak check but holds no speech region is still reported as
            // silent.
            if (speech.Count == 0)
                return Fail(t, TranscriptState.SilentInput, null);

            // A chunk never runs longer than the engine prefers.
            var chunkOpt = new ChunkOptions
            {
                MaxChunkSec       = Math.Min(_opt.Chunking.MaxChunkSec, _engine.Info.PreferredMaxChunkSec ?? double.MaxValue),
                OverlapSec        = _opt.Chunking.OverlapSec,
                MinCutSilenceSec  = _opt.Chunking.MinCutSilenceSec,
            };
            List<ChunkPlan> plans = ChunkPlanner.Plan(audio.DurationSec, speech, chunkOpt);
            // Counts every plan, including those without speech that are skipped below.
            t.ChunkCount = plans.Count;

            var outputs = new List<TranscriptStitcher.ChunkOutput>();
            // Stays true only if no chunk's result is missing timestamps.
            bool allTimed = true;

            for (int i = 0; i < plans.Count; i++)
            {
                // Checked before each chunk; the engine call gets the same token.
                ct.ThrowIfCancellationRequested();
                // Reported for skipped plans too. The last report, with ChunkIndex equal to
                // ChunkCount, marks the end.
                progress?.Report(new PipelineProgress { ChunkIndex = i, ChunkCount = plans.Count });

                ChunkPlan plan = plans[i];
                if (!plan.HasSpeech) continue;                 // eaten dead air

                // Plan seconds become sample indices: 30.0–60.0 s at a rate of 16000 gives 480000
                // to 960000, with the end clamped to the audio length.
                int s0 = (int)Math.Round(plan.StartSec * audio.Rate);
                int s1 = Math.Min(leveled.Length, (int)Math.Round(plan.EndSec * audio.Rate));
                var samples = new float[Math.Max(0, s1 - s0)];
                Array.Copy(leveled, s0, samples, 0, samples.Length);
                if (_opt.NormalizePerChunk)
                    samples = LevelNormalizer.Normalize(samples, _opt.Normalize, audio.Rate).Samples;

                var chunk = new AudioChunk
                {
                    Index = plan.Index, StartSec = plan.StartSec, EndSec = plan.EndSec,
                    Samples = samples, Rate = audio.Rate,
                };

                EngineChunkResult r;
                // Cancellation passes through; any other engine exception becomes an ordinary
                // failed result.
                try { r = await _engine.TranscribeChunkAsync(chunk, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch (Exception e)
                {
                    // An engine failure is not the recording failing; it gets its own key.
                    r = EngineChunkResult.Fail("engine.failed", e.GetType().Name);
                }
                if (r == null) r = EngineChunkResult.Fail("engine.failed", "null result");
                if (!r.Ok)
                {
                    // Only "cloud.not-enabled" maps to CloudNotEnabled. The engine's own key is
                    // stored as-is, not a state wire key, and earlier chunks' segments are not
                    // kept.
                    t.State = r.ErrorKey == "cloud.not-enabled" ? TranscriptState.CloudNotEnabled : TranscriptState.EngineFailed;
                    t.ErrorKey = r.ErrorKey;
                    t.ErrorDetail = r.Detail;
                    t.FailedChunk = plan.Index;
                    t.AudioKept = true;
                    return t;
                }

                var co = new TranscriptStitcher.ChunkOutput { Plan = plan };
                foreach (TranscriptSegment s in r.Segments)
                {
                    if (string.IsNullOrWhiteSpace(s.Text)) continue;
                    // The clone keeps the shifts below from changing the engine's result.
                    TranscriptSegment seg = s.Clone();

                    // Words out of a chunk are chunk-relative. Back onto the recording.
                    if (r.HasTimestamps && seg.HasTime)
                    {
                        // Engine times are chunk-relative: a chunk starting at 30.0 turns a
                        // segment at 1.2–3.4 into 31.2–33.4. The words move too, since the
                        // stitcher judges them against cut windows in recording time.
                        seg.StartSec += plan.StartSec;
                        seg.EndSec   += plan.StartSec;
                        if (seg.Words != null)
                            foreach (WordTiming w in seg.Words)
                            { w.StartSec += plan.StartSec; w.EndSec += plan.StartSec; }
                    }
                    else
                    {
                        // Without engine timestamps a segment gets no times at all.
                        // A sentence is never half stamped.
                        seg.StartSec = -1; seg.EndSec = -1; seg.Words = null;
                    }
                    // -1 makes HasTime false, so the stitcher treats the segment as untimed.
                    co.Segments.Add(seg);
                }
                // One chunk without timestamps makes the whole transcript untimed.
                if (!r.HasTimestamps) allTimed = false;
                outputs.Add(co);
            }

            progress?.Report(new PipelineProgress { ChunkIndex = plans.Count, ChunkCount = plans.Count });

            TranscriptStitcher.StitchResult stitched = TranscriptStitcher.Stitch(outputs);
            t.Segments = stitched.Segments;
            t.SeamDuplicatesRemoved = stitched.DuplicatesRemoved;

            // Times are kept only if every chunk was timed and every stitched segment has a time;
            // otherwise all are stripped, so a transcript is never half stamped.
            t.HasTimestamps = allTimed && Enumerable.All(t.Segments, s => s.HasTime);
            if (!t.HasTimestamps)
                foreach (TranscriptSegment s in t.Segments) { s.StartSec = -1; s.EndSec = -1; s.Words = null; }

            // Turns are merged after any stripping, so an untimed transcript merges on speaker
            // alone.
            t.Turns = SpeakerTurns.Merge(t.Segments, _opt.SpeakerMergeGapSec);
            t.State = TranscriptState.Ok;
            return t;
        }

        private Transcript NewTranscript()
        {
            // Sets IsDraft for a Local engine and classes the engine's measured WER.
            EngineInfo info = _engine.Info;
            return new Transcript
            {
                EngineName = info.Name,
                EngineKind = info.Kind,
                IsDraft    = info.Kind == EngineKind.Local,   // local output is a draft
                WerClass   = WerClasses.Classify(info.MeasuredWer),
            };
        }

        /// <summary>
        /// ErrorKey is the state's wire name and the given detail goes in ErrorDetail; the audio is
        /// always marked as kept.
        /// </summary>
        private static Transcript Fail(Transcript t, TranscriptState state, string detail)
        {
            t.State = state;
            t.ErrorKey = TranscriptStateKeys.Wire(state);
            t.ErrorDetail = detail;
            t.AudioKept = true;
            return t;
        }
    }

    public static class TranscriptStateKeys
    {
        /// <summary>
        /// Any state not listed maps to "unknown".
        /// </summary>
        public static string Wire(TranscriptState s)
        {
            switch (s)
            {
                case TranscriptState.Ok:                 return "ok";
                case TranscriptState.SilentInput:        return "silent-input";
                case TranscriptState.EmptyFile:          return "empty-file";
                case TranscriptState.UnreadableAudio:    return "unreadable-audio";
                case TranscriptState.UnsupportedFormat:  return "unsupported-format";
                case TranscriptState.EngineFailed:       return "engine-failed";
                case TranscriptState.CloudNotEnabled:    return "cloud-not-enabled";
                case TranscriptState.FileTooLarge:       return "file-too-large";
                default:                                 return "unknown";
            }
        }

        /// <summary>
        /// SilentInput becomes "meetings.transcript.state.silent-input".
        /// </summary>
        public static string UiKey(TranscriptState s) => "meetings.transcript.state." + Wire(s);
    }
}
