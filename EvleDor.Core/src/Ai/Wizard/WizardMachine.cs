/*
 * Runs a setup wizard as a stage machine that connects an AI provider, then optionally registers
 * project folders or links a model to a project. Send routes each verb to a handler; the handler
 * checks that the current stage allows it, changes the machine's fields and returns a view that
 * BuildView renders from those fields. Long work (key check, model listing, fit test, Microsoft
 * sign-in and provisioning, folder checks, linking) runs in async handlers. These handlers enter a
 * busy stage, publish views through ViewChanged as they go, and after each await check disposal,
 * the stop flag or a run counter before applying a result. Go moves between stages and writes
 * persisted ones to the state file; the constructor reads that file, the stored engine and the
 * open options to choose the first stage. Fields read by BuildView are mostly changed under _sync,
 * because progress callbacks and folder tasks report from other threads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Config;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Wizard
{
    // The wizard as a state machine.
    //
    // • Send() is the single entry point. It takes a verb, does the work, and
    //   returns the view that is now right.
    //
    // • Bad input is never a disabled button. Send() returns the same screen
    //   with an error underneath it and the field kept.
    //
    // • No exception leaves this class. Every Send() returns a view.
    public sealed class WizardMachine : IDisposable
    {
        /// <summary>
        /// Provider operations used here: guessing an engine from a key and endpoint, checking a
        /// key, listing models, running the fit test, and producing the cost estimate and
        /// transparency card.
        /// </summary>
        private readonly IEngineSetup _setup;
        /// <summary>
        /// Read through StoredEngine, where a throw reads as no engine, and written by TrySave
        /// together with the key.
        /// </summary>
        private readonly IEngineStore _store;
        /// <summary>
        /// Holds the persisted WizardState. Loaded once in the constructor and written by Persist
        /// whenever Go enters a persisted stage.
        /// </summary>
        private readonly WizardStateFile _file;
        private readonly IClock _clock;
        private readonly IWizardLog _log;
        private readonly WizardTimeouts _timeouts;
        /// <summary>
        /// Wizard state that survives reopening: stage, engine, model id, manual flag, fit numbers,
        /// last code, and the folder answers. It is either the loaded file or a fresh instance.
        /// </summary>
        private readonly WizardState _st;
        /// <summary>
        /// Guards the fields BuildView reads. OnCaseDone, OnAzureProgress and the folder and link
        /// tasks touch them from other threads.
        /// </summary>
        private readonly object _sync = new object();

        // Azure needs two small steps before the key check can run — an endpoint
        // and a deployment name. The other providers end after the key.
        private WizardStage _stage;
        /// <summary>
        /// The provider in play. It stays None until a guess, a choice or a resume sets it.
        /// NewConfig and the progress and log lines read it.
        /// </summary>
        private EngineKind _engine;
        /// <summary>
        /// The pasted key lives only in memory. It is cleared by ResetToPaste, a rejected check,
        /// Dispose and a successful save. Null on a resumed pick, transparency or fit-result screen
        /// makes NeedsKeyNow true.
        /// </summary>
        private string _key;
        /// <summary>
        /// The chat models left after the last check, filtered by IsUsable and ChatModels. When it
        /// is empty, the pick screen switches to manual model entry.
        /// </summary>
        private List<ModelInfo> _models = new List<ModelInfo>();
        /// <summary>
        /// The recommended model id from WizardModelPick.Preselect; empty when nothing was
        /// recommended.
        /// </summary>
        private string _proposedId = "";
        /// <summary>
        /// Set for the second half of a key check so the Checking screen can add its models line.
        /// BeginOp and Go reset it.
        /// </summary>
        private bool _checkingModels;
        /// <summary>
        /// Localisation key of the soft error shown under the current screen. Go, BeginOp and
        /// AzureScreen overwrite it, so an error lasts until the next stage change.
        /// </summary>
        private string _errorKey = "";
        /// <summary>
        /// Caches ComputeTransparency. Go recomputes only when it enters Transparency with this
        /// false, so every change of model or engine clears it.
        /// </summary>
        private bool _estimateReady;
        private double _estimate;
        /// <summary>
        /// Stays null when the setup threw while producing it; WizardText.TransparencyCard receives
        /// the null as is.
        /// </summary>
        private EngineTransparency _transparency;
        private string _endpoint = "";
        private string _deployment = "";
        /// <summary>
        /// A localisation key shown in place of a screen's body text: rejected key, model gone or
        /// quota. Most navigation clears it.
        /// </summary>
        private string _noticeKey = "";
        /// <summary>
        /// The config built after a passing fit test. It is kept until TrySave succeeds, so Retry
        /// on SaveFailed can write it again with the held key.
        /// </summary>
        private EngineConfig _pendingSave;
        /// <summary>
        /// The stage a resumed session returns to once the key is pasted again. CheckFlowAsync
        /// consumes it only when the checked provider equals _savedEngine.
        /// </summary>
        private WizardStage? _resumeTarget;
        /// <summary>
        /// The engine remembered from the state file or the stored config. ResumeAt uses it, and
        /// CheckFlowAsync falls back to it when the guess gives None during a resume.
        /// </summary>
        private EngineKind _savedEngine;
        /// <summary>
        /// The deadline for CheckAllAsync and for the project lookup and glance in
        /// ContinueProjectsAsync. A check still running at that point is reported as TimedOut.
        /// </summary>
        public TimeSpan FolderCheckTimeout { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>
        /// How the host opened the wizard: the reason, whether it came from Revit, the project name
        /// and folder, and a model to link. The constructor replaces null with defaults.
        /// </summary>
        private readonly WizardOpenOptions _open;
        /// <summary>
        /// True only when no state file could be loaded.
        /// </summary>
        private readonly bool _firstOpen;

        /// <summary>
        /// Without this door, AzureSignInAsync goes straight to the failure screen with the
        /// notAvailable body.
        /// </summary>
        private readonly IAzureDoor _azure;
        /// <summary>
        /// Chooses the working screen's wording: sign-in while true, setup once the sign-in has
        /// finished.
        /// </summary>
        private bool _azureSigningIn;
        /// <summary>
        /// Tells the admin screen whether the sign-in itself was blocked or the account lacked
        /// rights during provisioning.
        /// </summary>
        private bool _azureBlocked;
        private bool _adminCopied;
        /// <summary>
        /// One row per known step id, replaced in place when its state changes. It is cleared at
        /// the start of each sign-in.
        /// </summary>
        private readonly List<AzureProgress> _azureSteps = new List<AzureProgress>();
        private string _adminMessage = "";
        /// <summary>
        /// The body key of the AzureFailed screen. It also decides whether that screen offers a
        /// second sign-in attempt.
        /// </summary>
        private string _azureFailKey = "";

        /// <summary>
        /// Defaults to NoModelAdvice when none is given.
        /// </summary>
        private readonly IWizardModelAdvice _advice;
        private readonly IKeylessEngineSave _keyless;
        /// <summary>
        /// While true, the pick screen shows the full list instead of the single recommendation,
        /// and Back returns to _advancedFrom.
        /// </summary>
        private bool _advanced;
        private WizardStage _advancedFrom = WizardStage.PickModel;
        /// <summary>
        /// Set on a first open with no stored engine. Combined with _introOffered, it lets Back on
        /// the key screen return to the intro.
        /// </summary>
        private bool _welcome;
        private bool _introOffered;
        /// <summary>
        /// Marks a flow that began in Settings. Back from a key screen then returns to Settings,
        /// and AfterEngineSaved skips the folder step. Go(Connected) and BackToSettings clear it.
        /// </summary>
        private bool _fromSettings;
        /// <summary>
        /// Set when the user picked a provider from the list, so Back from the Azure endpoint or a
        /// failed key returns to that list.
        /// </summary>
        private bool _choseEngine;
        /// <summary>
        /// Set when the engine came from the Microsoft sign-in. The folder and closing screens then
        /// show the Microsoft progress steps.
        /// </summary>
        private bool _viaMicrosoft;
        /// <summary>
        /// The screen Back from the door returns to. It is kept when the door is reopened from
        /// AzureFailed.
        /// </summary>
        private WizardStage _azureFrom;
        /// <summary>
        /// The stage a key check began from; StopAsync returns there.
        /// </summary>
        private WizardStage _checkFrom;

        /// <summary>
        /// When null, the folder step is skipped, Settings offers the Microsoft button instead of
        /// folders, and project saves are refused.
        /// </summary>
        private readonly IWizardFolders _folders;
        /// <summary>
        /// Counts toward IsBusy and locks the folder screen's fields and buttons while a folder
        /// check or save runs.
        /// </summary>
        private bool _foldersChecking;
        /// <summary>
        /// Incremented by each folder operation at its start. An operation that finishes with a
        /// different number has been overtaken and drops its result.
        /// </summary>
        private int _folderRun;
        /// <summary>
        /// Starts from the open options. ContinueProjectsAsync and a successful link replace it
        /// with the project's display name for the closing screen.
        /// </summary>
        private string _projectName;
        /// <summary>
        /// Document summary of the selected project, taken in ContinueProjectsAsync; null when
        /// nothing was glanced in time.
        /// </summary>
        private FolderGlanceResult _found;
        /// <summary>
        /// Set when the folder step was opened from Settings. It hides Later and the progress
        /// steps, allows Back, and sends the finish back to Settings.
        /// </summary>
        private bool _foldersFromSettings;
        private string _draftOffice = "";
        private string _projectErrorKey = "";
        private string _officeErrorKey = "";
        /// <summary>
        /// The project draft the editor shows; null means the list. See Editor for the case with no
        /// projects.
        /// </summary>
        private ProjectDraft _edit;
        /// <summary>
        /// The draft for a new project. It is kept across visits so typing is not lost, and
        /// replaced with an empty one after it is saved.
        /// </summary>
        private ProjectDraft _newDraft = new ProjectDraft();
        /// <summary>
        /// Cached project list, read lazily through Projects. It is reloaded on entering the step
        /// and after a save or removal.
        /// </summary>
        private IReadOnlyList<KnownProject> _projects;
        /// <summary>
        /// Ensures the host's project folder is prefilled as a new project at most once per
        /// machine.
        /// </summary>
        private bool _hostOffered;
        /// <summary>
        /// The office folder box is seeded from the saved state only on the first entry, so later
        /// edits survive re-entry.
        /// </summary>
        private bool _officeDrafted;
        /// <summary>
        /// Id of the project whose row is asking for removal confirmation.
        /// </summary>
        private string _removeId = "";
        private string _teamErrorKey = "";
        /// <summary>
        /// The part of the team text TeamEmails.Parse rejected; it is shown under the team error.
        /// </summary>
        private string _teamBad = "";
        /// <summary>
        /// Limits applied by Fill: a longer name or team text is cut to this many characters.
        /// </summary>
        private const int MaxProjectName = 120;
        private const int MaxTeamText = 20000;

        /// <summary>
        /// Volatile because OnCaseDone writes it from the fit task while BuildView reads it.
        /// </summary>
        private volatile int _progressDone;
        private int _progressTotal;
        /// <summary>
        /// One cancellation source for the current key check, fit test or sign-in. BeginOp and
        /// AzureSignInAsync replace it; StopAsync and Dispose cancel it.
        /// </summary>
        private CancellationTokenSource _opCts;

        /// <summary>
        /// The link page's state; null unless the host asked to link a known model or after the
        /// user left the page.
        /// </summary>
        private LinkState _link;
        /// <summary>
        /// Created on first use by ModelLinksSeam when not injected.
        /// </summary>
        private IWizardModelLinks _modelLinks;
        private bool _linkChecking;
        /// <summary>
        /// Run counter for link-page checks, used like _folderRun; LinkSettings bumps it so a
        /// pending check drops its result.
        /// </summary>
        private int _linkRun;

        /// <summary>
        /// Static, so shared by every machine in the process. While false the office folder is
        /// neither shown nor checked, and FolderPicked refuses "office".
        /// </summary>
        public static bool OfficeFolderStep { get; set; }

        /// <summary>
        /// Optional probe for the Revit connection. Only the intro's second paragraph reads it.
        /// </summary>
        public Func<bool> RevitConnected { get; set; }

        /// <summary>
        /// Chooses the intro's second paragraph. When the wizard was opened from Revit, or no probe
        /// is set, the standard text is used. A probe that throws counts as not connected.
        /// </summary>
        private string AboutP2Key()
        {
            if (_open.FromRevit || RevitConnected == null) return "solrivel.wizard.about.p2";
            bool connected;
            try { connected = RevitConnected(); } catch (Exception) { connected = false; }
            return connected ? "solrivel.wizard.about.p2" : "solrivel.wizard.about.p2.noRevit";
        }

        /// <summary>
        /// Stores the dependencies and then picks the opening stage in layers: first the saved
        /// wizard state, then the stored engine with the open reason, then the intro for a true
        /// first open, and last the link page, which overrides all of these when requested.
        /// </summary>
        public WizardMachine(IEngineSetup setup, IEngineStore store,
                             WizardStateFile file, IClock clock, IWizardLog log,
                             WizardTimeouts timeouts = null,
                             IAzureDoor azure = null, WizardOpenOptions open = null,
                             IWizardModelAdvice advice = null, IKeylessEngineSave keyless = null,
                             IWizardFolders folders = null, IWizardModelLinks modelLinks = null)
        {
            _folders = folders;
            _modelLinks = modelLinks;
            // The missing advice and keyless saver get defaults; the keyless default wraps the
            // same store.
            _advice = advice ?? new NoModelAdvice();  _keyless = keyless ?? new StoreKeylessSave(store);
            _setup = setup;
            _store = store;
            _file = file;
            _clock = clock;
            _log = log;
            _timeouts = timeouts ?? new WizardTimeouts();
            _azure = azure;
            _open = open ?? new WizardOpenOptions();
            _projectName = _open.ProjectName;

            // A null load means no saved session, which marks this as the first open.
            WizardState saved = file.Load();
            _st = saved ?? new WizardState();
            _firstOpen = saved == null;
            // ResumeSaved sets _savedEngine and a starting stage before the stored engine is
            // considered.
            if (saved != null) ResumeSaved(saved);

            // A stored engine takes precedence over the resumed position: the resume target is
            // dropped and ApplyOpenReason decides, usually landing on Settings.
            EngineConfig cfg = StoredEngine();
            _welcome = _firstOpen && cfg == null;
            if (cfg != null)
            {
                _resumeTarget = null;
                ApplyOpenReason(cfg);
                // Opening into Settings while the folder step is unanswered goes to folders
                // instead. ResumeFolders sets the stage directly, so nothing is written to the
                // state file here.
                if (_stage == WizardStage.Settings && _open.Reason == WizardOpenReason.None && FoldersPending) ResumeFolders();
            }
            else if (_open.Reason == WizardOpenReason.KeyRejected || _open.Reason == WizardOpenReason.ModelGone)
            {
                // With no engine saved but a reason from the host, the key screen shows the notice
                // instead of the welcome.
                _welcome = false;
                _noticeKey = _open.Reason == WizardOpenReason.KeyRejected
                    ? "solrivel.wizard.settings.rejected"
                    : "solrivel.wizard.settings.modelGone";
                // A remembered Microsoft door is dropped so the notice appears on the key screen.
                if (_stage == WizardStage.AzureDoor) FreshStart();
            }
            // The intro is offered only on a first open with no engine and no open reason.
            _introOffered = _welcome && _open.Reason == WizardOpenReason.None;
            if (_introOffered) _stage = WizardStage.Intro;
            // Runs last so a link request replaces whatever stage was chosen above.
            EnterLinkIfAsked();
        }

        // A damaged config counts as none: a shell must not crash over a file it cannot read.
        private EngineConfig StoredEngine()
        {
            try { return _store.Load(); } catch (Exception) { return null; }
        }

        // WHY a rejected or vanished key opens somewhere specific instead of the
        // welcome screen. The caller surfaces the reason; the wizard does no
        // detection of its own. It never calls ChangeKey or ChangeModel, which
        // would begin a check.
        private void ApplyOpenReason(EngineConfig cfg)
        {
            // A config without an engine falls back to the engine remembered from the state file.
            EngineKind engine = cfg.Engine != EngineKind.None ? cfg.Engine : _savedEngine;
            switch (_open.Reason)
            {
                case WizardOpenReason.KeyRejected:
                    // Everything returns to the key screen. _fromSettings makes Back from there go
                    // to Settings.
                    FreshStart();
                    _noticeKey = "solrivel.wizard.settings.rejected";
                    _fromSettings = true;
                    break;
                case WizardOpenReason.ModelGone:
                    // A model-gone report without a known engine degrades to a fresh start.
                    if (engine == EngineKind.None) { FreshStart(); break; }
                    _savedEngine = engine;
                    _st.ModelId = "";
                    // ResumeAt sets the resume target, so once the key is pasted again the check
                    // lands back on the model list with the model cleared.
                    ResumeAt(WizardStage.PickModel);
                    // Only the endpoint is carried over for Azure. The deployment stays as it is,
                    // and an empty one makes the check ask for it first.
                    if (engine == EngineKind.Azure) _endpoint = cfg.Endpoint ?? "";
                    _noticeKey = "solrivel.wizard.settings.modelGone";
                    _fromSettings = true;
                    break;
                case WizardOpenReason.Quota:
                    // Quota sends the user to Settings with a notice and resets nothing.
                    _engine = engine; _stage = WizardStage.Settings;
                    _noticeKey = "solrivel.wizard.settings.quota";
                    break;
                default:
                    _engine = engine; _stage = WizardStage.Settings;
                    break;
            }
        }

        // Where a closed wizard left off, without asking the provider again.
        private void ResumeSaved(WizardState saved)
        {
            // An unparsed stage leaves the default value in 'where', and the switch's default
            // branch starts fresh for any stage not listed.
            _savedEngine = WizardWire.EngineFromWire(saved.Engine);
            WizardStage where;
            WizardWire.TryParse(saved.Stage, out where);
            switch (where)
            {
                case WizardStage.PickModel:
                    // The pick screen needs a known engine; without one the session starts over.
                    if (!ResumeAt(WizardStage.PickModel)) FreshStart();
                    break;
                case WizardStage.Transparency:
                case WizardStage.FitRunning:
                case WizardStage.SaveFailed:
                    // A session that reached the test or a failed save reopens on the transparency
                    // screen when both engine and model are known, on the pick screen with only
                    // the engine, and at the key screen otherwise.
                    if (_savedEngine != EngineKind.None && saved.ModelId.Length > 0) ResumeAt(WizardStage.Transparency);
                    else if (_savedEngine != EngineKind.None) ResumeAt(WizardStage.PickModel);
                    else FreshStart();
                    break;
                case WizardStage.FitResult:
                    // FitResult is restored as a resume target; CheckFlowAsync later turns that
                    // target into PickModel.
                    if (_savedEngine != EngineKind.None) ResumeAt(WizardStage.FitResult); else FreshStart();
                    break;
                case WizardStage.Connected:
                    // Connected is restored directly with the saved engine and needs no key.
                    _stage = WizardStage.Connected; _engine = _savedEngine; break;
                case WizardStage.AzureDoor:
                    // A sign-in cannot be reopened. The door greets the user again.
                    FreshStart(); _stage = WizardStage.AzureDoor; _azureFrom = WizardStage.PasteKey; break;
                default:
                    FreshStart(); break;
            }
        }

        // A provider already known. The key itself is not kept, so the screen
        // asks for it again before anything runs.
        private bool ResumeAt(WizardStage stage)
        {
            // Returns false and changes nothing when no engine is remembered, so callers can fall
            // back to FreshStart.
            if (_savedEngine == EngineKind.None) return false;
            _engine = _savedEngine;
            _stage = stage;
            // The resume target tells CheckFlowAsync where to return once the key has been pasted
            // and checked.
            _resumeTarget = stage;
            return true;
        }

        private void FreshStart()
        {
            // Clearing the resume target keeps a later check from jumping to a remembered screen.
            _stage = WizardStage.PasteKey;
            _engine = EngineKind.None;
            _resumeTarget = null;
        }

        // ------------------------------------------------------------------ public surface

        public event Action<WizardView> ViewChanged;

        public bool IsDone { get { return _stage == WizardStage.Connected; } }

        public WizardView View
        {
            // Builds a new view under the lock on every read. Send returns this unchanged view for
            // verbs it refuses.
            get { lock (_sync) { return BuildView(); } }
        }

        // Quick verbs are refused while an operation runs, so a doubled click
        // cannot start a second check or a second test. Only getView and stopFit
        // get past it.
        private bool IsBusy
        {
            // Every stage or flag that marks a running operation: the key check, fit test, Azure
            // work, and folder or link checks.
            get { return _stage == WizardStage.Checking || _stage == WizardStage.FitRunning || _stage == WizardStage.AzureWorking || _foldersChecking || _linkChecking; }
        }

        // The message the user copies to their administrator.
        public string AdminMessage
        {
            // Empty outside the admin screen, so a host cannot copy a stale message.
            get { lock (_sync) { return _stage == WizardStage.AzureAdmin ? _adminMessage : ""; } }
        }

        // True where the screen has to ask for the key before it can go on.
        private bool NeedsKeyNow
        {
            // Example: a session resumed at Transparency with _key null needs the key. After the
            // key is pasted and the check returns to Transparency with _key set, it does not.
            get { return _stage == WizardStage.PasteKey || (_key == null && (_stage == WizardStage.PickModel || _stage == WizardStage.Transparency || _stage == WizardStage.FitResult)); }
        }

        public void Dispose()
        {
            // Async handlers check _disposed after each await and return the current view, so
            // results arriving after disposal change nothing.
            _disposed = true;
            try { if (_opCts != null) _opCts.Cancel(); } catch (Exception) { }
            _key = null;
        }

        /// <summary>
        /// Shown as a value segment on the endpoint screen's body line.
        /// </summary>
        internal const string AzureEndpointSuffix = "openai.azure.com";

        /// <summary>
        /// Set by StopAsync and reset at the start of each operation. Handlers check it after their
        /// awaits, so a result arriving after Stop does not move the screen again.
        /// </summary>
        private volatile bool _stopRequested;
        private volatile bool _disposed;

        // ------------------------------------------------------------------ dispatch

        public async Task<WizardView> Send(string verb, string text, CancellationToken ct = default(CancellationToken))
        {
            if (_disposed) return View;
            // The error is attached to the returned view only. _errorKey is untouched, so the next
            // view shows no error.
            if (verb == null || !WizardVerbs.All.Contains(verb))
                return View.WithError(L.T("solrivel.wizard.error.unknownAction"));
            if (verb == WizardVerbs.GetView) return View;     // read-only: allowed while busy
            // A refused verb gets the current view back with no error and no state change.
            if (IsBusy && verb != WizardVerbs.StopFit) return View;   // Stop is the exit while busy

            // Each handler checks its own stage and preconditions. A verb that is valid but sent
            // on the wrong screen returns the current view.
            switch (verb)
            {
                case WizardVerbs.StopFit:     return await StopAsync().ConfigureAwait(false);
                // A pasted key is accepted only where the screen is asking for one.
                case WizardVerbs.PasteKey:    return NeedsKeyNow ? await PasteAsync(text).ConfigureAwait(false) : View;
                case WizardVerbs.ChooseEngine: return await ChooseEngineAsync(text).ConfigureAwait(false);
                case WizardVerbs.AzureEndpoint: return AzureEndpointVerb(text);
                case WizardVerbs.AzureDeployment: return await AzureDeploymentVerbAsync(text).ConfigureAwait(false);
                case WizardVerbs.ChooseModel: return ChooseModel(text);
                case WizardVerbs.ManualModel: return ManualModel(text);
                case WizardVerbs.StartFit:    return await StartFitAsync().ConfigureAwait(false);
                case WizardVerbs.Retry:       return await RetryAsync().ConfigureAwait(false);
                case WizardVerbs.ChangeKey:   return ChangeKey();
                case WizardVerbs.ChangeModel: return ChangeModel();
                case WizardVerbs.Microsoft:      return MicrosoftDoor();
                case WizardVerbs.AzureSignIn:    return await AzureSignInAsync().ConfigureAwait(false);
                case WizardVerbs.CopyAdminMessage: return CopyAdminMessage();
                case WizardVerbs.OpenSettings:
                    // Settings is reachable from the connected screen only.
                    if (_stage != WizardStage.Connected) return View;
                    return Go(WizardStage.Settings);
                case WizardVerbs.Back:        return GoBack();
                case WizardVerbs.Start:
                    return _stage == WizardStage.Intro ? StartFromIntro() : View;
                case WizardVerbs.ChangeEngine:
                    // ChangeEngine reuses ChangeKey, which marks the flow as started from
                    // Settings.
                    return _stage == WizardStage.Settings ? ChangeKey() : View;
                case WizardVerbs.OpenFolders:
                    return _stage == WizardStage.Settings && _folders != null ? OpenFoldersFromSettings() : View;
                case WizardVerbs.SaveFolders:
                    // The office folder comes from the held draft, not from the verb's text.
                    return await ContinueProjectsAsync(FolderDraft("office")).ConfigureAwait(false);
                case WizardVerbs.AddProject:
                    return AddProject();
                case WizardVerbs.EditProject:
                    return EditProject(text);
                case WizardVerbs.RemoveProject:
                    return AskRemove(text);
                case WizardVerbs.KeepProject:
                    return AskRemove("");
                case WizardVerbs.ConfirmRemove:
                    return await ConfirmRemoveAsync(text).ConfigureAwait(false);
                case WizardVerbs.SaveProject:
                    // A non-empty text is taken as the project name; the folder and team come from
                    // the drafts the host mirrored earlier.
                    return await SaveProjectAsync(null, string.IsNullOrEmpty(text) ? null : text).ConfigureAwait(false);
                case WizardVerbs.LinkPick:
                    // The picker lives in the host. The machine's own handler is
                    // reached through LinkPicked() with the path in hand.
                    return View;
                case WizardVerbs.LinkConfirm:
                    return await LinkConfirmAsync().ConfigureAwait(false);
                case WizardVerbs.LinkExisting:
                    return await LinkExistingAsync(text).ConfigureAwait(false);
                case WizardVerbs.LinkChange:
                    return LinkChange();
                case WizardVerbs.LinkSettings:
                    return LinkSettings();
                case WizardVerbs.FoldersLater:
                    // Settings offers no Later.
                    return _foldersFromSettings ? View : await ContinueProjectsAsync("", true).ConfigureAwait(false);
                default:                      return View;
            }
        }

        // ------------------------------------------------------------------ key

        private async Task<WizardView> PasteAsync(string text)
        {
            // The engine now comes from a key, so the welcome and the Microsoft progress steps no
            // longer apply.
            _welcome = false;
            _viaMicrosoft = false;
            string key = WizardKey.Clean(text);
            // WizardKey.Clean returns null when nothing usable was pasted.
            if (key == null) return Soft("solrivel.wizard.paste.empty");
            // Text longer than 512 characters is refused before any provider call.
            if (key.Length > 512) return Soft("solrivel.wizard.paste.notAKey");

            _key = key;
            // Passing null lets the setup guess the provider from the key.
            return await CheckFlowAsync(null).ConfigureAwait(false);
        }

        private WizardView Soft(string errorKey)
        {
            // Only the error changes; the stage and the field's content stay, and the view is
            // published.
            lock (_sync) { _errorKey = errorKey; }
            return Publish();
        }

        private async Task<WizardView> ChooseEngineAsync(string text)
        {
            // The provider list works only while a key is held.
            if (_stage != WizardStage.ChooseEngine || _key == null) return View;

            EngineKind engine = WizardWire.EngineFromWire(text);
            // Text that names no provider is ignored.
            if (engine == EngineKind.None) return View;
            _choseEngine = true;
            // Azure needs an endpoint and a deployment before its key can be checked, so no check
            // starts yet.
            if (engine == EngineKind.Azure) { _engine = engine; return Go(WizardStage.AzureEndpoint); }
            return await CheckFlowAsync(engine).ConfigureAwait(false);
        }

        private WizardView AzureEndpointVerb(string text)
        {
            if (_stage != WizardStage.AzureEndpoint || _key == null) return View;
            // Checks the shape, then asks the setup whether the endpoint reads as Azure.
            string endpoint = (text ?? "").Trim();
            // Shape rules: after trimming, 1 to 500 characters and no whitespace anywhere.
            if (endpoint.Length < 1 || endpoint.Length > 500 || endpoint.Any(char.IsWhiteSpace))
                return Soft("solrivel.wizard.azure.endpoint.invalid");
            EngineKind guess;
            // A guess that throws is logged and shown as an invalid endpoint.
            try { guess = _setup.GuessEngine(_key, endpoint); }
            catch (Exception ex) { _log.Write(WizardLogLine.Error("endpoint", ex)); return Soft("solrivel.wizard.azure.endpoint.invalid"); }
            // Any guess other than Azure means the endpoint does not read as Azure.
            if (guess != EngineKind.Azure) return Soft("solrivel.wizard.azure.endpoint.invalid");
            _endpoint = endpoint; _engine = EngineKind.Azure;
            return Go(WizardStage.AzureDeployment);
        }

        private async Task<WizardView> AzureDeploymentVerbAsync(string text)
        {
            // Requires the endpoint accepted on the previous step.
            if (_stage != WizardStage.AzureDeployment || _key == null || _endpoint.Length == 0) return View;
            string deployment = (text ?? "").Trim();
            // Same shape rules as the endpoint, with a limit of 200 characters.
            if (deployment.Length < 1 || deployment.Length > 200 || deployment.Any(char.IsWhiteSpace))
                return Soft("solrivel.wizard.azure.deployment.invalid");
            _deployment = deployment;
            return await CheckFlowAsync(EngineKind.Azure).ConfigureAwait(false);
        }

        // The config an engine call needs. Model is empty while the key is being
        // checked and before the user has chosen one.
        private EngineConfig NewConfig(EngineKind engine)
        {
            // Endpoint and deployment are filled only for Azure; other engines get empty strings.
            // The model id comes from the persisted state.
            return new EngineConfig
            {
                Engine = engine,
                ModelId = _st.ModelId,
                Endpoint = engine == EngineKind.Azure ? _endpoint : "",
                Deployment = engine == EngineKind.Azure ? _deployment : ""
            };
        }

        private WizardView ChooseModel(string id)
        {
            // The list pick is refused in manual mode, while the key is needed, and for an empty
            // id.
            if (_stage != WizardStage.PickModel || NeedsKeyNow || _st.ManualModel || string.IsNullOrEmpty(id))
                return View;
            // The id must be one of the listed models, so a stale button value cannot select an
            // unlisted one.
            if (!_models.Any(m => m.Id == id)) return View;

            _st.ModelId = id;
            // A new model invalidates the estimate, so Go recomputes it on entering Transparency.
            _estimateReady = false;
            return Go(WizardStage.Transparency);
        }

        private WizardView ManualModel(string id)
        {
            // Typed entry is accepted only in manual mode.
            if (_stage != WizardStage.PickModel || NeedsKeyNow || !_st.ManualModel) return View;

            string trimmed = (id ?? "").Trim();
            // Typed ids follow the same shape rules as a deployment: 1 to 200 characters after
            // trimming, no whitespace.
            if (trimmed.Length < 1 || trimmed.Length > 200 || trimmed.Any(char.IsWhiteSpace))
                return Soft("solrivel.wizard.model.manualInvalid");

            _st.ModelId = trimmed;
            _estimateReady = false;
            return Go(WizardStage.Transparency);
        }

        // Both the fit-result screen and the settings panel turn the advanced list
        // on. WHY the fit-result screen: a key can be accepted while its fit test
        // fails, and the user must have somewhere to go on their own model.
        // On the model screen it also reopens the full list once it has been
        // narrowed to a recommendation. The list is already known, so there
        // is nothing to check again.
        private WizardView ChangeModel()
        {
            // In Settings the engine comes from the stored config; see SettingsChangeModel.
            if (_stage == WizardStage.Settings) return SettingsChangeModel();
            // Narrowed means the pick screen currently shows only the recommendation.
            bool narrowed = _stage == WizardStage.PickModel && !_advanced && !_st.ManualModel && _models.Count > 0;
            if ((_stage != WizardStage.Transparency && _stage != WizardStage.FitResult && !narrowed) || NeedsKeyNow) return View;
            // With no models to list, the advanced screen becomes manual entry.
            if (_models.Count == 0) _st.ManualModel = true;
            _advancedFrom = _stage;           // returning must land where the user left off,
            _advanced = true;                 // not always on the transparency screen
            return Go(WizardStage.PickModel);
        }

        // The way out of a wrong estimate or of a key that no longer works. Legal
        // on every screen except the key screen itself, Connected, and while
        // something runs.
        private WizardView ChangeKey()
        {
            // Refused while busy, because a running check or test must first be stopped.
            if (_stage == WizardStage.PasteKey || _stage == WizardStage.Connected || IsBusy) return View;
            // A key asked for from Settings comes back to Settings.
            if (_stage == WizardStage.Settings) _fromSettings = true;
            return ResetToPaste();
        }

        /// <summary>
        /// Clears every trace of the previous key, provider, model and fit result, including the
        /// persisted fields in _st, and Go then writes the key screen to the state file.
        /// _fromSettings is not cleared, so a Settings origin survives.
        /// </summary>
        private WizardView ResetToPaste()
        {
            _noticeKey = "";
            _key = null;
            _models = new List<ModelInfo>();
            _proposedId = "";
            _engine = EngineKind.None;
            _endpoint = "";
            _deployment = "";
            _resumeTarget = null;
            _pendingSave = null;
            _estimateReady = false;
            // These _st fields are written out by the Go call below.
            _st.ModelId = "";
            _st.ManualModel = false;
            _st.LastCode = "";
            _st.FitPassed = 0;
            _st.FitTotal = 0;
            _st.FitMode = "";
            _advanced = false;
            _welcome = false;   // "thinking again" is not a first time
            _choseEngine = false;
            _azureFrom = WizardStage.PasteKey;
            return Go(WizardStage.PasteKey);
        }

        /// <summary>
        /// Sets the stage directly instead of through Go, so the intro-to-key move is not written
        /// to the state file.
        /// </summary>
        private WizardView StartFromIntro()
        {
            lock (_sync)
            {
                _stage = WizardStage.PasteKey;
                _errorKey = "";
            }
            _log.Write(WizardLogLine.Stage("paste_key", WizardWire.ToWire(_engine)));
            return Publish();
        }

        // The Microsoft door: a sign-in instead of a pasted key. Reached from the
        // key screens, Settings and the failure screens. Where no engine is saved
        // yet, the door is recorded so a reopened wizard greets the user there.
        private WizardView MicrosoftDoor()
        {
            // Already on the door, so nothing changes.
            if (_stage == WizardStage.AzureDoor) return View;
            if (_stage != WizardStage.PasteKey && _stage != WizardStage.AzureEndpoint && _stage != WizardStage.Settings && _stage != WizardStage.AzureFailed && _stage != WizardStage.KeyFailed &&
                _stage != WizardStage.FitResult && !NeedsKeyNow) return View;
            // When reopened from AzureFailed, the earlier origin is kept so Back from the door
            // does not return to the failure.
            if (_stage != WizardStage.AzureFailed) _azureFrom = _stage;
            // Go never writes the door stages, so with no engine stored the stage text is written
            // here directly, under the lock.
            if (StoredEngine() == null) { lock (_sync) Persist("azure"); }
            // AzureScreen shows the door without persisting it through Go.
            return AzureScreen(WizardStage.AzureDoor);
        }

        // "Change model" from Settings. The saved config is read for the engine and,
        // for Azure, the endpoint; it is never written by this verb.
        private WizardView SettingsChangeModel()
        {
            // The stored config supplies the engine; the machine's current engine is the fallback.
            EngineConfig cfg = StoredEngine();
            EngineKind engine = cfg != null && cfg.Engine != EngineKind.None ? cfg.Engine : _engine;
            // With no engine known there is no model list to return to, so the user starts from
            // the key.
            if (engine == EngineKind.None) return ResetToPaste();

            // The key is dropped, so the pick screen asks for it (NeedsKeyNow). The check that
            // follows returns here through the resume target set below.
            _key = null;
            _models = new List<ModelInfo>();
            _savedEngine = engine;
            _st.ModelId = "";
            _st.ManualModel = false;
            // For Azure the stored endpoint is reused. The deployment is cleared, so the check
            // stops at the deployment screen first.
            _endpoint = engine == EngineKind.Azure && cfg != null ? cfg.Endpoint : "";
            _deployment = "";
            _noticeKey = "";
            _advanced = true; _advancedFrom = WizardStage.Settings;   // back from the pick screen
                                                // lands in Settings
            _fromSettings = true;
            // Sets the resume target so the check after the key is pasted comes back to the pick
            // screen.
            ResumeAt(WizardStage.PickModel);
            return Go(WizardStage.PickModel);
        }

        public WizardStage? BackTarget
        {
            // The public, locked form of BackTargetNow.
            get { lock (_sync) { return BackTargetNow(); } }
        }

        // Where Back goes from the current screen, or null when there is nowhere.
        // A running operation is Stop's job, and Connected has no way back.
        private WizardStage? BackTargetNow()
        {
            // A running operation is left through Stop, and Connected has no way back.
            if (IsBusy || _stage == WizardStage.Connected) return null;
            if (NeedsKeyNow)
            {
                // A key screen reached from Settings returns there.
                if (_fromSettings) return WizardStage.Settings;
                // Otherwise only the first key screen, with the intro offered on a welcome, has a
                // way back.
                if (_stage != WizardStage.PasteKey || !_welcome || !_introOffered) return null;
                return WizardStage.Intro;
            }
            switch (_stage)
            {
                case WizardStage.ChooseEngine:
                    return WizardStage.PasteKey;
                case WizardStage.AzureEndpoint:
                    // The endpoint step returns to the provider list when the user picked Azure
                    // there with a key in hand, otherwise to the key screen.
                    return _choseEngine && _key != null ? WizardStage.ChooseEngine : WizardStage.PasteKey;
                case WizardStage.AzureDeployment:
                    return WizardStage.AzureEndpoint;
                case WizardStage.KeyFailed:
                    // A failed check goes back according to its code. A wrong-engine code returns
                    // to the list, a rejected key or a missing key to the key screen.
                    string code = _st.LastCode;
                    if (code == "key.wrong_engine") return WizardStage.ChooseEngine;
                    if (code == "key.rejected" || _key == null) return WizardStage.PasteKey;
                    // An Azure failure with an endpoint returns to the deployment step.
                    if (_engine == EngineKind.Azure && _endpoint.Length > 0) return WizardStage.AzureDeployment;
                    return _choseEngine ? WizardStage.ChooseEngine : WizardStage.PasteKey;
                case WizardStage.PickModel:
                    // The advanced list returns to the screen it was opened from; the
                    // recommendation screen returns to the key.
                    return _advanced ? _advancedFrom : WizardStage.PasteKey;
                case WizardStage.Transparency:
                    return WizardStage.PickModel;
                case WizardStage.FitResult:
                case WizardStage.SaveFailed:
                    return WizardStage.Transparency;
                case WizardStage.Settings:
                    return WizardStage.Connected;
                case WizardStage.Folders:
                    // While editing with projects listed, Back returns to the list. With no
                    // projects the editor is the only screen, so it has no Back.
                    if (_edit != null && Projects.Count > 0) return WizardStage.Folders;
                    // The folder step reached after saving an engine has no way back.
                    if (!_foldersFromSettings) return null;
                    return WizardStage.Settings;
                case WizardStage.AzureDoor:
                    // The door returns to where it was opened from.
                    return _azureFrom;
                case WizardStage.AzureAdmin:
                case WizardStage.AzureFailed:
                    return WizardStage.AzureDoor;
                default:
                    return null;
            }
        }

        private WizardView GoBack()
        {
            WizardStage? target = BackTargetNow();
            if (target == null) return View;
            // From Revit, Settings' way back is the return to Revit, offered as its own button.
            if (_stage == WizardStage.Settings && _open.FromRevit) return View;
            // True when leaving the door. Then the notice is kept and the target screen's model,
            // estimate and pending save are left as they were. Example: a door opened from
            // FitResult returns to FitResult unchanged.
            bool resetAzureAdmin = _stage == WizardStage.AzureDoor;
            if (!resetAzureAdmin) _noticeKey = "";
            switch (target.Value)
            {
                case WizardStage.PasteKey:
                    bool wasWelcome = _welcome;   // clearing stops the intro coming back
                    WizardView reset = ResetToPaste();
                    // Without a welcome, the published reset view is the answer.
                    if (!wasWelcome) return reset;
                    // The welcome is restored after the reset so the intro stays reachable through
                    // Back; the returned view reflects it.
                    lock (_sync) _welcome = true;
                    return View;
                case WizardStage.AzureDoor:
                    return AzureScreen(WizardStage.AzureDoor);
                case WizardStage.Settings:
                    return BackToSettings();
                case WizardStage.Folders:
                    // Leaving the editor drops the draft reference and its errors; the list shows
                    // again.
                    lock (_sync) { _edit = null; ClearProjectErrors(); }
                    return Go(WizardStage.Folders);
                case WizardStage.Intro:
                    return Go(WizardStage.Intro);
                case WizardStage.Connected:
                    _noticeKey = "";
                    return Go(WizardStage.Connected);
                case WizardStage.ChooseEngine:
                    // The provider list shows with no provider chosen.
                    _engine = EngineKind.None;
                    return Go(WizardStage.ChooseEngine);
                case WizardStage.AzureEndpoint:
                case WizardStage.AzureDeployment:
                    // The Azure steps need the engine set, because a later deployment submit
                    // checks with Azure.
                    _engine = EngineKind.Azure;
                    return Go(target.Value);
                case WizardStage.PickModel:
                    // Returning from the door keeps the list mode as it was.
                    if (resetAzureAdmin) return Go(WizardStage.PickModel);
                    _advanced = false;
                    // Manual mode is left only when there are models to list.
                    if (_models.Count > 0) _st.ManualModel = false;
                    _estimateReady = false;
                    return Go(WizardStage.PickModel);
                case WizardStage.Transparency:
                case WizardStage.FitResult:
                    // Leaving the door keeps the test state; any other Back drops the pending save
                    // and the estimate.
                    if (!resetAzureAdmin) { _advanced = false; _pendingSave = null; _estimateReady = false; }
                    return Go(target.Value);
                default:
                    return Go(target.Value);
            }
        }

        // Drops Settings' own change of model or key and shows the saved engine
        // again — key, deployment, model and estimate alike.
        private WizardView BackToSettings()
        {
            // Restores the stored engine, model and mode and drops everything Settings had
            // started, including folder editing.
            EngineConfig cfg = StoredEngine();
            _foldersFromSettings = false; _edit = null; ClearProjectErrors();
            _key = null;
            _models = new List<ModelInfo>();
            _proposedId = "";
            _resumeTarget = null;
            _pendingSave = null;
            _advanced = false;
            _choseEngine = false;
            _fromSettings = false;
            _endpoint = "";
            _deployment = "";
            _st.ManualModel = false;
            _st.LastCode = "";
            if (cfg != null)
            {
                if (cfg.Engine != EngineKind.None) _engine = cfg.Engine;
                _st.ModelId = cfg.ModelId ?? "";
                // A stored mode other than Limited is shown as full.
                _st.FitMode = WizardWire.ToWire(cfg.Mode == EngineMode.Limited ? EngineMode.Limited : EngineMode.Full);
            }
            return Go(WizardStage.Settings);
        }

        /// <summary>
        /// Moves between the Microsoft screens without Go, so none of them is persisted. Leaving
        /// the admin screen resets its copied note.
        /// </summary>
        private WizardView AzureScreen(WizardStage stage, string errorKey = "")
        {
            lock (_sync) { _stage = stage; _errorKey = errorKey; if (stage != WizardStage.AzureAdmin) _adminCopied = false; }
            _log.Write(WizardLogLine.Stage(WizardWire.ToWire(stage), WizardWire.ToWire(EngineKind.Azure)));
            return Publish();
        }

        private WizardView AzureFail(string bodyKey)
        {
            // The failure body is set before the screen so BuildView reads both together.
            lock (_sync) _azureFailKey = bodyKey;
            return AzureScreen(WizardStage.AzureFailed);
        }

        // Pressing the button means the message reached the clipboard; the screen
        // then says so.
        private WizardView CopyAdminMessage()
        {
            if (_stage != WizardStage.AzureAdmin) return View;
            lock (_sync) _adminCopied = true;
            return Publish();
        }

        // Called from the provisioning task's thread, not the UI thread.
        private void OnAzureProgress(AzureProgress p)
        {
            // Ignored after disposal, outside the working screen, and for step ids without a
            // title.
            if (_disposed || p == null) return;
            if (_stage != WizardStage.AzureWorking || AzureDoorText.StepTitle(p.Id).Length == 0) return;
            lock (_sync)
            {
                int i = _azureSteps.FindIndex(x => x.Id == p.Id);
                // A copy is stored, holding only the id and state.
                AzureProgress row = new AzureProgress { Id = p.Id, State = p.State };
                // An existing step is replaced in place, so the list keeps the order in which
                // steps first reported.
                if (i >= 0) _azureSteps[i] = row; else _azureSteps.Add(row);
            }
            // Publishes outside the lock because ViewChanged handlers run host code.
            Publish();   // a state change, not a tick
        }

        // The sign-in, then the provisioning steps, then a keyless save of the
        // engine they produced.
        private async Task<WizardView> AzureSignInAsync()
        {
            // The sign-in can start from the door, the failure screen or the admin screen.
            if (_stage != WizardStage.AzureDoor && _stage != WizardStage.AzureFailed && _stage != WizardStage.AzureAdmin) return View;
            if (_azure == null) return AzureFail("solrivel.wizard.azure.fail.notAvailable");

            // A fresh source, so Stop cancels only this sign-in; BeginOp is not used because the
            // Azure screens bypass Go.
            if (_opCts != null) try { _opCts.Dispose(); } catch (Exception) { }
            _opCts = new CancellationTokenSource();
            CancellationToken ct = _opCts.Token;
            _stopRequested = false;
            lock (_sync) { _azureSteps.Clear(); _azureSigningIn = true; _adminMessage = ""; _azureFailKey = ""; }
            // Showing the working screen makes IsBusy true, so other verbs are refused until the
            // sign-in ends.
            AzureScreen(WizardStage.AzureWorking);

            AzureSignInResult sign;
            // A null result counts as failed, a cancellation as cancelled, and any other throw is
            // logged and counts as failed.
            try { sign = await _azure.SignIn(ct).ConfigureAwait(false) ?? AzureSignInResult.Of(AzureSignInStatus.Failed); }
            catch (OperationCanceledException) { sign = AzureSignInResult.Of(AzureSignInStatus.Cancelled); }
            catch (Exception ex) { _log.Write(WizardLogLine.Error("signIn", ex)); sign = AzureSignInResult.Of(AzureSignInStatus.Failed); }
            if (_disposed) return View;
            if (_stopRequested) return View;   // Stop already moved the screen

            // Any status not listed continues to provisioning.
            switch (sign.Status)
            {
                case AzureSignInStatus.Cancelled:
                    return AzureScreen(WizardStage.AzureDoor, "solrivel.wizard.azure.cancelled");
                case AzureSignInStatus.NotAvailable:
                    return AzureFail("solrivel.wizard.azure.fail.notAvailable");
                case AzureSignInStatus.Failed:
                    return AzureFail("solrivel.wizard.azure.fail.signIn");
                case AzureSignInStatus.Blocked:
                    string link;
                    // A consent link that is null or throws becomes empty; the message is still
                    // built.
                    try { link = _azure.AdminConsentLink() ?? ""; } catch (Exception) { link = ""; }
                    // The admin message is built with the consent link and no subscription name.
                    lock (_sync) { _azureBlocked = true; _adminMessage = AzureDoorText.AdminMessage(true, link, ""); }
                    return AzureScreen(WizardStage.AzureAdmin);
            }
            // Signed in; the working screen switches to the setup wording.
            lock (_sync) _azureSigningIn = false;
            Publish();   // the steps, with the first one already running

            AzureProvisionResult r;
            try
            {
                // Provisioning reports its steps through OnAzureProgress on its own thread; a null
                // result counts as failed.
                r = await _azure.Provision(OnAzureProgress, ct).ConfigureAwait(false);
                if (r == null) r = new AzureProvisionResult { Status = AzureProvisionStatus.Failed };
            }
            catch (OperationCanceledException) { return _stopRequested ? View : AzureScreen(WizardStage.AzureDoor); }
            catch (Exception ex) { _log.Write(WizardLogLine.Error("provision", ex)); r = new AzureProvisionResult { Status = AzureProvisionStatus.Failed }; }
            if (_disposed) return View;
            if (_stopRequested) return View;   // Stop already moved the screen

            switch (r.Status)
            {
                case AzureProvisionStatus.NeedsAdmin:
                    // Missing rights: the message names the subscription instead of a consent
                    // link.
                    lock (_sync) { _azureBlocked = false; _adminMessage = AzureDoorText.AdminMessage(false, "", r.SubscriptionName ?? ""); }
                    return AzureScreen(WizardStage.AzureAdmin);
                case AzureProvisionStatus.Failed:
                    return AzureFail(AzureDoorText.FailureBodyKey(r.FailureKind));
            }

            EngineConfig cfg = r.Config;
            // Success must carry an Azure config, otherwise it is treated as a failure.
            if (cfg == null || cfg.Engine != EngineKind.Azure) return AzureFail("solrivel.wizard.azure.fail.other");

            // The keyless entry: there is no key to store.
            bool saved;
            // A null result or a throw counts as not saved; both are logged.
            try { Result<Unit> done = _keyless.SaveKeyless(cfg); saved = done != null && done.Ok; }
            catch (Exception ex) { _log.Write(WizardLogLine.Error("save", ex)); saved = false; }
            _log.Write(WizardLogLine.Save(saved));
            if (!saved) return AzureFail("solrivel.wizard.azure.fail.notSaved");

            // The Azure engine, model and full mode are recorded as a finished setup would record
            // them, and the progress steps switch to the Microsoft set.
            _engine = EngineKind.Azure;
            _st.ModelId = cfg.ModelId ?? "";
            _st.FitMode = WizardWire.ToWire(EngineMode.Full);
            _st.LastCode = "";
            _viaMicrosoft = true;
            // Continues to the folder step or to the connected screen.
            return AfterEngineSaved();
        }

        // ------------------------------------------------------------------ retries

        private async Task<WizardView> RetryAsync()
        {
            switch (_stage)
            {
                case WizardStage.KeyFailed:
                    string code = _st.LastCode;
                    // A rejected key has nothing to retry with, so the key is asked for again.
                    if (code == "key.rejected") return ResetToPaste();
                    // WHY this goes straight back to the provider list: the key was
                    // correct, only the guess about which provider it belonged to
                    // was wrong. Asking for it again would ask for something the
                    // user has already given.
                    if (code == "key.wrong_engine")
                    {
                        _engine = EngineKind.None;
                        _endpoint = "";
                        _deployment = "";
                        return Go(WizardStage.ChooseEngine);
                    }
                    // Without a key the check cannot run again.
                    if (_key == null) return ResetToPaste();
                    // Checks again with the same provider. An Azure setup with no endpoint lets
                    // the setup guess instead, so the endpoint step comes back. Example: Anthropic
                    // checks Anthropic again; Azure with an empty endpoint passes null.
                    return await CheckFlowAsync(_engine != EngineKind.None && !(_engine == EngineKind.Azure && _endpoint.Length <= 0) ? _engine : (EngineKind?)null).ConfigureAwait(false);

                case WizardStage.FitResult:
                    // Nothing to retry while the key is needed, or after a test that ended without
                    // a save.
                    if (NeedsKeyNow || _st.FitMode == "not_saved") return View;
                    // A rejected key has nothing to retry with.
                    if (WizardText.FromProviderCode(_st.LastCode) == "key.rejected") return ResetToPaste();
                    // The user starts the test again from the transparency screen, with the
                    // estimate as it was.
                    return Go(WizardStage.Transparency);

                case WizardStage.SaveFailed:
                    // Retries the pending save with the held key; without either there is nothing
                    // to save.
                    return _key == null || _pendingSave == null ? View : TrySave();

                default:
                    return View;
            }
        }

        // ------------------------------------------------------------------ stop

        private async Task<WizardView> StopAsync()
        {
            if (_stage == WizardStage.Checking)
            {
                _stopRequested = true;
                try { if (_opCts != null) _opCts.Cancel(); } catch (Exception) { }

                // Go back to the screen the check began from.
                WizardStage from = _checkFrom;
                // The key is dropped when the check began on a key screen, so that screen asks for
                // it again. From the provider list, the deployment step or a failed check the key
                // is kept. Example: Stop from PasteKey clears it; Stop from ChooseEngine keeps it.
                if (from != WizardStage.ChooseEngine && from != WizardStage.AzureDeployment && from != WizardStage.KeyFailed) _key = null;
                return Go(from);
            }
            if (_stage == WizardStage.AzureWorking)
            {
                _stopRequested = true;
                try { if (_opCts != null) _opCts.Cancel(); } catch (Exception) { }
                return AzureScreen(WizardStage.AzureDoor);   // the sign-in cannot be reopened later
            }
            // Any other stage has nothing to stop.
            if (_stage != WizardStage.FitRunning) return View;

            // Wait, bounded, for the running test to notice.
            _stopRequested = true;
            try { if (_opCts != null) _opCts.Cancel(); } catch (Exception) { }
            // Waits up to 400 times 5 ms, about two seconds, for StartFitAsync to leave
            // FitRunning; it stops waiting early on disposal.
            for (int i = 0; i < 400 && _stage == WizardStage.FitRunning && !_disposed; i++) await Task.Delay(5).ConfigureAwait(false);
            return View;   // StartFitAsync ended it in Transparency
        }

        // A timed-out call cannot always be aborted, so its result is discarded
        // by never looking at it. Exceptions are caught and logged here.
        private async Task<Outcome<T>> CallAsync<T>(Func<CancellationToken, Task<Result<T>>> call, TimeSpan? timeout, string op)
        {
            // Reports the call as a result, a time-out, a cancellation or an error, and never
            // throws to the caller.
            var o = new Outcome<T>();
            // A local copy: BeginOp can swap the field mid-call.
            CancellationTokenSource op0 = _opCts;
            // Linked to the operation's source, so Stop reaches the call; the deadline can cancel
            // this link alone.
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(op0.Token))
            {
                try
                {
                    Task<Result<T>> task = call(cts.Token);
                    // Without a timeout the call is awaited until it ends or is stopped; the fit
                    // test uses this.
                    if (timeout != null)
                    {
                        using (var delayCts = CancellationTokenSource.CreateLinkedTokenSource(op0.Token))
                        {
                            // The delay is linked too, so Stop also ends it. WhenAny then returns
                            // the delay, and the check below reports a cancellation.
                            Task delay = Task.Delay(timeout.Value, delayCts.Token);
                            // Example: with a check timeout of 10 s, a call still pending at 10 s
                            // loses to the delay and is reported as TimedOut.
                            if (await Task.WhenAny(task, delay).ConfigureAwait(false) != task)
                            {
                                cts.Cancel();
                                // Silence the eventual fault, or it becomes an unobserved
                                // exception on the finalizer thread.
                                task.ContinueWith(t => { var _ = t.Exception; },
                                    TaskContinuationOptions.OnlyOnFaulted);
                                // Separates Stop from the deadline: only Stop cancels the
                                // operation's own source.
                                if (op0.IsCancellationRequested) o.Cancelled = true;
                                else o.TimedOut = true;
                                return o;
                            }
                            delayCts.Cancel();   // the call won; stop the pending delay
                        }
                    }
                    // Awaiting the finished task rethrows its fault into the handlers below.
                    o.Result = await task.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // A cancellation the operation did not ask for counts as a time-out.
                    if (op0.IsCancellationRequested) o.Cancelled = true;
                    else o.TimedOut = true;
                }
                catch (Exception ex)
                {
                    o.Error = ex;
                    _log.Write(WizardLogLine.Error(op, ex));
                }
            }
            return o;
        }

        // Starts a cancellable operation and moves to its transient screen. The
        // caller publishes the view.
        private void BeginOp(WizardStage transient)
        {
            // The previous source is disposed before the new one replaces it.
            try { if (_opCts != null) _opCts.Dispose(); } catch (Exception) { }
            _opCts = new CancellationTokenSource();
            _stopRequested = false;
            // The new operation starts without the models line until it reaches that phase.
            _checkingModels = false;
            lock (_sync)
            {
                _stage = transient;
                _errorKey = "";
            }
            _log.Write(WizardLogLine.Stage(WizardWire.ToWire(transient), WizardWire.ToWire(_engine)));
        }

        // ------------------------------------------------------------------ the key check

        // The key is checked before it is saved, and the provider and models are
        // fetched before the estimate is computed: the estimate belongs to the
        // model the user is about to choose.
        private async Task<WizardView> CheckFlowAsync(EngineKind? chosen)
        {
            string key = _key;                 // held locally: Dispose() may clear the field
            // Recorded before BeginOp changes the stage, so Stop knows where to return.
            _checkFrom = _stage;
            BeginOp(WizardStage.Checking);
            // Publishes the Checking screen before the first provider call.
            Publish();

            EngineKind engine;
            if (chosen != null) engine = chosen.Value;
            else
            {
                // The endpoint, when one is known, helps the setup tell Azure apart.
                try { engine = _setup.GuessEngine(key, _endpoint.Length > 0 ? _endpoint : null); }
                catch (Exception e) { _log.Write(WizardLogLine.Error("check", e)); return FailKey("internal"); }
            }
            // A provider remembered from an earlier session is used without a
            // second pick.
            if (engine == EngineKind.None && _resumeTarget != null && _savedEngine != EngineKind.None)
                engine = _savedEngine;

            // The key alone does not always decide the provider.
            if (engine == EngineKind.None)
            {
                // The key is kept, so the provider list can continue the check without asking for
                // it again.
                _engine = EngineKind.None;
                return Go(WizardStage.ChooseEngine);
            }
            // An Azure check needs both endpoint and deployment; the first missing one is asked
            // for.
            if (engine == EngineKind.Azure && (_endpoint.Length == 0 || _deployment.Length == 0))
            {
                _engine = engine;
                return Go(_endpoint.Length == 0 ? WizardStage.AzureEndpoint : WizardStage.AzureDeployment);
            }
            _engine = engine;
            // The config carries the currently remembered model id, which may be empty.
            EngineConfig cfg = NewConfig(engine);

            Outcome<string> key0 = await CallAsync(
                ct => _setup.CheckKey(cfg, key, ct), _timeouts.Check, "check").ConfigureAwait(false);
            // After Stop or disposal the result is ignored; StopAsync has already moved the
            // screen.
            if (_disposed || _stopRequested) return View;
            if (key0.Cancelled) return View;

            string code;
            // No answer within the check timeout reads as a network problem.
            if (key0.TimedOut) code = "key.no_network";
            else if (key0.Error != null || key0.Result == null || !key0.Result.Ok || key0.Result.Value == null) code = "internal";
            else code = KeyCheckCodes.All.Contains(key0.Result.Value) ? key0.Result.Value : "internal";
            code = WizardText.SafeCode(code);
            _log.Write(WizardLogLine.Check(code));
            // Any code other than valid ends on the failure screen; FailKey drops the key when it
            // was rejected.
            if (code != "key.valid") return FailKey(code);

            // Second phase: the Checking screen adds its models line.
            lock (_sync) _checkingModels = true;
            Publish();

            Outcome<IReadOnlyList<ModelInfo>> models0 = await CallAsync(
                ct => _setup.ListModels(cfg, key, ct), _timeouts.Models, "models").ConfigureAwait(false);
            // A failed or slow model list is not fatal; it leaves the usable list empty, which
            // leads to manual entry.
            if (_disposed || _stopRequested || models0.Cancelled) return View;

            var usable = new List<ModelInfo>();
            if (models0.Error == null && !models0.TimedOut && models0.Result != null && models0.Result.Ok && models0.Result.Value != null)
            {
                // Retirement is compared against the clock's UTC day.
                DateTime today = _clock.UtcNow.Date;
                foreach (ModelInfo m in models0.Result.Value)
                    if (m != null && !string.IsNullOrEmpty(m.Id) && IsUsable(m, today)) usable.Add(m);
            }
            // Only chat models remain. Done here, once, so list, recommendation,
            // badge and fit test see the same models.
            usable = ChatModels(engine, usable);

            // Preselect combines the advice's recommendation with the usable list; the result may
            // be empty.
            string recommended = WizardModelPick.Preselect(Recommended(engine, usable), usable);
            _log.Write(WizardLogLine.Models(usable.Count, recommended.Length > 0));

            // A resumed session returns to where it left off, but only when the
            // provider did not change. Otherwise the remembered model and fit
            // result belong to the other provider and are cleared.
            WizardStage next;
            if (_resumeTarget != null && engine == _savedEngine)
                next = _resumeTarget.Value == WizardStage.FitResult ? WizardStage.PickModel : _resumeTarget.Value;
            else
            {
                // A new provider or no resume: the old model, code and fit numbers are cleared.
                next = WizardStage.PickModel;
                _st.ModelId = "";
                _st.LastCode = "";
                _st.FitPassed = 0;
                _st.FitTotal = 0;
                _st.FitMode = "";
            }
            lock (_sync)
            {
                _models = usable;
                _proposedId = recommended;
                // Manual entry is switched on exactly when no model is usable.
                _st.ManualModel = usable.Count == 0;
                _checkingModels = false;

                // On the pick screen the remembered model stays if it is still listed, otherwise
                // the recommendation takes its place, possibly empty.
                if (next == WizardStage.PickModel && !usable.Any(x => x.Id == _st.ModelId))
                    _st.ModelId = recommended;
            }
            _resumeTarget = null;
            _estimateReady = false;   // the estimate belongs to the model the user picks
            // Go writes the chosen stage and the updated state to the file.
            return Go(next);
        }

        // Offers a filter to reduce the list. Any failure leaves the list untouched,
        // so a broken advice class can never empty the picker.
        private List<ModelInfo> ChatModels(EngineKind engine, List<ModelInfo> offered)
        {
            try
            {
                IReadOnlyList<ModelInfo> chat = _advice.ChatModels(engine, offered);
                // A null answer means no filtering.
                if (chat == null) return offered;
                // A filter may not invent models — keep only the ones offered.
                HashSet<string> ids = new HashSet<string>(chat.Where(k => k != null).Select(k => k.Id));
                // Keeps the offered objects and their order; only the ids from the filter's answer
                // matter.
                return offered.Where(m => ids.Contains(m.Id)).ToList();
            }
            catch (Exception ex) { _log.Write(WizardLogLine.Error("advice", ex)); return offered; }
        }

        // Advice that throws must not take the wizard down; the choice is then "".
        private string Recommended(EngineKind engine, List<ModelInfo> usable)
        {
            try { return _advice.Recommended(engine, usable) ?? ""; }
            catch (Exception ex) { _log.Write(WizardLogLine.Error("advice", ex)); return ""; }
        }

        /// <summary>
        /// Example: a model retiring today is dropped, because the date must be strictly after
        /// today; one retiring tomorrow stays.
        /// </summary>
        private static bool IsUsable(ModelInfo m, DateTime today)
        {
            // A model without a readable date is not treated as retiring.
            if (string.IsNullOrWhiteSpace(m.RetirementDate)) return true;
            DateTime when;
            // Parsed with the invariant culture and treated as UTC.
            if (!DateTime.TryParse(m.RetirementDate, CultureInfo.InvariantCulture,
                                   DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out when))
                return true;
            return when.Date > today;
        }

        private WizardView FailKey(string code)
        {
            _st.LastCode = code;
            // A rejected key is dropped, so BackTargetNow and RetryAsync send the user to the key
            // screen.
            if (code == "key.rejected") _key = null;   // there is nothing left to retry with
            return Go(WizardStage.KeyFailed);
        }

        // ------------------------------------------------------------------ fit test

        private async Task<WizardView> StartFitAsync()
        {
            // The test needs the transparency screen, a key and a chosen model.
            if (_stage != WizardStage.Transparency || NeedsKeyNow || string.IsNullOrEmpty(_st.ModelId))
                return View;

            string key = _key;                 // held locally: Dispose() may clear the field
            // The config is taken before BeginOp, with the chosen model and, for Azure, the
            // endpoint and deployment.
            EngineConfig cfg = NewConfig(_engine);

            BeginOp(WizardStage.FitRunning);
            _progressDone = 0;
            // The total comes from a fresh FitResult, so the progress bar counts toward the test's
            // full case count.
            _progressTotal = new FitResult().Total;
            Publish();

            Outcome<FitResult> run0 = await CallAsync(
                ct => _setup.RunFitTest(cfg, key, OnCaseDone, ct), null, "fit").ConfigureAwait(false);
            if (_disposed) return View;

            // A stopped run leaves the last saved config exactly as it was.
            if (_stopRequested || run0.Cancelled)
                return Go(WizardStage.Transparency);

            if (run0.Error != null || run0.Result == null || !run0.Result.Ok || run0.Result.Value == null)
            {
                // Only the provider codes the result screen explains are kept; anything else
                // becomes "internal".
                string code = run0.Result != null ? run0.Result.ErrorCode : "";
                _st.LastCode = IsProviderCode(code) ? code : "internal";
                _st.FitMode = "";
                // A failure is logged as zero passed out of the planned total.
                _log.Write(WizardLogLine.Fit(0, _progressTotal, "failed"));
                return Go(WizardStage.FitResult);
            }

            FitResult r = run0.Result.Value;
            _st.FitPassed = r.Passed;
            _st.FitTotal = r.Total;
            _st.FitMode = WizardWire.ToWire(r.Mode);
            _st.LastCode = "";
            _log.Write(WizardLogLine.Fit(r.Passed, r.Total, _st.FitMode));

            // A test too weak to save the engine shows the result screen without writing a config.
            if (r.Mode == EngineMode.NotSaved) return Go(WizardStage.FitResult);

            // The verified date is recorded with the config; for Azure the endpoint
            // and deployment carry into it.
            _pendingSave = new EngineConfig
            {
                Engine = _engine,
                ModelId = _st.ModelId,
                Mode = r.Mode,
                FitScore = r.Passed,
                VerifiedUtc = _clock.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                Endpoint = _engine == EngineKind.Azure ? _endpoint : "",
                Deployment = _engine == EngineKind.Azure ? _deployment : "",
                GeminiPaidTick = false
            };
            // TrySave writes this config with the held key.
            return TrySave();
        }

        // Provider failures the fit-result screen explains; anything else reads as internal.
        private static bool IsProviderCode(string c)
        {
            // The provider codes BuildFitResult passes on to its failure screen; other codes
            // become "internal".
            return c == "provider.auth" || c == "provider.quota" ||
                   c == "provider.no_balance" || c == "provider.network" ||
                   c == "provider.model_gone";
        }

        private void OnCaseDone(int i)
        {
            // Called from the fit task's thread; ignoring it after Stop keeps a
            // late report from reopening the progress screen.
            if (_disposed || _stage != WizardStage.FitRunning) return;
            // i is taken as the number of cases finished.
            _progressDone = i;
            Publish();
        }

        // ------------------------------------------------------------------ save

        private WizardView TrySave()
        {
            bool saved;
            try
            {
                // Stores the pending config together with the key; a null result or a throw counts
                // as not saved.
                Result<Unit> r = _store.Save(_pendingSave, _key);
                saved = r != null && r.Ok;
            }
            catch (Exception ex)
            {
                _log.Write(WizardLogLine.Error("save", ex));
                saved = false;
            }
            _log.Write(WizardLogLine.Save(saved));

            // On failure the key and the pending config stay, so Retry can save again.
            if (!saved) return Go(WizardStage.SaveFailed);

            _key = null;                 // never kept in memory once it has been saved
            _pendingSave = null;

            // Continues to the folder step or to the connected screen.
            return AfterEngineSaved();
        }

        // ------------------------------------------------------------------ navigation

        private WizardView Go(WizardStage stage)
        {
            // The estimate is computed before taking the lock, because it calls into the setup.
            if (stage == WizardStage.Transparency && !_estimateReady) ComputeTransparency();
            // Reaching Connected ends a flow that began in Settings.
            if (stage == WizardStage.Connected) _fromSettings = false;
            lock (_sync)
            {
                _stage = stage;
                _errorKey = "";
                _checkingModels = false;
                if (Persisted(stage))
                {
                    // The engine is recorded with the stage so a reopened wizard knows the
                    // provider.
                    _st.Engine = WizardWire.ToWire(_engine);
                    // Settings and Folders reopen as Connected; a running test reopens before it.
                    WizardStage saveAs = stage == WizardStage.Settings || stage == WizardStage.Folders ? WizardStage.Connected
                        : stage == WizardStage.FitRunning ? WizardStage.Transparency
                        : stage;
                    Persist(WizardWire.ToWire(saveAs));
                }
            }
            _log.Write(WizardLogLine.Stage(WizardWire.ToWire(stage), WizardWire.ToWire(_engine)));
            return Publish();
        }

        /// <summary>
        /// Stamps the state with round-trip UTC times: StartedUtc once, on the first write, and
        /// UpdatedUtc on every write.
        /// </summary>
        private void Persist(string stageWire)
        {
            _st.Stage = stageWire;
            string now = _clock.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            if (_st.StartedUtc.Length == 0) _st.StartedUtc = now;
            _st.UpdatedUtc = now;
            _file.Save(_st);
        }

        /// <summary>
        /// The intro, the checking screen and the four Microsoft screens are not written, so a
        /// reopened wizard lands on the last stage that was.
        /// </summary>
        private static bool Persisted(WizardStage s)
        {
            return s != WizardStage.Intro && s != WizardStage.Checking && s != WizardStage.AzureDoor &&
                   s != WizardStage.AzureWorking && s != WizardStage.AzureAdmin && s != WizardStage.AzureFailed;
        }

        /// <summary>
        /// A failed estimate becomes 0 and a failed transparency becomes null; both are logged, and
        /// the cache is marked ready either way.
        /// </summary>
        private void ComputeTransparency()
        {
            EngineConfig cfg = NewConfig(_engine);
            double estimate;
            EngineTransparency transparency;
            try { estimate = _setup.EstimateFitCostUsd(cfg); }
            catch (Exception ex) { _log.Write(WizardLogLine.Error("estimate", ex)); estimate = 0; }
            try { transparency = _setup.Transparency(_engine); }
            catch (Exception ex) { _log.Write(WizardLogLine.Error("transparency", ex)); transparency = null; }
            lock (_sync)
            {
                _estimate = estimate;
                _transparency = transparency;
                _estimateReady = true;
            }
        }

        /// <summary>
        /// Exceptions from ViewChanged handlers are swallowed so a host's handler cannot break
        /// Send.
        /// </summary>
        private WizardView Publish()
        {
            WizardView v = View;
            try { if (ViewChanged != null) ViewChanged(v); } catch (Exception) { }
            return v;
        }

        // ------------------------------------------------------------------ rendering

        private static CardLine Title(string he)
        {
            // Wraps an already translated title text in a title line.
            return WizardText.Line("title", CardSegment.T(he));
        }

        private static WizardButton Primary(string verb, string labelKey, bool disabled = false, string value = "")
        {
            // The primary action style; an optional value travels back as the verb's text.
            return WizardText.Button(verb, labelKey, "primary", disabled, value, "primary");
        }

        private static WizardButton Secondary(string verb, string labelKey, string value = "", bool disabled = false)
        {
            // A link-styled secondary action; its value and disabled flag follow the same pattern
            // as Primary.
            return WizardText.Button(verb, labelKey, "link", disabled, value, "secondary");
        }

        private List<WizardStepItem> ProgressSteps()
        {
            // No progress steps on the link page, on a Revit-origin open with a reason, or on
            // folders opened from Settings.
            if (_stage == WizardStage.LinkModel) return new List<WizardStepItem>();
            if (_open.FromRevit && _open.Reason != WizardOpenReason.None) return new List<WizardStepItem>();
            if (_stage == WizardStage.Folders && _foldersFromSettings) return new List<WizardStepItem>();
            // After a Microsoft sign-in, the folder and connected screens continue the Microsoft
            // step list.
            bool microsoftTail = _viaMicrosoft && (_stage == WizardStage.Folders || _stage == WizardStage.Connected);
            if (_stage == WizardStage.AzureDoor || _stage == WizardStage.AzureWorking || microsoftTail)
                return WizardText.MicrosoftSteps(_stage, _folders != null);
            // Otherwise the numbered step list is derived from the stage and whether the key is
            // needed.
            return WizardText.Steps(WizardText.StepIndex(_stage, NeedsKeyNow));
        }

        /// <summary>
        /// Called under _sync; builds the common fields first and then adds content by stage.
        /// </summary>
        private WizardView BuildView()
        {
            var v = new WizardView
            {
                Stage = WizardWire.ToWire(_stage),
                Step = _st.Step,
                Busy = IsBusy,
                NeedsKey = NeedsKeyNow,
                Steps = ProgressSteps(),
                Error = _errorKey.Length > 0 ? L.T(_errorKey) : ""
            };
            switch (_stage)
            {
                case WizardStage.PasteKey:
                    v.Title = Title(L.T("solrivel.wizard.paste.title"));
                    // A notice replaces the key screen's usual body.
                    v.Lines.Add(WizardText.Body(L.T(_noticeKey.Length > 0 ? _noticeKey : "solrivel.wizard.paste.body")));
                    KeyScreen(v);
                    break;
                case WizardStage.Intro:
                    v.Title = Title(L.T("solrivel.wizard.about.title"));
                    // The five intro paragraphs; the second depends on the Revit connection.
                    foreach (string key in new[] { "solrivel.wizard.about.p1", AboutP2Key(), "solrivel.wizard.about.p3", "solrivel.wizard.about.p4", "solrivel.wizard.about.p5" })
                        v.Lines.Add(WizardText.Emphasis(L.T(key)));
                    v.Buttons.Add(Primary(WizardVerbs.Start, "solrivel.wizard.btn.letsStart"));
                    break;
                case WizardStage.Checking:
                    v.Title = Title(L.T("solrivel.wizard.checking.title"));
                    if (_checkingModels) v.Lines.Add(WizardText.Body(L.T("solrivel.wizard.checking.models")));
                    v.Buttons.Add(Secondary(WizardVerbs.StopFit, "solrivel.wizard.btn.stop"));
                    break;
                case WizardStage.ChooseEngine:
                    v.Title = Title(L.T("solrivel.wizard.engine.title"));
                    // The provider choice lists four engines; each button sends the engine's wire
                    // name.
                    foreach (EngineKind engine in new[] { EngineKind.Anthropic, EngineKind.OpenAi, EngineKind.Gemini, EngineKind.Azure })
                        v.Buttons.Add(new WizardButton
                        {
                            Id = WizardVerbs.ChooseEngine,
                            LabelHe = WizardText.EngineName(engine),
                            Style = "choice",
                            Zone = "choice",
                            Value = WizardWire.ToWire(engine)
                        });
                    break;
                case WizardStage.AzureDoor:
                    v.Title = Title(L.T("solrivel.wizard.azure.title"));
                    v.Lines.Add(WizardText.Body(L.T("solrivel.wizard.azure.body")));
                    v.Lines.Add(WizardText.Body(L.T("solrivel.wizard.azure.billing")));
                    v.Buttons.Add(Primary(WizardVerbs.AzureSignIn, "solrivel.wizard.btn.microsoftGo"));
                    break;
                case WizardStage.AzureWorking:
                    v.Title = Title(L.T("solrivel.wizard.azure.working.title"));
                    // The wording follows the sign-in flag, and each reported step shows its title
                    // and state.
                    v.Lines.Add(WizardText.Body(L.T(_azureSigningIn ? "solrivel.wizard.azure.working.signIn" : "solrivel.wizard.azure.working.setup")));
                    foreach (AzureProgress step in _azureSteps)
                        v.Lines.Add(WizardText.Line("step", CardSegment.T(AzureDoorText.StepTitle(step.Id) + ": " + AzureDoorText.StateWord(step.State))));
                    v.Buttons.Add(Secondary(WizardVerbs.StopFit, "solrivel.wizard.btn.stop"));
                    break;
                case WizardStage.AzureAdmin:
                    v.Title = Title(L.T("solrivel.wizard.azure.admin.title"));
                    v.Lines.Add(WizardText.Body(L.T(_azureBlocked ? "solrivel.wizard.azure.admin.blocked" : "solrivel.wizard.azure.admin.rights")));
                    v.MessageText = _adminMessage;
                    // After Copy is pressed the screen confirms it.
                    if (_adminCopied) v.Lines.Add(WizardText.Body(L.T("solrivel.wizard.azure.admin.copied")));
                    v.Lines.Add(WizardText.Body(L.T("solrivel.wizard.azure.admin.after")));
                    v.Buttons.Add(Primary(WizardVerbs.CopyAdminMessage, "solrivel.wizard.btn.copyMessage"));
                    v.Buttons.Add(Secondary(WizardVerbs.AzureSignIn, "solrivel.wizard.btn.tryAgain"));
                    v.Buttons.Add(Secondary(WizardVerbs.ChangeKey, "solrivel.wizard.btn.pasteInstead"));
                    break;
                case WizardStage.AzureFailed:
                    v.Title = Title(L.T("solrivel.wizard.azure.fail.title"));
                    v.Lines.Add(WizardText.Body(L.T(_azureFailKey.Length > 0 ? _azureFailKey : "solrivel.wizard.azure.fail.other")));
                    // These failures offer only pasting a key, without trying the sign-in again.
                    if (_azureFailKey == "solrivel.wizard.azure.fail.notAvailable" || _azureFailKey == "solrivel.wizard.azure.fail.noModel" ||
                        _azureFailKey == "solrivel.wizard.azure.fail.notSaved")
                    {
                        v.Buttons.Add(Primary(WizardVerbs.ChangeKey, "solrivel.wizard.btn.pasteInstead"));
                    }
                    else
                    {
                        v.Buttons.Add(Primary(WizardVerbs.AzureSignIn, "solrivel.wizard.btn.tryAgain"));
                        v.Buttons.Add(Secondary(WizardVerbs.ChangeKey, "solrivel.wizard.btn.pasteInstead"));
                    }
                    break;
                case WizardStage.Settings:
                    BuildSettings(v);
                    break;
                case WizardStage.AzureEndpoint:
                    v.Title = Title(L.T("solrivel.wizard.azure.endpoint.title"));
                    // The endpoint body ends with the Azure suffix as a value segment.
                    v.Lines.Add(WizardText.Line("body", CardSegment.T(L.T("solrivel.wizard.azure.endpoint.body")), CardSegment.V(AzureEndpointSuffix)));
                    v.Field = new WizardField
                    {
                        Kind = "text",
                        PlaceholderHe = L.T("solrivel.wizard.azure.endpoint.placeholder"),
                        Masked = false,
                        Value = _endpoint
                    };
                    v.Buttons.Add(Primary(WizardVerbs.AzureEndpoint, "solrivel.wizard.btn.continue"));
                    v.Buttons.Add(Secondary(WizardVerbs.Microsoft, "solrivel.wizard.btn.microsoftGo"));
                    break;
                case WizardStage.AzureDeployment:
                    v.Title = Title(L.T("solrivel.wizard.azure.deployment.title"));
                    v.Lines.Add(WizardText.Body(L.T("solrivel.wizard.azure.deployment.body")));
                    v.Field = new WizardField
                    {
                        Kind = "text",
                        PlaceholderHe = L.T("solrivel.wizard.azure.deployment.placeholder"),
                        Masked = false,
                        Value = _deployment
                    };
                    v.Buttons.Add(Primary(WizardVerbs.AzureDeployment, "solrivel.wizard.btn.continue"));
                    break;
                case WizardStage.KeyFailed:
                    AddFailure(v, _st.LastCode);
                    break;
                case WizardStage.PickModel:
                    // Priority: ask for the key, then manual entry, then the full list, then the
                    // recommendation.
                    if (NeedsKeyNow) ResumeKey(v);
                    else if (_st.ManualModel) BuildManual(v);
                    else if (_advanced) BuildModelList(v);
                    else BuildPreselected(v);
                    break;
                case WizardStage.Transparency:
                    if (NeedsKeyNow) ResumeKey(v);
                    else
                    {
                        v.Title = Title(L.T("solrivel.wizard.transparency.screenTitle"));
                        // The cost line shows the cached estimate, which is 0 if it failed.
                        v.Lines.Add(WizardText.CostLine(_engine, _estimate));
                        v.Card = WizardText.TransparencyCard(_engine, _transparency);
                        v.Buttons.Add(Primary(WizardVerbs.StartFit, "solrivel.wizard.transparency.understood"));
                    }
                    break;
                case WizardStage.FitRunning:
                    v.Title = Title(L.T("solrivel.wizard.fit.title"));
                    // The progress bar and its text line use the same counters.
                    v.Progress = new WizardProgress { Done = _progressDone, Total = _progressTotal };
                    v.Lines.Add(WizardText.Line("body",
                        CardSegment.V(_progressDone.ToString(CultureInfo.InvariantCulture)),
                        CardSegment.T(" " + L.T("solrivel.wizard.fit.progress") + " "),
                        CardSegment.V(_progressTotal.ToString(CultureInfo.InvariantCulture))));
                    v.Buttons.Add(Secondary(WizardVerbs.StopFit, "solrivel.wizard.btn.stop"));
                    break;
                case WizardStage.FitResult:
                    BuildFitResult(v);
                    break;
                case WizardStage.Folders:
                    BuildFolders(v);
                    break;
                case WizardStage.LinkModel:
                    BuildLink(v);
                    break;
                case WizardStage.SaveFailed:
                    v.Title = Title(L.T("solrivel.wizard.save.title"));
                    v.Lines.Add(WizardText.Body(L.T("solrivel.wizard.save.body")));
                    v.Buttons.Add(Primary(WizardVerbs.Retry, "solrivel.wizard.btn.tryAgain"));
                    break;
                case WizardStage.Connected:
                    // A limited mode shows its own title, body and score.
                    if (_st.FitMode == "limited")
                    {
                        v.Title = Title(L.T("solrivel.wizard.limited.title"));
                        v.Lines.Add(WizardText.Body(L.T("solrivel.wizard.limited.body")));
                        v.Lines.Add(WizardText.ScoreLine(_st.FitPassed, _st.FitTotal));
                    }
                    else
                    {
                        v.Title = Title(L.T("solrivel.wizard.connected.title"));
                        v.Lines.Add(WizardText.Body(L.T("solrivel.wizard.connected.body")));
                    }
                    // The project line appears only when a project name is known.
                    if (_projectName.Length > 0)
                        v.Lines.Add(WizardText.Line("body", CardSegment.T(L.T("solrivel.wizard.connected.project.a") + " "),
                                                    CardSegment.V(_projectName),
                                                    CardSegment.T(" " + L.T("solrivel.wizard.connected.project.b"))));
                    // AddFound adds the document lines for the glanced project, if any.
                    AddFound(v);
                    v.Lines.Add(WizardText.Line("example", CardSegment.T(L.T("solrivel.wizard.connected.try") + " "),
                                                CardSegment.T("“" + L.T("solrivel.wizard.connected.example") + "”")));
                    if (_open.FromRevit) v.Lines.Add(WizardText.Body(L.T("solrivel.wizard.connected.revit")));
                    // From Revit the finish button returns there; otherwise it starts.
                    v.Buttons.Add(Primary(WizardVerbs.Finish, _open.FromRevit ? "solrivel.wizard.btn.backToRevit" : "solrivel.wizard.btn.start"));
                    v.Buttons.Add(Secondary(WizardVerbs.OpenSettings, "solrivel.wizard.btn.settings"));
                    break;
            }

            // A Back button goes first when a target exists. In Settings from Revit it becomes the
            // return to Revit instead, which GoBack refuses.
            if (BackTargetNow() != null)
            {
                bool toRevit = _stage == WizardStage.Settings && _open.FromRevit;
                v.Buttons.Insert(0, WizardText.Button(toRevit ? WizardVerbs.Finish : WizardVerbs.Back,
                                                      toRevit ? "solrivel.wizard.btn.backToRevit" : "solrivel.wizard.btn.back",
                                                      "back", false, "", "back"));
            }
            else if (_open.FromRevit && !v.Busy && _stage != WizardStage.Connected)
            {
                v.Buttons.Insert(0, WizardText.Button(WizardVerbs.Finish, "solrivel.wizard.btn.backToRevit", "back", false, "", "back"));
            }
            // The home exit is added last when HomeExit allows it.
            if (HomeExit(v.Busy))
                v.Buttons.Add(WizardText.Button(WizardVerbs.Finish, "solrivel.wizard.btn.home", "exit", false, "", "exit"));
            return v;
        }

        private bool HomeExit(bool busy)
        {
            // No home exit from Revit, while busy, on Connected, on the link page, or on the
            // first-time folder step.
            return !_open.FromRevit && !busy && _stage != WizardStage.Connected && _stage != WizardStage.LinkModel &&
                   (_stage != WizardStage.Folders || _foldersFromSettings);
        }

        private static WizardField KeyField()
        {
            // The key field is masked, with a placeholder and a hint.
            return new WizardField
            {
                Kind = "key",
                PlaceholderHe = L.T("solrivel.wizard.paste.placeholder"),
                Masked = true,
                HintHe = L.T("solrivel.wizard.paste.hint")
            };
        }

        private static void KeyScreen(WizardView v)
        {
            // The key field, the help block, check and the Microsoft alternative.
            v.Field = KeyField();
            v.Help = KeyHelp();
            v.Buttons.Add(Primary(WizardVerbs.PasteKey, "solrivel.wizard.btn.check"));
            v.Buttons.Add(Secondary(WizardVerbs.Microsoft, "solrivel.wizard.btn.microsoft"));
        }

        private void ResumeKey(WizardView v)
        {
            v.Title = Title(L.T("solrivel.wizard.paste.title"));
            // A resumed screen asks for the key again, showing a notice if one is set.
            v.Lines.Add(WizardText.Body(L.T(_noticeKey.Length > 0 ? _noticeKey : "solrivel.wizard.resume.pasteAgain")));
            KeyScreen(v);
        }

        private static WizardHelp KeyHelp()
        {
            var help = new WizardHelp { LabelHe = L.T("solrivel.wizard.key.help") };
            help.Steps.Add(new WizardHelpStep { Pic = "account", TextHe = L.T("solrivel.wizard.key.step.account") });
            help.Steps.Add(new WizardHelpStep { Pic = "create", TextHe = L.T("solrivel.wizard.key.step.create") });
            help.Steps.Add(new WizardHelpStep { Pic = "paste", TextHe = L.T("solrivel.wizard.key.step.paste") });
            help.Lines.Add(WizardText.Body(L.T("solrivel.wizard.key.billing")));
            // One help row per provider key page, each with a link button carrying the engine's
            // wire name.
            foreach (EngineKeyPage page in EngineKeyPages.All)
            {
                help.Rows.Add(new WizardHelpRow
                {
                    Link = new WizardButton
                    {
                        Id = "wizard.openKeyPage",
                        LabelHe = WizardText.EngineName(page.Engine),
                        Style = "link",
                        Zone = "help",
                        Value = WizardWire.ToWire(page.Engine)
                    },
                    HintHe = L.T("solrivel.wizard.key.press"),
                    Press = page.PressLabel
                });
            }
            return help;
        }

        private void BuildSettings(WizardView v)
        {
            v.Title = Title(L.T("solrivel.wizard.settings.title"));
            v.Lines.Add(WizardText.Body(L.T(_noticeKey.Length > 0 ? _noticeKey : "solrivel.wizard.settings.body")));
            // The stored config is read on every build, so the panel shows what is actually saved.
            EngineConfig cfg = StoredEngine();
            EngineKind engine = cfg != null && cfg.Engine != EngineKind.None ? cfg.Engine : _engine;
            string engineName = WizardText.EngineName(engine);
            if (engineName.Length > 0)
                v.Lines.Add(WizardText.Line("label", CardSegment.T(L.T("solrivel.wizard.settings.engine") + " "), CardSegment.V(engineName)));
            // For Azure the deployment is what the user named; other engines show the model.
            string model = cfg == null ? ""
                : engine == EngineKind.Azure && !string.IsNullOrEmpty(cfg.Deployment) ? cfg.Deployment
                : cfg.ModelId ?? "";
            if (model.Length > 0)
                v.Lines.Add(WizardText.Line("label", CardSegment.T(L.T("solrivel.wizard.settings.model") + " "), CardSegment.V(model)));
            v.Buttons.Add(Primary(WizardVerbs.ChangeKey, "solrivel.wizard.btn.changeKey"));
            v.Buttons.Add(Secondary(WizardVerbs.ChangeModel, "solrivel.wizard.btn.advanced"));
            // With a folder service the folders button replaces the Microsoft button.
            if (_folders != null)
            {
                v.Buttons.Add(Secondary(WizardVerbs.OpenFolders, "solrivel.wizard.btn.folders"));
                return;
            }
            v.Buttons.Add(Secondary(WizardVerbs.Microsoft, "solrivel.wizard.btn.microsoftGo"));
        }

        private void AddFailure(WizardView v, string code)
        {
            // WizardText.ForCode maps the failure code to the title, body, help and buttons shown.
            WizardText.FailureScreen screen = WizardText.ForCode(code);
            v.Title = Title(L.T(screen.TitleKey));
            v.Lines.Add(WizardText.Body(L.T(screen.BodyKey)));
            if (screen.ShowKeyHelp) v.Help = KeyHelp();
            v.Buttons.Add(Primary(screen.PrimaryVerb, screen.PrimaryLabelKey));
            if (screen.ShowChangeKey) v.Buttons.Add(Secondary(WizardVerbs.ChangeKey, "solrivel.wizard.btn.changeKey"));
            if (screen.ShowMicrosoft) v.Buttons.Add(Secondary(WizardVerbs.Microsoft, "solrivel.wizard.btn.microsoft"));
        }

        // The remembered model when it is still offered, else the recommendation.
        private string SelectedModel()
        {
            // Example: remembered id listed gives that id; an unlisted one gives the
            // recommendation, which may be empty.
            return _models.Any(m => m.Id == _st.ModelId) ? _st.ModelId : _proposedId;
        }

        private string ModelName(string id)
        {
            ModelInfo found = _models.FirstOrDefault(x => x.Id == id);
            // Falls back to the id when the model is unknown or has no display name.
            return found != null && !string.IsNullOrEmpty(found.DisplayName) ? found.DisplayName : id;
        }

        private void BuildPreselected(WizardView v)
        {
            string selected = SelectedModel();
            v.Title = Title(L.T("solrivel.wizard.model.title"));
            if (_noticeKey.Length > 0) v.Lines.Add(WizardText.Body(L.T(_noticeKey)));
            v.Lines.Add(WizardText.Line("body", CardSegment.T(L.T("solrivel.wizard.model.chosen.a") + " "),
                                        CardSegment.V(ModelName(selected)),
                                        CardSegment.T(L.T("solrivel.wizard.model.chosen.b"))));
            v.Lines.Add(WizardText.Line("hint", CardSegment.T(L.T("solrivel.wizard.model.changeLater"))));
            // Continue is disabled when nothing is selected; its value carries the selected id to
            // ChooseModel.
            v.Buttons.Add(Primary(WizardVerbs.ChooseModel, "solrivel.wizard.btn.continue", selected.Length == 0, selected));
            v.Buttons.Add(Secondary(WizardVerbs.ChangeModel, "solrivel.wizard.btn.advanced"));
        }

        private void BuildModelList(WizardView v)
        {
            v.Title = Title(L.T("solrivel.wizard.advanced.title"));
            v.Lines.Add(WizardText.Body(L.T("solrivel.wizard.advanced.body")));
            // The unverified hint appears when at least one listed model is unverified.
            if (_models.Any(m => !m.Verified))
                v.Lines.Add(WizardText.Line("hint", CardSegment.T(L.T("solrivel.wizard.model.unverified"))));
            string selected = SelectedModel();
            foreach (ModelInfo m in _models)
            {
                v.Models.Add(new WizardModelItem
                {
                    Id = m.Id,
                    Name = string.IsNullOrEmpty(m.DisplayName) ? m.Id : m.DisplayName,
                    Verified = m.Verified,
                    Proposed = m.Id == _proposedId,
                    Selected = m.Id == selected,
                    BadgeHe = m.Id == _proposedId ? L.T("solrivel.wizard.model.recommended")
                            : m.Verified ? L.T("solrivel.wizard.model.verified") : ""
                });
            }
            v.Buttons.Add(Primary(WizardVerbs.ChooseModel, "solrivel.wizard.btn.continue", selected.Length == 0, selected));
        }

        private void BuildManual(WizardView v)
        {
            v.Title = Title(L.T("solrivel.wizard.model.manualTitle"));
            v.Lines.Add(WizardText.Body(L.T("solrivel.wizard.model.manualBody")));
            v.Field = new WizardField
            {
                Kind = "text",
                PlaceholderHe = L.T("solrivel.wizard.model.manualPlaceholder"),
                Masked = false,
                Value = _st.ModelId
            };
            v.Buttons.Add(Primary(WizardVerbs.ManualModel, "solrivel.wizard.btn.continue"));
        }

        private void BuildFitResult(WizardView v)
        {
            // not_saved means the test ran but the engine was not saved; any other mode here means
            // the test failed.
            bool notSaved = _st.FitMode == "not_saved";
            if (NeedsKeyNow) { ResumeKey(v); return; }
            // A failed test shows the failure screen for its provider code.
            if (!notSaved) { AddFailure(v, WizardText.FromProviderCode(_st.LastCode)); return; }

            v.Title = Title(L.T("solrivel.wizard.notSaved.title"));
            v.Lines.Add(WizardText.Body(L.T("solrivel.wizard.notSaved.body")));
            v.Lines.Add(WizardText.ScoreLine(_st.FitPassed, _st.FitTotal));
            // The verified models are named as alternatives that passed.
            List<ModelInfo> passed = _models.Where(m => m.Verified).ToList();
            if (passed.Count > 0)
            {
                CardLine line = WizardText.Line("body", CardSegment.T(L.T("solrivel.wizard.notSaved.passedList") + " "));
                for (int i = 0; i < passed.Count; i++)
                {
                    if (i > 0) line.Segments.Add(CardSegment.T(", "));
                    line.Segments.Add(CardSegment.V(string.IsNullOrEmpty(passed[i].DisplayName) ? passed[i].Id : passed[i].DisplayName));
                }
                v.Lines.Add(line);
            }
            v.Buttons.Add(Primary(WizardVerbs.ChangeModel, "solrivel.wizard.btn.otherModel"));
            v.Buttons.Add(Secondary(WizardVerbs.ChangeKey, "solrivel.wizard.btn.changeKey"));
        }

        // ------------------------------------------------------------------ model link

        private IWizardModelLinks ModelLinksSeam
        {
            // The registry-backed links are created on first use when none were injected.
            get { return _modelLinks ?? (_modelLinks = new RegistryWizardModelLinks()); }
        }

        // Opens on the link page when the host asks to link a known model.
        private void EnterLinkIfAsked()
        {
            ModelIdentity model = _open.Model;
            // Only a known model with a link request opens the link page.
            if (model == null || !model.LinkRequested || !model.IsKnown) return;
            _link = new LinkState { Model = model };
            _stage = WizardStage.LinkModel;
            _welcome = false;   // A model in hand is a first session of its own.
            _introOffered = false;
        }

        public string LinkStartFolder()
        {
            lock (_sync)
            {
                // A folder already chosen on the page is where the picker starts.
                if (_link != null && _link.Folder.Length > 0) return _link.Folder;
                KnownProject first = ModelLinksSeam.Projects().FirstOrDefault();
                if (first == null) return "";
                // The parent of a known project is where a new model's folder is likely to go.
                try
                {
                    // The parent of the first known project's normalized folder; a failure or an
                    // empty parent falls back to the folder itself.
                    string parent = Path.GetDirectoryName(ProjectRegistry.Normalize(first.Folder));
                    if (!string.IsNullOrEmpty(parent)) return parent;
                }
                catch (Exception) { }
                return first.Folder;
            }
        }

        // The link page's two text boxes, mirrored so leaving the page keeps what
        // was typed. Ignored outside the page.
        public void LinkDrafts(string folder, string name)
        {
            lock (_sync)
            {
                if (_stage != WizardStage.LinkModel || _link == null) return;
                if (folder != null)
                {
                    string trimmed = WizardFolderCheck.Clean(folder);
                    // A changed folder renames the project after it unless the user has typed a
                    // name of their own.
                    if (trimmed != _link.Folder) { _link.Folder = trimmed; if (!_link.NameTouched) _link.Name = WizardOpenOptions.ProjectNameFromFolder(trimmed); }
                }
                if (name != null && name != _link.Name)
                {
                    _link.Name = name;
                    // The name counts as touched while it differs from the folder-derived one.
                    // Typing that name back restores automatic naming.
                    _link.NameTouched = name.Trim() != WizardOpenOptions.ProjectNameFromFolder(_link.Folder);
                }
            }
        }

        // A folder chosen in the host's picker, checked straight away.
        public async Task<WizardView> LinkPicked(string path)
        {
            // Called by the host with the picked path; a null path is ignored.
            if (_disposed || path == null) return View;
            string trimmed = WizardFolderCheck.Clean(path);
            FolderCheck check;
            int run;
            lock (_sync)
            {
                // Refused off the page, without link state, or while busy.
                if (_stage != WizardStage.LinkModel || _link == null || IsBusy) return BuildView();
                _link.Folder = trimmed;
                if (!_link.NameTouched) _link.Name = WizardOpenOptions.ProjectNameFromFolder(trimmed);
                _link.ErrorKey = "";
                _linkChecking = true;
                // The run number lets a later pick or confirm overtake this check.
                run = ++_linkRun;
            }
            Publish();
            // A single path checked under project rules, so a drive root is refused.
            check = (await CheckAllAsync(new[] { trimmed }, firstIsProject: true).ConfigureAwait(false))[0];
            lock (_sync)
            {
                // An overtaken run drops its result and leaves the busy flag to the newer run.
                if (run != _linkRun) return BuildView();
                _linkChecking = false;
                if (_stage != WizardStage.LinkModel || _link == null) return BuildView();
                // An empty folder is an error here, because the link needs a folder.
                _link.ErrorKey = ErrorFor(check, required: true);
            }
            return Publish();
        }

        private async Task<WizardView> LinkConfirmAsync()
        {
            // Runs without the busy guard; Send has already refused verbs while busy.
            if (_stage != WizardStage.LinkModel || _link == null) return View;
            string folder, name;
            ModelIdentity model;
            int run;
            lock (_sync)
            {
                folder = _link.Folder;
                model = _link.Model;
                name = (_link.Name ?? "").Trim();
                // A blank name falls back to the folder's name.
                if (name.Length == 0) name = WizardOpenOptions.ProjectNameFromFolder(folder);
                _link.ErrorKey = "";
                _linkChecking = true;
                run = ++_linkRun;
            }
            Publish();
            FolderCheck check = (await CheckAllAsync(new[] { folder }, firstIsProject: true).ConfigureAwait(false))[0];
            bool saved = false;
            // The project is created and linked only when the folder checks out.
            if (check == FolderCheck.Ok)
            {
                // Runs off the calling thread; a throw counts as not saved.
                try { saved = await Task.Run(() => ModelLinksSeam.CreateAndLink(model, folder, name)).ConfigureAwait(false); }
                catch (Exception) { saved = false; }
            }
            lock (_sync)
            {
                if (run != _linkRun) return BuildView();
                _linkChecking = false;
                if (_stage != WizardStage.LinkModel || _link == null) return BuildView();
                if (check != FolderCheck.Ok) _link.ErrorKey = ErrorFor(check, required: true);
                else if (!saved) _link.ErrorKey = "solrivel.wizard.link.error.saveFailed";
                else
                {
                    // The closing screen shows the new project's name, and the connected screen
                    // will too.
                    _link.Done = true;
                    _link.DoneName = name;
                    _projectName = name;
                }
            }
            return Publish();
        }

        // Links the model to a project the registry already holds.
        private async Task<WizardView> LinkExistingAsync(string folder)
        {
            if (_stage != WizardStage.LinkModel || _link == null) return View;
            string trimmed = WizardFolderCheck.Clean(folder);
            // Only a folder that matches a registered project is accepted.
            KnownProject known = ModelLinksSeam.Projects().FirstOrDefault(p => ProjectRegistry.Same(p.Folder, trimmed));
            if (known == null) return View;   // a one-click row only names a project the list just showed
            ModelIdentity model;
            int run;
            lock (_sync) { model = _link.Model; _link.ErrorKey = ""; _linkChecking = true; run = ++_linkRun; }
            Publish();
            FolderCheck check = (await CheckAllAsync(new[] { known.Folder }, firstIsProject: true).ConfigureAwait(false))[0];
            bool saved = false;
            if (check == FolderCheck.Ok)
            {
                try { saved = await Task.Run(() => ModelLinksSeam.LinkExisting(model, known.Folder)).ConfigureAwait(false); }
                catch (Exception) { saved = false; }
            }
            lock (_sync)
            {
                if (run != _linkRun) return BuildView();
                _linkChecking = false;
                if (_stage != WizardStage.LinkModel || _link == null) return BuildView();
                if (check != FolderCheck.Ok) _link.ErrorKey = ErrorFor(check, required: true);
                else if (!saved) _link.ErrorKey = "solrivel.wizard.link.error.saveFailed";
                else
                {
                    // The registry's folder and label replace what was on the page.
                    _link.Done = true; _link.Folder = known.Folder; _link.DoneName = ProjectLabel(known);
                    _projectName = _link.DoneName;
                }
            }
            return Publish();
        }

        // "Change the folder" on the closing screen reopens the form.
        private WizardView LinkChange()
        {
            lock (_sync)
            {
                // Reopens the form with the folder and name that were linked.
                if (_stage != WizardStage.LinkModel || _link == null) return BuildView();
                _link.Done = false;
                _link.ErrorKey = "";
            }
            return Publish();
        }

        // Leaves the link page: to Settings when an engine is saved, else to the key screen.
        private WizardView LinkSettings()
        {
            EngineConfig cfg = StoredEngine();
            lock (_sync)
            {
                if (_stage != WizardStage.LinkModel) return BuildView();
                // Bumping the run number makes a pending check drop its result; leaving the page
                // also ends the welcome and intro.
                _link = null; _linkRun++; _linkChecking = false;
                _welcome = false;
                _introOffered = false;
                // With a stored engine the user lands in Settings, otherwise on a fresh key
                // screen.
                if (cfg != null) { _engine = cfg.Engine != EngineKind.None ? cfg.Engine : _savedEngine; _stage = WizardStage.Settings; }
                else FreshStart();
                _errorKey = "";
            }
            return Publish();
        }

        private static string ProjectLabel(KnownProject p)
        {
            // A blank name falls back to the folder's name.
            return (p.Name ?? "").Trim().Length > 0 ? p.Name.Trim() : WizardOpenOptions.ProjectNameFromFolder(p.Folder);
        }

        private void BuildLink(WizardView v)
        {
            // A build must never be the thing that throws.
            LinkState link = _link ?? new LinkState();
            ModelIdentity model = link.Model;
            v.Title = Title(L.T("solrivel.wizard.link.title"));
            var block = new WizardLinkView
            {
                ModelName = model.DisplayName,
                Cloud = model.IsCloud,
                CapHe = L.T(model.IsCloud ? "solrivel.wizard.link.model.capCloud" : "solrivel.wizard.link.model.capFile"),
                StatusHe = L.T(model.IsCloud ? "solrivel.wizard.link.model.statusCloud" : "solrivel.wizard.link.model.statusFile"),
            };
            v.Link = block;

            // The done screen replaces the form: model, project, hints, return and change.
            if (link.Done)
            {
                block.Done = true;
                block.DoneProject = link.DoneName;
                v.Title = Title(L.T("solrivel.wizard.link.done.title"));
                v.Lines.Add(WizardText.Line("body", CardSegment.V(model.DisplayName)));
                v.Lines.Add(WizardText.Line("body", CardSegment.T(L.T("solrivel.wizard.link.done.projectA") + " "),
                                            CardSegment.V(link.DoneName), CardSegment.T(".")));
                if (model.IsCloud) v.Lines.Add(WizardText.Line("hint", CardSegment.T(L.T("solrivel.wizard.link.done.cloud"))));
                v.Lines.Add(WizardText.Line("hint", CardSegment.T(L.T("solrivel.wizard.link.done.pane"))));
                v.Buttons.Add(Primary(WizardVerbs.Finish, "solrivel.wizard.btn.backToRevit"));
                v.Buttons.Add(Secondary(WizardVerbs.LinkChange, "solrivel.wizard.btn.linkChange"));
                return;
            }

            bool busy = _linkChecking;
            bool hasFolder = link.Folder.Length > 0;
            // Up to six known projects are offered as one-click rows.
            List<KnownProject> known = ModelLinksSeam.Projects().Take(6).ToList();

            // While a check runs, a note shows and the controls lock.
            if (busy) v.Lines.Add(WizardText.Line("busy-note", CardSegment.T(L.T("solrivel.wizard.folders.checking"))));
            if (hasFolder)
            {
                v.Lines.Add(WizardText.Body(L.T("solrivel.wizard.link.chosen1")));
                v.Lines.Add(WizardText.Body(L.T("solrivel.wizard.link.chosen2")));
            }
            else if (known.Count == 0)
            {
                v.Lines.Add(WizardText.Body(L.T("solrivel.wizard.link.body1")));
                v.Lines.Add(WizardText.Body(L.T("solrivel.wizard.link.body2")));
            }

            v.Folders.Add(new WizardFolderField
            {
                Id = "link",
                LabelHe = L.T("solrivel.wizard.link.folder.label"),
                HintHe = !hasFolder && known.Count > 0
                    ? L.T("solrivel.wizard.link.folder.hintExisting1") + "\n" + L.T("solrivel.wizard.link.folder.hintExisting2")
                    : L.T("solrivel.wizard.link.folder.hint"),
                Value = link.Folder,
                PlaceholderHe = L.T("solrivel.wizard.link.folder.placeholder"),
                Error = link.ErrorKey.Length > 0 ? L.T(link.ErrorKey) : "",
                Required = true,
                Locked = busy,
                Pick = WizardText.Button(WizardVerbs.LinkPick, "solrivel.wizard.btn.pickFolder",
                                         "picker", busy, "link", "field"),
            });
            // The name box appears once a folder is chosen; before that, the known projects are
            // offered instead.
            if (hasFolder)
            {
                block.Name = new WizardLinkName
                {
                    LabelHe = L.T("solrivel.wizard.link.name.label"),
                    HintHe = link.NameTouched ? "" : L.T("solrivel.wizard.link.name.hint"),
                    Value = link.Name,
                };
            }
            else if (known.Count > 0)
            {
                block.ExistingTitleHe = L.T("solrivel.wizard.link.existing.title");
                foreach (KnownProject p in known)
                    block.Existing.Add(new WizardLinkProject
                    {
                        Name = ProjectLabel(p),
                        Folder = p.Folder,
                        Link = WizardText.Button(WizardVerbs.LinkExisting, "solrivel.wizard.btn.linkHere",
                                                 "row", busy, p.Folder, "field"),
                    });
            }
            // Create is disabled while busy or before a folder is chosen.
            v.Buttons.Add(Primary(WizardVerbs.LinkConfirm, "solrivel.wizard.btn.linkCreate", busy || !hasFolder));
            if (hasFolder) v.Buttons.Add(Secondary(WizardVerbs.LinkPick, "solrivel.wizard.btn.linkOther"));
            v.Buttons.Add(Secondary(WizardVerbs.LinkSettings, "solrivel.wizard.btn.linkSettings"));
        }

        // ------------------------------------------------------------------ project folders

        private IReadOnlyList<KnownProject> Projects { get { return _projects ?? (_projects = LoadProjects()); } }

        // The project the screen is editing, or null for the list screen.
        private ProjectDraft Editor
        {
            get
            {
                // Example: no projects and no draft gives _newDraft; with projects and no draft
                // gives null, the list.
                ProjectDraft draft = _edit;
                if (draft != null) return draft;                                  // editing existing, or a brand-new project
                return Projects.Count == 0 ? _newDraft : null;                    // the first one starts as a new project
            }
        }

        private IReadOnlyList<KnownProject> LoadProjects()
        {
            // A store that throws leaves the page blank instead of taking the
            // wizard down.
            try { return _folders?.Projects() ?? new List<KnownProject>(); }
            catch (Exception) { return new List<KnownProject>(); }
        }

        // After an engine is saved: the folder step once, unless there is no
        // folder service, it was already answered, or the change came from Settings.
        private WizardView AfterEngineSaved()
        {
            // Settings-origin flows, answered steps and a missing service go straight to the
            // connected screen.
            if (_folders == null || _st.FoldersDone || _fromSettings) return Go(WizardStage.Connected);   // no service or already answered
            _foldersFromSettings = false;
            EnterProjects();
            return Go(WizardStage.Folders);
        }

        /// <summary>
        /// True while a folder service exists and the step has not been answered.
        /// </summary>
        private bool FoldersPending { get { return _folders != null && !_st.FoldersDone; } }

        /// <summary>
        /// Used by the constructor; sets the stage without Go, so nothing is persisted.
        /// </summary>
        private void ResumeFolders() { _foldersFromSettings = false; EnterProjects(); _stage = WizardStage.Folders; }

        private WizardView OpenFoldersFromSettings()
        {
            // Opening folders from Settings drops any notice and marks the Settings origin.
            _noticeKey = "";
            _foldersFromSettings = true;
            EnterProjects();
            return Go(WizardStage.Folders);
        }

        private void EnterProjects()
        {
            ClearProjectErrors(); _edit = null;
            // The list is reloaded on each entry so changes made elsewhere show.
            _projects = LoadProjects();
            // The office box is seeded from the saved state only once.
            if (!_officeDrafted) { _officeDrafted = true; _draftOffice = _st.OfficeFolder ?? ""; }
            string host = WizardFolderCheck.Clean(_open.ProjectFolder);
            if (host.Length == 0 || _hostOffered) return;
            // The host's project folder is offered as a new project only once, and
            // not from Settings or when it is already known.
            if (_projects.Count > 0 && (_foldersFromSettings || _projects.Any(p => ProjectRegistry.Same(p.Folder, host)))) return;
            _hostOffered = true;
            // The host folder fills the new draft only when the draft has no folder yet; the name
            // follows only when empty.
            if (_newDraft.Folder.Length == 0)
            {
                _newDraft.Folder = host;
                if (_newDraft.Name.Length == 0) _newDraft.Name = (_open.ProjectName ?? "").Trim();
            }
            // With projects listed, the editor opens on the prefilled draft; with none, Editor
            // already shows it.
            if (_projects.Count > 0) _edit = _newDraft;
        }

        private void ClearProjectErrors()
        { _errorKey = ""; _projectErrorKey = ""; _officeErrorKey = ""; _teamErrorKey = ""; _teamBad = ""; _removeId = ""; }

        private WizardView AddProject()
        {
            // A new project can start only from the list screen.
            lock (_sync) { if (_stage != WizardStage.Folders || Editor != null) return BuildView(); ClearProjectErrors(); _edit = _newDraft; }
            return Publish();
        }

        private WizardView EditProject(string id)
        {
            lock (_sync)
            {
                if (_stage != WizardStage.Folders || Editor != null) return BuildView();
                KnownProject p = Projects.FirstOrDefault(x => x.Id == id);
                if (p == null) return BuildView();
                ClearProjectErrors();
                // The draft is a copy, with the team joined one address per line.
                _edit = new ProjectDraft { Id = p.Id, Name = ProjectRegistry.DisplayName(p), Folder = p.Folder, Team = string.Join("\n", p.Team) };
            }
            return Publish();
        }

        private WizardView AskRemove(string id)
        {
            lock (_sync) { if (_stage != WizardStage.Folders || Editor != null) return BuildView();
                // An id not in the list clears the question instead of setting it.
                string key = Projects.Any(p => p.Id == id) ? id : "";
                ClearProjectErrors(); _removeId = key; }
            return Publish();
        }

        private async Task<WizardView> ConfirmRemoveAsync(string id)
        {
            IWizardFolders store = _folders;
            bool ok;
            int run;
            lock (_sync)
            {
                // Refused without a service, off the list screen, or while busy.
                if (_disposed || store == null || _stage != WizardStage.Folders || Editor != null || IsBusy) return BuildView();
                // Only the project that was asked about can be removed.
                if (_removeId.Length == 0 || id != _removeId) return BuildView();
                ClearProjectErrors(); _foldersChecking = true; run = ++_folderRun;
            }
            Publish();
            // Runs off the calling thread; a throw counts as failure.
            try { ok = await Task.Run(() => store.RemoveProject(id)).ConfigureAwait(false); }
            catch (Exception) { ok = false; }
            lock (_sync)
            {
                _foldersChecking = false;
                // The busy flag is already cleared; an overtaken or disposed run skips the reload.
                if (run != _folderRun || _disposed) return BuildView();
                _projects = LoadProjects();
                // A failed removal shows on the list with the project still listed.
                if (!ok) _errorKey = "solrivel.wizard.folders.saveFailed";
            }
            return Publish();
        }

        // Ends the folder step: checks and stores the office folder, glances at the
        // selected project for the closing screen, and moves on. ``later`` skips
        // the office folder.
        public async Task<WizardView> ContinueProjectsAsync(string office, bool later = false)
        {
            // Later, or a disabled office step, skips the office check and leaves the stored
            // office folder as it was.
            bool withOffice = OfficeFolderStep && !later;
            string o = withOffice ? WizardFolderCheck.Clean(office) : "";
            IWizardFolders store = _folders;
            FolderCheck office0;
            int run;
            lock (_sync)
            {
                // Refused without a service, off the list screen, while editing, or while busy.
                if (_disposed || store == null || _stage != WizardStage.Folders || Editor != null || IsBusy) return BuildView();
                ClearProjectErrors();
                if (withOffice) _draftOffice = o;
                _foldersChecking = true;
                run = ++_folderRun;
            }
            Publish();
            // Checked as optional, so an empty office folder gives no error.
            office0 = (await CheckAllAsync(new[] { o }, firstIsProject: false).ConfigureAwait(false))[0];
            lock (_sync)
            {
                // An overtaken run, or one that left the step, returns without moving on.
                if (run != _folderRun || _stage != WizardStage.Folders) { _foldersChecking = false; return BuildView(); }
                _officeErrorKey = ErrorFor(office0, required: false);
                if (_officeErrorKey.Length > 0) _foldersChecking = false;
            }
            // An invalid office folder keeps the user on the list with the error.
            if (_officeErrorKey.Length > 0) return Publish();

            KnownProject selected = null;
            FolderGlanceResult found = null;
            try
            {
                Task<KnownProject> work = Task.Run(() =>
                {
                    string id = store.SelectedId();
                    IReadOnlyList<KnownProject> projects = store.Projects();
                    // The selected project is the store's selected id, falling back to the first
                    // project.
                    return projects.FirstOrDefault(p => p.Id == id) ?? projects.FirstOrDefault();
                });
                // A lookup that misses the deadline leaves no selected project; the step still
                // finishes.
                if (await Task.WhenAny(work, Task.Delay(FolderCheckTimeout)).ConfigureAwait(false) == work) selected = work.Result;
                // The glance runs only when the store also implements IFolderGlance.
                if (selected != null && store is IFolderGlance glance)
                {   // WHY a deadline: the project may sit on a slow network folder.
                    string folder = selected.Folder;
                    Task<FolderGlanceResult> scan = Task.Run(() => glance.Glance(folder));
                    if (await Task.WhenAny(scan, Task.Delay(FolderCheckTimeout)).ConfigureAwait(false) == scan) found = scan.Result;
                }
            }
            catch (Exception) { found = null; }
            lock (_sync)
            {
                _foldersChecking = false;
                if (run != _folderRun || _stage != WizardStage.Folders || _disposed) return BuildView();
                _found = found;
                // The connected screen names the selected project, or no project.
                _projectName = selected == null ? "" : ProjectRegistry.DisplayName(selected);
            }
            // Go writes these answers to the state file below.
            if (withOffice) _st.OfficeFolder = o;
            _st.FoldersDone = true;
            // From Settings the finish returns to Settings.
            if (_foldersFromSettings) return BackToSettings();
            return Go(WizardStage.Connected);
        }

        // Saves the project being edited. The arguments, when given, update the
        // draft first, so nothing typed is lost.
        public async Task<WizardView> SaveProjectAsync(string name = null, string folder = null, string team = null)
        {
            IWizardFolders store = _folders;
            ProjectDraft draft;
            string wantName, wantFolder, teamText;
            int run;
            lock (_sync)
            {
                // Only the editor's draft can be saved, and only on the folder step.
                ProjectDraft now = _stage == WizardStage.Folders ? Editor : null;
                if (_disposed || store == null || now == null || IsBusy) return BuildView();
                draft = now;
                // The host's box texts are merged into the draft before anything is checked.
                Fill(draft, name, folder, team);
                wantName = draft.Name.Trim();
                wantFolder = draft.Folder;
                teamText = draft.Team;
                ClearProjectErrors();
                // Pinning the draft keeps the editor on it, even when it is the new-project draft.
                _edit = draft;
                _foldersChecking = true;
                run = ++_folderRun;
            }
            Publish();
            List<string> emails;
            string bad;
            // The team list is parsed while the folder is checked.
            bool teamOk = TeamEmails.Parse(teamText, out emails, out bad);
            FolderCheck check = (await CheckAllAsync(new[] { wantFolder }, firstIsProject: true).ConfigureAwait(false))[0];
            bool failed;
            lock (_sync)
            {
                // An overtaken run, or one that left the step, returns without saving.
                if (run != _folderRun || _stage != WizardStage.Folders) { _foldersChecking = false; return BuildView(); }
                _projectErrorKey = ErrorFor(check, required: true);
                if (!teamOk) { _teamErrorKey = "solrivel.wizard.projects.team.bad"; _teamBad = bad; }
                // A folder error or a bad team entry keeps the editor open with its messages.
                failed = _projectErrorKey.Length > 0 || !teamOk;
                if (failed) _foldersChecking = false;
            }
            if (failed) return Publish();
            ProjectSaveStatus status;
            try
            {
                status = await Task.Run(() =>
                {
                    string ignored;
                    // The store's text output is not used here.
                    return store.SaveProject(draft.Id, wantName, wantFolder, emails, out ignored);
                }).ConfigureAwait(false);
            }
            catch (Exception) { status = ProjectSaveStatus.Failed; }
            lock (_sync)
            {
                _foldersChecking = false;
                if (run != _folderRun || _stage != WizardStage.Folders || _disposed) return BuildView();
                if (status == ProjectSaveStatus.Ok)
                {
                    // A saved new project frees the draft, so the next Add starts empty.
                    if (ReferenceEquals(draft, _newDraft)) _newDraft = new ProjectDraft();
                    _edit = null; _projects = LoadProjects();
                }
                else if (status == ProjectSaveStatus.DuplicateFolder) _projectErrorKey = "solrivel.wizard.projects.duplicate";
                else _errorKey = "solrivel.wizard.folders.saveFailed";
            }
            return Publish();
        }

        private static void Fill(ProjectDraft draft, string name, string folder, string team)
        {
            // A null argument leaves that field unchanged.
            if (name != null)
            {
                // Control characters are dropped and the name is capped.
                string clean = new string(name.Where(c => !char.IsControl(c)).ToArray());
                // Example: a 150-character name keeps its first 120 characters after control
                // characters are removed.
                draft.Name = clean.Length > MaxProjectName ? clean.Substring(0, MaxProjectName) : clean;
            }
            if (folder != null) draft.Folder = WizardFolderCheck.Clean(folder);
            // Windows line breaks become single newlines before the 20000-character cap.
            if (team != null) { string clean = team.Replace("\r\n", "\n"); draft.Team = clean.Length > MaxTeamText ? clean.Substring(0, MaxTeamText) : clean; }
        }

        // Validates a chosen folder immediately, so the screen can say straight
        // away whether it can be used.
        public async Task<WizardView> FolderPicked(string which, string path)
        {
            // Only the two known fields are accepted; a null path is ignored.
            if (_disposed || path == null || (which != "office" && which != "project")) return View;
            if (which == "office" && !OfficeFolderStep) return View;
            string p = WizardFolderCheck.Clean(path);
            FolderCheck result;
            int run;
            ProjectDraft draft;
            lock (_sync)
            {
                if (_stage != WizardStage.Folders || IsBusy) return BuildView();
                draft = Editor;
                // A project folder needs an open editor and an office folder needs the list,
                // otherwise the pick is ignored.
                if ((which == "project") != (draft != null)) return BuildView();
                // The picked path is stored before the check, so the box shows it at once.
                if (draft == null) { _draftOffice = p; _officeErrorKey = ""; }
                else { draft.Folder = p; _projectErrorKey = ""; }
                _foldersChecking = true;
                run = ++_folderRun;
            }
            Publish();
            result = (await CheckAllAsync(new[] { p }, firstIsProject: which == "project").ConfigureAwait(false))[0];
            lock (_sync)
            {
                // An overtaken run drops its result and leaves the busy flag to the newer run.
                if (run != _folderRun) return BuildView();
                _foldersChecking = false;
                if (_stage != WizardStage.Folders) return BuildView();
                // The office folder is optional; the project folder is required.
                if (draft == null) _officeErrorKey = ErrorFor(result, required: false);
                else
                {
                    _projectErrorKey = ErrorFor(result, required: true);
                    // A usable folder names an unnamed project after itself.
                    if (result == FolderCheck.Ok && draft.Name.Trim().Length == 0)
                        draft.Name = ProjectRegistry.FolderLeaf(p);
                }
            }
            return Publish();
        }

        // Keeps what the host's boxes hold without checking anything.
        public void ProjectDrafts(string name, string folder, string team, string office = null)
        {
            lock (_sync)
            {
                // Ignored off the folder step or while busy, so a running check's draft is not
                // changed.
                if (_stage != WizardStage.Folders || IsBusy) return;
                ProjectDraft draft = Editor;
                // The editor takes name, folder and team; the office box is kept only while the
                // list shows.
                if (draft != null) { Fill(draft, name, folder, team); return; }
                if (office != null) _draftOffice = WizardFolderCheck.Clean(office);
            }
        }

        // The folder box's current text, for the host's picker.
        public string FolderDraft(string which)
        {
            lock (_sync)
            {
                // The office draft is returned whatever the stage.
                if (which == "office") return _draftOffice;
                if (_stage != WizardStage.Folders) return "";
                return Editor?.Folder ?? "";
            }
        }

        // With a deadline, so a slow or unreachable folder cannot freeze the
        // wizard. A check still running at the deadline reads as TimedOut.
        private async Task<FolderCheck[]> CheckAllAsync(string[] paths, bool firstIsProject)
        {
            // Each path gets a task: a refused shape is answered at once, anything else is checked
            // on the thread pool.
            var tasks = new Task<FolderCheck>[paths.Length];
            for (int i = 0; i < paths.Length; i++)
            {
                string path = paths[i];
                FolderCheck shaped = WizardFolderCheck.Shape(path);
                // Only a project folder refuses a drive root.
                if (shaped == FolderCheck.DriveRoot && !(i == 0 && firstIsProject)) shaped = FolderCheck.Ok;
                if (shaped != FolderCheck.Ok) tasks[i] = Task.FromResult(shaped);   // no I/O for a shape we refuse outright
                else tasks[i] = Task.Run(() => Check(path));
            }
            Task all = Task.WhenAll(tasks);
            // Waits for all checks or the deadline, whichever comes first; late checks are not
            // cancelled.
            try { await Task.WhenAny(all, Task.Delay(FolderCheckTimeout)).ConfigureAwait(false); }
            catch (Exception) { }   // a path can fault; the per-task state below reports it
            var done = new FolderCheck[paths.Length];
            for (int i = 0; i < tasks.Length; i++)
                done[i] = tasks[i].Status == TaskStatus.RanToCompletion ? tasks[i].Result
                        : tasks[i].IsCompleted ? FolderCheck.NotFound : FolderCheck.TimedOut;
            return done;
        }

        private FolderCheck Check(string p)
        {
            // The service's check when there is one, the static check otherwise; a throw reads as
            // NotFound.
            try { return _folders != null ? _folders.Check(p) : WizardFolderCheck.Check(p); }
            catch (Exception) { return FolderCheck.NotFound; }
        }

        // Only a required folder must be given; an optional one may stay empty.
        private static string ErrorFor(FolderCheck c, bool required)
        {
            // Ok, and any value not listed here, give no error.
            switch (c)
            {
                case FolderCheck.Empty:
                    return required ? "solrivel.wizard.folders.required" : "";
                case FolderCheck.NotFound: return "solrivel.wizard.folders.notFound";
                case FolderCheck.NoAccess: return "solrivel.wizard.folders.noAccess";
                case FolderCheck.TimedOut: return "solrivel.wizard.folders.timedOut";
                case FolderCheck.Incomplete: return "solrivel.wizard.folders.incomplete";
                case FolderCheck.DriveRoot: return "solrivel.wizard.folders.driveRoot";
            }
            return "";
        }

        // The closing screen's documents line for the project just glanced.
        // Silent when nothing was glanced.
        private void AddFound(WizardView v)
        {
            FolderGlanceResult f = _found;
            // Nothing is shown without a glance or without a project name.
            if (f == null || _projectName.Length == 0) return;
            string count = f.Documents.ToString(CultureInfo.InvariantCulture);
            if (f.Documents == 0) { v.Lines.Add(WizardText.Body(L.T("solrivel.wizard.connected.found.none"))); return; }
            // A truncated count is shown with the "more" wording.
            if (f.Truncated)
                v.Lines.Add(WizardText.Line("body", CardSegment.T(L.T("solrivel.wizard.connected.found.more")), CardSegment.V(count),
                                            CardSegment.T(" " + L.T("solrivel.wizard.connected.found.b"))));
            else if (f.Documents == 1)
                v.Lines.Add(WizardText.Body(L.T("solrivel.wizard.connected.found.one")));
            else
                v.Lines.Add(WizardText.Line("body", CardSegment.T(L.T("solrivel.wizard.connected.found.a") + " "),
                                            CardSegment.V(count), CardSegment.T(" " + L.T("solrivel.wizard.connected.found.b"))));
            if (f.LatestName.Length > 0)
                v.Lines.Add(WizardText.Line("body", CardSegment.T(L.T("solrivel.wizard.connected.found.latest") + " "),
                                            CardSegment.V(f.LatestName),
                                            CardSegment.T(", " + L.T("solrivel.wizard.connected.found.date") + " "),
                                            CardSegment.V(f.LatestUtc.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)),
                                            CardSegment.T(".")));
        }

        private void BuildFolders(WizardView v)
        {
            ProjectDraft draft = Editor;
            // The editor shows when Editor returns a draft, otherwise the list.
            if (draft != null) { BuildProjectEditor(v, draft, _foldersChecking); return; }
            BuildProjectList(v, _foldersChecking);
        }

        private void BuildProjectEditor(WizardView v, ProjectDraft draft, bool busy)
        {
            // With no projects, the editor uses the first-time title and body.
            bool first = Projects.Count == 0;
            v.Title = Title(L.T(first ? "solrivel.wizard.folders.title"
                                : draft.Id.Length == 0 ? "solrivel.wizard.projects.new.title" : "solrivel.wizard.projects.edit.title"));
            if (first) v.Lines.Add(WizardText.Body(L.T("solrivel.wizard.folders.body")));
            if (busy) v.Lines.Add(WizardText.Line("busy-note", CardSegment.T(L.T("solrivel.wizard.folders.checking"))));
            v.NameBox = new WizardTextBox
            {
                Id = "name",
                LabelHe = L.T("solrivel.wizard.projects.name.label"),
                HintHe = L.T("solrivel.wizard.projects.name.hint"),
                Value = draft.Name,
                Locked = busy
            };
            v.Folders.Add(new WizardFolderField
            {
                Id = "project",
                LabelHe = L.T("solrivel.wizard.folders.project.label"),
                HintHe = L.T("solrivel.wizard.folders.project.hint"),
                Value = draft.Folder,
                Error = _projectErrorKey.Length > 0 ? L.T(_projectErrorKey) : "",
                Required = true,
                Locked = busy,
                Pick = WizardText.Button("wizard.pickFolder", "solrivel.wizard.btn.pickFolder", "picker", busy, "project", "field")
            });
            v.TeamBox = new WizardTextBox
            {
                Id = "team",
                LabelHe = L.T("solrivel.wizard.projects.team.label"),
                OptionalHe = L.T("solrivel.wizard.folders.optional"),
                HintHe = L.T("solrivel.wizard.projects.team.hint"),
                PlaceholderHe = L.T("solrivel.wizard.projects.team.placeholder"),
                Value = draft.Team,
                Error = _teamErrorKey.Length > 0 ? L.T(_teamErrorKey) + "\n" + _teamBad : "",
                Multiline = true,
                Locked = busy
            };
            v.Buttons.Add(Primary(WizardVerbs.SaveProject, "solrivel.wizard.btn.saveProject", busy));
        }

        private void BuildProjectList(WizardView v, bool busy)
        {
            v.Title = Title(L.T("solrivel.wizard.projects.title"));
            v.Lines.Add(WizardText.Body(L.T("solrivel.wizard.projects.body")));
            if (busy) v.Lines.Add(WizardText.Line("busy-note", CardSegment.T(L.T("solrivel.wizard.folders.checking"))));
            foreach (KnownProject p in Projects)
            {
                // The row asking about removal offers confirm and keep instead of edit and remove.
                bool asking = p.Id == _removeId;
                var row = new WizardProjectRow
                {
                    Id = p.Id,
                    Name = ProjectRegistry.DisplayName(p),
                    Folder = p.Folder,
                    TeamHe = p.Team.Count == 0
                        ? L.T("solrivel.wizard.projects.team.none")
                        : L.T("solrivel.wizard.projects.team.count") + " " + p.Team.Count.ToString(CultureInfo.InvariantCulture)
                };
                if (asking)
                {
                    row.AskHe = L.T("solrivel.wizard.projects.remove.ask");
                    row.Buttons.Add(RowButton(WizardVerbs.ConfirmRemove, "solrivel.wizard.btn.confirmRemove", p.Id, busy));
                    row.Buttons.Add(RowButton(WizardVerbs.KeepProject, "solrivel.wizard.btn.keepProject", p.Id, busy));
                }
                else
                {
                    row.Buttons.Add(RowButton(WizardVerbs.EditProject, "solrivel.wizard.btn.editProject", p.Id, busy));
                    row.Buttons.Add(RowButton(WizardVerbs.RemoveProject, "solrivel.wizard.btn.removeProject", p.Id, busy));
                }
                v.Projects.Add(row);
            }
            // The office folder field appears only while the static switch is on.
            if (OfficeFolderStep)
            {
                v.Folders.Add(new WizardFolderField
                {
                    Id = "office",
                    LabelHe = L.T("solrivel.wizard.folders.office.label"),
                    OptionalHe = L.T("solrivel.wizard.folders.optional"),
                    HintHe = L.T("solrivel.wizard.folders.office.hint"),
                    Value = _draftOffice,
                    Error = _officeErrorKey.Length > 0 ? L.T(_officeErrorKey) : "",
                    Required = false,
                    Locked = busy,
                    Pick = WizardText.Button("wizard.pickFolder", "solrivel.wizard.btn.pickFolder", "picker", busy, "office", "field"),
                    Later = _foldersFromSettings ? null : WizardText.Button(WizardVerbs.FoldersLater, "solrivel.wizard.btn.later", "link", busy, "", "field")
                });
            }
            v.Buttons.Add(Primary(WizardVerbs.SaveFolders, "solrivel.wizard.btn.continue", busy));
            v.Buttons.Add(Secondary(WizardVerbs.AddProject, "solrivel.wizard.btn.addProject", "", busy));
        }

        private static WizardButton RowButton(string verb, string labelKey, string id, bool busy)
        {
            return WizardText.Button(verb, labelKey, "link", busy, id, "field");
        }

        // ------------------------------------------------------------------ nested types

        private sealed class Outcome<T>
        {
            /// <summary>
            /// Filled by CallAsync: the result, or a time-out, a cancellation or an error.
            /// </summary>
            public Result<T> Result;
            public bool TimedOut;
            public bool Cancelled;
            public Exception Error;
        }

        private sealed class LinkState
        {
            /// <summary>
            /// True while the user's own name differs from the folder-derived one.
            /// </summary>
            public bool NameTouched;
            public bool Done;
            /// <summary>
            /// Defaults to a non-null identity so BuildLink can read it even with no link state.
            /// </summary>
            public ModelIdentity Model = new ModelIdentity();
            public string Folder = "";
            public string Name = "";
            public string ErrorKey = "";
            public string DoneName = "";
        }

        private sealed class ProjectDraft
        {
            /// <summary>
            /// An empty id is a project not yet saved; the editor uses it to choose the new-project
            /// title.
            /// </summary>
            public string Id = "";
            public string Name = "";
            public string Folder = "";
            public string Team = "";
        }
    }
}
