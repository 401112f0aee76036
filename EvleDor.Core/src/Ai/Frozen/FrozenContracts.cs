/*
 * Frozen wire vocabulary and small value types shared by the host, the agent and its providers:
 * tool ids, host error codes, card kinds, states and buttons, pane states, telemetry field sets
 * and the DTOs that carry them. Most of it is constants and property bags, and the All or Fields
 * lists repeat their constants so callers can enumerate or validate wire strings. The logic sits
 * in a few places: the mapping from provider stop reasons to host error codes, the license-state
 * wire names, and two test doubles that record what they were asked. StoragePaths also has logic:
 * it derives every local and per-project file location from an environment variable, a test
 * override and the platform's special folders.
 */
using System;
using System.Collections.Generic;

namespace EvleDor.Core.Ai.Frozen
{
    /// <summary>The four canonical tool ids (frozen verbatim; no extra
    /// tools invented anywhere).</summary>
    public static class ToolIds
    {
        public const string DwgEditor = "dwg_editor";
        public const string Schedules = "schedules";
        public const string EasyAreas = "easy_areas";
        public const string DwfTo = "dwf_to";
        /// <summary>
        /// Holds the same four ids as the constants, in declared order; a new id must be added in
        /// both places.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new string[]
        {
            DwgEditor, Schedules, EasyAreas, DwfTo
        };
    }

    /// <summary>Dot-namespaced host error codes (frozen). Providers map
    /// THEIR vendor codes onto these.</summary>
    public static class ProviderErrorCodes
    {
        public const string Auth = "provider.auth";
        public const string Quota = "provider.quota";
        public const string NoBalance = "provider.no_balance";
        public const string ModelGone = "provider.model_gone";
        public const string ContextOverflow = "provider.context_overflow";
        public const string Network = "provider.network";
        public const string Refused = "provider.refused";
        public const string Filtered = "provider.filtered";
        public const string BadResponse = "provider.bad_response";
        /// <summary>The model referenced a callId no ToolResult was supplied for.</summary>
        public const string UnknownCallId = "provider.unknown_call_id";

        /// <summary>The host code for a non-EndTurn stop reason.</summary>
        public static string For(ProviderStopReason r)
        {
            // Each listed reason maps to the code with the same name. EndTurn and any reason not
            // listed fall through to the default, so asking for the code of a normal finish yields
            // BadResponse. UnknownCallId is never produced here and has to be raised directly by
            // the code that detects it.
            switch (r)
            {
                case ProviderStopReason.Auth: return Auth;
                case ProviderStopReason.Quota: return Quota;
                case ProviderStopReason.NoBalance: return NoBalance;
                case ProviderStopReason.ModelGone: return ModelGone;
                case ProviderStopReason.ContextOverflow: return ContextOverflow;
                case ProviderStopReason.Network: return Network;
                case ProviderStopReason.Refused: return Refused;
                case ProviderStopReason.Filtered: return Filtered;
                default: return BadResponse;
            }
        }
    }

    /// <summary>What a tool handler returns: the same {ok,data,code,message}
    /// JSON shape the agent expects, without the host needing a JSON library
    /// in its pure core (the provider serialises it).</summary>
    public sealed class ToolEnvelope
    {
        /// <summary>
        /// Code and MessageHe start empty, so a successful envelope does not need to set them, and
        /// Data stays null unless the handler fills it.
        /// </summary>
        public bool Ok { get; set; }
        public object Data { get; set; }
        public string Code { get; set; } = "";
        public string MessageHe { get; set; } = "";
    }

