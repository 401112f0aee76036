using System;

namespace Solrivel.Recorder.Core
{
    /// <summary>Audio source producing 16 kHz mono Int16 chunks plus the
    /// monotonic timestamp (ms) of when the chunk was delivered.</summary>
    internal interface IPcmSource : IDisposable
    {
        /// <summary>
        /// Arguments: samples, count and delivery time in ms on the monotonic clock.
        /// </summary>
        event Action<short[], int, long> Data;
        event Action<string> Failed; // fatal error message
        void Start();
        void Stop();
    }
}
