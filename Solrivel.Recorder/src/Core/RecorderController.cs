/*
 * Turns command dictionaries into handler calls and reports every outcome through the
 * environment's Emit as a named event; failures become "error" events with a code and a string
 * key. A single lock guards the current session, the meeting search roots and the tick timer.
 * Start first needs a grant from the consent gate, then creates and starts a session in a fresh
 * meeting folder, makes it current and replaces the tick timer. Ticks then run until the session
 * stops or stop, shutdown or controller loss disposes the timer. Retention, move and export find
 * meetings through the search roots, and a running export refuses retention, move and another
 * export.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solrivel.Recorder.Protocol;

namespace Solrivel.Recorder.Core
{
    /// <summary>The command loop. One session records at a time; the controller grants
    /// consent and calls start/stop.</summary>
    internal sealed class RecorderController : IDisposable
    {
        /// <summary>
        /// Sent to the client in the "ready" event from hello.
        /// </summary>
        public const int ProtocolVersion = 1;
        private readonly RecorderEnvironment _env;
        private readonly ConsentGate _gate;
        private readonly string _defaultRoot;
        private RecorderSession _session;
        private readonly object _lock = new object();
        /// <summary>
        /// Search roots used to locate meetings; they start with the default root and only grow,
        /// through start, move and sweep, with duplicates checked case-insensitively.
        /// </summary>
        private readonly List<string> _roots = new List<string>();
        private System.Threading.Timer _timer;
        /// <summary>
        /// Their difference, read through TimerCount, is the number of timers created and not yet
        /// disposed.
        /// </summary>
        private int _timersCreated, _timersDisposed;
        /// <summary>
        /// 1 while a tick runs; TickSafe swaps it atomically so two ticks never overlap.
        /// </summary>
        private int _ticking;
        /// <summary>
        /// When false, Start creates no timer, and ticks happen only when the host calls Tick or
        /// TickSafe.
        /// </summary>
        private readonly bool _useTimer;
        public bool TimerActive { get { lock (_lock) return _timer != null; } }
        public int TimerCount { get { lock (_lock) return _timersCreated - _timersDisposed; } }
        public bool ShutdownRequested { get; private set; }
        /// <summary>
        /// Used as both due time and period for each timer Start creates, so a change affects only
        /// timers created afterwards.
        /// </summary>
        internal int TimerPeriodMs = 100;

        public RecorderController(RecorderEnvironment env, string defaultRoot,
                                    bool useTimer)
        {
            _env = env;
            _gate = new ConsentGate(env.Clock);
            _defaultRoot = defaultRoot;
            // The default root is always the first search root.
            _roots.Add(defaultRoot);
            _useTimer = useTimer;
        }

        public RecorderSession Session { get { lock (_lock) return _session; } }

        /// <summary>Startup sweep: recover folders whose recorder was killed and sweep
        /// expired meetings under the search roots.</summary>
        public void StartupSweep()
        {
            List<string> recovered, swept;
            // Both walks enumerate the roots under the lock so start, move or sweep cannot add a
            // root mid-walk; recovery runs before the expiry sweep, and the event is emitted
            // outside the lock.
            lock (_lock) { recovered = MeetingStore.RecoverKilled(_roots); swept = MeetingStore.Sweep(_roots, _env.Clock); }
            Emit("swept", new Dictionary<string, object> { { "meetings", swept }, { "recovered", recovered } });
        }

        public void Handle(Dictionary<string, object> cmd)
        {
            // A missing "cmd" yields "", which falls through to bad-command.
            var c = Json.Str(cmd, "cmd", "");
            // Any exception from a handler is reported as an internal error with diagnostic text
            // instead of leaving Handle.
            try
            {
                switch (c)
                {
                    case "hello": Hello(); break;
                    case "consent": Consent(cmd); break;
                    case "start": Start(cmd); break;
                    case "pause": WithSession(s => s.Pause()); break;
                    case "resume": WithSession(s => s.Resume()); break;
                    case "mark": WithSession(s => s.Mark(Json.Str(cmd, "label", ""))); break;
                    case "stop": Stop(cmd); break;
                    case "status": Status(); break;
                    case "retention": RetentionCmd(cmd); break;
                    case "move": Move(cmd); break;
                    case "sweep": Sweep(cmd); break;
                    case "export": Export(cmd); break;
                    case "shutdown": Shutdown(); break;
                    default: Error("bad-command"); break;
                }
            }
            catch (Exception e) { Error("internal", Solrivel.Recorder.Core.Diag.Of(e)); }
        }

        private void Hello()
        {
            Emit("ready", new Dictionary<string, object>
            {
                { "protocol", ProtocolVersion },
                { "version", typeof(RecorderController).Assembly.GetName().Version.ToString() },
                { "pid", Process.GetCurrentProcess().Id },
                { "root", _defaultRoot },
                { "consentMaxAgeMs", 600000L },
            });
        }

        private void Consent(Dictionary<string, object> cmd)
        {
            var session = Json.Str(cmd, "session", "");
            var sentence = Json.Str(cmd, "sentence", null);
            // The sentence is checked before the gate is asked, so an invalid one emits
            // bad-argument and never reaches Grant.
            if (!ConsentGate.IsSentence(sentence)) { Error("bad-argument", session: session); return; }
            // "shown" and "accepted" default to false when absent; the gate's answer is echoed
            // back with the sentence.
            var ok = _gate.Grant(session, Json.Bool(cmd, "shown", false),
                Json.Bool(cmd, "accepted", false), sentence);
            Emit("consent", new Dictionary<string, object>
            {
                { "session", session }, { "granted", ok }, { "sentence", sentence },
            });
        }

        private void Start(Dictionary<string, object> cmd)
        {
            var sid = Json.Str(cmd, "session", "");
            lock (_lock)
            {
                // Only one session records at a time; a new one replaces the old only once
                // that one has stopped.
                if (_session != null && _session.State != SessionState.Stopped)
                { Error("already-recording", session: sid); return; }
                // The busy and id checks run before TryConsume, so those rejections never call it;
                // the folder check and a failed start come after it.
                if (!MeetingStore.IsAcceptableId(sid)) { Error("bad-argument", session: sid); return; }
                string sentence;
                if (!_gate.TryConsume(sid, out sentence)) { Error("consent-required", session: sid); return; }
                // Bitrate is clamped in kbps to 8..64, then scaled: 100 becomes 64000 bps, and an
                // absent value gives 16000. Frame rate is clamped to 1..5 with 2 as default.
                var opt = new SessionOptions
                {
                    SessionId = sid,
                    ConsentSentence = sentence,
                    Title = Json.Str(cmd, "title", ""),
                    Project = Json.Str(cmd, "project", null),
                    TargetPid = (int)Json.Long(cmd, "pid", 0),
                    Mic = Json.Bool(cmd, "mic", true),
                    BitrateBps = (int)Math.Max(8, Math.Min(64, Json.Long(cmd, "bitrateKbps", 16))) * 1000,
                    ScreenFps = (int)Math.Max(1, Math.Min(5, Json.Long(cmd, "screenFps", 2))),
                };
                // Screen is set only when a "screen" object is given; otherwise it stays null.
                var sc = Json.Obj(cmd, "screen");
                if (sc != null) opt.Screen = new ScreenTarget
                {
                    Hwnd = Json.Long(sc, "hwnd", 0),
                    ProcessId = (int)Json.Long(sc, "pid", 0),
                    TitleContains = Json.Str(sc, "title", null),
                    ClientAreaOnly = Json.Bool(sc, "clientOnly", true),
                };
                // Where this meeting lands: the given root, otherwise unassigned under the
                // default root. The root joins the search roots, so retention and export find it.
                var root = Json.Str(cmd, "root", null);
                if (string.IsNullOrWhiteSpace(root))
                    root = Path.Combine(_defaultRoot, "unassigned");
                // The root is added before the folder check and start, so it stays a search root
                // even if this start is refused.
                if (!_roots.Contains(root, StringComparer.OrdinalIgnoreCase)) _roots.Add(root);
                var dir = Path.Combine(root, MeetingStore.SafeId(sid));
                // An existing folder is refused rather than reused, so a new session never writes
                // into an earlier meeting.
                if (Directory.Exists(dir)) { Error("bad-argument", session: sid); return; }
                var s = new RecorderSession(_env, opt, dir);
                // Only StartFailedException is handled here; any other exception reaches Handle's
                // catch as an internal error. In both cases the previous session and timer stay as
                // they were.
                try { s.Start(); }
                catch (StartFailedException sx)
                {
                    // A blocked capability is named for the operator.
                    Emit("named-state", new Dictionary<string, object> { { "session", sid }, { "name", sx.State },
                        { "stringKey", NamedStates.StringKey(sx.State) }, { "detail", sx.Message } });
                    Error("start-failed", session: sid);
                    return;
                }
                // The new session becomes current here, at the state commit, under `_lock`:
                // commands observe either the old session or the new one, never a mix.
                _session = s;
                Emit("started", new Dictionary<string, object>
                {
                    { "session", sid }, { "dir", dir },
                    { "screenMode", s.ScreenMode }, { "screenGrabber", s.GrabberCode },
                    { "screenGrabberNote", Solrivel.Recorder.Screen.GrabberSelector.LastNote },
                });
                StopTimerLocked(); // one timer: the one serving the session just replaced
                if (_useTimer)
                {
                    // The callback runs TickSafe on a thread-pool thread, first after
                    // TimerPeriodMs.
                    _timer = new Timer(_ => TickSafe(), null, TimerPeriodMs, TimerPeriodMs);
                    _timersCreated++;
                }
            }
        }

        /// <summary>One tick, never re-entered: a tick that outlives the period cannot
        /// stack ticks, and an unexpected error never dies in the timer thread.</summary>
        internal void TickSafe()
        {
            // Exchange returns the previous value: 1 means another tick is still running, so this
            // one is skipped.
            if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
            // When the session stopped itself during the tick, the timer is disposed only if that
            // session is still current, so a timer serving a newer session survives.
            try { var s = Session; if (s != null) { s.Tick(); if (s.State == SessionState.Stopped) lock (_lock) { if (_session == s) StopTimerLocked(); } } }
            catch (Exception e) { Error("internal", Solrivel.Recorder.Core.Diag.Of(e)); }
            finally { Interlocked.Exchange(ref _ticking, 0); }
        }

        /// <summary>
        /// Unlike TickSafe, this has no overlap guard and never stops the timer.
        /// </summary>
        public void Tick()
        {
            var s = Session;
            if (s != null) s.Tick();
        }

        private void WithSession(Action<RecorderSession> a)
        {
            var s = Session;
            // A stopped session counts as no session, so pause, resume and mark after stop report
            // not-recording.
            if (s == null || s.State == SessionState.Stopped) { Error("not-recording"); return; }
            a(s);
        }

        private void Stop(Dictionary<string, object> cmd)
        {
            var s = Session;
            if (s == null || s.State == SessionState.Stopped) { Error("not-recording"); return; }
            string mode = Json.Str(cmd, "retention", null);
            // A missing retention value is passed through as null; an unknown one is rejected
            // before the session is stopped.
            if (mode != null && !Retention.IsChoice(mode)) { Error("bad-argument"); return; }
            s.Stop("user", mode);
            StopTimer();
        }

        public void StopTimer()
        {
            lock (_lock) { StopTimerLocked(); }
        }

        /// <summary>
        /// Callers must hold _lock; the disposal counter moves only when a timer actually exists.
        /// </summary>
        private void StopTimerLocked()
        { if (_timer != null) _timersDisposed++; _timer?.Dispose(); _timer = null; }

        private void Status()
        {
            var s = Session;
            // Only a null session reports idle; a stopped one still reports its own status, copied
            // into a new dictionary.
            if (s == null) { Emit("status", new Dictionary<string, object> { { "state", "idle" } }); return; }
            Emit("status", new Dictionary<string, object>(s.Status()));
        }

        private void RetentionCmd(Dictionary<string, object> cmd)
        {
            var id = Json.Str(cmd, "meeting", "");
            var mode = Json.Str(cmd, "mode", "");
            string dir;
            // The lookup runs under the lock because it reads the search roots.
            lock (_lock) { dir = MeetingStore.FindMeeting(id, _roots); }
            if (dir == null) { Error("no-such-meeting", session: id); return; }
            // A retention change concurrent with an export of the same folder could delete
            // the media out from under the read.
            if (ExportRunning) { Error("export-busy", session: id); return; }
            string err; List<string> failed;
            // On failure the store supplies the error code that is sent back.
            if (!MeetingStore.ApplyRetention(dir, mode, _env.Clock, out err, out failed)) { Error(err, session: id); return; }
            var r = new Dictionary<string, object>
            {
                { "meeting", id }, { "mode", mode }, { "dirExists", Directory.Exists(dir) },
            };
            // For delete, mediaDeleted is true only when no file failed, and the failed list goes
            // out with it.
            if (mode == "delete") { r["mediaDeleted"] = failed.Count == 0; r["failed"] = failed; }
            Emit("retention", r);
        }

        /// <summary>Re-file a meeting folder into a project's meetings directory; refused
        /// while an export is running.</summary>
        private void Move(Dictionary<string, object> cmd)
        {
            var id = Json.Str(cmd, "meeting", "");
            string dir;
            lock (_lock) { dir = MeetingStore.FindMeeting(id, _roots); }
            if (dir == null) { Error("no-such-meeting", session: id); return; }
            if (ExportRunning) { Error("export-busy", session: id); return; }
            var root = Json.Str(cmd, "projectRoot", null);
            string newDir, err;
            if (!MeetingStore.MoveToProject(dir, root, Json.Str(cmd, "project", null), out newDir, out err))
            { Error(err, session: id); return; }
            // The project root joins the search roots only after a successful move, so later
            // lookups find the re-filed folder.
            lock (_lock) { if (!_roots.Contains(root, StringComparer.OrdinalIgnoreCase)) _roots.Add(root); }
            Emit("moved", new Dictionary<string, object> { { "meeting", id }, { "dir", newDir } });
        }

        /// <summary>The detached export job, when one is running.</summary>
        internal Task ExportTask { get; private set; }
        /// <summary>
        /// True from the moment an export task is assigned until it completes.
        /// </summary>
        private bool ExportRunning { get { lock (_lock) return ExportTask != null && !ExportTask.IsCompleted; } }

        private void Export(Dictionary<string, object> cmd)
        {
            var id = Json.Str(cmd, "meeting", "");
            // The part length is clamped to 0..int.MaxValue with 3600 as default, so -5 becomes 0.
            var part = (int)Math.Max(0, Math.Min(int.MaxValue, Json.Long(cmd, "partSec", 3600)));
            string dir;
            lock (_lock)
            {
                dir = MeetingStore.FindMeeting(id, _roots);
                if (dir == null) { Error("no-such-meeting", session: id); return; }
                // A meeting that is still recording cannot be exported.
                if (MeetingStore.IsRecording(dir)) { Error("still-recording", session: id); return; }
                if (ExportTask != null && !ExportTask.IsCompleted) { Error("export-busy", session: id); return; }
                // The busy check and the assignment happen under one lock, so two export commands
                // cannot both start a task. The task runs after Export returns, and its events
                // come from a pool thread.
                ExportTask = Task.Run(() =>
                {
                    try
                    {
                        var r = Solrivel.Recorder.Audio.SpeechExport.Run(dir, part);
                        // A null result from the exporter is reported as no-audio.
                        if (r == null) { Error("no-audio", session: id); return; }
                        Emit("exported", new Dictionary<string, object>
                        {
                            { "meeting", id }, { "dir", dir }, { "files", r.Files },
                            { "tracks", r.TracksUsed }, { "durationMs", r.DurationMs },
                            { "partSec", r.PartSec }, { "damaged", r.Damaged },
                        });
                    }
                    catch (Exception e) { Error("export-failed", Solrivel.Recorder.Core.Diag.Of(e), id); }
                });
            }
        }

        /// <summary>Adds the given roots to the search roots, then runs the startup sweep.</summary>
        private void Sweep(Dictionary<string, object> cmd)
        {
            // Accepts any non-string enumerable; items go through Convert.ToString and blanks are
            // dropped, so ["a", "", null] gives ["a"]. A missing value or a plain string adds
            // nothing.
            var extra = cmd.TryGetValue("roots", out var o) && o is IEnumerable e && !(o is string)
                ? e.Cast<object>().Select(x => Convert.ToString(x)).Where(x => !string.IsNullOrWhiteSpace(x)).ToList()
                : new List<string>();
            lock (_lock)
            {
                foreach (var r in extra) if (!_roots.Contains(r, StringComparer.OrdinalIgnoreCase)) _roots.Add(r);
            }
            // Runs the same recovery and sweep as at startup, now over the enlarged roots, and
            // emits "swept".
            StartupSweep();
        }

        private void Shutdown()
        {
            // An open recording is stopped with reason "shutdown" before the timer is disposed and
            // "bye" is sent.
            ShutdownRequested = true;
            var s = Session;
            if (s != null && s.State != SessionState.Stopped) s.Stop("shutdown", null);
            StopTimer();
            Emit("bye", new Dictionary<string, object>());
        }

        /// <summary>The controller exited or crashed: stop an open recording and the tick
        /// timer.</summary>
        public void ControllerLost()
        {
            // Same as shutdown, with reason "controller-lost" and no "bye" event.
            ShutdownRequested = true;
            var s = Session;
            if (s != null && s.State != SessionState.Stopped) s.Stop("controller-lost", null);
            StopTimer();
        }

        // Diagnostic text is attached only to internal and export failures.
        private void Error(string code, string diag = null, string session = null)
        {
            // Session is null when the failure is not tied to one.
            var fields = new Dictionary<string, object>
            {
                { "code", code }, { "stringKey", NamedStates.ErrorKey(code) }, { "session", session },
            };
            // Diagnostic text is dropped for every other code even when given.
            if (code == "internal" || code == "export-failed") if (diag != null) fields["diag"] = diag;
            Emit("error", fields);
        }

        private void Emit(string name, IDictionary<string, object> d)
        {
            // Every event, including errors, leaves through the environment.
            _env.Emit(name, d);
        }

        public void Dispose()
        {
            // Stops the timer first, so no new ticks are scheduled, then disposes the current
            // session if there is one.
            StopTimer();
            _session?.Dispose();
        }
    }
}
