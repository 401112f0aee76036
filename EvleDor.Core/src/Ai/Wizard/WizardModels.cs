using System;
using System.Collections.Generic;
using System.Linq;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Config;
using EvleDor.Core.Contracts;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Wizard
{
    /// <summary>
    /// Registry-backed links. Every public method catches all exceptions and reports failure as an
    /// empty list or false, so the wizard never throws on disk trouble.
    /// </summary>
    public sealed class RegistryWizardModelLinks : IWizardModelLinks
    {
        public IReadOnlyList<KnownProject> Projects()
        {
            // A registry that cannot be read looks the same as one with no projects, so the folder
            // picker still opens.
            try { return ProjectRegistry.List(); }
            catch (Exception) { return new List<KnownProject>(); }
        }

        public bool CreateAndLink(ModelIdentity model, string folder, string name)
        {
            try
            {
                // This check must run before TouchNamed. Afterwards the folder is always known,
                // and a failed link could no longer tell a new entry from one the user already
                // had.
                bool wasKnown = ProjectRegistry.List().Any(p => ProjectRegistry.Same(p.Folder, folder));
                // The folder is registered before the link is written. The rollback below then
                // removes it only when this call added it.
                ProjectRegistry.TouchNamed(folder, name);
                if (ModelLinks.Link(model, folder)) return true;
                // Roll back a brand-new entry if the link write failed (disk full,
                // permission) -- otherwise the Dashboard would offer a folder.
                if (!wasKnown) ProjectRegistry.Forget(folder);
                // An entry that existed before this call is left in place, possibly with its name
                // or use time changed by TouchNamed.
                return false;
            }
            catch (Exception) { return false; }
        }

        public bool LinkExisting(ModelIdentity model, string folder)
        {
            try
            {
                // The link is written first. A folder whose link failed is therefore never moved
                // up the registry's recent list.
                if (!ModelLinks.Link(model, folder)) return false;
                ProjectRegistry.Touch(folder);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>In-memory drive for tests. Records calls; no disk.</summary>
    public sealed class MemoryWizardModelLinks : IWizardModelLinks
    {
        /// <summary>
        /// Set this to false to make both link calls fail without recording anything. The project
        /// and link lists stay unchanged.
        /// </summary>
        public bool Ok { get; set; } = true;
        public List<KnownProject> Known { get; } = new List<KnownProject>();
        public List<KeyValuePair<string, string>> Links { get; } =
            new List<KeyValuePair<string, string>>(); // (modelId, folder)

        public IReadOnlyList<KnownProject> Projects() { return Known; }

        public bool CreateAndLink(ModelIdentity model, string folder, string name)
        {
            if (!Ok) return false;
            // This mirrors the registry: the same folder is never listed twice, and the newest
            // entry goes to the front. It uses the same path comparison as the real registry.
            Known.RemoveAll(p => ProjectRegistry.Same(p.Folder, folder));
            Known.Insert(0, new KnownProject
            {
                Folder = folder, Name = name, LastUsedUtc = DateTimeOffset.UtcNow
            });
            // Links are only appended, never de-duplicated. Linking one model twice leaves two
            // entries for tests to count.
            Links.Add(new KeyValuePair<string, string>(model.Id, folder));
            return true;
        }

        public bool LinkExisting(ModelIdentity model, string folder)
        {
            if (!Ok) return false;
            Links.Add(new KeyValuePair<string, string>(model.Id, folder));
            return true;
        }
    }

    /// <summary>How the window must open. The stage is derived from this, not the
    /// other way round, so two reasons can never race to the same screen.</summary>
    public sealed class WizardOpenOptions
    {
        public WizardOpenReason Reason { get; set; }      // why we launched
        public bool FromRevit { get; set; }               // came here from inside Revit
        public string ProjectName { get; set; } = "";     // proposed default name
        public string ProjectFolder { get; set; } = "";   // proposed default folder
        /// <summary>The open model -- set when the client edits or reauths it
        /// in place rather than opening to add one. Optional.</summary>
        public ModelIdentity Model { get; set; }

        /// <summary>Parse the host's wire reason. Anything unknown is None.</summary>
        public static WizardOpenReason ReasonFromWire(string wire)
        {
            // The match is exact and ordinal. Changes in case, whitespace or null all fall to
            // None.
            switch (wire)
            {
                case "settings": return WizardOpenReason.Settings;
                case "key_rejected": return WizardOpenReason.KeyRejected;
                case "quota": return WizardOpenReason.Quota;
                case "model_gone": return WizardOpenReason.ModelGone;
                default: return WizardOpenReason.None;
            }
        }

        /// <summary>The folder's own name as its default project name: the last
        /// path segment, trimmed, capped at 80 (the registry's letter cap) so an
        /// odd stamp can never poison the project list. Empty input -> "".</summary>
        public static string ProjectNameFromFolder(string folder)
        {
            // Trailing separators are removed first so "C:\Jobs\Tower\" yields "Tower" instead of
            // an empty leaf. Both slash kinds are accepted.
            string t = (folder ?? "").Trim().TrimEnd('\\', '/');
            if (t.Length == 0) return "";
            // This takes whichever separator comes last. That handles mixed paths like
            // "C:\Jobs/Tower".
            int i = Math.Max(t.LastIndexOf('\\'), t.LastIndexOf('/'));
            string leaf = (i >= 0 ? t.Substring(i + 1) : t).Trim();
            // "C:\" trims to "C:", which has no separator, so the leaf would be the drive itself.
            if (leaf.EndsWith(":", StringComparison.Ordinal)) return ""; // drive root
            // Example: a 95-letter leaf keeps its first 80 letters. A leaf of 80 letters or fewer
            // is returned whole.
            return leaf.Length <= 80 ? leaf : leaf.Substring(0, 80);
        }
    }

    /// <summary>No hands to lift this time. The picker then only LISTS.</summary>
    public sealed class NoModelAdvice : IWizardModelAdvice
    {
        public IReadOnlyList<ModelInfo> ChatModels(EngineKind engine, IReadOnlyList<ModelInfo> offered)
        {
            // The list is passed through unfiltered, so every offered model stays pickable.
            return offered;
        }
        /// <summary>
        /// No recommendation is made here. Preselect then falls back to the first verified model,
        /// or the first offered one.
        /// </summary>
        public string Recommended(EngineKind engine, IReadOnlyList<ModelInfo> offered) { return ""; }
    }

    /// <summary>Which offered model to tick first. Pure, no engine details. The
    /// picker asks for THIS one, not blindly for usable[0], because usable[0] can be
    /// a model the engine lists but cannot TALK with.
    ///   1. the engine's own pick, when the user's plan still offers it;
    ///   2. else the first verified model;
    ///   3. else the first offered model;
    ///   an empty list picks nothing.</summary>
    public static class WizardModelPick
    {
        public static string Preselect(string recommended, IReadOnlyList<ModelInfo> usable)
        {
            // A null list is treated as empty, so the picker never indexes into it.
            if (usable == null || usable.Count == 0) return "";
            // The engine's pick is used only if it is still in the usable list. A recommendation
            // for a model the plan no longer offers is ignored.
            if (!string.IsNullOrEmpty(recommended)
                && usable.Any(m => m.Id == recommended))
                return recommended;
            string chat = usable.Where(m => m.Verified).Select(m => m.Id).FirstOrDefault();
            // Example: usable = [a (unverified), b (verified)] with no recommendation gives "b".
            // With none verified it gives "a".
            return string.IsNullOrEmpty(chat ?? "") ? usable[0].Id : chat;
        }
    }

    /// <summary>The Host's own acceptance sequence, available on every platform and in
    /// tests: save the engine settings without a key and stop. The engine never runs
    /// here.</summary>
    public sealed class StoreKeylessSave : IKeylessEngineSave
    {
        private readonly IEngineStore _store;
        /// <summary>
        /// The store is required up front. Without it every save would fail later, away from where
        /// it was wired.
        /// </summary>
        public StoreKeylessSave(IEngineStore store) { _store = store ?? throw new ArgumentNullException("store"); }

        public Result<Unit> SaveKeyless(EngineConfig config)
        {
            // A null config returns a failure result rather than throwing, so callers handle both
            // cases through the same Result.
            if (config == null) return Result.Failure("engine.no_engine");
            // The key never travels with the call, so it is never replaced here.
            return _store.Save(AsSignIn(config), "");
        }

        /// <summary>The same desired state as a Microsoft sign-in, i.e. the key-less
        /// shape every wizard save test pins for intro, Folders and door continues.</summary>
        public static EngineConfig AsSignIn(EngineConfig c)
        {
            // This copies a fixed list of fields and forces MicrosoftSignIn auth. Any field added
            // to EngineConfig is dropped here unless it is listed.
            return new EngineConfig
            {
                Engine = c.Engine, ModelId = c.ModelId, Endpoint = c.Endpoint,
                Deployment = c.Deployment, ApiVersion = c.ApiVersion, Mode = c.Mode,
                FitScore = c.FitScore, VerifiedUtc = c.VerifiedUtc,
                GeminiPaidTick = c.GeminiPaidTick,
                Auth = EngineAuth.MicrosoftSignIn
            };
        }
    }

    /// <summary>The acceptance card's "what will you use this for?" source: the
    /// SAME catalog list + task-fit wording the Chat picker shows, filtered to
    /// models the engine both lists and can talk with (on Azure a saved,
    /// schedule-checked deployment is talkable by definition), clamped into the
    /// client's chip window -- never a second list of names.</summary>
    public sealed class RecommendationsModelAdvice : IWizardModelAdvice
    {
        private readonly IModelRecommendations _rec;
        public RecommendationsModelAdvice(IModelRecommendations rec)
        {
            // As with the store above, a missing source fails at construction.
            _rec = rec ?? throw new ArgumentNullException("rec");
        }

        /// <summary>Light the hands when the live engine has them; empty otherwise.</summary>
        public static IWizardModelAdvice For(IEngineSetup setup)
        {
            // The engine setup is tested at run time. Engines without recommendations get the
            // pass-through advice, never a null advisor.
            return setup is IModelRecommendations r
                ? (IWizardModelAdvice)new RecommendationsModelAdvice(r)
                : new NoModelAdvice();
        }

        public IReadOnlyList<ModelInfo> ChatModels(EngineKind engine, IReadOnlyList<ModelInfo> offered)
        {
            // Null yields an empty array so callers can enumerate it without a null check.
            if (offered == null) return new ModelInfo[0];
            // Azure owns the identity of its talkable set: the offered list IS the
            // clicked, schedule-checked deployment, whatever the live availability
            // catalog compiled in -- filtering it through the provider catalog
            // hollowed the offer to nothing for any deployment the catalog did not
            // know by name. Hand-on-FIT: exactly what was offered, never a hollow
            // list. Every other engine stays unchanged.
            return engine == EngineKind.Azure
                ? offered
                : _rec.ChatAndTools(engine, offered);
        }

        public string Recommended(EngineKind engine, IReadOnlyList<ModelInfo> offered)
        {
            // An empty offer gives no pick, and PickDefault is never called on it.
            if (offered == null || offered.Count == 0) return "";
            // A null pick from the recommendations becomes "", which Preselect treats as "no
            // recommendation".
            return _rec.PickDefault(engine, offered)?.Id ?? "";
        }
    }

    /// <summary>Integration ledger: the state CODES the
    /// browser host must speak, pinned once here. One direction changes one side,
    /// never both. Existing wire text is kept verbatim -- "paste_key", "azure_*",
    /// "transparency", "fit_*", "check_config" -- only the gaps are named.</summary>
    public static class WizardWire
    {
        public const string PasteKey = "paste_key";
        public const string Checking = "checking";
        public const string ChooseEngine = "choose_engine";
        public const string Azure = "azure";
        public const string AzureEndpoint = "azure_endpoint";
        public const string AzureDeployment = "azure_deployment";
        public const string KeyFailed = "key_failed";
        public const string PickModel = "pick_model";
        public const string Transparency = "transparency";
        public const string FitRunning = "fit_running";
        public const string FitResult = "fit_result";
        public const string SaveFailed = "save_failed";
        public const string Connected = "connected";
        public const string AzureWorking = "azure_working";
        public const string AzureAdmin = "azure_admin";
        public const string AzureFailed = "azure_failed";
        public const string Settings = "settings";
        /// <summary>Intro stage: first run, the
        /// warm browser setup screen, the compact one-door page and the
        /// Microsoft door. One code for all -- the sideways page only refines
        /// what choose_engine already names.</summary>
        public const string Intro = "intro";
        /// <summary>Folders stage: the first-run project folder pick plus the
        /// renamed Model folder sub-view reached from Chat.</summary>
        public const string Folders = "folders";
        /// <summary>Selection-led Chat: ask which model before
        /// any schedule reads. The LAST state by ordinal so adding it shifts
        /// nothing on the wire -- ToWire takes names, never cast numbers.</summary>
        public const string LinkModel = "link_model";

        /// <summary>
        /// Each stage maps by enum name, so reordering WizardStage never changes the wire text.
        /// </summary>
        public static string ToWire(WizardStage s)
        {
            switch (s)
            {
                case WizardStage.PasteKey: return PasteKey;
                case WizardStage.Checking: return Checking;
                case WizardStage.ChooseEngine: return ChooseEngine;
                case WizardStage.AzureDoor: return Azure;
                case WizardStage.AzureEndpoint: return AzureEndpoint;
                case WizardStage.AzureDeployment: return AzureDeployment;
                case WizardStage.KeyFailed: return KeyFailed;
                case WizardStage.PickModel: return PickModel;
                case WizardStage.Transparency: return Transparency;
                case WizardStage.FitRunning: return FitRunning;
                case WizardStage.FitResult: return FitResult;
                case WizardStage.SaveFailed: return SaveFailed;
                case WizardStage.Connected: return Connected;
                case WizardStage.AzureWorking: return AzureWorking;
                case WizardStage.AzureAdmin: return AzureAdmin;
                case WizardStage.AzureFailed: return AzureFailed;
                case WizardStage.Settings: return Settings;
                case WizardStage.Intro: return Intro;
                case WizardStage.Folders: return Folders;
                case WizardStage.LinkModel: return LinkModel;
                // An unlisted stage falls back to the first wizard page instead of sending an
                // unknown code.
                default: return PasteKey;
            }
        }

        /// <summary>Map a host code back. Unknown -> PasteKey, false, and the
        /// caller must not open the browser host (safe default).</summary>
        public static bool TryParse(string wire, out WizardStage stage)
        {
            // Only the stages listed here parse back. Any other code returns false with
            // PasteKey.
            switch (wire)
            {
                case PasteKey: stage = WizardStage.PasteKey; return true;
                case Checking: stage = WizardStage.Checking; return true;
                case ChooseEngine: stage = WizardStage.ChooseEngine; return true;
                case Azure: stage = WizardStage.AzureDoor; return true;
                case AzureEndpoint: stage = WizardStage.AzureEndpoint; return true;
                case AzureDeployment: stage = WizardStage.AzureDeployment; return true;
                case KeyFailed: stage = WizardStage.KeyFailed; return true;
                case PickModel: stage = WizardStage.PickModel; return true;
                case Transparency: stage = WizardStage.Transparency; return true;
                case FitRunning: stage = WizardStage.FitRunning; return true;
                case FitResult: stage = WizardStage.FitResult; return true;
                case SaveFailed: stage = WizardStage.SaveFailed; return true;
                case Connected: stage = WizardStage.Connected; return true;
                case Folders: stage = WizardStage.Folders; return true;
                case AzureWorking: stage = WizardStage.AzureWorking; return true;
                case AzureAdmin: stage = WizardStage.AzureAdmin; return true;
                case AzureFailed: stage = WizardStage.AzureFailed; return true;
                case Settings: stage = WizardStage.Settings; return true;
                case Intro: stage = WizardStage.Intro; return true;
                case LinkModel: stage = WizardStage.LinkModel; return true;
                default: stage = WizardStage.PasteKey; return false;
            }
        }

        public static string ToWire(EngineKind e)
        {
            switch (e)
            {
                // Azure reuses the Azure stage code, "azure". EngineFromWire below relies on that
                // same constant, so both sides stay in step.
                case EngineKind.Azure: return Azure; // one code per engine:
                case EngineKind.Anthropic: return "anthropic"; // never "azureopenai"
                case EngineKind.OpenAi: return "openai";
                case EngineKind.Gemini: return "gemini";
                default: return "none";
            }
        }

        /// <summary>
        /// This is the inverse of ToWire(EngineKind). Unknown or null text, including "none", gives
        /// EngineKind.None.
        /// </summary>
        public static EngineKind EngineFromWire(string wire)
        {
            switch (wire)
            {
                case Azure: return EngineKind.Azure;
                case "anthropic": return EngineKind.Anthropic;
                case "openai": return EngineKind.OpenAi;
                case "gemini": return EngineKind.Gemini;
                default: return EngineKind.None;
            }
        }

        public static string ToWire(EngineMode m)
        {
            switch (m)
            {
                case EngineMode.Full: return "full";
                case EngineMode.Limited: return "limited";
                // Any mode other than Full or Limited is reported as not yet saved.
                default: return "not_saved";
            }
        }
    }

    /// <summary>Integration ledger: pure startup decision. Reopen the wizard
    /// EXACTLY when a live engine link can never have been proven, i.e. when the
    /// saved stage is one of the last two recovery screens (fit result, save
    /// failed) -- the host's finishing work (save, open Chat) was interrupted.
    /// A connected engine without a finished Folders step also reopens it. Any
    /// other state opens the main view. connectEngine (host arg) always wins.</summary>
    public static class WizardStart
    {
        /// <param name="foldersStore">Whether this Revit profile's FOLDERS store
        /// loads clean (first run -> new empty store). Default keeps the key-only
        /// rule for callers that never ask -- every existing pin.</param>
        public static WizardStartDecision Decide(WizardState saved, bool engineConnected,
            bool connectEngineArg, bool foldersStore = false)
        {
            // An explicit host request outranks every saved state, including a connected engine.
            if (connectEngineArg) return WizardStartDecision.Wizard;
            // Int49: key is the engine-link decision, but a user with a key and
            // NO saved Folder still needs the setup window to pick one.
            if (engineConnected && foldersStore
                && saved?.FoldersDone != true)
                return WizardStartDecision.Wizard;
            if (engineConnected) return WizardStartDecision.MainView;
            // With no saved progress and no engine, the wizard does not reopen at startup.
            if (saved == null) return WizardStartDecision.MainView; // fresh first run
            // These are literal codes, matching WizardWire.FitResult and SaveFailed. Changing
            // those constants without changing these strings silently stops the resume.
            if (saved.Stage == "fit_result" || saved.Stage == "save_failed")
                return WizardStartDecision.Wizard; // crashed mid save-step -> lands on the checkpoint
            return WizardStartDecision.MainView;
        }
    }
}
