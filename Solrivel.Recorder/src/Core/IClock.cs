using System;

namespace Solrivel.Recorder.Core
{
    /// <summary>Time source: wall clock and a monotonic millisecond count.</summary>
    internal interface IClock
    {
        DateTime UtcNow { get; }
        /// <summary>
        /// Milliseconds from a clock that never runs backward, for measuring intervals.
        /// </summary>
        long MonotonicMs { get; }
    }
}
