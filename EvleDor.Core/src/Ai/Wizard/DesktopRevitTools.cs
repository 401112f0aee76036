/*
 * Wraps CompositeRevitTools for the desktop app. The five tool calls pass through unchanged, and
 * each result is watched. A failed result asks for an early connection check through RequestProbe.
 * A fix timeout asks for a recheck after 30 seconds. Connection failures and the not-connected or
 * offline read-only codes ask for one after a second, and other errors ask for nothing. Connection
 * state, Probe, the Changed event and planned-use counts are forwarded to the inner object as they
 * are.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Agent.Revit;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Wizard
{
    // IRevitTools del escritorio: delega en CompositeRevitTools y, ante un fallo
    // de conexion o un fijado que agota el tiempo, pide una comprobacion pronta.
    public sealed class DesktopRevitTools : IRevitTools, ITrialCostByFiles, IRevitConnection, IRevitWindowFront
    {
        // Reintento corto tras un fallo de conexion.
        private static readonly TimeSpan FailureRecheck = TimeSpan.FromSeconds(1);

        // Codigo de un fijado que agoto el tiempo.
        public const string FixTimeoutCode = "revit.fix_timeout";

        // Re-chequeo despues de un timeout de fijado.
        public static readonly TimeSpan FixTimeoutRecheck = TimeSpan.FromSeconds(30);

        private readonly CompositeRevitTools _inner;
        /// <summary>
        /// Null until it is wired. Failures are then still returned, but no check is requested.
        /// </summary>
        private Action<TimeSpan> _requestProbe;

        public DesktopRevitTools(CompositeRevitTools inner)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }

        // Lo conecta quien planifica las comprobaciones; sin el no se pide ninguna.
        public Action<TimeSpan> RequestProbe
        {
            get { return _requestProbe; }
            set { _requestProbe = value; }
        }

        public Task<Result<string>> Status(CancellationToken ct)
        {
            return Watch(_inner.Status(ct));
        }

        public Task<Result<IReadOnlyList<LinkInfo>>> ScanLinks(CancellationToken ct)
        {
            return Watch(_inner.ScanLinks(ct));
        }

        public Task<Result<IReadOnlyList<LinkInfo>>> ListFixed(CancellationToken ct)
        {
            return Watch(_inner.ListFixed(ct));
        }

        public Task<Result<string>> ReadLog(int lines, CancellationToken ct)
        {
            return Watch(_inner.ReadLog(lines, ct));
        }

        public Task<Result<FixTextOutcome>> FixText(IReadOnlyList<string> paths, CancellationToken ct)
        {
            return Watch(_inner.FixText(paths, ct));
        }

        // Trae al frente la ventana de Revit del proceso conectado.
        public bool BringRevitToFront()
        {
            try
            {
                // With no current connection the pid is 0, which RevitWindow.Front rejects with
                // false.
                return RevitWindow.Front(_inner.Current?.Pid ?? 0);
            }
            catch (Exception) { return false; }
        }

        private void Failed(string code)
        {
            try
            {
                // The timeout code is tested first and returns, so it always gets the long delay
                // even if it would also count as a connection failure.
                if (string.Equals(code, FixTimeoutCode, StringComparison.Ordinal))
                {
                    _requestProbe?.Invoke(FixTimeoutRecheck);
                    return;
                }

                if (McpRevitTools.IsConnectionFailure(code)
                    || code == "revit.not_connected"
                    || code == "revit.offline_readonly")
                {
                    _requestProbe?.Invoke(FailureRecheck);
                }
            }
            catch (Exception) { }
        }

        private async Task<Result<T>> Watch<T>(Task<Result<T>> call)
        {
            // The awaited result is returned unchanged, whatever Failed does, since Failed
            // swallows its own exceptions.
            Result<T> result = await call.ConfigureAwait(false);
            if (!result.Ok)
            {
                Failed(result.ErrorCode);
            }

            return result;
        }

        public CompositeRevitTools Composite { get { return _inner; } }
        public IOfflineModelData OfflineData { get { return _inner.OfflineData; } }
        public RevitConnectionState Current { get { return _inner.Current; } }

        /// <summary>
        /// Probe is not passed through Watch, so its own outcome never requests another probe.
        /// </summary>
        public Task<RevitConnectionState> Probe(CancellationToken ct)
        {
            return _inner.Probe(ct);
        }
        /// <summary>
        /// Handlers are attached straight to the inner object's event; the wrapper keeps no list of
        /// its own.
        /// </summary>
        public event Action<RevitConnectionState> Changed
        {
            add { _inner.Changed += value; }
            remove { _inner.Changed -= value; }
        }
        public int? PlannedUses(string actionId, IReadOnlyList<string> paths)
        {
            return _inner.PlannedUses(actionId, paths);
        }
    }
}
