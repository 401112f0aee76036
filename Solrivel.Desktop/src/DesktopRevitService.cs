using System;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Agent;
using EvleDor.Core.Ai.Agent.Revit;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Wizard;
using EvleDor.Core.Infra;

namespace Solrivel.Desktop
{
    /// <summary>
    /// The desktop host's end of the app's Revit plane:
    ///   <list type="bullet">
    ///     <item>Two <see cref="McpHost"/>s — "probe" and "fix".</item>
    ///     <item>The connection, driven by one <see cref="RevitProbeScheduler"/>; a project
    ///       switch or a manual poke requests an early probe.</item>
    ///     <item>The <see cref="DesktopRevitTools"/> wrapper over the reference Tools.</item>
    ///     <item>The bridge's license status, with the desktop's own status as the fallback.</item>
    ///   </list>
    /// Threading: the on-change event (on the probe's thread) republishes
    /// <see cref="Chip"/>; the host marshals it to the Settings thread.
    /// </summary>
    internal sealed class DesktopRevitService : IDisposable
    {
        public IRevitTools Tools { get; }
        public ILicenseStatus License { get; private set; } = new DesktopLicenseStatus();

        /// <summary>The last-known chip (built from the last published state). Thread-safe snapshot.</summary>
        public RevitChip Chip
        {
            get
            {
                lock (_lock) { return _chip; }
            }
        }

        /// <summary>True while Revit is open and talking to us (chip state "connected").</summary>
        public bool IsConnected
        {
            // Reads the locked snapshot once so the null check and the kind check see the same
            // chip.
            get { RevitChip c = Chip; return c != null && c.Kind == "connected"; }
        }

        /// <summary>Raised (on the probe's thread; marshal before touching WPF) when the chip changes.</summary>
        public event Action<RevitChip> ChipChanged;

        private readonly object _lock = new object();
        private readonly McpHost _probeHost;
        private readonly McpHost _fixHost;
        private readonly IRevitConnection _connection;
        private readonly DesktopRevitTools _tools;

        private CloudSnapshotMapRecorder _recorder;
        private RevitProbeScheduler _scheduler;
        private RevitChip _chip;
        private string _lastChipKey = "";
        private bool _disposed;
        private Func<string> _projectFolder;

        private DesktopRevitService(IRevitTools tools)
        {
            Tools = tools;
        }

        /// <summary>Test seam (TestPlane.Wait): no process, no MCP — a dead plane, forever.</summary>
        public static DesktopRevitService Quiet()
        {
            return new DesktopRevitService(new NoRevitTools());
        }

        /// <summary>Factory-start mode: true when SOLRIVEL_FACTORY=1.</summary>
        public static bool FactoryRun
        {
            get { return Environment.GetEnvironmentVariable("SOLRIVEL_FACTORY") == "1"; }
        }

        /// <summary>The full plane over the real bridge.</summary>
        /// <param name="map">The snapshot map store to share; null stands the desktop's
        /// own store.</param>
        public static DesktopRevitService Real(SnapshotMapStore map = null)
        {
            McpHost probeHost = new McpHost();
            McpHost fixHost = new McpHost();
            McpRevitTools reference = new McpRevitTools(
                probeHost.Get, probeHost.Reset, fixHost.Get, fixHost.Reset);
            SnapshotMapStore store = map ?? new SnapshotMapStore(null);
            // Starts null so offline reads made before the service is wired see no project folder
            // rather than throwing.
            Func<string> folder = null;

            // Offline reads go through the same snapshot map the cloud recorder writes to.
            string Folder() { return folder == null ? null : folder(); }
            SnapshotOfflineSource offline = SnapshotOfflineSource.ForConnection(
                reference, Folder, () => store.FilePath);

            // The reference composite: live tools first, the offline source behind them.
            CompositeRevitTools composite = new CompositeRevitTools(reference, offline);
            DesktopRevitTools tools = new DesktopRevitTools(composite);

            // The same DesktopRevitTools instance is passed twice: once as the connection the
            // scheduler probes, once as the tools wrapper that gets RequestProbe.
            DesktopRevitService service = new DesktopRevitService(probeHost, fixHost, tools, tools);
            // Set after construction because the Folder local function above is captured before
            // the service exists; until Start supplies a project folder it yields null.
            folder = () => service._projectFolder == null ? null : service._projectFolder();
            service.License = new BridgeLicenseStatus(
                reference.LicenseStatus, () => composite.Current, new DesktopLicenseStatus());

            // The cloud recorder, over the same store.
            service._recorder = new CloudSnapshotMapRecorder(() =>
                service._projectFolder == null ? null : service._projectFolder(), store);

            // Connection changes raised by the tools are published here; probe results are
            // published separately in Start, and Publish drops repeats.
            tools.Changed += delegate(RevitConnectionState s)
            {
                service.Publish(s);
            };
            return service;
        }

