using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Solrivel.Recorder.Audio;
using Solrivel.Recorder.Devices;

namespace Solrivel.Recorder.Core
{
    /// <summary>
    /// One recording: its audio tracks, its optional screen track and the
    /// media clock they share. Pause, stop and marks are serialized on one
    /// lock; the detectors fed from the audio callbacks on another.
    /// </summary>
    internal sealed class RecorderSession : IDisposable
    {
        private readonly RecorderEnvironment _env;
        private readonly SessionOptions _o;
        private readonly object _gate = new object();          // pause/stop
        private readonly object _misc = new object();          // detectors/levels
        private volatile SessionState _state = SessionState.Paused;
        private long _t0;          // wall clock at start
        private long _pausedTotal; // ms excluded so far
        private long _pausedAtMono;
        private long _resumeMono;
        private bool _pauseUser, _pauseSleep;

        // tracks
        private AudioTrack _loopTrack, _micTrack;
        private IPcmSource _loopSrc, _micSrc;
        private Timeline _timeline;
        private SilenceWatch _silence;
        private EchoMonitor _echo;

        // screen
        private IScreenGrabber _grabber;
        private IVideoEncoder _encoder;
        private long _nextFrameMs;
        private bool _stopped;
        private int _frames;
        private int _frameFailures;
        private readonly string _screenPath;
        private long _screenHwnd;
        private long _lastDiskCheckMono = long.MinValue;      // rate-limit the space check
        private long _lastOwnerCheckMono = long.MinValue;     // rate-limit the window-owner check
        internal const long BlackFrameMs = 5000;              // how long all-black must last before the screen is named protected
        private long _blackSinceMs = -1;
        private bool _blackNamed;
        private readonly LevelMeter _micLevel = new LevelMeter();
        private ScreenWatch _watch;
        private Frame _blackFrame;
        private bool _blackResult;
        internal const int StrayAllowed = 8;

        public RecorderSession(RecorderEnvironment env, SessionOptions o, string dir)
        {
            _env = env; _o = o; Dir = dir;
            _screenPath = Path.Combine(dir, "screen.mp4");
        }

        public string Dir { get; }
        public string Id => _o.SessionId;
        public SessionState State => _state;
        public string ScreenMode { get; private set; }
        public string GrabberCode => _grabber == null ? null
            : _grabber.GetType().Name.StartsWith("Wgc") ? "wgc"
            : _grabber.GetType().Name.StartsWith("PrintWindow") ? "printwindow" : "other";
        private static string D(Exception ex) => Diag.Of(ex);

        public int FramesWritten => _frames;
        public string StopReason { get; private set; }

        // ---- clock --------------------------------------------------------

        public long MediaMs
        {
            get
            {
                SessionState st = _state;
                long now = st == SessionState.Paused ? _pausedAtMono
                    : st == SessionState.Stopped && _stoppedAtMono > 0 ? _stoppedAtMono
                    : _env.Clock.MonotonicMs;
                return Math.Max(0, now - _t0 - _pausedTotal);
            }
        }
        /// for a given monotonic moment
        private long MediaAt(long mono) => Math.Max(0, mono - _t0 - _pausedTotal);

        // ---- start / stop -------------------------------------------------