    /// <summary>The chosen inference engine + its current state.</summary>
    public sealed class EngineConfig
    {
        public EngineKind Engine { get; set; }
        /// <summary>The fixed model id.</summary>
        public string ModelId { get; set; } = "";
        public EngineMode Mode { get; set; }
        /// <summary>The fit-gate score of the engine.</summary>
        public int FitScore { get; set; }
        /// <summary>
        /// VerifiedUtc, Endpoint, Deployment and ApiVersion are plain strings that start empty, so
        /// a newly built config carries no endpoint or verification time until the caller fills
        /// them in.
        /// </summary>
        public string VerifiedUtc { get; set; } = "";
        public string Endpoint { get; set; } = "";
        public string Deployment { get; set; } = "";
        public string ApiVersion { get; set; } = "";
        public EngineAuth Auth { get; set; }
        public bool GeminiPaidTick { get; set; }
        /// <summary>Separate image-gen deployment. Empty = absent.</summary>
        public string DrawingModelId { get; set; } = "";
    }

    // ---------------- catalog ----------------

    /// <summary>One portfolio tool's catalog entry.</summary>
    public sealed class ToolCatalogEntry
    {
        public string Id { get; set; } = "";          // frozen portfolio id
        public string NameHe { get; set; } = "";
        public string NameEn { get; set; } = "";
        /// <summary>
        /// Starts as an empty array, and FindingActions starts as an empty dictionary, so an entry
        /// with no actions can be iterated without null checks.
        /// </summary>
        public IReadOnlyList<string> ActionIds { get; set; } = new string[0];
        /// <summary>Finding type → action id.</summary>
        public IReadOnlyDictionary<string, string> FindingActions
        { get; set; } = new Dictionary<string, string>();
        public string ProductUrl { get; set; } = "";
        public string PurchaseUrl { get; set; } = "";
        public ToolAvailability Availability { get; set; }
        public string IconId { get; set; } = "";
        public string ManualWayKey { get; set; } = "";
    }

    /// <summary>License state of a tool from its local licensing check.</summary>
    public sealed class LicenseState
    {
        public LicenseStateKind Kind { get; set; }
        public int TrialUsesLeft { get; set; }
        /// <summary>
        /// usesLeft defaults to 0, so Of(LicenseStateKind.Trial) describes a trial with no uses
        /// counted.
        /// </summary>
        public static LicenseState Of(LicenseStateKind kind, int usesLeft = 0)
            => new LicenseState { Kind = kind, TrialUsesLeft = usesLeft };
        /// <summary>The wire value: licensed/trial/trial_exhausted/not_installed/unknown.</summary>
        public string Wire
        {
            get
            {
                // Unknown, and any kind not listed here, map to unknown, so even an out-of-range
                // enum value still yields one of the five wire strings.
                switch (Kind)
                {
                    case LicenseStateKind.Licensed: return "licensed";
                    case LicenseStateKind.Trial: return "trial";
                    case LicenseStateKind.TrialExhausted: return "trial_exhausted";
                    case LicenseStateKind.NotInstalled: return "not_installed";
                    default: return "unknown";
                }
            }
        }
    }

    /// <summary>Test/portfolio double. Counts Read calls so a test can assert
    /// when the license read happens.</summary>
    public sealed class FixedLicenseStatus : ILicenseStatus
    {
        /// <summary>
        /// Goes up on every Read, whether or not the tool was Set, and is never reset. A test
        /// compares it before and after an action to see whether that action consulted the license.
        /// </summary>
        public int Reads { get; private set; }
        /// <summary>
        /// Replaces any earlier state for the same id and returns this, so a test can chain several
        /// Set calls when arranging tools.
        /// </summary>
        public FixedLicenseStatus Set(string toolId, LicenseStateKind kind, int usesLeft = 0)
        {
            _states[toolId] = LicenseState.Of(kind, usesLeft);
            return this;
        }
        public LicenseState Read(string toolId)
        {
            Reads++;
            LicenseState s;
            // An id that was never Set reads as Unknown with zero uses instead of failing.
            return _states.TryGetValue(toolId, out s) ? s : LicenseState.Of(LicenseStateKind.Unknown);
        }
        /// <summary>
        /// The ordinal comparer makes tool ids case-sensitive, so a state Set under Schedules is
        /// not found by Read("schedules").
        /// </summary>
        private readonly Dictionary<string, LicenseState> _states =
            new Dictionary<string, LicenseState>(StringComparer.Ordinal);
    }

