using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Memory;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Frozen
{
    /// <summary>The local licensing check of a portfolio tool.</summary>
    public interface ILicenseStatus
    {
        LicenseState Read(string toolId);
    }

    /// <summary>Consent-only telemetry sink (solrivel_reco, unmet_intent).</summary>
    public interface ISolrivelTelemetry
    {
        void Reco(SolrivelRecoEvent e);
        void UnmetIntent(string toolId);
    }

    /// <summary>The UTC clock seam (tests use <see cref="FixedClock"/>).</summary>
    public interface IClock
    {
        DateTime UtcNow { get; }
    }

    /// <summary>The saved engine choice + its key, and the provider built from them.</summary>
    public interface IEngineStore
    {
        EngineConfig Load();
        Result<Unit> Save(EngineConfig config, string apiKey);
        Result<IToolChatProvider> CreateProvider();
    }

    /// <summary>The engine wizard's checks: key guess, key check, model list,
    /// fit test and the transparency card.</summary>
    public interface IEngineSetup
    {
        EngineKind GuessEngine(string apiKey, string endpoint);
        Task<Result<string>> CheckKey(EngineConfig config, string apiKey, CancellationToken ct);
        Task<Result<IReadOnlyList<ModelInfo>>> ListModels(EngineConfig config, string apiKey, CancellationToken ct);
        double EstimateFitCostUsd(EngineConfig config);
        Task<Result<FitResult>> RunFitTest(EngineConfig config, string apiKey, Action<int> onCaseDone, CancellationToken ct);
        EngineTransparency Transparency(EngineKind engine);
    }

    /// <summary>The chat-and-tools filter and default pick over an engine's offered models.</summary>
    public interface IModelRecommendations
    {
        IReadOnlyList<ModelInfo> ChatAndTools(EngineKind engine, IReadOnlyList<ModelInfo> offered);
        ModelInfo PickDefault(EngineKind engine, IReadOnlyList<ModelInfo> offered);
    }

    /// <summary>The Revit side the agent talks to: status, links, log, fix-text.</summary>
    public interface IRevitTools
    {
        Task<Result<string>> Status(CancellationToken ct);
        Task<Result<IReadOnlyList<LinkInfo>>> ScanLinks(CancellationToken ct);
        Task<Result<string>> ReadLog(int lines, CancellationToken ct);
        Task<Result<FixTextOutcome>> FixText(IReadOnlyList<string> paths, CancellationToken ct);
    }

    /// <summary>The portfolio tool catalog.</summary>
    public interface IToolCatalog
    {
        IReadOnlyList<ToolCatalogEntry> All { get; }
        ToolCatalogEntry Find(string toolId);
        ToolCatalogEntry ForAction(string actionId);
        ToolCatalogEntry ForFinding(string findingCode);
        string PurchaseUrlFor(string toolId, string src);
    }

    /// <summary>A project folder's memory: decisions, passage search,
    /// conversation log and the AGENTS.md block.</summary>
    public interface IProjectMemory
    {
        bool Reachable { get; }
        IDecisionStore Decisions { get; }
        IReadOnlyList<SearchHit> Search(string query, int maxPassages);
        void AppendConversation(string conversationId, ConversationEntry entry);
        AgentsMdBlock LoadAgentsMd();
        void AcceptAgentsMd();
    }

    /// <summary>The sales-card throttle (reco.json).</summary>
    public interface IRecoBudget
    {
        bool MayShowSalesCard(string toolId, string conversationId, bool userAsked);
        void NoteShown(string toolId, string conversationId);
        void NoteDismissed(string toolId);
        void NoteStop(string toolId);
    }

    /// <summary>What the pane needs from the app hosting it (Revit add-in or
    /// desktop). Optional extras are the I*Host interfaces in Ai.Pane.</summary>
    public interface IPaneHost
    {
        /// <summary>pane | desktop.</summary>
        string Surface { get; }
        string ModelFolder { get; }
        string Theme { get; }
        bool DesktopAppRunning { get; }
        IRevitTools Revit { get; }
        ILicenseStatus License { get; }
        ISolrivelTelemetry Telemetry { get; }
        IClock Clock { get; }
        IEngineStore Engines { get; }
        void OpenUrl(string url);
        void CopyToClipboard(string text);
        Result<Unit> OpenEngineSetup();
    }
}
