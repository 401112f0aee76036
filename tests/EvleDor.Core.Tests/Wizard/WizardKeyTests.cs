using System;
using System.IO;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Ai.Providers.Engines;
using EvleDor.Core.Ai.Wizard;
using EvleDor.Core.Tests.Engines;
using Xunit;

namespace EvleDor.Core.Tests.Wizard
{
    /// <summary>Jobs 1 and 3: a pasted key through the wizard, and the key pages.</summary>
    [Collection(ProcessStateCollection.Name)]
    public class WizardKeyTests : IDisposable
    {
        private readonly TempDataRoot _root = new TempDataRoot();
        private readonly EngineStandIn _standIn = new EngineStandIn();

        public WizardKeyTests()
        {
            EngineHooks.Default.BaseUrlFor = _standIn.BaseFor;
        }

        public void Dispose()
        {
            EngineHooks.Default.BaseUrlFor = null;
            _standIn.Dispose();
            _root.Dispose();
        }

        [Fact]
        public void PastedKeyIsCheckedFittedAndNeverStoredUnprotected()
        {
            WizardEngines engines = WizardEngines.CreateReal();
            using (WizardPage page = WizardPage.Over(engines))
            {
                Assert.Equal("intro", page.Send("wizard.getView").Stage());
                Assert.Equal("paste_key", page.Send("wizard.start").Stage());

                // The key's shape names the engine; the stand-in accepts it and lists its models.
                var picked = page.Send("wizard.pasteKey", new { key = EngineStandIn.AnthropicKey });
                Assert.Equal("pick_model", picked.Stage());
                Assert.Contains("claude-haiku-4-5", picked.Text());
                Assert.Equal("transparency", page.Send("wizard.chooseModel", new { id = "claude-haiku-4-5" }).Stage());

                // The stand-in calls tools only when a text names them, which no fit question
                // does: it answers the one question meant for words, and is not saved.
                var result = page.Send("wizard.startFit");
                Assert.Equal("fit_result", result.Stage());
                WizardState state = new WizardStateFile().Load();
                Assert.Equal(1, state.FitPassed);
                Assert.Equal("not_saved", state.FitMode);
            }
            Assert.False(File.Exists(StoragePaths.EngineFile));
            Assert.False(File.Exists(StoragePaths.EngineKeyFile));

            // A fitted engine's save protects the key with DPAPI; where that is not available the
            // save refuses and writes nothing.
            var save = engines.Store.Save(new EngineConfig
            {
                Engine = EngineKind.Anthropic, ModelId = "claude-haiku-4-5", Mode = EngineMode.Full, Auth = EngineAuth.Key,
            }, EngineStandIn.AnthropicKey);
            Assert.Equal(EngineKeyBlob.Supported, save.Ok);
            if (!EngineKeyBlob.Supported)
            {
                Assert.Equal(EngineCodes.KeyUnreadable, save.ErrorCode);
                Assert.False(File.Exists(StoragePaths.EngineFile));
                Assert.False(File.Exists(StoragePaths.EngineKeyFile));
            }
        }

        [Fact]
        public void KeyPageOpensOnlyCataloguedAddresses()
        {
            using (WizardPage page = WizardPage.Over(WizardEngines.CreateReal()))
            {
                page.Send("wizard.openKeyPage", new { engine = "gemini" });
                Assert.Single(page.HostActionsOnce(1));
                page.Send("wizard.openKeyPage", new { engine = "https://example.com/keys" });
                string opened = Assert.Single(page.HostActionsOnce(1));
                Assert.Equal("wizard.openKeyPage https://aistudio.google.com/apikey", opened);
                Assert.True(EngineKeyPages.IsCatalogUrl(opened.Substring(opened.IndexOf(' ') + 1)));
            }
        }
    }
}
