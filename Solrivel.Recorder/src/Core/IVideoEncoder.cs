using System;

namespace Solrivel.Recorder.Core
{
    /// <summary>Sink for video frames in recording.</summary>
    internal interface IVideoEncoder : IDisposable
    {
        /// <summary>
        /// mediaMs gives the frame's position on the recording's media timeline, in milliseconds.
        /// </summary>
        void Write(Frame f, long mediaMs);
        string Mode { get; }
    }
}
