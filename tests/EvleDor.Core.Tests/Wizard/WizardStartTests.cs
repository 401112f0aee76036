using System;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Wizard;
using EvleDor.Core.Tests.Engines;
using Xunit;

namespace EvleDor.Core.Tests.Wizard
{
    /// <summary>Which page the desktop opens on, from the saved wizard state and engine.</summary>
    [Collection(ProcessStateCollection.Name)]
    public class WizardStartTests : IDisposable
    {
        private readonly TempDataRoot _root = new TempDataRoot();
        private readonly WizardEngines _engines = WizardEngines.CreateReal();

        public void Dispose() => _root.Dispose();

        // As the desktop's start page asks it, with the folders store in use.
        private WizardStartDecision Decide(bool connectEngine = false)
        {
            return WizardStart.Decide(new WizardStateFile().Load(), _engines.Store.Load() != null, connectEngine, true);
        }

        [Fact]
        public void WizardOpensForAnUnfinishedSetupOrWhenAsked()
        {
            Assert.Equal(WizardStartDecision.MainView, Decide());
            Assert.Equal(WizardStartDecision.Wizard, Decide(connectEngine: true));

            var state = new WizardState { Stage = WizardWire.FitResult, Engine = "anthropic" };
            Assert.True(new WizardStateFile().Save(state));
            Assert.Equal(WizardStartDecision.Wizard, Decide());
            state.Stage = WizardWire.PickModel;
            new WizardStateFile().Save(state);
            Assert.Equal(WizardStartDecision.MainView, Decide());

            Assert.True(_engines.Keyless.SaveKeyless(new EngineConfig
            {
                Engine = EngineKind.Azure, Endpoint = EngineStandIn.AzureEndpoint, Deployment = "solrivel-main", Mode = EngineMode.Full,
            }).Ok);
            Assert.Equal(WizardStartDecision.Wizard, Decide());
            state.FoldersDone = true;
            new WizardStateFile().Save(state);
            Assert.Equal(WizardStartDecision.MainView, Decide());
            // A state the wizard last left on its settings page still holds the folders it saved.
            state.Stage = WizardWire.ToWire(WizardStage.Settings);
            new WizardStateFile().Save(state);
            Assert.Equal(WizardStartDecision.MainView, Decide());
        }
    }
}