        /// <summary>Test seam (PictureShot): over a settable connection.
        /// NEVER booted in production.</summary>
        public static DesktopRevitService ForPicture(IRevitConnection fake)
        {
            // No hosts and no tools wrapper, so Start returns at once and Tools falls back to
            // NoRevitTools.
            DesktopRevitService svc = new DesktopRevitService(null, null, fake, null);
            fake.Changed += delegate(RevitConnectionState s)
            {
                svc.Publish(s);
            };
            // Publishes the fake's current state up front so Chip is set before any change is
            // raised.
            svc.Publish(fake.Current);
            return svc;
        }

        private DesktopRevitService(McpHost probe, McpHost fix, IRevitConnection connection,
                                    DesktopRevitTools tools)
        {
            _probeHost = probe;
            _fixHost = fix;
            _connection = connection;
            _tools = tools;
            IRevitTools t = tools;
            Tools = t ?? new NoRevitTools();
        }

        /// <summary>
        /// Wire the probe scheduler (call once the Settings window is open).
        /// </summary>
        /// <param name="mayProbe">Scheduled probes run only while this says true.</param>
        public void Start(Func<bool> mayProbe, Func<string> projectFolder)
        {
            // Start is a no-op for Quiet and ForPicture services, after Dispose, and on any second
            // call; only the first projectFolder is kept.
            if (_tools == null || _connection == null || _scheduler != null || _disposed) return;
            _projectFolder = projectFolder;

            _scheduler = new RevitProbeScheduler(
                async delegate(CancellationToken ct)
                {
                    RevitConnectionState state = await _connection.Probe(ct).ConfigureAwait(false);
                    // Publish is keyed on kind and text, so publishing the same state twice raises
                    // ChipChanged only once.
                    Publish(state); // covers the paths that bypass Changed
                    // The recorder is null unless built by Real.
                    _recorder?.Evaluate(state);
                },
                mayProbe);
            // Assigned before Start so a probe request from the tools can never reach a null
            // scheduler.
            _tools.RequestProbe = delegate(TimeSpan after) { _scheduler.Request(after); };
            _scheduler.Start();
        }

        /// <summary>The chip's "בדוק עכשיו" — a manual probe, now (immediate lane).</summary>
        public void Poke() { _scheduler?.Request(); }

        /// <summary>A new project opened: request a probe. Side-effect-free for the panel; stubs skip.</summary>
        public void ProjectChanged() { _scheduler?.Request(); }

        /// <summary>A chip action. "download" hands the caller the one URL to open; "retry" re-probes.</summary>
        public void Act(string actionId, Action<string> openUrl)
        {
            if (actionId == "retry")
            {
                Poke();
                return;
            }
            // Any action id other than "retry" or "download" is ignored.
            if (actionId == "download") openUrl(RevitChip.DownloadUrl);
        }

        private void Publish(RevitConnectionState state)
        {
            RevitChip chip = RevitChip.From(state);
            // Dedup key: a state that maps to the same kind and text as the last chip raises
            // nothing, even if other fields differ. The key starts empty, so the first real chip
            // always publishes.
            string key = chip.Kind + "|" + chip.Text;
            lock (_lock)
            {
                // After Dispose no chip is stored or raised, even from a probe still in flight.
                if (_disposed || key == _lastChipKey) return;
                _lastChipKey = key;
                _chip = chip;
            }
            // Raised outside the lock so a slow or re-entrant handler cannot block Chip readers or
            // other publishes.
            try { ChipChanged?.Invoke(chip); }
            catch (Exception) { /* the handler crashed its own side — never the probe */ }
        }

        public void Dispose()
        {
            // The flag flips under the lock so a concurrent Publish sees it; teardown runs outside
            // the lock and only once.
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
            }
            // Scheduler first so no new probe starts against hosts that are being disposed; each
            // step is isolated so one failure does not skip the rest.
            try { _scheduler?.Dispose(); } catch (Exception) { }
            try { _probeHost?.Dispose(); } catch (Exception) { }
            try { _fixHost?.Dispose(); } catch (Exception) { }
        }
    }
}
