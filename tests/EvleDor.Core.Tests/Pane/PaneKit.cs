using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Agent;
using EvleDor.Core.Ai.Agent.Revit;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Pane;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Ai.Providers.Engines;
using EvleDor.Core.Contracts;
using EvleDor.Core.Json;
using EvleDor.Core.Tests.Engines;
using EvleDor.Core.Tests.Wizard;
using Stubs.Azure;

namespace EvleDor.Core.Tests.Pane
{
    /// <summary>
    /// The assistant pane as the desktop joins it: a PaneController over a small desktop host whose
    /// engine is the signed-in Azure engine (the engine stand-in behind it), whose Revit plane is
    /// the stand-in bridge over a temp folder, and whose model folder is the project folder.
    /// </summary>
    internal sealed class PaneKit : IDisposable
    {
        public readonly TempDataRoot Data = new TempDataRoot();
        public readonly EngineStandIn Engine = new EngineStandIn();
        public readonly RevitPlane Revit = new RevitPlane();
        public readonly PaneHost Host;
        public readonly PaneController Pane;
        private readonly List<string> _posted = new List<string>();
        private int _ids;

        public PaneKit(bool engine = true)
        {
            EngineHooks hooks = Engine.Hooks();
            hooks.Delay = Wait;
            var store = new EngineStore(new HttpClientTransport(), hooks, null,
                new SignInStandIn("5f2b1c3d-0000-4000-8000-000000000001", "dana@office.example"));
            if (engine)
            {
                var saved = store.Save(new EngineConfig
                {
                    Engine = EngineKind.Azure, Auth = EngineAuth.MicrosoftSignIn, Mode = EngineMode.Full,
                    Endpoint = EngineStandIn.AzureEndpoint, Deployment = "solrivel-main", ModelId = "solrivel-main",
                }, "");
                if (!saved.Ok) throw new InvalidOperationException(saved.ErrorCode);
            }
            Host = new PaneHost(Revit, store);
            Pane = new PaneController(Host, json => { lock (_posted) _posted.Add(json); });
        }

        public string Project => Revit.ProjectFolder;

        private TaskCompletionSource<bool> _held;

        /// <summary>
        /// The next wait the engine asks for (a "[busy]" answer's backoff) is held until the turn
        /// is cancelled; the task completes once the engine is waiting.
        /// </summary>
        public Task HoldNextWait()
        {
            _held = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            return _held.Task;
        }

        private Task Wait(int ms, CancellationToken ct)
        {
            TaskCompletionSource<bool> held = Interlocked.Exchange(ref _held, null);
            if (held == null) return Task.CompletedTask;
            held.SetResult(true);
            return Task.Delay(Timeout.Infinite, ct);
        }

        /// <summary>A verb sent without waiting for the queue; the pane replies at once.</summary>
        public JsonElement Post(string verb, object payload = null)
        {
            string id = "m" + Interlocked.Increment(ref _ids);
            Pane.Handle(MiniJson.Serialize(new Dictionary<string, object>
            {
                ["id"] = id, ["verb"] = verb, ["payload"] = payload ?? new Dictionary<string, object>(),
            }));
            return Posted().Single(p => p.TryGetProperty("id", out var i) && i.GetString() == id);
        }

        /// <summary>One verb as the panel page sends it; waits until the queued work is done.</summary>
        public async Task<JsonElement> Send(string verb, object payload = null)
        {
            JsonElement reply = Post(verb, payload);
            await Pane.WhenIdle();
            return reply;
        }

        public Task<JsonElement> Chat(string text) => Send("chat", Text(text));

        public static Dictionary<string, object> Text(string text) => new Dictionary<string, object> { ["text"] = text };

        public Task<JsonElement> Click(string cardId, string buttonId)
            => Send("cardAction", new Dictionary<string, object> { ["cardId"] = cardId, ["buttonId"] = buttonId });

        public List<JsonElement> Posted()
        {
            lock (_posted) return _posted.Select(p => JsonDocument.Parse(p).RootElement).ToList();
        }

