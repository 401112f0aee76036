/*
 * Drives the setup wizard's Microsoft path from end to end. WizardPage receives messages, and
 * ProvisionerDoor signs in and runs the real AzureProvisioner against AzureManagementStandIn,
 * which records each resource it creates. The first test follows sign-in through provisioning,
 * then chats through the saved engine. The second shows that a tenant needing admin consent stops
 * at the admin stage with nothing created. The config path, engine hooks and sign-in registration
 * are process-wide, so the class is in ProcessStateCollection and Dispose resets each of them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Config;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Ai.Providers.Engines;
using EvleDor.Core.Ai.Setup;
using EvleDor.Core.Ai.Wizard;
using EvleDor.Core.Tests.Engines;
using Stubs.Azure;
using Xunit;

namespace EvleDor.Core.Tests.Wizard
{
    /// <summary>
    /// The Microsoft door over the real AzureProvisioner, with the sign-in and Azure
    /// management stand-ins, the data plane going on to the engine stand-in.
    /// </summary>
    [Collection(ProcessStateCollection.Name)]
    public class WizardAzureTests : IDisposable
    {
        private const string UserId = "5f2b1c3d-0000-4000-8000-000000000001";
        /// <summary>
        /// ClientId only has to agree between the consent link the test expects and the link the
        /// door builds.
        /// </summary>
        private const string ClientId = "0b6a6d35-1c5e-4f0e-9a55-7d1f7c2b3a10";

        private readonly TempDataRoot _root = new TempDataRoot();
        private readonly EngineStandIn _standIn = new EngineStandIn();
        private readonly AzureManagementStandIn _azure;

        public WizardAzureTests()
        {
            // Set before any config is read, so the saved engine lands in the temp root.
            OfficeAiConfig.PathOverride = Path.Combine(_root.Root, "office-ai-config.json");
            // Points the Azure data plane at _standIn's Azure base, so the deployment the run
            // creates can answer chat calls.
            _azure = new AzureManagementStandIn(new HttpClientTransport(), _standIn.BaseFor(EngineKind.Azure));
            // Gives the provisioner one subscription, where the caller is owner, and one model to
            // deploy, gpt-4o-mini in swedencentral.
            _azure.AddSubscription("11111111-2222-3333-4444-555555555555", "Office pay-as-you-go", "tenant-1", owner: true);
            _azure.AddModel("swedencentral", "gpt-4o-mini", "2025-04-14", "DataZoneStandard", 30);
        }

        public void Dispose()
        {
            // Every process-wide hook set in the constructor or in a test is cleared before the
            // temp folders go.
            EngineHooks.Default.BaseUrlFor = null;
            EngineSignIn.Register(null);
            OfficeAiConfig.PathOverride = "";
            _standIn.Dispose();
            _root.Dispose();
        }

        private WizardPage Open(SignInStandIn signIn)
        {
            WizardEngines engines = WizardEngines.CreateReal(null, signIn);
            // The (ms, ct) callback returns a completed task at once, so the provisioner never
            // actually waits.
            var door = new ProvisionerDoor(new AzureProvisioner(_azure, signIn, (ms, ct) => Task.CompletedTask), signIn);
            return WizardPage.Over(engines, door);
        }

        [Fact]
        public void SignInProvisionsAzureAndSavesAKeylessEngine()
        {
            using (WizardPage page = Open(new SignInStandIn(UserId, "dana@office.example")))
            {
                page.Send("wizard.start");
                // Choosing Microsoft moves to the "azure" stage. A successful sign-in and
                // provisioning then moves to "folders".
                Assert.Equal("azure", page.Send("wizard.microsoft").Stage());
                var done = page.Send("wizard.azureSignIn");
                Assert.Equal("folders", done.Stage());
            }

            // What the setup created, and the engine it left behind: no key, the new endpoint.
            Assert.Contains(_azure.Created, id => id.EndsWith("/deployments/solrivel-main", StringComparison.Ordinal));
            Assert.Contains(_azure.Created, id => id.Contains("/roleAssignments/"));
            Assert.Contains(_azure.Created, id => id.EndsWith("/budgets/solrivel-monthly", StringComparison.Ordinal));
            EngineConfig saved = new EngineStore(null).Load();
            Assert.Equal(EngineAuth.MicrosoftSignIn, saved.Auth);
            Assert.Equal(EngineKind.Azure, saved.Engine);
            Assert.Equal("solrivel-main", saved.Deployment);
            Assert.Equal("gpt-4o-mini", saved.ModelId);
            // The endpoint host is derived from the subscription id through AccountNameFor.
            Assert.Equal("https://" + AzureProvisioner.AccountNameFor("11111111-2222-3333-4444-555555555555") + ".openai.azure.com", saved.Endpoint);
            // Sign-in auth needs no key, so no key file is written.
            Assert.False(File.Exists(StoragePaths.EngineKeyFile));

            // The saved engine chats through the signed-in session.
            EngineHooks.Default.BaseUrlFor = _standIn.BaseFor;
            var provider = WizardEngines.CreateReal().Store.CreateProvider();
            Assert.True(provider.Ok, provider.ErrorCode);
            // .Result blocks on the call. The echoed reply proves the saved endpoint and
            // deployment were used.
            var reply = provider.Value.ChatWithTools(new[] { new ToolChatMessage { Role = "user", Content = "hello" } }, null).Result;
            Assert.Equal("You wrote: hello", reply.Value.Text);
        }

        [Fact]
        public void TenantNeedingAdminConsentGetsTheAdminMessage()
        {
            using (WizardPage page = Open(new SignInStandIn(UserId, "dana@office.example", adminConsentRequired: true)))
            {
                page.Send("wizard.start");
                page.Send("wizard.microsoft");
                // A sign-in that needs admin consent moves to the "azure_admin" stage instead of
                // provisioning.
                Assert.Equal("azure_admin", page.Send("wizard.azureSignIn").Stage());
                page.Send("wizard.copyAdminMessage");
                // Exactly one host action is expected: the copy command followed by the message
                // text, which carries the consent link for ClientId.
                string copied = Assert.Single(page.HostActionsOnce(1));
                Assert.StartsWith("wizard.copyAdminMessage ", copied);
                Assert.Contains(AzureDoorText.ConsentLink(ClientId), copied);
            }
            // Nothing was created and no engine file was saved, so the flow stopped before
            // provisioning.
            Assert.Empty(_azure.Created);
            Assert.False(File.Exists(StoragePaths.EngineFile));
        }

        /// <summary>
        /// The door as the desktop builds it over the provisioner: sign in, take the first
        /// subscription, plan, run, and hand back the keyless engine the run set up.
        /// </summary>
        private sealed class ProvisionerDoor : IAzureDoor
        {
            private readonly AzureProvisioner _provisioner;
            private readonly ITokenSource _tokens;

            public ProvisionerDoor(AzureProvisioner provisioner, ITokenSource tokens)
            {
                _provisioner = provisioner;
                _tokens = tokens;
            }

            public async Task<AzureSignInResult> SignIn(CancellationToken ct)
            {
                // A token for the management scope proves sign-in; on failure its Detail is
                // classified into a sign-in status.
                var token = await _tokens.GetToken(ArmClient.ArmScope, false, ct);
                return AzureSignInResult.Of(token.Ok ? AzureSignInStatus.Ok : AzureDoorText.ClassifySignIn(token.Detail));
            }

            public async Task<AzureProvisionResult> Provision(Action<AzureProgress> onProgress, CancellationToken ct)
            {
                var subscriptions = await _provisioner.ListSubscriptions(ct);
                // A failed listing or an empty one ends as Failed before any plan is built.
                if (!subscriptions.Ok || subscriptions.Value.Count == 0) { return new AzureProvisionResult { Status = AzureProvisionStatus.Failed }; }
                // Only the first subscription is used. The user fields are fixed to the test
                // account, and UserObjectId reuses UserId.
                var state = new AzureSetupState
                {
                    SubscriptionId = subscriptions.Value[0].SubscriptionId, SubscriptionName = subscriptions.Value[0].DisplayName,
                    UserObjectId = UserId, UserName = "Dana", UserEmail = "dana@office.example",
                };
                SetupOutcome outcome = await _provisioner.BuildPlan(state, ct);
                // Execute runs only on a ready plan. Any other plan outcome, such as NeedsAdmin,
                // goes straight to the switch below.
                if (outcome.Status == SetupStatus.PlanReady)
                {
                    // Each provisioning event is passed on as an AzureProgress with the same id
                    // and state.
                    outcome = await _provisioner.Execute(outcome.State, e => onProgress(new AzureProgress { Id = e.Id, State = e.State }), ct);
                }
                switch (outcome.Status)
                {
                    case SetupStatus.Done:
                        // The config is built from the run's final state and uses Microsoft
                        // sign-in, so it carries no key.
                        return new AzureProvisionResult
                        {
                            Status = AzureProvisionStatus.Ok, SubscriptionName = state.SubscriptionName,
                            Config = new EngineConfig
                            {
                                Engine = EngineKind.Azure, Endpoint = outcome.State.Endpoint, Deployment = outcome.State.DeploymentName,
                                ModelId = outcome.State.ModelName, Mode = EngineMode.Full, Auth = EngineAuth.MicrosoftSignIn,
                            },
                        };
                    case SetupStatus.NeedsAdmin:
                        return new AzureProvisionResult { Status = AzureProvisionStatus.NeedsAdmin, SubscriptionName = state.SubscriptionName };
                    // Any other status becomes Failed, and AzureDoorText.KindFor turns the outcome
                    // into the failure kind.
                    default:
                        return new AzureProvisionResult { Status = AzureProvisionStatus.Failed, FailureKind = AzureDoorText.KindFor(outcome) };
                }
            }

            public string AdminConsentLink() => AzureDoorText.ConsentLink(ClientId);
        }
    }
}