    /// <summary>The "solrivel_reco" consent-only telemetry event.</summary>
    public sealed class SolrivelRecoEvent
    {
        public const string EventName = "solrivel_reco";
        /// <summary>The exact field set.</summary>
        public static readonly IReadOnlyList<string> Fields = new string[]
        { "tool", "license_state", "action", "surface", "trigger" };
        public static readonly IReadOnlyList<string> Actions = new string[]
        { "shown", "clicked_run", "clicked_trial", "clicked_buy", "clicked_forward", "dismissed" };
        public static readonly IReadOnlyList<string> Surfaces = new string[] { "pane", "desktop" };
        public static readonly IReadOnlyList<string> Triggers = new string[]
        { "action_tool", "finding", "direct_question" };
        public string Tool { get; set; } = "";
        public string LicenseState { get; set; } = "";
        public string Action { get; set; } = "";
        public string Surface { get; set; } = "";
        public string Trigger { get; set; } = "";
    }

    /// <summary>unmet_intent — the fallback-path event: a request naming a
    /// tool kind that was not offered. Consent-only fields = {tool}.</summary>
    public static class UnmetIntentEvent
    {
        public const string EventName = "unmet_intent";
        public static readonly IReadOnlyList<string> Fields = new string[] { "tool" };
    }

    /// <summary>Test/portfolio recorder of telemetry events.</summary>
    public sealed class RecordingTelemetry : ISolrivelTelemetry
    {
        /// <summary>
        /// Each list is locked on itself only while adding, so reco and unmet-intent events can
        /// arrive from different threads. The two lists do not share a lock.
        /// </summary>
        public List<SolrivelRecoEvent> Recos { get; } = new List<SolrivelRecoEvent>();
        public List<string> Unmet { get; } = new List<string>();
        public void Reco(SolrivelRecoEvent e) { lock (Recos) Recos.Add(e); }
        public void UnmetIntent(string toolId) { lock (Unmet) Unmet.Add(toolId); }
    }

    /// <summary>The real UTC clock.</summary>
    public sealed class SystemClock : IClock
    {
        /// <summary>
        /// Reads DateTime.UtcNow on every access, so time advances between calls, unlike
        /// FixedClock, which returns whatever instant was last assigned.
        /// </summary>
        public DateTime UtcNow => DateTime.UtcNow;
    }

    /// <summary>Fixed UTC clock for the budget tests (no sleeps).</summary>
    public sealed class FixedClock : IClock
    {
        /// <summary>
        /// Settable, so a budget test moves time forward by assigning a new value instead of
        /// waiting. The value is kept in UTC to match SystemClock.
        /// </summary>
        public DateTime UtcNow { get; set; } = new DateTime(2026, 11, 13, 9, 0, 0, DateTimeKind.Utc);
    }

    /// <summary>The local throttle state file (%LOCALAPPDATA%\Vitruvius\solrivel\reco.json).</summary>
    public sealed class RecoBudgetFile
    {
        /// <summary>
        /// V starts at 1. Tools is keyed by tool id and starts empty, so a new file holds no
        /// throttle record for any tool.
        /// </summary>
        public int V { get; set; } = 1;
        public string LastSeenUtc { get; set; } = "";
        public Dictionary<string, RecoToolBudget> Tools { get; set; } = new Dictionary<string, RecoToolBudget>();
    }

    public sealed class RecoToolBudget
    {
        /// <summary>
        /// Dismissals starts at zero and the three timestamps are strings that start empty, so a
        /// tool that was never shown or dismissed has a record with no times.
        /// </summary>
        public int Dismissals { get; set; }
        public string LastDismissUtc { get; set; } = "";
        public string LastShownUtc { get; set; } = "";
        public string LastShownConversation { get; set; } = "";
    }

