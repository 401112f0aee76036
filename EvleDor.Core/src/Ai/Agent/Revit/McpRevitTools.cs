using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Cards;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Agent.Revit
{
    /// <summary>
    /// The thin adapter that turns the assistant's Revit requests into MCP tool calls.
    ///
    /// Every structured result comes straight from the add-in: status, scan, fix and log all
    /// ride an MCP session.
    /// </summary>
    public sealed class McpRevitTools : ILiveRevitTools, IRevitTools, IRevitConnection
    {
        // ------------------------------------------------------ tool names + caps

        public const string CapScanStatus = "scan_status";
        public const string CapFixOutcomeV2 = "fix_outcome_v2";
        public const string CapPricing = "pricing";
        public const string ToolStatus = "vitruvius_status";
        public const string ToolScan = "vitruvius_scan_links";
        public const string ToolFix = "vitruvius_fix_text";
        public const string ToolLog = "vitruvius_read_log";
        public const string ToolLicense = "vitruvius_license_status";

        // Per-call ceilings.
        public static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(12);
        public static readonly TimeSpan LicenseTimeout = TimeSpan.FromSeconds(12);
        public static readonly TimeSpan ScanTimeout = TimeSpan.FromSeconds(130);
        public static readonly TimeSpan FixTimeout = TimeSpan.FromSeconds(310);
        public static readonly TimeSpan LogTimeout = TimeSpan.FromSeconds(10);

        // Statuses this plugin renders specially. Anything else a newer add-in reports falls back to the local rule.
        private static readonly string[] KnownStatuses =
            { "broken_hebrew", "fixed", "clean", "unreadable", "missing", "unchecked" };

        /// <summary>
        /// <paramref name="client"/> connects on demand; <paramref name="reset"/> drops the connection when
        /// a call fails in a way that may have left it unusable.
        ///
        /// Fixing rides its own session when given (<paramref name="fixClient"/> /
        /// <paramref name="fixReset"/>), so a long fix does not hold up other calls.
        /// </summary>
        public McpRevitTools(
            Func<CancellationToken, Task<Result<McpClient>>> client,
            Action reset,
            Func<CancellationToken, Task<Result<McpClient>>> fixClient = null,
            Action fixReset = null,
            Func<int, bool> isRevitProcess = null)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _reset = reset ?? throw new ArgumentNullException(nameof(reset));
            // Without a dedicated fix session, fixes share the main client and reset. In that case
            // a long fix holds up probes, and probes answer from the cache.
            _fixClient = fixClient ?? client;
            _fixReset = fixReset ?? reset;
            _isRevitProcess = isRevitProcess ?? IsRunningRevit;
        }

        private readonly Func<CancellationToken, Task<Result<McpClient>>> _client;
        private readonly Action _reset;
        private readonly Func<CancellationToken, Task<Result<McpClient>>> _fixClient;
        private readonly Action _fixReset;
        private readonly Func<int, bool> _isRevitProcess;

        /// <summary>
        /// Number of tool calls currently in flight.
        ///
        /// The stdio session is one round trip at a time, so a status probe during a long call would
        /// queue behind it; Probe answers from the cached state while this is set.
        /// </summary>
        private int _inFlight;

        // ---------------------------------------------------------- connection state

        private readonly object _lock = new object();
        /// <summary>
        /// Before the first probe the state is NotReachable with an empty code.
        /// </summary>
        private RevitConnectionState _current = RevitConnectionState.NotReachable("");

        /// <summary>
        /// Whether each link path is a DWG, from the last successful scan.
        /// </summary>
        private Dictionary<string, bool> _dwgByPath = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public event Action<RevitConnectionState> Changed;

        public RevitConnectionState Current
        {
            get { lock (_lock) { return _current; } }
        }

        /// <summary>
        /// Whether the path names a DWG file, from the last scan.
        ///
        /// Null when this client has not seen the path.
        /// </summary>
        public bool? IsDwg(string path)
        {
            // A null path is looked up as "".
            lock (_lock) { return _dwgByPath.TryGetValue(path ?? "", out bool b) ? (bool?)b : null; }
        }

        private void SetState(RevitConnectionState s)
        {
            bool changed;
            lock (_lock)
            {
                // Changed fires only when SameAs reports a difference. Repeated probes that give
                // the same state stay silent.
                changed = !_current.SameAs(s);
                _current = s;
            }
            // The event is raised outside the lock, so a slow handler does not block readers of
            // Current.
            if (!changed) return;
            try { Changed?.Invoke(s); }
            catch (Exception) { /* a closed window must not break the tool call */ }
        }

        /// <summary>
        /// Ask the add-in for its status and publish the resulting connection state.
        /// </summary>
        public async Task<RevitConnectionState> Probe(CancellationToken ct)
        {
            // A tool call is holding the session. A second call against the same MCP client would
            // wait behind it, so answer from the cached state instead.
            if (Volatile.Read(ref _inFlight) > 0)
            {
                return Current;
            }

            Result<string> r = await Call(_client, _reset, ToolStatus,
                new Dictionary<string, object>(), StatusTimeout, ct).ConfigureAwait(false);
            // Only "mcp.notInstalled" maps to PluginMissing. Every other failed status call
            // becomes NotReachable with its code, or "" when the code is null.
            RevitConnectionState next = r.Ok
                ? ParseStatus(r.Value ?? "", _isRevitProcess)
                : r.ErrorCode == "mcp.notInstalled"
                    ? RevitConnectionState.PluginMissing()
                    : RevitConnectionState.NotReachable(r.ErrorCode ?? "");

            SetState(next);
            return next;
        }

        /// <summary>
        /// Parse a STATUS envelope. When the bridge did not answer live, the heartbeat decides between
        /// a busy Revit and a stale file from a previous run.
        /// </summary>
        public static RevitConnectionState ParseStatus(string text, Func<int, bool> isRevitProcess = null)
        {
            StatusEnvelope e;
            try { e = MiniJson.Deserialize<StatusEnvelope>(text); }
            catch (Exception) { e = null; }
            if (e == null) return RevitConnectionState.NotReachable("status.parse");

            if (!e.Live)
            {
                if (e.Heartbeat == null) return RevitConnectionState.NotReachable("bridge_timeout");
                // A bridge that did not answer without a live Revit PID is a file from a previous run.
                if (e.Heartbeat.Pid <= 0 || !(isRevitProcess ?? IsRunningRevit)(e.Heartbeat.Pid))
                    return RevitConnectionState.NotReachable("bridge_stale");
                // The heartbeat names a running Revit that did not answer in time, so the state is
                // Busy rather than gone.
                return RevitConnectionState.Busy("bridge_timeout");
            }

            StatusData d = e.Status ?? new StatusData();
            // Status data carries the version; older live answers only had it in the heartbeat.
            string addInVersion = string.IsNullOrEmpty(d.Version) ? (e.Heartbeat?.Version ?? "") : d.Version;
            int pid = e.Heartbeat?.Pid ?? 0;
            string revitVersion = VersionText(d.RevitVersion);
            // Null or empty capability names are dropped, so a null list gives no capabilities.
            var caps = (d.Caps ?? new List<string>()).Where(c => !string.IsNullOrEmpty(c)).ToList();

            if (!d.HasActiveDocument)
                return RevitConnectionState.NoDocument(addInVersion, pid, revitVersion, caps, d.EngineDeployed);
            return RevitConnectionState.Connected(
                    d.DocumentTitle ?? "", addInVersion, pid, revitVersion, caps, d.EngineDeployed)
                .WithModel(d.ModelKey, d.Cloud ?? false);
        }

        /// <summary>
        /// Whether the PID belongs to a running Revit process.
        /// </summary>
        public static bool IsRunningRevit(int pid)
        {
            if (pid <= 0) return false;
            try
            {
                // The process name is compared without regard to case. Disposing the Process
                // releases its handle.
                using (var p = Process.GetProcessById(pid))
                    return string.Equals(p.ProcessName, "Revit", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;   // the process is gone
            }
        }

        /// <summary>
        /// The add-in may send the year as a JSON number or a string. Numeric formatting is
        /// culture-sensitive, and a malformed value yields null.
        /// </summary>
        private static string VersionText(object v)
        {
            if (v == null) return null;
            // A JSON number arrives as a double. For example, 2024 formats as "2024" and 2024.5 as
            // "2024.5", both with no trailing zeros.
            string s = v is double d
                ? d.ToString("0.##", CultureInfo.InvariantCulture)
                : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
            // An empty result or one longer than 16 characters yields null.
            return s.Length > 0 && s.Length <= 16 ? s : null;
        }

        // ------------------------------------------------------------------- tools

        public async Task<Result<string>> Status(CancellationToken ct)
        {
            RevitConnectionState st = await Probe(ct).ConfigureAwait(false);

            if (st.IsConnected) return Result<string>.Success(StatusText(st));
            return StateFailure<string>(st);
        }

        /// <summary>The conversational status text.</summary>
        private static string StatusText(RevitConnectionState s)
            => CardText.Plain("solrivel.cards.tools.revit.connected",
                ("app", "Revit"), ("model", CardText.CleanValue(s.ModelTitle)));

        public async Task<Result<IReadOnlyList<LinkInfo>>> ScanLinks(CancellationToken ct)
        {
            Result<IReadOnlyList<LinkInfo>> gate = await EnsureConnected<IReadOnlyList<LinkInfo>>(ct).ConfigureAwait(false);
            if (gate != null) return gate;

            Result<string> r = await Call(_client, _reset, ToolScan,
                new Dictionary<string, object>(), ScanTimeout, ct).ConfigureAwait(false);
            if (!r.Ok) return Fail<IReadOnlyList<LinkInfo>>(r);

            // The status trust rule uses the capabilities from the last probe, held in Current.
            List<(LinkInfo Link, bool Dwg)> parsed = ParseScan(r.Value ?? "", Current);
            if (parsed == null)
                return Result<IReadOnlyList<LinkInfo>>.Failure(
                    "scan.parse", Msg("solrivel.cards.tools.revit.failed"), "scan.parse");

            lock (_lock)
            {
                // The map is rebuilt and swapped whole, so paths from an earlier scan do not
                // linger. Empty paths are skipped, and a duplicate path (compared ignoring case)
                // keeps its last row.
                var map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                foreach (var (link, dwg) in parsed)
                    if (link.Path.Length > 0) map[link.Path] = dwg;
                _dwgByPath = map;
            }
            return Result<IReadOnlyList<LinkInfo>>.Success(parsed.Select(p => p.Link).ToList());
        }

        public async Task<Result<IReadOnlyList<LinkInfo>>> ListFixed(CancellationToken ct)
        {
            Result<IReadOnlyList<LinkInfo>> scan = await ScanLinks(ct).ConfigureAwait(false);
            if (!scan.Ok) return scan;
            // The result is the full scan filtered to "fixed" rows. The scan also refreshes the
            // DWG map.
            return Result<IReadOnlyList<LinkInfo>>.Success(
                (scan.Value ?? Array.Empty<LinkInfo>()).Where(l => l.Status == "fixed").ToList());
        }

        public async Task<Result<string>> ReadLog(int lines, CancellationToken ct)
        {
            // The line count is clamped to 1..500. For example, 0 becomes 1 and 1000 becomes 500.
            var args = new Dictionary<string, object> { ["lines"] = Math.Max(1, Math.Min(500, lines)) };
            Result<string> r = await Call(_client, _reset, ToolLog, args, LogTimeout, ct).ConfigureAwait(false);
            return r.Ok ? r : Fail<string>(r);
        }

        public async Task<Result<FixTextOutcome>> FixText(IReadOnlyList<string> paths, CancellationToken ct)
        {
            Result<FixTextOutcome> gate = await EnsureConnected<FixTextOutcome>(ct).ConfigureAwait(false);
            if (gate != null) return gate;

            var args = new Dictionary<string, object>();
            // A null or empty list sends no "paths" argument at all, rather than an empty array.
            if (paths != null && paths.Count > 0) args["paths"] = paths.Cast<object>().ToList();

            Result<string> r = await Call(_fixClient, _fixReset, ToolFix, args, FixTimeout, ct).ConfigureAwait(false);
            if (!r.Ok)
            {
                // A fix that runs out of time gets its own message, whether the client or the
                // bridge timed out. This path returns before Fail, so the cached connection state
                // is not changed by a slow fix.
                if (r.ErrorCode == "mcp.timeout" || r.ErrorCode == "revit.bridge_timeout")
                    return Result<FixTextOutcome>.Failure(
                        "revit.fix_timeout", Msg("solrivel.cards.tools.revit.fixTimeout"), "revit.fix_timeout");
                return Fail<FixTextOutcome>(r);
            }

            FixTextOutcome o = ParseFix(r.Value ?? "", Current);
            return o != null
                ? Result<FixTextOutcome>.Success(o)
                : Result<FixTextOutcome>.Failure("fix.parse", Msg("solrivel.cards.tools.revit.failed"), "fix.parse");
        }

        public async Task<Result<string>> LicenseStatus(CancellationToken ct)
        {
            // Deliberately not gated on a connection check: licensing is per-installation.
            Result<string> r = await Call(_client, _reset, ToolLicense, new Dictionary<string, object>(),
                LicenseTimeout, ct).ConfigureAwait(false);
            return r.Ok ? r : Fail<string>(r);
        }

        // -------------------------------------------------------------- typed parsing

        /// <summary>
        /// Parse a scan envelope to the link rows, without touching app state.
        ///
        /// Null when the protocol does not hold (no envelope / no links array); otherwise one card row per
        /// link, in add-in order, paired with whether that link is a DWG (from its reported format).
        /// </summary>
        public static List<(LinkInfo Link, bool Dwg)> ParseScan(string text, RevitConnectionState state)
        {
            ScanEnvelope e;
            try { e = MiniJson.Deserialize<ScanEnvelope>(text); }
            catch (Exception) { return null; }
            if (e == null || e.Links == null) return null;

            // The add-in's own status is used only when it has the capability and the value is in
            // KnownStatuses. Otherwise the local rule decides.
            bool trust = state.HasCap(CapScanStatus);
            var list = new List<(LinkInfo Link, bool Dwg)>();
            foreach (LinkDto l in e.Links)
            {
                if (l == null) continue;
                string path = l.SourcePath ?? "";
                // The display name is the file name from the path. The add-in's Name is used only
                // when that comes out empty.
                string name = NameOf(path);
                if (name.Length == 0) name = l.Name ?? "";

                // Anything not reported as DXF is treated as DWG.
                bool dwg = !string.Equals(l.Format, "Dxf", StringComparison.OrdinalIgnoreCase);

                // An add-in with the scan_status capability reports the status itself.
                string st = trust && Array.IndexOf(KnownStatuses, l.Status ?? "") >= 0
                    ? l.Status
                    : Phase1Status(l);

                list.Add((new LinkInfo { Path = path, FileName = name, Status = st }, dwg));
            }
            return list;
        }

        /// <summary>
        /// The local status rule, kept for envelopes from an add-in that predates the status field.
        /// </summary>
        private static string Phase1Status(LinkDto l)
        {
            // The checks run in order of precedence. A fixed link reads "fixed" even when its
            // source is missing.
            if (l.Fixed == true) return "fixed";
            if (l.SourceExists == false) return "missing";
            if (l.Readable == false) return "unreadable";
            return "unchecked";
        }

        /// <summary>Parse a fix envelope. Null when the protocol does not hold.</summary>
        public static FixTextOutcome ParseFix(string text, RevitConnectionState state)
        {
            FixDto d;
            try { d = MiniJson.Deserialize<FixDto>(text); }
            catch (Exception) { return null; }
            if (d == null) return null;

            var o = new FixTextOutcome
            {
                Requested = d.Requested,
                Fixed = d.Fixed,
                Failed = d.Failed,
                BackupSaved = d.BackupSaved,
            };
            // Only a plugin that reports the fields may supply them — guessing "0" for a trial that was
            // never counted could tell a user who paid for fixes that none were used.
            if (state.HasCap(CapFixOutcomeV2))
            {
                // Only the file name of the first failed path is kept. A missing value gives "".
                o.FirstFailedFile = NameOf(d.FirstFailedFile ?? "");
                // A negative count from the add-in is clamped to 0.
                o.TrialUsesConsumed = Math.Max(0, d.TrialUsesConsumed);
            }
            return o;
        }

        /// <summary>
        /// Last path segment, accepting both separators.
        /// </summary>
        private static string NameOf(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            int i = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
            return i < 0 ? path : path.Substring(i + 1);
        }

        // -------------------------------------------------------------- plumbing

        private async Task<Result<T>> EnsureConnected<T>(CancellationToken ct)
        {
            // A cached Connected state skips the probe. If that state is stale, the tool call
            // itself fails, and Fail then updates the state.
            if (Current.IsConnected) return null;
            RevitConnectionState probed = await Probe(ct).ConfigureAwait(false);
            return probed.IsConnected ? null : StateFailure<T>(probed);
        }

        private static string Msg(string key)
            => CardText.Plain(key, ("app", "Revit"));

        /// <summary>The state's user message.</summary>
        public static Result<T> StateFailure<T>(RevitConnectionState s)
        {
            switch (s.Kind)
            {
                case RevitConnectionKind.PluginMissing:
                    return Result<T>.Failure(
                        "mcp.notInstalled", L.T("solrivel.cards.tools.mcp.notInstalled"), "mcp.notInstalled");
                case RevitConnectionKind.RevitBusy:
                    return Result<T>.Failure("revit.busy", Msg("solrivel.cards.tools.revit.busy"), "revit.busy");
                case RevitConnectionKind.NoDocument:
                    return Result<T>.Failure("revit.noDocument", Msg("solrivel.cards.tools.revit.noDocument"), "revit.noDocument");
                default:
                    return Result<T>.Failure("revit.notReachable", Msg("solrivel.cards.tools.revit.notReachable"), "revit.notReachable");
            }
        }

        /// <summary>
        /// Codes that mean "Vitruvius could not reach the user's Revit session".
        /// </summary>
        public static bool IsConnectionFailure(string code)
            => code == "mcp.notInstalled" || code == "mcp.start" || code == "mcp.timeout"
               || code == "mcp.closed" || code == "revit.notReachable"
               || code == "revit.busy" || code == "revit.noDocument"
               || code == "revit.bridge_timeout" || code == "revit.no_active_document";

        /// <summary>
        /// One tool call, end to end, on the client handler selected by the caller.
        ///
        /// Transport-level failures (timeout, closed pipe) drop the connection first, so the next
        /// prompt retries cleanly instead of failing the same way forever.
        /// </summary>
        private async Task<Result<string>> Call(
            Func<CancellationToken, Task<Result<McpClient>>> client, Action reset,
            string tool, IDictionary<string, object> args, TimeSpan timeout, CancellationToken ct)
        {
            // The counter goes up before the client is fetched, so a Probe that arrives while a
            // connection is still starting also answers from the cached state. The finally block
            // always brings it back down, including on cancellation.
            Interlocked.Increment(ref _inFlight);
            try
            {
                Result<McpClient> m = await client(ct).ConfigureAwait(false);
                // A client factory that fails without a code is reported as "mcp.start", which
                // IsConnectionFailure counts as a connection failure.
                if (!m.Ok) return Result<string>.Failure(m.ErrorCode ?? "mcp.start", m.UserMessageHe ?? "", m.ErrorCode);

                Result<string> r;
                try { r = await m.Value.CallTool(tool, args, ct, timeout).ConfigureAwait(false); }
                catch (OperationCanceledException) { SafeReset(reset); throw; }

                if (r.Ok) return r;

                // Only transport failures drop the binding. Other tool-level errors leave the
                // session in place, because it still works.
                if (r.ErrorCode == "mcp.timeout" || r.ErrorCode == "mcp.closed") SafeReset(reset);

                // The bridge's typed operation errors are not transport failures: keep each wire code
                // and give it its own message.
                if (r.ErrorCode == "mcp.toolError")
                {
                    // The wire code is prefixed, so {"error":"no_active_document"} becomes
                    // "revit.no_active_document" and {"error":"bridge_timeout"} becomes
                    // "revit.bridge_timeout". IsConnectionFailure recognises both of these.
                    string wire = BridgeErrorCode(r.UserMessageHe);
                    return Result<string>.Failure("revit." + wire, MessageForBridgeCode(wire), "revit." + wire);
                }
                return Result<string>.Failure(r.ErrorCode ?? "mcp.error", r.UserMessageHe ?? "", r.ErrorCode);   // a tool-level failure reuses the client's own message
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                SafeReset(reset);
                // The exception type name goes in the detail only. The user gets the generic
                // failed message.
                return Result<string>.Failure("revit.failed", Msg("solrivel.cards.tools.revit.failed"), ex.GetType().Name);
            }
            finally { Interlocked.Decrement(ref _inFlight); }
        }

        private static void SafeReset(Action reset)
        {
            try { reset(); }
            catch (Exception) { /* a torn-down binding must not mask the underlying error */ }
        }

        /// <summary>Extract the bridge's typed error code ({"error":"rate_limited"}) or "failed".</summary>
        public static string BridgeErrorCode(string text)
        {
            try
            {
                string e = MiniJson.Deserialize<BridgeError>(text ?? "")?.Error ?? "";
                // Only a short lowercase code is passed through.
                if (e.Length > 0 && e.Length <= 40 && e.All(ch => (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_'))
                    return e;
            }
            catch (Exception) { /* not a structured error — fall through to failed */ }
            // Empty, null or unparsable text also ends here.
            return "failed";
        }

        /// <summary>The user message for a wire error kind.</summary>
        private static string MessageForBridgeCode(string code)
        {
            switch (code)
            {
                case "approval_required": return Msg("solrivel.cards.tools.revit.approvalPending");
                case "declined": return Msg("solrivel.cards.tools.revit.declined");
                case "rate_limited": return Msg("solrivel.cards.tools.revit.rateLimited");
                case "license": return Msg("solrivel.cards.tools.revit.license");
                case "no_active_document": return Msg("solrivel.cards.tools.revit.noDocument");
                case "bridge_timeout": return Msg("solrivel.cards.tools.revit.notReachable");
                // Unknown wire codes keep their own "revit." code but show the generic failed
                // message.
                default: return Msg("solrivel.cards.tools.revit.failed");
            }
        }

        private Result<T> Fail<T>(Result<string> r)
        {
            string code = r.ErrorCode ?? "revit.failed";
            // Every connection-failure code except "mcp.notInstalled" publishes NotReachable
            // carrying that code. This includes "revit.busy" and "revit.noDocument", so the next
            // EnsureConnected probes again.
            if (IsConnectionFailure(code))
                SetState(code == "mcp.notInstalled"
                    ? RevitConnectionState.PluginMissing()
                    : RevitConnectionState.NotReachable(code));
            // The detail falls back to the code, so it is never empty.
            return Result<T>.Failure(code, r.UserMessageHe ?? Msg("solrivel.cards.tools.revit.failed"), r.Detail ?? code);
        }

        // -------------------------------------------------------------- wire types

        public sealed class StatusEnvelope
        {
            public bool Live { get; set; }
            public HeartbeatData Heartbeat { get; set; }
            public StatusData Status { get; set; }
        }

        public sealed class HeartbeatData
        {
            public int Pid { get; set; }
            public string Version { get; set; }
        }

        public sealed class StatusData
        {
            public string Version { get; set; }
            public bool HasActiveDocument { get; set; }
            public string DocumentTitle { get; set; }
            public object RevitVersion { get; set; }
            public bool? EngineDeployed { get; set; }
            public List<string> Caps { get; set; }
            public string ModelKey { get; set; }
            public bool? Cloud { get; set; }
        }

        public sealed class ScanEnvelope
        {
            public int Count { get; set; }
            public List<LinkDto> Links { get; set; }
        }

        public sealed class LinkDto
        {
            public string Name { get; set; }
            public string SourcePath { get; set; }
            public string Format { get; set; }
            public bool? IsLoaded { get; set; }
            public bool? SourceExists { get; set; }
            public bool? Readable { get; set; }
            public bool? Fixed { get; set; }
            public string Status { get; set; }
        }

        public sealed class FixDto
        {
            public int Requested { get; set; }
            public int Fixed { get; set; }
            public int Failed { get; set; }
            public bool BackupSaved { get; set; }
            public string FirstFailedFile { get; set; }
            public int TrialUsesConsumed { get; set; }
        }

        public sealed class BridgeError
        {
            public string Error { get; set; }
        }
    }
}
