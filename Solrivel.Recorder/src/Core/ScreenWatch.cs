namespace Solrivel.Recorder.Core
{
    // Watches what the screen track actually delivers, and says so.
    //
    // A window that is still pumping frames is not the same as a window that is worth
    // recording: minimise it and Windows.Graphics.Capture keeps delivering its last
    // composed image. This watches two things at once, because they fail independently:
    // whether frames are being delivered at all, and whether they show the window.
    //
    // Pure decision logic, no OS calls, so it is testable without a capture session
    // running. Holds one Frame reference and a small signature; no full frames kept.
    internal sealed class ScreenWatch
    {
        /// <summary>
        /// Content must go this long without a visible change before any stall episode is raised.
        /// </summary>
        public const long DefaultStallMs = 10000;
        /// <summary>
        /// A wrong view must hold continuously for 3 s before it is given as the stall reason.
        /// </summary>
        public const long ViewBadMs = 3000;
        /// <summary>
        /// A view-reason episode ends only after the window has read visible for 2 s without a
        /// break.
        /// </summary>
        public const long ResumeVisibleMs = 2000;

        public const string WindowMinimised = "window-minimised";
        public const string WindowHidden = "window-hidden";
        public const string NoNewFrames = "no-new-frames";
        public const string IdenticalFrames = "identical-frames";
        /// <summary>
        /// Severity is compared by value in Observe, so these two strings must stay distinct.
        /// </summary>
        public const string Warning = "warning";
        public const string Info = "info";

        private readonly long _thresholdMs;

        /// <summary>
        /// The first Observe seeds both clocks from its own mediaMs, so a session that starts late
        /// in media time does not open stalled.
        /// </summary>
        private bool _init;
        private bool _haveSig;

        private bool _stalled;
        private bool _warn;                 // the current episode carries warning severity
        private bool _viewReason;           // ... because the view is wrong, not because content stopped

        // Hysteresis: a capture that has not recorded its first frame yet, or whose very
        // first screenshot happens to be taken mid-animation, may be in a bad view for its
        // first few hundred milliseconds through no fault of its own.
        private long _viewBadSince = -1;

        // ... and a window that is visible is not a window whose content has moved.
        // Requiring a period of visibility before closing a view reason keeps one unlucky
        // sample from ending an episode.
        private long _viewGoodSince = -1;

        private long _lastAdvanceMs;        // media time of the last moment content was judged new
        private long _lastDeliveredMs;      // media time of the last frame that actually arrived
        private ulong _lastSig;
        private Frame _prev;                // a reference swap writes the next frame: zero copies

        public ScreenWatch(long thresholdMs = DefaultStallMs)
        {
            _thresholdMs = thresholdMs;
        }

        public bool Stalled { get { return _stalled; } }
        public bool InWarningEpisode { get { return _stalled && _warn; } }

        internal struct Verdict
        {
            public string State;       // null when this call changed nothing
            public string Reason;
            public string Severity;
            public long SinceMs;       // media time content began advancing again on recovery
            public bool WriteFrame;    // false while a warning-severity episode holds the stream still
        }

        // mediaMs: the media time of this observation. frame: the newest captured frame,
        // or null when none arrived since last time. view: the owning window's state.
        //
        // protectedNamed: the stream this watch governs is written byte-exact to the named
        // contract. Information-severity episodes are not raised for it; a warning-severity
        // episode still is, and still holds the frame write.
        public Verdict Observe(long mediaMs, Frame frame, WindowView view, bool protectedNamed = false)
        {
            // Before this baseline, mediaMs minus zero would already exceed the threshold on the
            // first call.
            if (!_init)
            {
                _init = true;
                _lastAdvanceMs = _lastDeliveredMs = mediaMs;
            }

            // A null frame, or the same object handed in again, counts as no delivery at all.
            bool isNewFrame = frame != null && !object.ReferenceEquals(frame, _prev);
            bool advanced = false;
            if (isNewFrame)
            {
                ulong sig = Signature(frame);
                // The first signature always counts as an advance. Malformed frames all hash to 0,
                // so two of them in a row read as unchanged.
                advanced = !_haveSig || sig != _lastSig;
                _lastSig = sig;
                _haveSig = true;
                // Delivered is about source frames reaching the timeline, not about
                // whether the pixels differ. A visibly new frame with identical pixels
                // is a real source frame; a re-delivery of the same object is not.
                _prev = frame;
                _lastDeliveredMs = mediaMs;
            }

            // Track how long the view has been wrong. A single unlucky sample is not a
            // verdict; a window that reads hidden every frame for a few seconds is.
            // Equally, one good sample after a bad spell is not recovery.
            if (view != WindowView.Visible)
            {
                // The bad run's start is kept from its first sample; any visible sample clears it.
                if (_viewBadSince < 0) _viewBadSince = mediaMs;
                _viewGoodSince = -1;
            }
            else
            {
                _viewBadSince = -1;
                if (_viewGoodSince < 0) _viewGoodSince = mediaMs;
            }

            if (advanced)
            {
                _lastAdvanceMs = mediaMs;
            }

            var v = new Verdict { WriteFrame = true, SinceMs = _lastAdvanceMs };

            // A capture that has stopped producing frames entirely is identical to a
            // box whose pixels never move, and carries the same weaker severity. Only
            // a view that is genuinely wrong warns.
            bool viewNow = view != WindowView.Visible;

            // Resumption is tested before the stall check, so the call that recovers reports
            // resumed and never raises a new episode.
            if (_stalled)
            {
                // Ending an episode, left to right in order of how much it means:
                //   1. content advanced;
                //   2. the window is back and has stayed visible for a while (view reason);
                //   3. frames are actually arriving again (content reason).
                // A view-reason warning never resumes on a frame alone.
                bool resume = advanced;
                string reason = "content-advanced";
                // An information episode ends only when content advances; a frame with unchanged
                // pixels does not end it.
                if (!resume && _warn)
                {
                    if (_viewReason && !viewNow && mediaMs - _viewGoodSince >= ResumeVisibleMs)
                    {
                        resume = true;
                        reason = "window-visible";
                    }
                    else if (!_viewReason && isNewFrame)
                    {
                        resume = true;
                        reason = "frames-delivered";
                    }
                }

                if (resume)
                {
                    _stalled = false;
                    _warn = false;
                    _viewReason = false;
                    // The threshold count restarts here. Resuming on window-visible or
                    // frames-delivered with unchanged content needs another full threshold before
                    // the next episode.
                    _lastAdvanceMs = mediaMs;
                    v.State = "screen-resumed";
                    v.Reason = reason;
                    v.SinceMs = mediaMs;
                    return v;
                }
            }

            // With the 10000 ms default, a last advance at 5000 and mediaMs 15000 opens stall
            // evaluation.
            if (mediaMs - _lastAdvanceMs >= _thresholdMs)
            {
                string reason;
                string severity;
                bool viewCaused = false;
                // Hidden since 12000 at mediaMs 15000 is 3000 ms and warns. Hidden for only 1000
                // ms falls through to the frame checks.
                if (viewNow && (mediaMs - _viewBadSince) >= ViewBadMs)
                {
                    reason = view == WindowView.Minimised ? WindowMinimised : WindowHidden;
                    severity = Warning;
                    viewCaused = true;
                }
                else if (mediaMs - _lastDeliveredMs >= _thresholdMs)
                {
                    reason = NoNewFrames;
                    severity = Info;
                }
                else
                {
                    reason = IdenticalFrames;
                    severity = Info;
                }

                // An Information-severity observation is suppressed for a protectedNamed
                // stream. A Warning-severity view observation is not.
                bool emit = !_stalled || (severity == Warning && !_warn);
                if (severity == Info && protectedNamed) emit = false;
                if (emit)
                {
                    _stalled = true;
                    _warn = severity == Warning;
                    _viewReason = viewCaused;
                    v.State = "screen-stalled";
                    v.Reason = reason;
                    v.Severity = severity;
                }
            }

            // Only a warning-severity episode ever holds a frame write.
            v.WriteFrame = !_stalled || !_warn;
            return v;
        }

        // Visual-change detector: 
        // a sparse FNV-1a over raw bytes with a stride
        // of ~50,000 samples, dimension-mixed.
        internal static ulong Signature(Frame f)
        {
            if (f == null || f.Bgra == null) return 0;
            int w = f.Width, h = f.Height;
            // A buffer shorter than width times height times 4 bytes hashes to 0, like a missing
            // frame.
            if (w <= 0 || h <= 0 || f.Bgra.Length < w * h * 4) return 0;

            // 1920x1080 gives sqrt(41.47), so stride 6 and 320x180 = 57,600 samples. Any frame
            // under 200,000 pixels gets the floor of 2.
            int stride = System.Math.Max(2, (int)System.Math.Sqrt((double)w * h / 50000.0));
            ulong hash = 14695981039346656037UL;
            // Mixing in the dimensions makes a resize change the signature even when the sampled
            // bytes match.
            hash = (hash ^ (uint)w) * 1099511628211UL;
            hash = (hash ^ (uint)h) * 1099511628211UL;
            byte[] b = f.Bgra;
            for (int y = 0; y < h; y += stride)
            {
                int rowBase = y * w * 4;
                for (int x = 0; x < w; x += stride)
                {
                    int o = rowBase + x * 4;
                    // Only the three colour bytes are hashed; alpha is skipped.
                    hash = (hash ^ b[o]) * 1099511628211UL;
                    hash = (hash ^ b[o + 1]) * 1099511628211UL;
                    hash = (hash ^ b[o + 2]) * 1099511628211UL;
                }
            }
            return hash;
        }
    }
}