        public void Start()
        {
            Directory.CreateDirectory(Dir);
            // If a later step of Start throws, AbortStart deletes the directory, this marker
            // included.
            MeetingStore.WriteMarker(Dir);              // early: the media must be findable even if everything after this fails
            // The target's start key is captured now so that a reused PID can be recognised later.
            // Any failure leaves it at 0, which turns that check off.
            try { if (_o.TargetPid > 0) _targetKey = _env.ProcessStartKey(_o.TargetPid); } catch { _targetKey = 0; }
            IClock clk = _env.Clock;
            _t0 = clk.MonotonicMs;
            _silence = new SilenceWatch(0);
            _echo = new EchoMonitor();

            var meta = new Dictionary<string, object>
            {
                ["id"] = _o.SessionId,
                ["title"] = _o.Title,
                ["project"] = string.IsNullOrWhiteSpace(_o.Project) ? null : _o.Project,
                ["startedUtc"] = clk.UtcNow.ToString("o"),
                ["retention"] = "pending",
                ["targetPid"] = _o.TargetPid,
                ["consentSentence"] = _o.ConsentSentence,
                ["bitrateBps"] = _o.BitrateBps,
                ["clock"] = "mediaMs = recorded milliseconds, pauses excluded; see timeline.jsonl"
            };

            try
            {
                _timeline = new Timeline(_env.OpenFile(Path.Combine(Dir, "timeline.jsonl")), clk);
                if (_o.TargetPid > 0) _loopTrack = OpenTrack("loopback", "loopback.opus");
                if (_o.Mic) _micTrack = OpenTrack("mic", "mic.opus");
            }
            catch (System.IO.IOException ex)
            {
                AbortStart();
                throw new StartFailedException(IsDiskFull(ex) ? "disk-full" : "write-failed", D(ex));
            }

            int sources = 0;

            if (_loopTrack != null)
            {
                try
                {
                    _loopSrc = _env.CreateLoopback(_o.TargetPid);
                    // Each handler is given its own track and an isMic flag, so one OnData serves
                    // both sources.
                    _loopSrc.Data += (p, n, m) => OnData(_loopTrack, false, p, n, m);
                    _loopSrc.Failed += r => OnSourceFailed("loopback", r);
                    if (_loopSrc is IResilientSource rl)
                    {
                        // Only losing the connection is named. Regaining it is left without a
                        // named state for the loopback.
                        rl.ConnectionChanged += (ok, d) => { if (!ok) Named("target-unavailable", Diag.Code(d)); };
                        rl.DeviceChanged += d => NotifyDeviceChanged(d);
                    }
                    _loopSrc.Start();
                    sources++;
                }
                catch (Exception ex)
                {
                    DisposeQuiet(_loopSrc);
                    _loopSrc = null;
                    // A loopback that cannot start loses its empty file as well, so the listed
                    // tracks match what was actually recorded.
                    _loopTrack.Dispose(); TryDelete(_loopTrack.Path); _loopTrack = null;
                    Named("target-unavailable", D(ex));
                }
            }
            if (_micTrack != null)
            {
                try
                {
                    _micSrc = _env.CreateMic();
                    _micSrc.Data += (p, n, m) => OnData(_micTrack, true, p, n, m);
                    _micSrc.Failed += r => OnSourceFailed("mic", r);
                    if (_micSrc is IResilientSource rm)
                    {
                        rm.ConnectionChanged += (ok, d) => NotifyMicState(ok, d);
                        rm.DeviceChanged += d => NotifyDeviceChanged(d);
                    }
                    _micSrc.Start();
                    sources++;
                }
                catch (Exception ex)
                {
                    DisposeQuiet(_micSrc);
                    _micSrc = null;
                    // The mic track stays open when its source fails; Tick pads it with silence,
                    // so it remains the same length as the loopback.
                    Named("microphone-disconnected", D(ex));
                }
            }

            // At least one audio source must run. A screen track alone never makes a session.
            if (sources == 0)
            {
                AbortStart();
                throw new StartFailedException("target-unavailable", "no-capture-source");
            }

            // the screen, if asked for, is independent of the sound: losing the
            // picture with the sound intact is recorded, not fatal
            if (_o.Screen != null) TryStartScreen();

            // Taken after the sources have started, so a loopback dropped above is left out of the
            // track list.
            meta["tracks"] = new[] { _loopTrack?.Name, _micTrack?.Name }.Where(x => x != null).ToArray();
            MeetingStore.WriteMeta(Dir, meta);
            _timeline.Add("start", 0, new Dictionary<string, object>
            {
                ["session"] = _o.SessionId,
                ["targetPid"] = _o.TargetPid,
                ["mic"] = _micSrc != null,
                ["screen"] = _grabber != null
            });

            // Audio that arrived before this point is dropped by OnData's resume check.
            _resumeMono = _t0;
            // Recording is the last step of Start. Callbacks that fire earlier are ignored by
            // OnData's state check.
            _state = SessionState.Recording;
        }

        private AudioTrack OpenTrack(string name, string file)
        {
            string p = Path.Combine(Dir, file);
            var writer = new OggOpusWriter(_env.OpenFile(p), _o.BitrateBps, 1, true);
            return new AudioTrack(name, p, writer);
        }

