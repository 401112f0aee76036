/*
 * Joins a working Revit connection stack on a unique temp folder: two hosts that start the
 * RevitBridge executable, live tools over them, an offline snapshot source, composite and desktop
 * tools, a snapshot map recorder and a probe scheduler that reads a settable clock. The bridge
 * finds its folder through REVIT_BRIDGE_FOLDER, which the constructor sets and Dispose clears.
 * OpenModel writes a model and its links there, CloseRevit deletes the folder so the next call
 * fails, and Tick moves Now forward before letting the scheduler run. Each probe updates Chip and
 * feeds the recorder.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Agent;
using EvleDor.Core.Ai.Agent.Revit;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Wizard;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Tests.Pane
{
    /// <summary>
    /// The desktop's Revit plane as DesktopRevitService.Real joins it, over the stand-in bridge
    /// (stubs/RevitBridge) working on a temp folder: two McpHosts, McpRevitTools, the snapshot
    /// source keyed on the connection, CompositeRevitTools, DesktopRevitTools, the cloud map
    /// recorder and the probe scheduler on a test clock.
    /// </summary>
    internal sealed class RevitPlane : IDisposable
    {
        /// <summary>
        /// Guid format N gives 32 hex digits with no dashes, so two planes never share a root.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "solrivel-revit-" + Guid.NewGuid().ToString("N"));
        public string RevitFolder => Path.Combine(Root, "revit");
        public string ProjectFolder = "";
        /// <summary>
        /// The scheduler reads this rather than the wall clock, so only Tick moves time forward.
        /// </summary>
        public DateTime Now = new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc);

        public readonly McpRevitTools Live;
        public readonly CompositeRevitTools Composite;
        public readonly DesktopRevitTools Tools;
        public readonly RevitProbeScheduler Scheduler;
        public RevitChip Chip;

        /// <summary>
        /// Probes and fixes each get their own host and bridge process, passed to McpRevitTools as
        /// separate Get and Reset pairs.
        /// </summary>
        private readonly McpHost _probeHost;
        private readonly McpHost _fixHost;

        public RevitPlane()
        {
            Directory.CreateDirectory(Root);
            ProjectFolder = Directory.CreateDirectory(Path.Combine(Root, "project")).FullName;
            // Set before any host starts the bridge; the hosts take the exe path through a
            // delegate, so nothing runs until first use.
            Environment.SetEnvironmentVariable("REVIT_BRIDGE_FOLDER", RevitFolder);
            string exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "RevitBridge.exe" : "RevitBridge");
            _probeHost = new McpHost(() => exe);
            _fixHost = new McpHost(() => exe);
            Live = new McpRevitTools(_probeHost.Get, _probeHost.Reset, _fixHost.Get, _fixHost.Reset);
            var map = new SnapshotMapStore(Path.Combine(Root, "snapshot-map.json"));
            // The delegates are read at call time, so a later change to ProjectFolder reaches both
            // the offline source and the recorder.
            var offline = SnapshotOfflineSource.ForConnection(Live, () => ProjectFolder, () => map.FilePath);
            Composite = new CompositeRevitTools(Live, offline);
            Tools = new DesktopRevitTools(Composite);
            var recorder = new CloudSnapshotMapRecorder(() => ProjectFolder, map);
            // Every probe does three things in order: query the tools, rebuild Chip from the
            // resulting state, then let the recorder judge that same state.
            Scheduler = new RevitProbeScheduler(async ct =>
            {
                RevitConnectionState state = await Tools.Probe(ct);
                Chip = RevitChip.From(state);
                recorder.Evaluate(state);
            }, () => true, () => Now);
            // Wired after the scheduler exists: a failing tool call asks it for an early probe
            // through this hook.
            Tools.RequestProbe = after => Scheduler.Request(after);
        }

        /// <summary>Revit runs with this model open; the links are written beside it.</summary>
        public void OpenModel(string key, params (string Name, string Text)[] links)
        {
            Directory.CreateDirectory(RevitFolder);
            // The model is an empty file named after its key; the bridge reports that key as the
            // open model.
            File.WriteAllText(Path.Combine(RevitFolder, key + ".rvt"), "");
            // UTF-8 without a byte order mark, so each link file holds only its text bytes.
            foreach (var (name, text) in links) File.WriteAllText(Link(name), text, new UTF8Encoding(false));
        }

        public string Link(string name) => Path.Combine(RevitFolder, name);

        /// <summary>
        /// Removes the model and every link, which the bridge then reports as Revit not running.
        /// </summary>
        public void CloseRevit() => Directory.Delete(RevitFolder, true);

        /// <summary>The background timer's tick once this much time has passed.</summary>
        public Task<bool> Tick(TimeSpan after)
        {
            Now += after;
            return Scheduler.TickAsync();
        }

        /// <summary>A snapshot file as the add-in leaves it: &lt;folder&gt;/SOLRIVEL/&lt;key&gt;.solrivel.json.</summary>
        public static void WriteSnapshot(string folder, string key, string title, DateTime writtenUtc, string rooms = "[]")
        {
            string dir = Directory.CreateDirectory(Path.Combine(folder, SnapshotOfflineSource.SubFolder)).FullName;
            // The JSON is built by hand: one DWG link marked fixed, writtenUtc in round-trip
            // format, and rooms inserted raw, an empty array by default.
            File.WriteAllText(Path.Combine(dir, key + SnapshotOfflineSource.Extension),
                "{\"schema\":\"" + SnapshotOfflineSource.SchemaId + "\",\"key\":\"" + key + "\",\"writtenUtc\":\"" + writtenUtc.ToString("o")
                + "\",\"identity\":{\"title\":\"" + title + "\"},\"links\":[{\"name\":\"site.dwg\",\"path\":\"C:\\\\p\\\\site.dwg\",\"format\":\"dwg\",\"status\":\"fixed\"}],"
                + "\"rooms\":" + rooms + "}");
        }

        public void Dispose()
        {
            // The scheduler stops first so no probe starts while its hosts are being torn down.
            Scheduler.Dispose();
            _probeHost.Dispose();
            _fixHost.Dispose();
            Environment.SetEnvironmentVariable("REVIT_BRIDGE_FOLDER", null);
            // A bridge still holding a file can make the delete fail; the temp folder is then left
            // behind.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>The pane host as far as the Revit jobs ask it.</summary>
    internal sealed class RevitHost : IPaneHost
    {
        /// <summary>
        /// Only the Revit tools are real; the Revit jobs read nothing else, so the other services
        /// are null or do nothing.
        /// </summary>
        public RevitHost(IRevitTools revit) { Revit = revit; }
        public string Surface => "desktop";
        public string ModelFolder => null;
        public string Theme => "light";
        public bool DesktopAppRunning => true;
        public IRevitTools Revit { get; }
        public ILicenseStatus License => null;
        public ISolrivelTelemetry Telemetry => null;
        public IClock Clock => null;
        public IEngineStore Engines => null;
        public void OpenUrl(string url) { }
        public void CopyToClipboard(string text) { }
        public Result<Unit> OpenEngineSetup() => Result.Success();
    }
}
