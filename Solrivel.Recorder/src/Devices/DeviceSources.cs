/*
 * Captures 16 kHz mono 16-bit PCM from WASAPI, either from the default microphone or from one
 * process's loopback audio, and keeps that capture running across device changes. WasapiPcmSource
 * opens an event-driven audio client. A background thread then waits on the event, copies each
 * packet into a reused buffer and raises Data with the sample count and a monotonic timestamp.
 * ResilientPcmSource wraps a factory-built source and forwards its Data. When that source fails,
 * or the singleton DeviceWatcher reports a new default device, it closes and reopens it,
 * scheduling one-shot timer retries while opening fails. Its lock serialises these paths, and
 * ConnectionChanged fires only when the lost flag flips.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using Solrivel.Recorder.Core;

namespace Solrivel.Recorder.Devices {
    // A WASAPI shared-mode, event-driven capture stream pinned to 16 kHz mono int16 by
    // AUTOCONVERTPCM + SRC_DEFAULT_QUALITY. Data arrives on the capture thread, stamped
    // with the injected clock.
    internal abstract class WasapiPcmSource : IPcmSource {
        private readonly IClock _clock;
        private AudioClient _ac;
        private AudioCaptureClient _cap;
        private EventWaitHandle _ev;
        private Thread _thread;
        /// <summary>
        /// Written by Stop on the caller's thread and read by the capture loop; volatile so the
        /// loop sees the change without a lock.
        /// </summary>
        private volatile bool _stop;

        public event Action<short[], int, long> Data;
        public event Action<string> Failed;

        protected WasapiPcmSource(IClock clock) { _clock = clock; }

        public void Start() {
            // A second Start while the worker exists does nothing; Stop clears _thread, so a later
            // Start reopens the client.
            if (_thread != null) return;
            _stop = false;
            // Open runs on the caller's thread before the worker starts, so an activation or
            // format failure throws out of Start instead of reaching Failed.
            Open();
            _thread = new Thread(Loop) { IsBackground = true, Name = "wasapi-" + GetType().Name };
            _thread.Start();
        }

        protected virtual void Open() {
            var fmt = new WaveFormat(16000, 16, 1);
            _ac = Activate();
            // 2000000 is the buffer duration in 100-ns units, i.e. 200 ms; the periodicity is 0
            // and the session GUID empty. AutoConvertPcm lets the shared-mode engine resample and
            // downmix to the requested 16 kHz mono format.
            _ac.Initialize(AudioClientShareMode.Shared,
                ExtraFlags | AudioClientStreamFlags.EventCallback |
                AudioClientStreamFlags.AutoConvertPcm | AudioClientStreamFlags.SrcDefaultQuality,
                2000000L, 0, fmt, Guid.Empty);
            _ev = new EventWaitHandle(false, EventResetMode.AutoReset);
            // The client signals this auto-reset event when a buffer is ready and Pump waits on
            // it; the raw handle stays valid because _ev is disposed only in Stop, after the
            // client is stopped.
            _ac.SetEventHandle(_ev.SafeWaitHandle.DangerousGetHandle());
            _cap = _ac.AudioCaptureClient;
            _ac.Start();
        }

        private void Loop() {
            try { Pump(); }
            // A dead stream must be observable to the supervising resilient source rather
            // than dying on its own thread.
            catch (Exception ex) { if (!_stop) OnLoopFailed(ex); }
        }

        /// <summary>
        /// Turns the exception into a diagnostic string with Diag.Of and raises Failed on the
        /// capture thread, so a subscriber that stops this source depends on Stop's self-join
        /// check.
        /// </summary>
        internal void OnLoopFailed(Exception ex) {
            var f = Failed; if (f != null) f(Diag.Of(ex));
        }

        protected virtual void Pump() {
            // One second of audio at 16 kHz, grown only if a packet is larger. The same array is
            // reused for every packet, so Data handlers must consume or copy the samples before
            // returning.
            var buf = new short[16000];
            while (!_stop) {
                // The 100 ms timeout bounds how long the loop takes to notice _stop when no event
                // arrives.
                _ev.WaitOne(100);
                // Drains every queued packet per wakeup, since one event can cover several
                // packets.
                while (!_stop && _cap.GetNextPacketSize() > 0) {
                    IntPtr p; int n; AudioClientBufferFlags fl;
                    // n is a frame count; with one 16-bit channel it equals the number of shorts
                    // to copy.
                    p = _cap.GetBuffer(out n, out fl);
                    // The timestamp is taken when the packet is fetched, not when the device
                    // recorded it.
                    long t = _clock.MonotonicMs;
                    if (n > buf.Length) buf = new short[n];
                    // Silent buffers are zero-filled instead of copied.
                    if ((fl & AudioClientBufferFlags.Silent) != 0) Array.Clear(buf, 0, n);
                    else Marshal.Copy(p, buf, 0, n);
                    // The device buffer is released before Data is raised, so slow handlers do not
                    // hold it.
                    _cap.ReleaseBuffer(n);
                    if (n > 0) { var d = Data; if (d != null) d(buf, n, t); }
                }
            }
        }

        public void Stop() {
            _stop = true;
            // _thread is cleared before joining, so a Start issued afterwards creates a fresh
            // worker.
            var t = _thread; _thread = null;
            // When the worker loop's Failed hook leads to this source being closed, Stop()
            // must not Join() the very thread it is running on.
            if (t != null && !ReferenceEquals(Thread.CurrentThread, t)) t.Join(2000);
            // Each teardown step is guarded separately so one failing release does not skip the
            // rest; the client is stopped before its capture client, the client and the event are
            // disposed.
            try { if (_ac != null) _ac.Stop(); } catch { }
            try { if (_cap != null) _cap.Dispose(); } catch { }
            try { if (_ac != null) _ac.Dispose(); } catch { }
            try { if (_ev != null) _ev.Dispose(); } catch { }
            _ac = null; _cap = null; _ev = null;
        }

        public void Dispose() { Stop(); }

        /// <summary>
        /// Subclasses choose the endpoint; Activate runs inside Open, so its exceptions propagate
        /// to Start.
        /// </summary>
        protected abstract AudioClient Activate();
        protected abstract AudioClientStreamFlags ExtraFlags { get; }
    }

    // The microphone path's default device is the communications role, falling back to console.
    internal sealed class MicSource : WasapiPcmSource {
        public MicSource(IClock clock) : base(clock) { }
        protected override AudioClientStreamFlags ExtraFlags { get { return 0; } }
        /// <summary>
        /// If no communications-role default exists the lookup throws COMException and the console
        /// default is tried; a failure there propagates.
        /// </summary>
        protected override AudioClient Activate() {
            using (var en = new MMDeviceEnumerator()) {
                MMDevice d;
                try { d = en.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications); }
                catch (COMException) { d = en.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console); }
                // The enumerator is disposed on return while the AudioClient taken from the device
                // is kept.
                return d.AudioClient;
            }
        }
    }

    // Loopback capture of a single process's audio.
    internal sealed class ProcessLoopbackSource : WasapiPcmSource {
        private readonly int _pid;
        public ProcessLoopbackSource(IClock clock, int pid) : base(clock) { _pid = pid; }
        /// <summary>
        /// Adding the Loopback flag makes this client capture what the process renders rather than
        /// an input device.
        /// </summary>
        protected override AudioClientStreamFlags ExtraFlags { get { return AudioClientStreamFlags.Loopback; } }
        protected override AudioClient Activate() {
            return ProcessLoopbackActivation.Activate(_pid);
        }
    }

    // Watches the current default capture and render endpoints.
    internal sealed class DeviceWatcher : IMMNotificationClient {
        /// <summary>
        /// One process-wide instance; each ResilientPcmSource subscribes in its constructor and
        /// unsubscribes in Dispose.
        /// </summary>
        public static readonly DeviceWatcher Instance = new DeviceWatcher();
        private readonly object _lock = new object();
        private MMDeviceEnumerator _en;
        private bool _registered;

        public event Action<DataFlow, string> DefaultChanged;
        public event Action<string> Removed;

        private DeviceWatcher() { }

        /// <summary>
        /// Runs at most once under the lock; if creating the enumerator or registering throws,
        /// _registered stays false and a later call tries again.
        /// </summary>
        public void EnsureRegistered() {
            lock (_lock) {
                if (_registered) return;
                try {
                    _en = new MMDeviceEnumerator();
                    _en.RegisterEndpointNotificationCallback(this);
                    _registered = true;
                } catch { }
            }
        }

        /// <summary>
        /// Multimedia-role notifications are dropped; a change reported for both console and
        /// communications raises the event twice, which ResilientPcmSource debounces.
        /// </summary>
        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId) {
            if (role == Role.Console || role == Role.Communications) {
                var h = DefaultChanged; if (h != null) h(flow, defaultDeviceId);
            }
        }
        public void OnDeviceRemoved(string deviceId) { var h = Removed; if (h != null) h(deviceId); }
        public void OnDeviceStateChanged(string deviceId, DeviceState newState) {
            // Any transition out of Active, such as disabled, unplugged or not present, is
            // reported as a removal.
            if (newState != DeviceState.Active) { var h = Removed; if (h != null) h(deviceId); }
        }
        // Test seam: raises a default-device change without a live MMDeviceEnumerator callback.
        internal void SimulateDefaultChanged(DataFlow flow, string id) {
            var h = DefaultChanged; if (h != null) h(flow, id);
        }
        public void OnDeviceAdded(string pwstrDeviceId) { }
        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }
    }

    // A supervising source: re-opens when the relevant default device changes, and retries
    // the same endpoint every 2 s while it is missing. One "connection" event per state transition.
    internal sealed class ResilientPcmSource : IPcmSource, IResilientSource {
        public const int DefaultRetryMs = 2000;
        private readonly Func<IPcmSource> _factory;
        private readonly bool _watchCapture, _watchRender;
        private readonly int _retryMs;
        private readonly object _lock = new object();
        private IPcmSource _inner;
        /// <summary>
        /// _wanted is true between Start and Stop; _lost records that the last reported connection
        /// state was down, so ConnectionChanged fires only when it flips.
        /// </summary>
        private bool _wanted, _lost;
        private System.Threading.Timer _retry;
        /// <summary>
        /// Environment.TickCount of the last default-change restart; 0 until the first one.
        /// </summary>
        private long _lastRestartTick;

        public event Action<short[], int, long> Data;
        public event Action<string> Failed;
        public event Action<bool, string> ConnectionChanged;
        public event Action<string> DeviceChanged;

        public ResilientPcmSource(Func<IPcmSource> factory, bool watchCaptureDevice,
                                  bool watchRenderDevice, int retryMs = DefaultRetryMs) {
            _retryMs = retryMs;
            _factory = factory;
            _watchCapture = watchCaptureDevice; _watchRender = watchRenderDevice;
            DeviceWatcher.Instance.DefaultChanged += OnDefaultChanged;
            DeviceWatcher.Instance.Removed += OnRemoved;
        }

        public void Start() {
            lock (_lock) {
                _wanted = true;
                string err;
                // _lost starts false, so a failed first open raises ConnectionChanged(false) and
                // schedules a retry.
                if (!TryOpen(out err)) MarkLost(err);
                else if (_lost) { _lost = false; var h = ConnectionChanged; if (h != null) h(true, null); }
            }
        }

        private bool TryOpen(out string error) {
            error = null;
            try {
                var s = _factory();
                // Both handlers capture s, which lets OnInnerFailed recognise failures from an
                // already replaced source as stale.
                s.Data += (p, n, t) => { var d = Data; if (d != null) d(p, n, t); };
                s.Failed += r => OnInnerFailed(s, r);
                s.Start();
                // _inner is set only after Start succeeds; if Start throws, the new source is not
                // kept.
                _inner = s;
                return true;
            } catch (Exception ex) {
                error = Diag.Of(ex);
                return false;
            }
        }

        private void OnInnerFailed(IPcmSource who, string reason) {
            lock (_lock) {
                // Ignores failures after Stop and from a replaced source. This runs on the failing
                // source's capture thread, so CloseInner's Stop call relies on that source
                // skipping the self-join.
                if (!_wanted || !ReferenceEquals(who, _inner)) return;
                CloseInner();
                MarkLost(Diag.Code(reason));
            }
        }

        /// <summary>
        /// Called with the lock held; replaces any pending retry timer with a one-shot timer that
        /// fires after _retryMs.
        /// </summary>
        private void MarkLost(string reason) {
            if (!_lost) { _lost = true; var h = ConnectionChanged; if (h != null) h(false, reason); }
            if (_retry != null) _retry.Dispose();
            _retry = new System.Threading.Timer(_ => Retry(), null, _retryMs, Timeout.Infinite);
        }

        private void Retry() {
            lock (_lock) {
                // Returns if stopped, or if a default-change restart has already reopened a source
                // in the meantime.
                if (!_wanted || _inner != null) return;
                string err;
                if (TryOpen(out err)) {
                    if (_lost) { _lost = false; var h = ConnectionChanged; if (h != null) h(true, null); }
                } else {
                    if (_retry != null) _retry.Dispose();
                    _retry = new System.Threading.Timer(_ => Retry(), null, _retryMs, Timeout.Infinite);
                }
            }
        }

        private void OnDefaultChanged(DataFlow flow, string deviceId) {
            lock (_lock) {
                if (!_wanted) return;
                if (!((flow == DataFlow.Capture && _watchCapture) || (flow == DataFlow.Render && _watchRender))) return;
                long now = Environment.TickCount;
                // For example, changes at ticks 1000 and 1200: the second is within 300 ms and
                // ignored. The != 0 test lets the very first change through.
                if (now - _lastRestartTick < 300 && _lastRestartTick != 0) return; // debounce storms
                _lastRestartTick = now;
                // The current source is closed before the factory builds one for the new default.
                CloseInner();
                string err;
                if (TryOpen(out err)) {
                    // DeviceChanged reports the new id only when the reopen succeeded.
                    var h0 = DeviceChanged; if (h0 != null) h0(deviceId);
                    if (_lost) { _lost = false; var h = ConnectionChanged; if (h != null) h(true, null); }
                } else MarkLost(err);
            }
        }

        private void OnRemoved(string deviceId) {
        }

        private void CloseInner() {
            // _inner is cleared first so any late Failed from this source is treated as stale.
            var s = _inner; _inner = null;
            try { if (s != null) s.Stop(); } catch { }
            try { if (s != null) s.Dispose(); } catch { }
        }

        public void Stop() {
            lock (_lock) {
                _wanted = false;
                // Disposing the timer stops future callbacks; a Retry already waiting on the lock
                // sees _wanted false and returns.
                if (_retry != null) _retry.Dispose();
                _retry = null;
                CloseInner();
            }
        }

        /// <summary>
        /// Unsubscribing from the static watcher's events lets this instance be collected;
        /// otherwise the singleton keeps it reachable.
        /// </summary>
        public void Dispose() { Stop(); DeviceWatcher.Instance.DefaultChanged -= OnDefaultChanged; DeviceWatcher.Instance.Removed -= OnRemoved; }
    }
}
