using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Cards;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Pane;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Agent.Revit
{
    /// <summary>
    /// The live Revit tools first, the saved copy of the model behind them: while Revit cannot be
    /// reached and a snapshot is on disk, status and links are read from the snapshot and the
    /// connection reads Offline. Fixing needs the live model.
    /// </summary>
    public sealed class CompositeRevitTools : IRevitTools, IRevitConnection, ITrialCostByFiles
    {
        public const string NotConnectedCode = "revit.not_connected";
        public const string OfflineReadonlyCode = "revit.offline_readonly";

        private readonly ILiveRevitTools _live;
        private readonly IOfflineModelSource _offline;
        private readonly object _lock = new object();
        private RevitConnectionState _current;

        /// <summary>
        /// <paramref name="live"/> may be null (no bridge): every live call then fails as not
        /// connected. <paramref name="offline"/> may be null (no snapshot source).
        /// </summary>
        public CompositeRevitTools(ILiveRevitTools live, IOfflineModelSource offline)
        {
            _live = live;
            _offline = offline;
            _current = Compose(LiveState());
            // The live tools publish on every probe and every failed call; the composed state
            // follows them.
            if (_live != null) _live.Changed += s => Publish(Compose(s));
        }

        public event Action<RevitConnectionState> Changed;

        public IOfflineModelSource Offline { get { return _offline; } }

        public IOfflineModelData OfflineData { get { return _offline as IOfflineModelData; } }

        public RevitConnectionState Current
        {
            get { lock (_lock) { return _current; } }
        }

        public async Task<RevitConnectionState> Probe(CancellationToken ct)
        {
            RevitConnectionState live = _live == null
                ? LiveState()
                : await _live.Probe(ct).ConfigureAwait(false);
            return Publish(Compose(live));
        }

        public Task<Result<string>> Status(CancellationToken ct)
        {
            return LiveThenOffline(l => l.Status(ct), o => o.Status(ct));
        }

        public Task<Result<IReadOnlyList<LinkInfo>>> ScanLinks(CancellationToken ct)
        {
            return LiveThenOffline(l => l.ScanLinks(ct), o => o.ScanLinks(ct));
        }

        /// <summary>The scan filtered to the links already fixed, live or from the snapshot.</summary>
        public async Task<Result<IReadOnlyList<LinkInfo>>> ListFixed(CancellationToken ct)
        {
            Result<IReadOnlyList<LinkInfo>> scan = await ScanLinks(ct).ConfigureAwait(false);
            if (!scan.Ok) return scan;
            return Result<IReadOnlyList<LinkInfo>>.Success(
                (scan.Value ?? Array.Empty<LinkInfo>()).Where(l => l.Status == "fixed").ToList());
        }

        /// <summary>The log is the bridge's own; the snapshot holds none.</summary>
        public Task<Result<string>> ReadLog(int lines, CancellationToken ct)
        {
            return _live == null ? Task.FromResult(NotConnected<string>()) : _live.ReadLog(lines, ct);
        }

        /// <summary>A saved copy is read-only: with Revit away the fix is refused, never queued.</summary>
        public Task<Result<FixTextOutcome>> FixText(IReadOnlyList<string> paths, CancellationToken ct)
        {
            return LiveThenOffline(l => l.FixText(paths, ct), _ => Task.FromResult(OfflineReadonly()));
        }

        /// <summary>
        /// The text fix's cost, stated only by a connected add-in: one that reports
        /// <see cref="McpRevitTools.CapPricing"/> charges one use per DWG file (DXF is plain text
        /// and free), an older one a single use per run. Null while Revit is away, for other
        /// actions, or when a path was not in the last scan.
        /// </summary>
        public int? PlannedUses(string actionId, IReadOnlyList<string> paths)
        {
            if (_live == null || !string.Equals(actionId, "dwg_editor.fix_text", StringComparison.Ordinal)) return null;
            RevitConnectionState state = _live.Current;
            if (state == null || !state.IsConnected) return null;
            if (!state.HasCap(McpRevitTools.CapPricing)) return ActionExecutor.FallbackUsesPerRun;
            int uses = 0;
            foreach (string path in paths ?? Array.Empty<string>())
            {
                bool? dwg = _live.IsDwg(path);
                if (dwg == null) return null;
                if (dwg.Value) uses++;
            }
            return uses;
        }

        /// <summary>
        /// The live call; when it fails while Revit is away and a snapshot is there, the offline
        /// answer instead.
        /// </summary>
        private async Task<Result<T>> LiveThenOffline<T>(
            Func<ILiveRevitTools, Task<Result<T>>> live, Func<IOfflineModelSource, Task<Result<T>>> offline)
        {
            Result<T> r = _live == null ? NotConnected<T>() : await live(_live).ConfigureAwait(false);
            if (r.Ok) return r;
            RevitConnectionState now = Publish(Compose(LiveState()));
            return now.Kind == RevitConnectionKind.Offline ? await offline(_offline).ConfigureAwait(false) : r;
        }

        private RevitConnectionState LiveState()
        {
            return _live?.Current ?? RevitConnectionState.NotReachable(NotConnectedCode);
        }

        /// <summary>
        /// A Revit that is there (connected, busy or without a document) speaks for itself; one
        /// that cannot be reached gives way to the snapshot when there is one.
        /// </summary>
        private RevitConnectionState Compose(RevitConnectionState live)
        {
            if (_offline == null) return live;
            // Asked on every state, Revit there or not: a source keyed on the connection
            // (SnapshotOfflineSource.ForConnection) learns the open model's key this way and
            // keeps it once Revit is gone.
            bool available = _offline.Available;
            bool away = live.Kind == RevitConnectionKind.PluginMissing || live.Kind == RevitConnectionKind.RevitNotReachable;
            DateTime? asOf = _offline.AsOfUtc;
            return away && available && asOf.HasValue
                ? RevitConnectionState.Offline(asOf.Value, _offline.ModelTitle)
                : live;
        }

        private RevitConnectionState Publish(RevitConnectionState s)
        {
            bool changed;
            lock (_lock)
            {
                changed = !_current.SameAs(s);
                _current = s;
            }
            if (!changed) return s;
            try { Changed?.Invoke(s); }
            catch (Exception) { /* a closed window must not break the tool call */ }
            return s;
        }

        private static Result<T> NotConnected<T>()
        {
            return Result<T>.Failure(NotConnectedCode,
                CardText.Plain("solrivel.cards.tools.revit.notConnected", ("app", "Revit")), NotConnectedCode);
        }

        private Result<FixTextOutcome> OfflineReadonly()
        {
            DateTime? asOf = _offline?.AsOfUtc;
            return Result<FixTextOutcome>.Failure(OfflineReadonlyCode,
                CardText.Plain("solrivel.cards.tools.revit.offlineReadonly", ("app", "Revit"),
                    ("date", asOf.HasValue ? RevitConnectionText.DateText(asOf.Value) : "?")),
                OfflineReadonlyCode);
        }
    }
}
