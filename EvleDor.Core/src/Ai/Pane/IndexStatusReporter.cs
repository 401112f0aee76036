using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Pane
{
    /// <summary>
    /// Polls <c>ProjectMemory.IndexStatusLines(advance)</c> while an index rebuild runs and
    /// posts the status lines through the post delegate whenever they change.
    /// </summary>
    /// <remarks>
    /// Calls are catch-all; the internal cancellation only stops polling.
    ///
    /// Kick contract: at most one Task.Run loop at a time. A Kick while the loop runs asks it
    /// for one more pass. While the host's keep-alive returns true the poll keeps going.
    /// </remarks>
    internal sealed class IndexStatusReporter : IDisposable
    {
        private readonly Func<StatusSource> _source;
        private readonly Action<string[], bool> _post;
        private readonly Func<bool> _keepAlive;
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly object _gate = new object();
        private readonly TimeSpan _interval;
        private bool _running;
        private bool _again;
        private string _lastKey;
        internal const string SeamName = "IndexStatusLines";

        /// <param name="source">
        /// Returns a delegate that takes the advance flag and produces (in-progress, lines),
        /// or null when nothing is available.
        /// </param>
        /// <param name="post">posts the lines together with the in-progress flag.</param>
        /// <param name="keepAlive">while true the poll keeps going; null means never.</param>
        /// <param name="delay">awaited between polls with the interval and the cancellation token.</param>
        /// <param name="interval">poll cadence; a non-positive value means one second.</param>
        internal IndexStatusReporter(Func<StatusSource> source, Action<string[], bool> post,
            Func<bool> keepAlive, Func<TimeSpan, CancellationToken, Task> delay,
                TimeSpan interval)
        {
            _source = source;
            _post = post;
            _keepAlive = keepAlive ?? (() => false);
            _delay = delay;
            // A zero or negative cadence would make the loop spin, so one second is used instead.
            _interval = interval <= TimeSpan.Zero ? TimeSpan.FromSeconds(1) : interval;
        }

        /// <summary>
        /// Ensures one background poll loop is running. advance:true (a fresh getState)
        /// additionally clears the dedupe key so the next lines are posted again.
        /// </summary>
        internal void Kick(bool advance = false)
        {
            lock (_gate)
            {
                // After Dispose no loop is started, and a repost is not applied either.
                if (_cts.IsCancellationRequested) return;
                if (advance) _lastKey = null;
                if (_running)
                {
                    _again = true;
                    return;
                }
                // _again is reset, so a new loop does not inherit a request meant for the one that
                // ended.
                _running = true; _again = false;
            }
            Task.Run(Loop);
        }

        /// <summary>test/diagnostic: true when no loop is in flight.</summary>
        internal bool Idle
        {
            get { lock (_gate) return !_running; }
        }

        private async Task Loop()
        {
            try
            {
                while (!_cts.IsCancellationRequested)
                {
                    Tuple<bool, string[]> received = null;
                    // true is the advance flag; a null source, a null delegate or a throw all
                    // count as "not running, no lines".
                    try { received = _source()?.Invoke(true); }
                    catch (Exception) { received = null; }
                    var running = received != null && received.Item1;
                    var lines = (received == null ? null : received.Item2) ?? new string[0];
                    var key = (running ? "1" : "0") + "\u0001" + string.Join("\u0001", lines);
                    bool changed;
                    lock (_gate)
                    {
                        // The first empty read after construction or a repost only seeds the key,
                        // so an idle index posts nothing; once lines have been seen, an empty
                        // result does differ and is posted to clear the pane.
                        if (_lastKey == null
                            && lines.Length == 0)
                            _lastKey = key;
                        changed = key != _lastKey;
                        if (changed) _lastKey = key;
                    }
                    // The cancellation check here keeps a post from going out after Dispose has
                    // begun, though a post already under way still runs to its end.
                    if (changed && !_cts.IsCancellationRequested)
                    {
                        try { _post(lines, running); }
                        catch (Exception) { /* swallow: never surface throws */ }
                    }
                    var hasRecord = running || lines.Length > 0;
                    // A running rebuild, remaining lines, or the host keeping the poll alive keep
                    // polling; otherwise stop unless another Kick arrived meanwhile.
                    bool keepAlive;
                    try { keepAlive = _keepAlive(); } catch (Exception) { keepAlive = false; }
                    // A finished rebuild that still shows lines keeps polling, so the host's own
                    // advance can retire them; with no lines and no keep-alive the loop ends.
                    if (!hasRecord && !keepAlive)
                    {
                        lock (_gate)
                        {
                            // Clearing _running under the same lock that Kick reads means a Kick
                            // either sets _again here or starts a fresh loop, never neither.
                            if (!_again) { _running = false; return; }
                            _again = false;
                            // A Kick that arrived during this pass gets one more pass right away,
                            // without waiting out the interval.
                            continue;
                        }
                    }

                    // Cancellation or any fault in the delay ends the loop instead of spinning
                    // without a wait.
                    try { await _delay(_interval, _cts.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                    catch (Exception) { break; }
                }
            }
            catch (Exception) { /* never throw out of the background loop */ }
            // Reached on every exit but the idle return, so Idle turns true after a cancel or a
            // fault.
            lock (_gate) { _running = false; }
        }

        public void Dispose()
        {
            // Only the poll is cancelled; the source is never disposed and the reporter cannot be
            // restarted.
            try { _cts.Cancel(); } catch (Exception) { /* nothing to do */ }
        }

        /// <summary>
        /// Helper for hosts: returns a StatusSource over ProjectMemory.IndexStatusLines via a
        /// REFLECTION seam (the bundled ProjectMemory may lack the method); returns null on any
        /// reflection failure.
        /// </summary>
        internal static StatusSource DefaultSource(IProjectMemory memory)
        {
            if (memory == null) return null;
            try
            {
                var mi = memory.GetType().GetMethod(SeamName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new[] { typeof(bool) }, null);
                // The exact return type is required so the cast in the delegate below matches the
                // (in-progress, lines) shape.
                if (mi == null || mi.ReturnType != typeof(Tuple<bool, string[]>)) return null;
                return advance =>
                {
                    // Reflection wraps a throw from the target in TargetInvocationException, and
                    // that is caught here as well.
                    try { return mi.Invoke(memory, new object[] { advance }) as Tuple<bool, string[]>; }
                    catch (Exception) { return null; }
                };
            }
            catch (Exception) { return null; }
        }

        /// <summary>reads (in-progress, lines); returned by IndexStatusReporter.DefaultSource.</summary>
        internal delegate Tuple<bool, string[]> StatusSource(bool advance);
    }
}