        public void Clear()
        {
            lock (_posted) _posted.Clear();
        }

        /// <summary>The data of each event of this name, in order.</summary>
        public List<JsonElement> Events(string name) => Posted()
            .Where(p => p.TryGetProperty("event", out var e) && e.GetString() == name)
            .Select(p => p.GetProperty("data")).ToList();

        /// <summary>The texts of the messages posted with this role.</summary>
        public List<string> Messages(string role) => Events("message")
            .Where(m => m.GetProperty("role").GetString() == role)
            .Select(m => m.GetProperty("text").GetString()).ToList();

        /// <summary>The last posted version of each card, in the order the cards first came.</summary>
        public List<JsonElement> Cards()
        {
            var order = new List<string>();
            var cards = new Dictionary<string, JsonElement>();
            foreach (JsonElement p in Posted())
            {
                if (!p.TryGetProperty("event", out var e) || (e.GetString() != "card" && e.GetString() != "cardUpdate")) continue;
                JsonElement c = p.GetProperty("data");
                string id = c.GetProperty("cardId").GetString();
                if (!cards.ContainsKey(id)) order.Add(id);
                cards[id] = c;
            }
            return order.Select(id => cards[id]).ToList();
        }

        /// <summary>A card's text, line by line.</summary>
        public static string TextOf(JsonElement card) => string.Join("\n", card.GetProperty("lines").EnumerateArray()
            .Select(l => string.Concat(l.GetProperty("segments").EnumerateArray().Select(s => s.GetProperty("text").GetString()))));

        public string State() => Events("state").Last().GetProperty("state").GetString();

        public void Dispose()
        {
            Pane.Dispose();
            Revit.Dispose();
            Engine.Dispose();
            Data.Dispose();
        }
    }

    /// <summary>The desktop's pane host as far as the jobs ask it.</summary>
    internal sealed class PaneHost : IPaneHost, IIssueReportHost, IMeetingRecorderHost
    {
        private readonly RevitPlane _revit;

        public PaneHost(RevitPlane revit, IEngineStore engines)
        {
            _revit = revit;
            Engines = engines;
            License = new BridgeLicence(revit.Live);
        }

        public string Surface => "desktop";
        public string ModelFolder => _revit.ProjectFolder;
        public string Theme => "light";
        public bool DesktopAppRunning => true;
        public IRevitTools Revit => _revit.Tools;
        public ILicenseStatus License { get; }
        public ISolrivelTelemetry Telemetry { get; } = new RecordingTelemetry();
        public IClock Clock => null;
        public IEngineStore Engines { get; }

        public List<string> Opened { get; } = new List<string>();
        public int SetupOpened;
        public int IssueReportsOpened;
        public IMeetingRecorder Recorder { get; set; }
        public string MeetingsRoot { get; set; }

        public void OpenUrl(string url) => Opened.Add(url);
        public void CopyToClipboard(string text) { }
        public Result<Unit> OpenEngineSetup() { SetupOpened++; return Result.Success(); }
        public Result<Unit> OpenIssueReport() { IssueReportsOpened++; return Result.Success(); }
    }

    /// <summary>The text fix's licence as the bridge reports it (its licence tool).</summary>
    internal sealed class BridgeLicence : ILicenseStatus
    {
        private readonly McpRevitTools _bridge;

        public BridgeLicence(McpRevitTools bridge) { _bridge = bridge; }

        public LicenseState Read(string toolId)
        {
            Result<string> r = _bridge.LicenseStatus(CancellationToken.None).GetAwaiter().GetResult();
            if (!r.Ok) return LicenseState.Of(LicenseStateKind.Unknown);
            JsonElement e = JsonDocument.Parse(r.Value).RootElement;
            if (e.GetProperty("licensed").GetBoolean()) return LicenseState.Of(LicenseStateKind.Licensed);
            return e.GetProperty("state").GetString() == "trial"
                ? LicenseState.Of(LicenseStateKind.Trial, e.GetProperty("trialUsesLeft").GetInt32())
                : LicenseState.Of(LicenseStateKind.TrialExhausted);
        }
    }
}
