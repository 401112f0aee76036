/*
 * Checks that ShellEngines lends the wizard's engine for speech only when the engine setup shares
 * a key. With a Microsoft sign-in store, the wizard shows no service name and the speech probe
 * returns null, even though a wizard key is supplied.
 */
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.MeetingsShell;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Contracts;
using Xunit;

namespace EvleDor.Core.Tests.Meetings
{
    /// <summary>The wizard's engine lent to the meeting room for speech, as ShellEngines finds it.</summary>
    public class WizardSpeechTests : System.IDisposable
    {
        private readonly TempDir _dir = new TempDir();

        public void Dispose() { _dir.Dispose(); }

        /// <summary>
        /// The wizardKey callback always returns a key, so an empty result has to come from the
        /// store's sign-in configuration.
        /// </summary>
        private ShellEngines Engines(IEngineStore store) =>
            new ShellEngines(new SpeechSettingsStore(_dir.Path), store, wizardKey: () => "wizard-key");

        [Fact]
        public async Task AMicrosoftSignInSharesNoKeyAndSoNoSpeech()
        {
            ShellEngines engines = Engines(new SignInStore());

            Assert.Equal("", engines.WizardServiceName);
            Assert.Null(await engines.ProbeWizardSpeechAsync(CancellationToken.None));
        }

        /// <summary>
        /// An engine setup using Microsoft sign-in: its Save is read-only and CreateProvider always
        /// fails with engine.not_connected.
        /// </summary>
        private sealed class SignInStore : IEngineStore
        {
            public EngineConfig Load() => new EngineConfig { Engine = EngineKind.Azure, Auth = EngineAuth.MicrosoftSignIn, Endpoint = "https://office.openai.azure.com", Deployment = "chat" };

            public Result<Unit> Save(EngineConfig config, string apiKey) => Result<Unit>.Failure("engine.read_only");

            public Result<IToolChatProvider> CreateProvider() => Result<IToolChatProvider>.Failure("engine.not_connected");
        }
    }
}