    // ---------------- native cards ----------------

    /// <summary>The seven native card kinds.</summary>
    public static class CardKinds
    {
        public const string CheckResult = "check_result";
        public const string Approval = "approval";
        public const string Action = "action";
        public const string Sales = "sales";
        public const string Decision = "decision";
        public const string EngineTransparency = "engine_transparency";
        public const string RecordingReminder = "recording_reminder";
        public static readonly IReadOnlyList<string> All = new string[]
        {
            CheckResult, Approval, Action, Sales, Decision,
            EngineTransparency, RecordingReminder
        };
    }

    public static class CardStates
    {
        public const string Loading = "loading";
        public const string Ready = "ready";
        public const string NoDocument = "no_document";
        public const string Running = "running";
        public const string WaitingRevit = "waiting_revit";
        public const string Done = "done";
        public const string Failed = "failed";
        public const string Superseded = "superseded";
        public const string Collapsed = "collapsed";
        public static readonly IReadOnlyList<string> All = new string[]
        {
            Loading, Ready, NoDocument, Running, WaitingRevit, Done, Failed, Superseded, Collapsed
        };
    }

    /// <summary>Card button ids — host-routed for every kind.</summary>
    public static class CardButtonIds
    {
        public const string Run = "run";
        public const string Try = "try";
        public const string Buy = "buy";
        public const string ProductPage = "product";
        public const string Forward = "forward";
        public const string NotNow = "not_now";
        public const string Approve = "approve";
        public const string Cancel = "cancel";
        public const string RecordYes = "record_yes";
        public const string RecordNo = "record_no";
        public const string Understood = "understood";
        public const string WhyThis = "why";
        public const string ShowInElement = "show";
        public const string Copy = "copy";
        public const string OpenModel = "open_model";
        public static readonly IReadOnlyList<string> All = new string[]
        {
            Run, Try, Buy, ProductPage, Forward, NotNow, Approve, Cancel,
            RecordYes, RecordNo, Understood, WhyThis, ShowInElement, Copy, OpenModel
        };
    }

    /// <summary>A card text segment — plain text or a runtime value.</summary>
    public sealed class CardSegment
    {
        /// <summary>
        /// Kind defaults to text. T builds fixed copy and V builds a segment marked as a runtime
        /// value, and the two differ only in their Kind string.
        /// </summary>
        public string Kind { get; set; } = "text";
        public string Text { get; set; } = "";
        public static CardSegment T(string text) => new CardSegment { Kind = "text", Text = text };
        public static CardSegment V(string value) => new CardSegment { Kind = "value", Text = value };
    }

    public sealed class CardLine
    {
        public string Role { get; set; } = "body";  // header/body/status/signature
        public List<CardSegment> Segments { get; set; } = new List<CardSegment>();
    }

    public sealed class CardButton
    {
        public string Id { get; set; } = "";
        public string LabelHe { get; set; } = "";
        public string Style { get; set; } = "outline";  // primary|outline|ghost|approve|cancel
        public bool Disabled { get; set; }
    }

    /// <summary>The native card DTO.</summary>
    public sealed class CardDto
    {
        public string CardId { get; set; } = "";
        public string Kind { get; set; } = "";
        /// <summary>
        /// A new card starts in Ready rather than Loading, so code that shows a card before its
        /// data exists must set the state itself. Lines and Buttons start empty.
        /// </summary>
        public string State { get; set; } = CardStates.Ready;
        public string ToolId { get; set; } = "";
        public string ActionId { get; set; } = "";
        public string IconId { get; set; } = "";
        public List<CardLine> Lines { get; set; } = new List<CardLine>();
        public List<CardButton> Buttons { get; set; } = new List<CardButton>();
        public string SourceFile { get; set; } = "";
        public string CopyText { get; set; } = "";
    }

