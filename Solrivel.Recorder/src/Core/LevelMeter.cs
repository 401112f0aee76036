using System;

namespace Solrivel.Recorder.Core
{
    /// <summary>
    /// The microphone level for the operator's meter: the peak since the last reading, as a
    /// fraction of full scale, given at most once per <see cref="IntervalMs"/>.
    /// </summary>
    internal sealed class LevelMeter
    {
        public const long IntervalMs = 100;

        private long _lastMs = long.MinValue;
        private int _peak;

        /// <summary>A level in 0..1 when one is due, else null.</summary>
        public double? Feed(short[] pcm, int n, long arrivalMonoMs)
        {
            for (int i = 0; i < n; i++)
            {
                int a = Math.Abs((int)pcm[i]);
                if (a > _peak) _peak = a;
            }
            if (_lastMs != long.MinValue && arrivalMonoMs - _lastMs < IntervalMs) return null;
            _lastMs = arrivalMonoMs;
            double level = Math.Min(1.0, _peak / 32768.0);
            _peak = 0;
            return level;
        }
    }
}