        private void AbortStart()
        {
            // Starting failed, so leave nothing behind — a half-started meeting
            // is never listable.
            _state = SessionState.Stopped;
            _stopped = true;
            _loopTrack?.Dispose();
            _micTrack?.Dispose();
            _timeline?.Dispose();
            DisposeQuiet(_grabber);
            DisposeQuiet(_encoder);
            // Deleting the whole tree also removes the marker written at the top of Start.
            try { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); }
            catch (IOException) { /* best effort */ }
        }

        private void TryStartScreen()
        {
            try
            {
                _screenHwnd = _env.ResolveWindow(_o.Screen, _o.TargetPid);
                if (_screenHwnd == 0)
                {
                    Named("screen-unavailable", "window-not-in-target");
                    return;
                }
                // grab the window that was resolved, not the one asked for
                _grabber = _env.CreateGrabber(_o.Screen.WithHwnd(_screenHwnd));
                Frame first = _grabber.Grab();
                if (first == null)
                {
                    DisposeQuiet(_grabber); _grabber = null;
                    Named("screen-unavailable", "window-unreadable");
                    return;
                }
                try
                {
                    _encoder = _env.CreateEncoder(_screenPath, first.Width, first.Height);
                    ScreenMode = _encoder.Mode;
                    // the first frame opens the track; recording starts now
                    _encoder.Write(first, 0);
                    _frames = 1;
                    _watch = new ScreenWatch(_o.StallMs);
                    _watch.Observe(0, first, WindowView.Visible, false);
                    // With ScreenFps of 0 or less, the rate is taken as 1 frame per second. For
                    // example, 30 fps gives a 33 ms interval.
                    _nextFrameMs = 1000L / Math.Max(1, _o.ScreenFps);
                }
                catch (Exception ex)
                {
                    // an encoder that cannot form loses only the picture; the sound stays
                    DisposeQuiet(_encoder); _encoder = null;
                    DisposeQuiet(_grabber); _grabber = null;
                    TryDelete(_screenPath);
                    Named("encoder-unavailable", D(ex));
                }
            }
            catch (Exception ex)
            {
                DisposeQuiet(_grabber); _grabber = null;
                Named("screen-unavailable", D(ex));
            }
        }

        // ---- data path ------------------------------------------------------

        private void OnData(AudioTrack track, bool isMic, short[] pcm, int n, long arrivalMono)
        {
            if (_state != SessionState.Recording) return;
            // Samples captured before the latest resume belong to the excluded pause interval;
            // dropping them keeps a late callback from landing its buffer at the resume point and
            // shifting what follows.
            if (arrivalMono < _resumeMono) return;
            // Media time is computed from the arrival moment, not from the time of this call, so a
            // callback that runs late still places its samples where they were heard.
            long media = MediaAt(arrivalMono);
            int wrote = track.Append(pcm, n, media);
            lock (_misc)
            {
                // only real audio resets the silence count — padding must not,
                // or a stretch of wall-clock silence would never be seen
                if (wrote >= 100) _silence.Heard(media);
                _echo.Feed(isMic, pcm, n, media);
            }
            if (isMic)
            {
                double? level = _micLevel.Feed(pcm, n, arrivalMono);
                if (level.HasValue && _state == SessionState.Recording) _env.Emit("level", new Dictionary<string, object>
                {
                    ["session"] = Id, ["mic"] = level.Value
                });
            }
        }

        private void OnSourceFailed(string which, string reason)
        {
            if (which == "mic") Named("microphone-disconnected", Diag.Code(reason));
            else if (which == "loopback") Named("target-unavailable", Diag.Code(reason));
        }

        public void NotifyMicState(bool connected, string detail = null)
        {
            Named(connected ? "microphone-reconnected" : "microphone-disconnected", detail == null ? null : Diag.Code(detail));
        }

        public void NotifyDeviceChanged(string detail = null)
        {
            Named("device-changed", detail == null ? null : Diag.Code(detail));
        }

        // ---- pump ------------------------------------------------------------

