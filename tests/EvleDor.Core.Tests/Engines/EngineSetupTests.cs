using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Providers;
using Xunit;

namespace EvleDor.Core.Tests.Engines
{
    /// <summary>The key check, model lists and Azure endpoint rule the wizard's key path rests on.</summary>
    public class EngineSetupTests : IDisposable
    {
        private readonly EngineStandIn _standIn = new EngineStandIn();

        public void Dispose() => _standIn.Dispose();

        private EngineSetup Setup() => new EngineSetup(new HttpClientTransport(), _standIn.Hooks(), null);

        private static EngineConfig Config(EngineKind engine, string model = "") => new EngineConfig
        {
            Engine = engine, ModelId = model,
            Endpoint = engine == EngineKind.Azure ? EngineStandIn.AzureEndpoint : "",
            Deployment = engine == EngineKind.Azure ? "solrivel-main" : "",
        };

        [Fact]
        public async Task KeyVerdicts()
        {
            EngineSetup setup = Setup();
            Func<EngineConfig, string, Task<string>> check = async (c, k) => (await setup.CheckKey(c, k, CancellationToken.None)).Value;

            // A key shaped for another engine is answered without a call.
            Assert.Equal(KeyCheckCodes.WrongEngine, await check(Config(EngineKind.OpenAi), EngineStandIn.AnthropicKey));
            // A shape that names no engine is asked about; Gemini refuses it with its 400.
            Assert.Equal(KeyCheckCodes.Rejected, await check(Config(EngineKind.Gemini), "AIza-too-short"));
            Assert.Equal(KeyCheckCodes.Valid, await check(Config(EngineKind.Anthropic, "claude-haiku-4-5"), EngineStandIn.AnthropicKey));
            Assert.Equal(KeyCheckCodes.ModelUnavailable, await check(Config(EngineKind.Anthropic, "claude-opus-9"), EngineStandIn.AnthropicKey));
            Assert.Equal(KeyCheckCodes.Valid, await check(Config(EngineKind.Azure), EngineStandIn.AzureKey));
        }

        [Theory]
        [InlineData(EngineKind.OpenAi, EngineStandIn.OpenAiKey, "gpt-5-mini")]
        [InlineData(EngineKind.Gemini, EngineStandIn.GeminiKey, "gemini-2.5-flash")]
        [InlineData(EngineKind.Anthropic, EngineStandIn.AnthropicKey, "claude-haiku-4-5")]
        [InlineData(EngineKind.Azure, EngineStandIn.AzureKey, "solrivel-main")]
        public async Task ModelListOffersOnlyChatModels(EngineKind engine, string key, string model)
        {
            var listed = await Setup().ListModels(Config(engine), key, CancellationToken.None);
            Assert.True(listed.Ok, listed.ErrorCode + " " + listed.Detail);
            Assert.Equal(new[] { model }, listed.Value.Select(m => m.Id));
        }

        [Theory]
        [InlineData("https://Office.openai.azure.com/", "https://office.openai.azure.com")]
        [InlineData("http://office.openai.azure.com", null)]
        [InlineData("https://office.openai.azure.com/openai", null)]
        [InlineData("https://office.openai.azure.com:8443", null)]
        [InlineData("https://user@office.openai.azure.com", null)]
        [InlineData("https://evil.example.com/?x=.openai.azure.com", null)]
        [InlineData("https://a.b.openai.azure.com", null)]
        public void AzureEndpointsAreHeldToTheResourceHost(string endpoint, string normalized)
        {
            var result = AzureEndpointPolicy.NormalizeEndpoint(endpoint);
            Assert.Equal(normalized != null, result.Ok);
            if (normalized != null) { Assert.Equal(normalized, result.Value); }
        }
    }
}
