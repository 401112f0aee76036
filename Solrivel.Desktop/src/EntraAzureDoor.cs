/*
 * Connects the Azure door interface to the desktop's Microsoft sign-in and Azure provisioning.
 * SignIn checks that the sign-in is configured, runs it against the window handle fetched at call
 * time, and reduces its result to a status. Provision lists the subscriptions, has the person pick
 * one with the last saved one offered first, builds a plan, and executes it only when the plan is
 * ready, passing progress back. It then turns the outcome into an engine configuration or a
 * status. Both steps use the same EntraAuth instance, so the user details Provision records are
 * whatever that instance holds after the sign-in.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Setup;
using EvleDor.Core.Ai.Wizard;
using EvleDor.Core.Contracts;

namespace Solrivel.Desktop
{
    /// <summary>
    /// The wizard's Azure door on the desktop: the Microsoft sign-in through
    /// <see cref="EntraAuth"/>, then <see cref="AzureProvisioner"/> sets up the office's Azure
    /// OpenAI engine in the subscription the person confirms.
    /// </summary>
    internal sealed class EntraAzureDoor : IAzureDoor
    {
        private readonly EntraAuth _auth;
        private readonly AzureProvisioner _provisioner;
        private readonly ISubscriptionChooser _chooser;
        private readonly Func<nint> _window;

        public EntraAzureDoor(EntraAuth auth, AzureProvisioner provisioner, ISubscriptionChooser chooser, Func<nint> window)
        {
            _auth = auth;
            _provisioner = provisioner;
            _chooser = chooser;
            _window = window;
        }

        public async Task<AzureSignInResult> SignIn(CancellationToken ct)
        {
            // When the sign-in is not configured, it returns NotAvailable at once and no sign-in
            // window is opened.
            if (!_auth.IsConfigured) return AzureSignInResult.Of(AzureSignInStatus.NotAvailable);
            Result<string> r = await _auth.SignIn(_window(), ct).ConfigureAwait(false);
            if (r.Ok) return AzureSignInResult.Of(AzureSignInStatus.Ok);
            // Only the cancelled and blocked codes have their own status; any other error code, or
            // none, becomes Failed.
            switch (r.ErrorCode)
            {
                case EntraAuth.CancelledCode: return AzureSignInResult.Of(AzureSignInStatus.Cancelled);
                case EntraAuth.BlockedCode: return AzureSignInResult.Of(AzureSignInStatus.Blocked);
                default: return AzureSignInResult.Of(AzureSignInStatus.Failed);
            }
        }

        public async Task<AzureProvisionResult> Provision(Action<AzureProgress> onProgress, CancellationToken ct)
        {
            var subscriptions = await _provisioner.ListSubscriptions(ct).ConfigureAwait(false);
            // A failed listing and an empty list give the same bare Failed result, with no failure
            // kind set.
            if (!subscriptions.Ok || subscriptions.Value.Count == 0)
                return new AzureProvisionResult { Status = AzureProvisionStatus.Failed };
            // The last setup's subscription is offered first; the person confirms where the paid
            // resources go, and a cancelled choice takes the wizard back to its door.
            AzureSetupState saved = AzureSetupStore.Load();
            ArmSubscription chosen = await SubscriptionChoice.Pick(
                subscriptions.Value, saved.SubscriptionId, _chooser, ct).ConfigureAwait(false);
            // The choice surfaces as an exception here, not as a result status, so it unwinds
            // through the caller's await.
            if (chosen == null) throw new OperationCanceledException();

            // The account fields come from the shared auth object, so they reflect the account
            // signed in through SignIn.
            var state = new AzureSetupState
            {
                SubscriptionId = chosen.SubscriptionId, SubscriptionName = SubscriptionChoice.Label(chosen),
                TenantId = chosen.TenantId, UserObjectId = _auth.UserObjectId,
                UserName = _auth.UserName, UserEmail = _auth.UserName,
            };
            SetupOutcome outcome = await _provisioner.BuildPlan(state, ct).ConfigureAwait(false);
            // Execute runs only for PlanReady. Any other plan status, such as NeedsAdmin, goes
            // straight to the switch below without provisioning anything.
            if (outcome.Status == SetupStatus.PlanReady)
            {
                // Each progress event's Id and State are copied into an AzureProgress and handed
                // to onProgress.
                outcome = await _provisioner.Execute(outcome.State,
                    e => onProgress(new AzureProgress { Id = e.Id, State = e.State }), ct).ConfigureAwait(false);
            }
            switch (outcome.Status)
            {
                case SetupStatus.Done:
                    // The endpoint, deployment and model come from the executed outcome's state,
                    // while the subscription name comes from the local state built before the
                    // plan.
                    return new AzureProvisionResult
                    {
                        Status = AzureProvisionStatus.Ok, SubscriptionName = state.SubscriptionName,
                        Config = new EngineConfig
                        {
                            Engine = EngineKind.Azure, Endpoint = outcome.State.Endpoint,
                            Deployment = outcome.State.DeploymentName, ModelId = outcome.State.ModelName,
                            Mode = EngineMode.Full, Auth = EngineAuth.MicrosoftSignIn,
                        },
                    };
                case SetupStatus.NeedsAdmin:
                    return new AzureProvisionResult { Status = AzureProvisionStatus.NeedsAdmin, SubscriptionName = state.SubscriptionName };
                // Every other status reaching here, from either the plan or the execution, is
                // reported as Failed, with its kind worked out from the outcome.
                default:
                    return new AzureProvisionResult { Status = AzureProvisionStatus.Failed, FailureKind = AzureDoorText.KindFor(outcome) };
            }
        }

        public string AdminConsentLink()
        {
            return AzureDoorText.ConsentLink(_auth.ClientId);
        }
    }
}