        public void Tick()
        {
            if (_state == SessionState.Stopped) return;
            // The clock is read before the paused check, but nothing below runs while paused.
            long mono = _env.Clock.MonotonicMs;
            if (_state == SessionState.Paused) return;

            long now = MediaAt(mono);
            // silence is recorded as silence: every running track has the same
            // media length, even when a source delivered nothing at all
            _loopTrack?.PadTo(now);
            _micTrack?.PadTo(now);

            // a track that failed mid-meeting ends it now
            foreach (AudioTrack t in new[] { _loopTrack, _micTrack })
                if (t != null && t.Fault != null) { HandleFault(t.Fault); return; }

            // the app whose audio is being recorded may be gone without the
            // session noticing anywhere else.
            if (_o.TargetPid > 0 && _loopTrack != null && !TargetStillThere())
            { Named("target-exited", "the meeting app closed"); Stop("target-exited", null); return; }

            // Free space goes away on its own; check it at most every 5 s.
            if (_lastDiskCheckMono == long.MinValue || mono - _lastDiskCheckMono >= BlackFrameMs)
            {
                _lastDiskCheckMono = mono;
                // Below 50 MiB (52 428 800 bytes) of free space, the meeting stops before a write
                // can fail halfway.
                if (_env.FreeBytes(Dir) < 50L * 1024 * 1024)
                { Named("disk-full", "free space below the minimum"); Stop("disk-full", null); return; }
            }

            string silenceNamed; bool echoNow;
            // The detectors share _misc with the audio callbacks. Named is called outside the lock
            // so that emitting an event never holds it.
            lock (_misc)
            {
                silenceNamed = _silence.Check(now);
                echoNow = _echo.Tick(now);
            }
            if (silenceNamed != null) Named(silenceNamed, null);
            if (echoNow) Named("use-headphones", "the speakers are heard in the microphone");

            // screen
            if (_grabber != null && _encoder != null && now >= _nextFrameMs)
                GrabFrame(now);
        }

        private long _targetKey;

        private bool TargetStillThere()
        {
            try
            {
                if (!_env.IsProcessAlive(_o.TargetPid)) return false;
                if (_targetKey != 0)
                {
                    long k = _env.ProcessStartKey(_o.TargetPid);
                    // A start key of 0 means unknown and does not count as a mismatch. Only a
                    // known, different key means the PID now belongs to another process.
                    if (k != 0 && k != _targetKey) return false;   // PID reuse: a different process now
                }
                return true;
            }
            catch (Exception) { return true; }   // unknown is not a reason to stop
        }

        private void GrabFrame(long media)
        {
            long interval = 1000L / Math.Max(1, _o.ScreenFps);
            // When the thread was busy the ideal slot is already far behind it.
            // Re-aim instead of catching up: after a skip of more than four
            // intervals the next frame is one interval from now.
            _nextFrameMs = media - _nextFrameMs > 4 * interval ? media + interval : _nextFrameMs + interval;

            // The window must still belong to the target. The black test below
            // cannot tell a window that is now another process's, and the
            // picture would go on being taken.
            if (OwnerCheckDue())
            {
                WindowState owner = _env.WindowStateOf(_screenHwnd, _o.TargetPid);
                if (owner != WindowState.Ok)
                {
                    DisposeQuiet(_encoder); _encoder = null;
                    DisposeQuiet(_grabber); _grabber = null;
                    Named(owner == WindowState.Gone ? "screen-lost" : "screen-unavailable",
                          owner == WindowState.Gone ? "window-closed" : "window-not-in-target");
                    return;
                }
            }

            try
            {
                Frame frame = _grabber.Grab();
                // The watch is told whether black has already been named, so it can treat a
                // protected window differently from a stall.
                ScreenWatch.Verdict v = _watch.Observe(media, frame, ViewOfWindow(), _blackNamed);
                if (v.State != null) NameScreenVerdict(v, media);
                // capture nothing → no frame
                if (frame == null) return;
                // The black test runs before WriteFrame is checked, so protection is tracked even
                // for frames the watch chooses not to write.
                WatchForBlack(frame, media);
                if (!v.WriteFrame) return;
                _encoder.Write(frame, media);
                _frames++;
                // A success resets the count, so only consecutive failures end the screen track.
                _frameFailures = 0;
            }
            catch (Exception ex)
            {
                // One bad frame is not the end of a recording. Stop the screen
                // track after several in a row. The sound is never touched by this.
                if (++_frameFailures < 3) return;
                DisposeQuiet(_encoder); _encoder = null;
                DisposeQuiet(_grabber); _grabber = null;
                Named("encoder-unavailable", D(ex));
            }
        }

