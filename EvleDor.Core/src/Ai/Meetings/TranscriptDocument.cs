using System;
using System.Collections.Generic;
using System.Linq;

namespace EvleDor.Core.Ai.Meetings
{
    /// <summary>One recognised word, timed by the engine.</summary>
    public sealed class WordTiming
    {
        public string Text { get; set; } = "";
        public double StartSec { get; set; }
        public double EndSec { get; set; }
        /// <summary>Absent where an engine does not say. Never fabricated.</summary>
        public double? Confidence { get; set; }
    }

    public sealed class TranscriptSegment
    {
        public double StartSec { get; set; }
        public double EndSec { get; set; }
        public string Text { get; set; } = "";
        public int? Speaker { get; set; }

        /// <summary>
        /// The engine's words, when it gave them. Null for anything without a time
        /// against it; a sentence is never half-stamped.
        /// </summary>
        public List<WordTiming> Words { get; set; }

        /// <summary>
        /// A start of -1 marks a segment as untimed; a zero-length segment still counts as timed.
        /// </summary>
        public bool HasTime => StartSec >= 0 && EndSec >= StartSec;

        /// <summary>
        /// Deep copy: the word list and each word are new objects, so later shifts and trims leave
        /// the source alone.
        /// </summary>
        public TranscriptSegment Clone() => new TranscriptSegment
        {
            StartSec = StartSec,
            EndSec = EndSec,
            Text = Text,
            Speaker = Speaker,
            Words = Words?.Select(w => new WordTiming
            {
                Text = w.Text, StartSec = w.StartSec, EndSec = w.EndSec, Confidence = w.Confidence,
            }).ToList(),
        };
    }

    /// <summary>A turn: one voice, until someone else starts.</summary>
    public sealed class SpeakerTurn
    {
        public int? Speaker { get; set; }
        public double StartSec { get; set; }
        public double EndSec { get; set; }
        public string Text { get; set; } = "";
    }

    public static class WerClasses
    {
        public const string Unmeasured = "unmeasured";
        public const string Within15 = "wer-15";
        public const string Within25 = "wer-25";
        public const string Above25 = "wer-above-25";

        /// <summary>
        /// A missing, NaN or negative measurement is unmeasured, never 0.0.</summary>
        public static string Classify(double? measuredWer)
        {
            // Checked before the bands because NaN compares false with everything and would
            // otherwise fall through to Above25.
            if (measuredWer == null || double.IsNaN(measuredWer.Value) || measuredWer.Value < 0) return Unmeasured;
            // Bounds are inclusive: exactly 0.15 is Within15 and exactly 0.25 is Within25.
            if (measuredWer <= 0.15) return Within15;
            if (measuredWer <= 0.25) return Within25;
            return Above25;
        }
    }

    /// <summary>
    /// What comes out of the pipeline (and out of an imported file).
    /// </summary>
    public sealed class Transcript
    {
        public TranscriptState State { get; set; }

        /// <summary>The wire name for the state. The reason stays a key; the user never reads "silent-input" as a sentence.</summary>
        public string StateKey => TranscriptStateKeys.Wire(State);

        public string EngineName { get; set; } = "";
        public EngineKind EngineKind { get; set; }

        /// <summary>True for a local engine's output.</summary>
        public bool IsDraft { get; set; }

        /// <summary>Display-only WER band; unmeasured until known.</summary>
        public string WerClass { get; set; } = WerClasses.Unmeasured;

        /// <summary>False when any segment lacks times. Times are never invented.</summary>
        public bool HasTimestamps { get; set; } = true;

        public double DurationSec { get; set; }
        public int ChunkCount { get; set; }
        public int SeamDuplicatesRemoved { get; set; }

        /// <summary>Only set with a failed state, and only to say where and what to try next.</summary>
        public string ErrorKey { get; set; }
        public string ErrorDetail { get; set; }
        public int? FailedChunk { get; set; }

        /// <summary>Failures keep the audio.</summary>
        public bool AudioKept { get; set; } = true;

        public List<TranscriptSegment> Segments { get; set; } = new List<TranscriptSegment>();
        public List<SpeakerTurn> Turns { get; set; } = new List<SpeakerTurn>();

        /// <summary>True for a transcript read from a file rather than made by an engine.</summary>
        public bool IsImported { get; set; }

        /// <summary>The imported file's format, as the file names it.</summary>
        public string ImportFormat { get; set; } = "";

        /// <summary>The speaker names as the file gave them, before any renames.</summary>
        public SpeakerNames SourceSpeakers { get; set; } = new SpeakerNames();

        /// <summary>
        /// Tolerates a null list and null segments, and skips empty text so joins never produce
        /// double spaces.
        /// </summary>
        public string Text =>
            string.Join(" ", (Segments ?? new List<TranscriptSegment>())
                .Where(s => s != null && !string.IsNullOrEmpty(s.Text)).Select(s => s.Text));
    }

    /// <summary>The JSON wire form of a transcript.</summary>
    public static class TranscriptFile
    {
        public sealed class Header
        {
            /// <summary>
            /// The header version is always written as 1; ToJson never sets it.
            /// </summary>
            public int Version { get; set; } = 1;
            public string State { get; set; } = "";
            public string EngineName { get; set; } = "";
            public string EngineKind { get; set; } = "";
            public bool Draft { get; set; }
            public string WerClass { get; set; } = "";
            public bool HasTimestamps { get; set; }
            public double DurationSec { get; set; }
            public bool Imported { get; set; }
            public string SourceFormat { get; set; } = "";
        }
        public sealed class Body
        {
            public Header Header { get; set; } = new Header();
            public List<TranscriptSegment> Segments { get; set; } = new List<TranscriptSegment>();
        }
        public static string ToJson(Transcript t) => Json.MiniJson.Serialize(new Body
        {
            Header = new Header
            {
                State = t.StateKey, EngineName = t.EngineName, EngineKind = t.EngineKind.ToString(),
                Draft = t.IsDraft, WerClass = t.WerClass, HasTimestamps = t.HasTimestamps,
                DurationSec = t.DurationSec, Imported = t.IsImported, SourceFormat = t.ImportFormat,
            },
            Segments = t.Segments,
        });
        /// <summary>
        /// Turns and speaker names are not part of the body, so a round trip loses them and they
        /// must be rebuilt.
        /// </summary>
        public static Body FromJson(string json) => Json.MiniJson.Deserialize<Body>(json);
    }
}
