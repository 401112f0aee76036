using System;
using System.Diagnostics;

namespace Solrivel.Recorder.Core
{
    /// <summary>The machine's clocks: UTC wall time, and a stopwatch for intervals.</summary>
    internal sealed class StopwatchClock : IClock
    {
        private readonly Stopwatch _sw = Stopwatch.StartNew();

        public DateTime UtcNow => DateTime.UtcNow;
        public long MonotonicMs => _sw.ElapsedMilliseconds;
    }
}