        /// <summary>A failed window query is never a reason to stop; it counts as visible.</summary>
        private WindowView ViewOfWindow()
        {
            try { return _env.WindowViewOf(_screenHwnd); } catch (Exception) { return WindowView.Visible; }
        }
        private void NameScreenVerdict(ScreenWatch.Verdict v, long media)
        {
            var extra = new Dictionary<string, object> { ["reason"] = v.Reason };
            if (v.State == "screen-stalled") { extra["severity"] = v.Severity; extra["sinceMs"] = v.SinceMs; }
            Named(v.State, v.Reason, extra, NamedStates.StringKeyFor(v.State, v.Severity));
        }


        private bool OwnerCheckDue()
        {
            long mono = _env.Clock.MonotonicMs;
            if (_lastOwnerCheckMono != long.MinValue && mono - _lastOwnerCheckMono < 1000) return false;
            _lastOwnerCheckMono = mono;
            return true;
        }

        /// <summary>
        /// A protected window comes back as a picture that is all black.
        /// The meeting is not named until that has been true for
        /// <see cref="BlackFrameMs"/>, so a single dark slide does not
        /// announce a protection event that never was.
        /// <para/>The scan is a full-frame pass; it runs once per distinct
        /// frame, so a repeated frame costs one comparison.
        /// </summary>
        private void WatchForBlack(Frame f, long media)
        {
            bool black;
            // Grabbers may hand back the same Frame object when nothing changed. A reference match
            // reuses the previous result instead of rescanning.
            if (ReferenceEquals(f, _blackFrame)) black = _blackResult;
            else { black = IsAllBlack(f); _blackFrame = f; _blackResult = black; }
            if (!black)
            {
                if (_blackNamed) Named("screen-resumed", "protected-ended", new Dictionary<string, object> { ["reason"] = "protected-ended" }, NamedStates.StringKey("screen-resumed"));
                _blackSinceMs = -1; _blackNamed = false;
                return;
            }
            // The black span is measured in media time from its first black frame. For example,
            // black from 20 000 is named at 25 000, and any non-black frame before then resets it.
            if (_blackSinceMs < 0) _blackSinceMs = media;
            if (!_blackNamed && media - _blackSinceMs >= BlackFrameMs)
            { _blackNamed = true; Named("screen-protected", "all-black"); }
        }

        /// <summary>Size of the square corner zones, scaled to the window, in
        /// which dim pixels (rounded corners, borders) are tolerated up to an
        /// allowance per corner before they count against the picture.</summary>
        internal static int CornerZone(int w, int h) => Math.Max(8, Math.Min(16, Math.Min(w, h) / 40));
        internal static bool IsAllBlack(Frame f)
        {
            if (f == null || f.Bgra == null) return false;
            int w = f.Width, h = f.Height;
            // Also guards against a short buffer, so the index math below never runs past the end
            // of the array.
            if (w <= 0 || h <= 0 || f.Bgra.Length < w * h * 4) return false;  // a cropped or damaged grab is not "all black"
            int zone = CornerZone(w, h);
            // Each corner may hold up to 4 × zone dim pixels. With a 16-pixel zone that is 64 per
            // corner, out of 256 pixels in the zone.
            int edgeAllowed = 4 * zone;
            int eTL = 0, eTR = 0, eBL = 0, eBR = 0;
            long body = 0;
            // Channels at or below 3 count as black, which tolerates capture noise. Only the B, G
            // and R bytes are read; alpha is ignored.
            const byte G = 3;
            byte[] fb = f.Bgra;
            for (int Y = 0; Y < h; Y++)
            {
                bool inTop = Y < zone, inBottom = Y >= h - zone;
                int row = Y * w * 4;
                for (int X = 0; X < w; X++)
                {
                    int p = row + X * 4;
                    int maxc = Math.Max(fb[p], Math.Max(fb[p + 1], fb[p + 2]));
                    if (maxc <= G) continue;
                    if (inTop || inBottom)
                    {
                        bool inLeft = X < zone, inRight = X >= w - zone;
                        // Only dim pixels, with every channel at or below 64, use a corner's
                        // allowance. A bright corner pixel counts against the picture like any
                        // other.
                        if ((inLeft || inRight) && maxc <= 64)
                        {
                            int n = inTop
                                ? (inLeft ? ++eTL : ++eTR)
                                : (inLeft ? ++eBL : ++eBR);
                            if (n <= edgeAllowed) continue;   // this corner's allowance is still unspent
                        }
                    }
                    // Up to StrayAllowed (8) stray pixels outside the corner allowances still
                    // count as all black. The ninth ends the scan at once.
                    if (++body > StrayAllowed) return false;
                }
            }
            return true;
        }

