using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Config;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Wizard
{
    /// <summary>Which of an engine's offered models the wizard shows, and which one it recommends.</summary>
    public interface IWizardModelAdvice
    {
        IReadOnlyList<ModelInfo> ChatModels(EngineKind engine, IReadOnlyList<ModelInfo> offered);
        /// <summary>
        /// Empty when there is no recommendation.
        /// </summary>
        string Recommended(EngineKind engine, IReadOnlyList<ModelInfo> offered);
    }

    /// <summary>The project list and the model-to-folder links the wizard writes.</summary>
    public interface IWizardModelLinks
    {
        IReadOnlyList<KnownProject> Projects();
        bool CreateAndLink(ModelIdentity model, string folder, string name);
        bool LinkExisting(ModelIdentity model, string folder);
    }

    /// <summary>Saves an engine that has no key (Microsoft sign-in).</summary>
    public interface IKeylessEngineSave
    {
        Result<Unit> SaveKeyless(EngineConfig config);
    }

    /// <summary>The host's Azure door: Microsoft sign-in, then provisioning.</summary>
    public interface IAzureDoor
    {
        Task<AzureSignInResult> SignIn(CancellationToken ct);
        Task<AzureProvisionResult> Provision(Action<AzureProgress> onProgress, CancellationToken ct);
        string AdminConsentLink();
    }

    /// <summary>One provisioning step's state as reported to the wizard.</summary>
    public sealed class AzureProgress
    {
        public string Id { get; set; } = "";
        public string State { get; set; } = "";
    }

    /// <summary>The sign-in outcome of the Azure door.</summary>
    public sealed class AzureSignInResult
    {
        public AzureSignInStatus Status { get; set; }

        public static AzureSignInResult Of(AzureSignInStatus status)
            => new AzureSignInResult { Status = status };
    }

    /// <summary>The provisioning outcome of the Azure door.</summary>
    public sealed class AzureProvisionResult
    {
        public AzureProvisionStatus Status { get; set; }
        public string SubscriptionName { get; set; } = "";
        /// <summary>Failure kind for AzureDoorText.FailureBodyKey.</summary>
        public string FailureKind { get; set; } = "";
        /// <summary>The Azure engine that was set up; null unless Status is Ok.</summary>
        public EngineConfig Config { get; set; }
    }
}
