using System;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Agent.Revit;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;
using EvleDor.Core.Json;

namespace Solrivel.Desktop
{
    /// <summary>
    /// The desktop's own answer: a tool's licence is checked inside Revit, so away from it the
    /// state is unknown (the pane's "unreadable" text, which the desktop words as "checked in
    /// Revit").
    /// </summary>
    internal sealed class DesktopLicenseStatus : ILicenseStatus
    {
        public LicenseState Read(string toolId)
        {
            return LicenseState.Of(LicenseStateKind.Unknown);
        }
    }

    /// <summary>
    /// A tool's licence as the Revit bridge reports it while Revit is connected; otherwise, or
    /// when the bridge gives no readable answer for that tool, the fallback's.
    /// </summary>
    internal sealed class BridgeLicenseStatus : ILicenseStatus
    {
        private readonly Func<CancellationToken, Task<Result<string>>> _bridge;
        private readonly Func<RevitConnectionState> _current;
        private readonly ILicenseStatus _fallback;

        public BridgeLicenseStatus(Func<CancellationToken, Task<Result<string>>> bridge,
                                   Func<RevitConnectionState> current, ILicenseStatus fallback)
        {
            _bridge = bridge;
            _current = current;
            _fallback = fallback;
        }

        public LicenseState Read(string toolId)
        {
            RevitConnectionState state = _current();
            if (state == null || !state.IsConnected) return _fallback.Read(toolId);
            // Callers read on a pool thread with their own bound; the bridge call has its own
            // timeout.
            Result<string> r = _bridge(CancellationToken.None).GetAwaiter().GetResult();
            Answer a = null;
            if (r.Ok)
            {
                try { a = MiniJson.Deserialize<Answer>(r.Value ?? ""); }
                catch (Exception) { a = null; }
            }
            // The bridge answers for its own tool; another tool's state is not in its answer.
            if (a == null || (a.Tool.Length > 0 && a.Tool != toolId)) return _fallback.Read(toolId);
            switch (a.State)
            {
                case "licensed": return LicenseState.Of(LicenseStateKind.Licensed);
                case "trial": return LicenseState.Of(LicenseStateKind.Trial, a.TrialUsesLeft);
                case "trial_exhausted": return LicenseState.Of(LicenseStateKind.TrialExhausted);
                case "not_installed": return LicenseState.Of(LicenseStateKind.NotInstalled);
                default: return _fallback.Read(toolId);
            }
        }

        /// <summary>The bridge's licence answer, in <see cref="LicenseState.Wire"/> words.</summary>
        private sealed class Answer
        {
            public string Tool { get; set; } = "";
            public string State { get; set; } = "";
            public int TrialUsesLeft { get; set; }
        }
    }
}