        private void HandleFault(Exception ex)
        {
            Named(IsDiskFull(ex) ? "disk-full" : "write-failed", D(ex));
            Stop(IsDiskFull(ex) ? "disk-full" : "write-failed", null);
        }

        internal static bool IsDiskFull(Exception ex)
        {
            // The low 16 bits of an HRESULT carry the Win32 error code.
            int code = ex.HResult & 0xffff;
            return code == 0x70 || code == 0x27;   // ERROR_DISK_FULL / ERROR_HANDLE_DISK_FULL
        }

        // ---- pause / resume / sleep ---------------------------------------

        public bool Pause() => SetPause(true, null, "user");
        public bool Resume() => SetPause(false, null, "user");

        public void OnSuspend()
        {
            if (SetPause(null, true, "sleep")) Named("sleep", null);
        }
        public void OnResumeFromSleep()
        {
            if (SetPause(null, false, "sleep")) Named("resumed-from-sleep", null);
        }

        private bool SetPause(bool? user, bool? sleep, string reason)
        {
            lock (_gate)
            {
                if (_state == SessionState.Stopped) return false;
                // User and sleep pauses are tracked separately: the session records only when
                // neither holds. Waking from sleep does not undo a pause the user asked for.
                bool wasPaused = _pauseUser || _pauseSleep;
                if (user.HasValue) _pauseUser = user.Value;
                if (sleep.HasValue) _pauseSleep = sleep.Value;
                bool nowPaused = _pauseUser || _pauseSleep;

                long mono = _env.Clock.MonotonicMs;
                // Only the transition into a pause does work. A sleep arriving during a user
                // pause, or the reverse, changes a flag and returns false, so no second pause
                // entry or event is written.
                if (nowPaused && !wasPaused)
                {
                    // paused exactly here, and padded to exactly here: the gap
                    // is gone from media time and from every track at once
                    long atMs = MediaAt(mono);
                    // MediaMs reads this while paused, so the clock stands still for the whole
                    // pause.
                    _pausedAtMono = mono;
                    _state = SessionState.Paused;
                    // Both tracks are padded to the same media instant before the sources stop, so
                    // every track ends the segment at the same length.
                    _loopTrack?.PadExactTo(atMs);
                    _micTrack?.PadExactTo(atMs);
                    _timeline.Add("pause", atMs, new Dictionary<string, object> { ["reason"] = reason });
                    StopSources();
                    _env.Emit("paused", new Dictionary<string, object>
                    {
                        ["session"] = Id, ["mediaMs"] = atMs, ["reason"] = reason
                    });
                    return true;
                }
                if (!nowPaused && wasPaused)
                {
                    // The time spent paused is added to the excluded total, so MediaAt(mono) here
                    // equals the media time at which the pause began. For example, paused at
                    // monotonic 10 000 and resumed at 13 000 gives a gap of 3 000, and media time
                    // continues from where it stopped.
                    long gap = mono - _pausedAtMono;
                    _pausedTotal += gap;
                    // Marks the earliest arrival OnData accepts, so buffers delivered from before
                    // the pause are discarded.
                    _resumeMono = mono;
                    // Recorded after _pausedTotal is updated so the resume entry carries the same
                    // media time as the matching pause entry.
                    long atMs = MediaAt(mono);     // == media time at the moment we paused
                    _timeline.Add("resume", atMs, new Dictionary<string, object> { ["gapMs"] = gap, ["reason"] = reason });
                    // Sources are restarted before the state flips back to Recording; OnData
                    // ignores anything that arrives in between.
                    StartSources();
                    _state = SessionState.Recording;
                    _env.Emit("resumed", new Dictionary<string, object>
                    {
                        ["session"] = Id, ["mediaMs"] = atMs, ["gapMs"] = gap
                    });
                    return true;
                }
                return false;
            }
        }