    // ---------------- pane state object ----------------

    /// <summary>The states of the single structured state object the pane
    /// renders from.</summary>
    public static class PaneStates
    {
        public const string NoEngine = "no_engine";
        public const string AppNotRunning = "app_not_running";
        public const string NoDocument = "no_document";
        public const string EmptyWithProject = "empty_with_project";
        public const string Answering = "answering";
        public const string Conversation = "conversation";
        public const string KeyRejected = "key_rejected";
        public const string Quota = "quota";
        public const string NoNetwork = "no_network";
        public const string FolderUnreachable = "folder_unreachable";
        public const string StepCap = "step_cap";
        public static readonly IReadOnlyList<string> All = new string[]
        {
            NoEngine, AppNotRunning, NoDocument, EmptyWithProject, Answering,
            Conversation, KeyRejected, Quota, NoNetwork, FolderUnreachable, StepCap
        };
    }

    public sealed class PaneStateDto
    {
        /// <summary>
        /// A new pane state starts as no_engine, with the dark theme on the pane surface, until the
        /// producer overwrites these fields. LinkFindings starts at zero and the lists and label
        /// map start empty.
        /// </summary>
        public string State { get; set; } = PaneStates.NoEngine;
        public string SentenceHe { get; set; } = "";
        public string ActionLabelHe { get; set; } = "";
        public string ActionVerb { get; set; } = "";
        public string ProjectName { get; set; } = "";
        public string EngineName { get; set; } = "";
        public string HeaderLineHe { get; set; } = "";
        public bool LimitedMode { get; set; }
        public string Theme { get; set; } = "dark";
        public string Surface { get; set; } = "pane";
        public int LinkFindings { get; set; }
        public List<string> ExampleQuestionsHe { get; set; } = new List<string>();
        public List<CardButton> ToolButtons { get; set; } = new List<CardButton>();
        public Dictionary<string, string> LabelsHe { get; set; } = new Dictionary<string, string>();
    }

    // ---------------- host seams ----------------

    /// <summary>A discovered Revit link instance.</summary>
    public sealed class LinkInfo
    {
        public string Path { get; set; } = "";
        public string FileName { get; set; } = "";
        /// <summary>Loaded | NameMismatch | NotLoaded | RootFileNotFound.</summary>
        public string Status { get; set; } = "";
    }

    /// <summary>Outcome of a fix-text wave.</summary>
    public sealed class FixTextOutcome
    {
        /// <summary>
        /// These counts are independent properties set by the code that runs the wave. BackupSaved
        /// starts false and FirstFailedFile starts empty.
        /// </summary>
        public int Requested { get; set; }
        public int Fixed { get; set; }
        public int Failed { get; set; }
        public int TrialUsesConsumed { get; set; }
        public bool BackupSaved { get; set; }
        public string FirstFailedFile { get; set; } = "";
    }

    // ---------------- storage layout ----------------

    /// <summary>The shared per-machine + per-folder memory file tree. Roots
    /// are env-driven (SOLRIVEL_DATA_ROOT sub-tree, else the Windows defaults);
    /// a non-rooted value falls back to the default.</summary>
    public static class StoragePaths
    {
        /// <summary>
        /// Name of the environment variable read by DataRoot. When it is set, both the local and
        /// the roaming base move under the one folder it names.
        /// </summary>
        public const string DataRootVariable = "SOLRIVEL_DATA_ROOT";

        /// <summary>Test-only override for <see cref="LocalRoot"/>.</summary>
        public static string LocalRootOverride;

