using System;
using System.Threading;
using System.Threading.Tasks;

namespace EvleDor.Core.Ai.Wizard
{
    // Planifica las comprobaciones de Revit:
    //
    //   - un solo hilo convoca la comprobacion (el temporizador de fondo), y los
    //     demas solo PIDEN que toque;
    //   - ninguna comprobacion arranca si la anterior sigue viva, ni demasiado
    //     seguida de la ultima.
    public sealed class RevitProbeScheduler : IDisposable
    {
        // Intervalo de la comprobacion de rutina.
        public static readonly TimeSpan Interval = TimeSpan.FromSeconds(20);

        // Cadencia del temporizador: cada segundo mira si hay un pedido pendiente
        // que ya vencio o si toca la vuelta de rutina. Aparte queda el margen entre
        // comprobaciones, para no repetirlas de seguido.
        public static readonly TimeSpan TimerPeriod = TimeSpan.FromSeconds(1);
        public static readonly TimeSpan MinGap = TimeSpan.FromSeconds(3);

        private readonly Func<CancellationToken, Task> _probe;
        private readonly Func<bool> _mayProbe;
        private readonly Func<DateTime> _clock;

        private Timer _timer;
        private bool _running;
        private bool _disposed;
        private bool _started;
        private DateTime? _due;
        private readonly object _lock = new object();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        private DateTime _lastProbe = DateTime.MinValue;

        public RevitProbeScheduler(
            Func<CancellationToken, Task> probe,
            Func<bool> mayProbe,
            Func<DateTime> utcNow = null)
        {
            _probe = probe ?? throw new ArgumentNullException(nameof(probe));
            _mayProbe = mayProbe ?? throw new ArgumentNullException(nameof(mayProbe));
            _clock = utcNow ?? (() => DateTime.UtcNow);
        }

        // Arranca el latido de fondo. Idempotente.
        public void Start()
        {
            lock (_lock)
            {
                if (_disposed || _timer != null)
                {
                    return;
                }

                // Timer callbacks discard the task. TickAsync catches probe errors itself.
                _timer = new Timer(_ => { TickAsync(); }, null, TimerPeriod, TimerPeriod);
            }
        }

        // Pide una comprobacion pasado 'after'. Acerca el plazo sin alejarlo.
        public void Request(TimeSpan? after = null)
        {
            // The clock is read outside the lock. A later, larger request never pushes back an
            // earlier due time.
            DateTime target = _clock() + (after ?? TimeSpan.Zero);
            lock (_lock)
            {
                if (!_due.HasValue || target < _due.Value)
                {
                    _due = target;
                }
            }
        }

        // Convoca la comprobacion si toca. Devuelve true solo si arranco una.
        public async Task<bool> TickAsync()
        {
            DateTime now = _clock();
            lock (_lock)
            {
                if (_disposed || _running)
                {
                    return false;
                }

                bool pending = _due.HasValue && _due.Value <= now;
                // The first tick always counts as due, before any probe has run.
                bool due = !_started || (now - _lastProbe) >= Interval;

                // La primera va siempre.
                if (!pending && !due)
                {
                    return false;
                }

                // Entre comprobacion y comprobacion se deja un margen minimo.
                if (_lastProbe != DateTime.MinValue && (now - _lastProbe) < MinGap)
                {
                    return false;
                }

                // Solo si quien la usa lo permite.
                if (!SafeMay())
                {
                    return false;
                }

                _running = true;
                _started = true;
                // Requests that arrive during the probe set a new due time and are not lost.
                _due = null;
                _lastProbe = now;
            }

            try
            {
                await _probe(_cts.Token).ConfigureAwait(false);
            }
            catch (Exception) { }
            finally
            {
                lock (_lock)
                {
                    _running = false;
                    // The gap is measured from the probe's end, so a long probe delays the next
                    // one.
                    _lastProbe = _clock();
                }
            }

            return true;
        }

        private bool SafeMay()
        {
            try
            {
                return _mayProbe();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Cancels a running probe and stops the timer. A tick already in flight may still finish.
        /// </summary>
        public void Dispose()
        {
            Timer timer;
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                timer = _timer;
                _timer = null;
            }

            try { _cts.Cancel(); } catch (Exception) { }
            try { timer?.Dispose(); } catch (Exception) { }
        }
    }
}