        private void StopSources()
        {
            try { _loopSrc?.Stop(); } catch { }
            try { _micSrc?.Stop(); } catch { }
        }
        private void StartSources()
        {
            try { _loopSrc?.Start(); } catch (Exception ex) { Named("target-unavailable", D(ex)); }
            try { _micSrc?.Start(); } catch (Exception ex) { Named("microphone-disconnected", D(ex)); }
        }

        // ---- marks ----------------------------------------------------------

        /// <summary>
        /// Put a named mark at this instant of the recording. Only while
        /// recording: paused audio is excluded, so a mark there would point
        /// at nothing.
        /// </summary>
        public bool Mark(string label)
        {
            lock (_gate)
            {
                // Marks are refused while paused or stopped. They share _gate with pause and stop,
                // so a mark never lands between a pause and its state change.
                if (_state != SessionState.Recording) return false;
                long now = MediaAt(_env.Clock.MonotonicMs);
                _timeline.Add("marker", now, new Dictionary<string, object> { ["label"] = label ?? "" });
                _env.Emit("marker", new Dictionary<string, object>
                {
                    ["session"] = Id, ["mediaMs"] = now, ["label"] = label ?? ""
                });
                return true;
            }
        }

        /// <summary>Returns the facts the meeting was stopped with; repeat calls return null.</summary>
        public Dictionary<string, object> Stop(string reason, string retention)
        {
            lock (_gate)
            {
                // Stop runs only once. Dispose, HandleFault and a user stop can all reach here,
                // and later calls return null.
                if (_stopped) return null;
                _stopped = true;
                StopReason = reason;
                long mono = _env.Clock.MonotonicMs;
                bool wasPaused = _state == SessionState.Paused;
                // a paused Stop ends at the instant the pause began, not at the
                // button press: nothing from the excluded interval exists
                long stopAt = wasPaused ? _pausedAtMono : mono;
                // MediaMs reads this after Stop, so status queries report the final duration
                // rather than a clock that keeps running.
                _stoppedAtMono = stopAt;
                _state = SessionState.Stopped;
                // media clock, not wall clock: pauses are excluded
                long media = Math.Max(0, stopAt - _t0 - _pausedTotal);

                // sources first, each track padded to `media` and closed, then
                // the screen, then the timeline, and only then is the meeting described
                StopSources();
                DisposeQuiet(_loopSrc);
                DisposeQuiet(_micSrc);

                Quiet(() => _loopTrack?.PadExactTo(media));
                Quiet(() => _micTrack?.PadExactTo(media));
                Quiet(() => _loopTrack?.Close());
                Quiet(() => _micTrack?.Close());
                DisposeQuiet(_encoder);
                DisposeQuiet(_grabber);
                // A pause left open at stop is closed with a synthetic resume entry, so every
                // pause in the timeline has its pair.
                if (wasPaused) Quiet(() => _timeline.Add("resume", media, new Dictionary<string, object> { ["gapMs"] = mono - _pausedAtMono, ["reason"] = "stop-while-paused" }));
                Quiet(() => _timeline.Add("stop", media, new Dictionary<string, object> { ["reason"] = reason }));
                Quiet(() => _timeline.Dispose());

                // The meta written at Start is read back and extended. If it cannot be read, a new
                // one is started so the end facts are still recorded.
                var meta = MeetingStore.ReadMeta(Dir) ?? new Dictionary<string, object>();
                meta["endedUtc"] = _env.Clock.UtcNow.ToString("o");
                meta["endReason"] = reason;
                meta["durationMs"] = media;
                if (ScreenMode != null)
                {
                    meta["screen"] = "screen.mp4";
                    meta["screenMode"] = ScreenMode;
                    meta["screenFrames"] = _frames;
                }
                MeetingStore.WriteMeta(Dir, meta);
                // Removing this file is the last step that marks the meeting as finished. It
                // happens after meta has been written.
                try { File.Delete(Path.Combine(Dir, ".recording")); } catch { }

                // list the media files that are actually there, with their sizes
                var files = new List<object>();
                foreach (string f in MeetingStore.MediaFilesIn(Dir))
                {
                    string p = Path.Combine(Dir, f);
                    if (File.Exists(p)) files.Add(new Dictionary<string, object>
                    { ["name"] = f, ["bytes"] = new FileInfo(p).Length });
                }
                var fields = new Dictionary<string, object>
                {
                    ["session"] = Id,
                    ["dir"] = Dir,
                    ["reason"] = reason,
                    ["durationMs"] = media,
                    ["files"] = files,
                    ["screenMode"] = ScreenMode,
                    ["screenFrames"] = _frames,
                    ["bleedSegments"] = _echo?.BleedSegments ?? 0,
                    ["activeMicSegments"] = _echo?.ActiveSegments ?? 0
                };
                // Retention is applied only when a recognised choice was given. Otherwise the meta
                // keeps its "pending" value from Start.
                if (retention != null && Retention.IsChoice(retention))
                {
                    if (MeetingStore.ApplyRetention(Dir, retention, _env.Clock, out string _, out List<string> failed))
                    {
                        fields["retention"] = retention;
                        if (retention == Retention.Delete) fields["mediaDeleted"] = failed.Count == 0;
                        if (failed.Count > 0) fields["failed"] = failed;
                    }
                    // Retention may remove the whole directory, so whether it still exists is
                    // reported for any choice that was applied.
                    fields["dirExists"] = Directory.Exists(Dir);
                }
                _env.Emit("stopped", fields);
                return fields;
            }
        }

