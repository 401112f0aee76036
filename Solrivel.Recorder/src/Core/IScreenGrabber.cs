using System;

namespace Solrivel.Recorder.Core
{
    /// <summary>Source of screen frames for grab-by-command.</summary>
    internal interface IScreenGrabber : IDisposable
    {
        /// <summary>
        /// Returns a single frame when asked for one.
        /// </summary>
        Frame Grab();
    }
}
