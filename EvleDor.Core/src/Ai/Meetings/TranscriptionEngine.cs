/*
 * Plain data types for transcription engines: engine descriptors, timed audio chunks, per-chunk
 * results with their error key, and settings for an engine launched from an executable path.
 */
using System;
using System.Collections.Generic;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Meetings
{
    public sealed class EngineInfo
    {
        public string Name { get; set; } = "";
        public EngineKind Kind { get; set; }
        public double? MeasuredWer { get; set; }
        public double? PreferredMaxChunkSec { get; set; }
    }

    public sealed class AudioChunk
    {
        public int Index { get; set; }
        public double StartSec { get; set; }
        public double EndSec { get; set; }
        public float[] Samples { get; set; } = new float[0];
        public int Rate { get; set; } = 16000;
    }

    public sealed class EngineChunkResult
    {
        public bool Ok { get; set; }
        public string ErrorKey { get; set; }
        public string Detail { get; set; }
        /// <summary>
        /// Defaults to true, so an Ok result with no segments counts as timed; parsers set it false
        /// when timing is dropped.
        /// </summary>
        public bool HasTimestamps { get; set; } = true;
        public List<TranscriptSegment> Segments { get; set; } = new List<TranscriptSegment>();

        /// <summary>
        /// A failure carries a key such as cloud.bad-response and an optional detail, and leaves
        /// Segments empty.
        /// </summary>
        public static EngineChunkResult Fail(string key, string detail = null)
        {
            return new EngineChunkResult { Ok = false, ErrorKey = key, Detail = detail };
        }
    }

    public sealed class ProcessEngineConfig
    {
        public string Name { get; set; } = "";
        public string ExecutablePath { get; set; } = "";
        public string ArgumentsTemplate { get; set; } = "";
        public string ModelPath { get; set; }
        public string LanguageTag { get; set; }
        public double? MeasuredWer { get; set; }
        public double? PreferredMaxChunkSec { get; set; }
        public string TempDirectory { get; set; }
        /// <summary>
        /// By default a run is allowed ten minutes and 8,000,000 bytes of output.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(10);
        public int MaxOutputBytes { get; set; } = 8000000;
    }
}
