using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.MeetingsShell
{
    /// <summary>Outcome of converting one media file.</summary>
    public sealed class MediaConvertResult
    {
        /// <summary>
        /// False covers a missing helper or source, a nonzero exit, unparsable output and zero
        /// parts.
        /// </summary>
        public bool Ok { get; set; }
        public long DurationMs { get; set; }
    }
}