        public static string DataRoot
        {
            get
            {
                // Any exception thrown while reading the variable is swallowed and treated as
                // unset, so resolving a path never fails here.
                string raw = null;
                try { raw = Environment.GetEnvironmentVariable(DataRootVariable); }
                catch (Exception) { }
                // An unset, empty or blank value returns null, and null is the signal LocalBase
                // and RoamingBase test for before falling back to the platform folders.
                if (string.IsNullOrWhiteSpace(raw)) return null;
                raw = raw.Trim();
                // Surrounding spaces are trimmed first, so a padded absolute path still counts. A
                // relative value such as data is rejected rather than resolved against the current
                // directory, and the platform defaults are used instead.
                return System.IO.Path.IsPathRooted(raw) ? raw : null;  // non-rooted → default
            }
        }

        public static string LocalBase
        {
            get
            {
                // Recomputed on every access, so a change to the variable shows up on the next
                // path lookup.
                var d = DataRoot;
                // With the override set, local and roaming both live under one root, e.g.
                // D:\x\local\Garvavel and D:\x\roaming\Garvavel.
                return d == null
                    ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garvavel")
                    : System.IO.Path.Combine(d, "local", "Garvavel");
            }
        }

        public static string RoamingBase
        {
            get
            {
                // Without a data root this falls back to the roaming application-data folder,
                // mirroring how LocalBase uses the local one.
                var d = DataRoot;
                return d == null
                    ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garvavel")
                    : System.IO.Path.Combine(d, "roaming", "Garvavel");
            }
        }

        /// <summary>
        /// The override replaces the whole solrivel root, so every local file below moves with it;
        /// RoamingRoot is not affected.
        /// </summary>
        public static string LocalRoot => LocalRootOverride ?? System.IO.Path.Combine(LocalBase, "solrivel");
        /// <summary>
        /// Ignores LocalRootOverride, so a test that redirects local files still resolves roaming
        /// paths from the data root or the platform default.
        /// </summary>
        public static string RoamingRoot => System.IO.Path.Combine(RoamingBase, "solrivel");

        // local machine
        public static string ConversationsDir => System.IO.Path.Combine(LocalRoot, "conversations");
        /// <summary>
        /// This and every other local file below is rebuilt from LocalRoot on each access, so
        /// setting or clearing LocalRootOverride moves all of them at once.
        /// </summary>
        public static string RecoFile => System.IO.Path.Combine(LocalRoot, "reco.json");
        public static string AudioDir => System.IO.Path.Combine(LocalRoot, "audio");
        public static string EngineFile => System.IO.Path.Combine(LocalRoot, "engine.json");
        public static string EngineKeyFile => System.IO.Path.Combine(LocalRoot, "engine.key");
        public static string WizardStateFile => System.IO.Path.Combine(LocalRoot, "wizard.json");
        public static string AgentsMdHashFile => System.IO.Path.Combine(LocalRoot, "agents-md-hashes.json");
        /// <summary>The test build's operation log — machine-local, never
        /// under a project folder.</summary>
        public static string TestLogFile => System.IO.Path.Combine(LocalRoot, "solrivel-test.log");

        // project roaming
        public static string AgentDir(string projectFolder) => System.IO.Path.Combine(projectFolder, ".garvavel", "agent");
        /// <summary>
        /// Project paths take the project folder exactly as given, and Path.Combine throws on a
        /// null folder. Each one nests under AgentDir, so for a folder P this resolves to
        /// P\.garvavel\agent\AGENTS.md.
        /// </summary>
        public static string AgentsMd(string projectFolder) => System.IO.Path.Combine(AgentDir(projectFolder), "AGENTS.md");
        public static string DecisionsDir(string projectFolder) => System.IO.Path.Combine(AgentDir(projectFolder), "decisions");
        public static string DecisionsView(string projectFolder) => System.IO.Path.Combine(AgentDir(projectFolder), "decisions.md");
        public static string MeetingsDir(string projectFolder) => System.IO.Path.Combine(AgentDir(projectFolder), "meetings");
        public static string IndexDir(string projectFolder) => System.IO.Path.Combine(AgentDir(projectFolder), ".index");
    }
}
