using System;
using System.Collections.Generic;
using System.IO;

namespace Solrivel.Recorder.Core
{
    /// <summary>
    /// What a session needs from the machine: the clock, the event sink, files, capture devices,
    /// the screen and the processes. The start fills it with the real parts.
    /// </summary>
    internal sealed class RecorderEnvironment
    {
        public IClock Clock;
        /// <summary>Event name and fields; the host wraps it to write each event to stdout.</summary>
        public Action<string, IDictionary<string, object>> Emit;
        /// <summary>A new file for writing; an existing file is an error.</summary>
        public Func<string, Stream> OpenFile;
        /// <summary>The audio of one process (its pid) and its children.</summary>
        public Func<int, IPcmSource> CreateLoopback;
        public Func<IPcmSource> CreateMic;
        /// <summary>The window a target names inside the process tree of the pid; 0 when none.</summary>
        public Func<ScreenTarget, int, long> ResolveWindow;
        public Func<ScreenTarget, IScreenGrabber> CreateGrabber;
        /// <summary>Path, width and height of the first frame.</summary>
        public Func<string, int, int, IVideoEncoder> CreateEncoder;
        /// <summary>Free bytes on the volume of a folder.</summary>
        public Func<string, long> FreeBytes;
        public Func<int, bool> IsProcessAlive;
        /// <summary>A key for when a process started, so a reused pid is told apart; 0 = unknown.</summary>
        public Func<int, long> ProcessStartKey;
        public Func<long, int, WindowState> WindowStateOf;
        public Func<long, WindowView> WindowViewOf;
    }
}
