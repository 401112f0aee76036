/*
 * Answers the Revit tools interface with no connection at all. Each of its four calls ignores its
 * arguments and returns the same not-reachable failure.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Agent.Revit;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;

namespace Solrivel.Desktop
{
    /// <summary>A dead Revit plane: every call answers that Revit cannot be reached.</summary>
    internal sealed class NoRevitTools : IRevitTools
    {
        public Task<Result<string>> Status(CancellationToken ct) { return Dead<string>(); }

        public Task<Result<IReadOnlyList<LinkInfo>>> ScanLinks(CancellationToken ct) { return Dead<IReadOnlyList<LinkInfo>>(); }

        public Task<Result<string>> ReadLog(int lines, CancellationToken ct) { return Dead<string>(); }

        public Task<Result<FixTextOutcome>> FixText(IReadOnlyList<string> paths, CancellationToken ct) { return Dead<FixTextOutcome>(); }

        /// <summary>
        /// The task is already complete, so callers get the failure at once without waiting. The
        /// cancellation token is never looked at.
        /// </summary>
        private static Task<Result<T>> Dead<T>()
        {
            return Task.FromResult(McpRevitTools.StateFailure<T>(RevitConnectionState.NotReachable()));
        }
    }
}