        // ---- introspection ---------------------------------------------------

        public IDictionary<string, object> Status()
        {
            var tracks = new List<object>();
            foreach (AudioTrack t in new[] { _loopTrack, _micTrack })
            {
                if (t == null) continue;
                tracks.Add(new Dictionary<string, object>
                {
                    ["name"] = t.Name, ["bytes"] = t.FileBytes, ["mediaMs"] = t.WrittenMs
                });
            }
            return new Dictionary<string, object>
            {
                ["session"] = Id,
                ["state"] = _state.ToString().ToLowerInvariant(),
                ["mediaMs"] = MediaMs,
                ["tracks"] = tracks,
                ["screenMode"] = ScreenMode,
                ["screenFrames"] = _frames
            };
        }

        private long _stoppedAtMono;

        // ---- helpers --------------------------------------------------------

        private void Named(string name, string detail) => Named(name, detail, null, NamedStates.StringKey(name));

        private void Named(string name, string detail, IDictionary<string, object> extra, string stringKey)
        {
            // MediaMs freezes while paused or stopped, so a state named then carries the media
            // time of the pause or the stop.
            long media = MediaMs;
            var marker = new Dictionary<string, object> { ["name"] = name, ["detail"] = detail };
            var evt = new Dictionary<string, object>
            {
                ["session"] = Id, ["name"] = name, ["stringKey"] = stringKey, ["mediaMs"] = media, ["detail"] = detail
            };
            if (extra != null)
                foreach (KeyValuePair<string, object> kv in extra)
                {
                    marker[kv.Key] = kv.Value;
                    evt[kv.Key] = kv.Value;
                }
            // The timeline may be missing or closed, before Start finishes or after Stop. The
            // event is emitted anyway.
            try { _timeline?.Add("state", media, marker); } catch { }
            _env.Emit("named-state", evt);
        }

        private static void TryDelete(string p)
        {
            try { if (File.Exists(p)) File.Delete(p); } catch { }
        }

        private static void Quiet(Action a) { try { a(); } catch { } }
        private static void DisposeQuiet(IDisposable d) { try { if (d != null) d.Dispose(); } catch { } }

        public void Dispose()
        {
            // Disposing without an explicit stop still finalises the meeting, with "disposed" as
            // its reason.
            if (!_stopped) Stop("disposed", null);
        }
    }

    internal sealed class StartFailedException : Exception
    {
        public string State { get; }
        public StartFailedException(string state, string message) : base(message) { State = state; }
    }
}
