using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Ai.Providers.Engines;
using Stubs.Azure;
using Xunit;

namespace EvleDor.Core.Tests.Engines
{
    /// <summary>Chat with each engine against the stand-in, and its error paths.</summary>
    public class EngineChatTests : IDisposable
    {
        private static readonly ToolDefinition[] Tools =
        {
            new ToolDefinition
            {
                Name = "get_element_count", Description = "Counts the model elements of one category.",
                ParametersJson = "{\"type\":\"object\",\"properties\":{\"category\":{\"type\":\"string\"}},\"required\":[\"category\"]}",
            },
        };

        private readonly EngineStandIn _standIn = new EngineStandIn();

        public void Dispose() => _standIn.Dispose();

        public static TheoryData<EngineKind, EngineAuth, string, string> AllEngines => new TheoryData<EngineKind, EngineAuth, string, string>
        {
            { EngineKind.Anthropic, EngineAuth.Key, EngineStandIn.AnthropicKey, "claude-haiku-4-5" },
            { EngineKind.OpenAi, EngineAuth.Key, EngineStandIn.OpenAiKey, "gpt-5-mini" },
            { EngineKind.Gemini, EngineAuth.Key, EngineStandIn.GeminiKey, "gemini-2.5-flash" },
            { EngineKind.Azure, EngineAuth.Key, EngineStandIn.AzureKey, "solrivel-main" },
            { EngineKind.Azure, EngineAuth.MicrosoftSignIn, "", "solrivel-main" },
        };

        public static TheoryData<EngineKind, string, string> KeyEngines => new TheoryData<EngineKind, string, string>
        {
            { EngineKind.Anthropic, EngineStandIn.AnthropicKey, "claude-haiku-4-5" },
            { EngineKind.OpenAi, EngineStandIn.OpenAiKey, "gpt-5-mini" },
            { EngineKind.Gemini, EngineStandIn.GeminiKey, "gemini-2.5-flash" },
            { EngineKind.Azure, EngineStandIn.AzureKey, "solrivel-main" },
        };

        [Theory]
        [MemberData(nameof(AllEngines))]
        public async Task OneToolCallAndItsAnswer(EngineKind engine, EngineAuth auth, string key, string model)
        {
            IToolChatProvider provider = Create(engine, auth, key, model);
            var messages = Ask("Please count the doors: get_element_count {\"category\":\"Doors\"}");

            var first = await provider.ChatWithTools(messages, Tools);
            Assert.True(first.Ok, first.ErrorCode + " " + first.Detail);
            ToolCallRequest call = Assert.Single(first.Value.ToolCalls);
            Assert.Equal("get_element_count", call.Name);
            Assert.Equal("Doors", JsonSlice.Str(call.ArgumentsJson, "category"));
            Assert.Equal(ProviderStopReason.ToolUse, first.Value.StopReason);

            messages.Add(new ToolChatMessage
            {
                Role = "assistant", Content = first.Value.Text, ToolCalls = first.Value.ToolCalls, ProviderState = first.Value.ProviderState,
            });
            messages.Add(new ToolChatMessage { Role = "tool", ToolCallId = call.Id, Content = "{\"count\":14}", Trust = TrustLevel.Untrusted });
            var second = await provider.ChatWithTools(messages, Tools);
            Assert.True(second.Ok, second.ErrorCode + " " + second.Detail);
            Assert.Empty(second.Value.ToolCalls);
            Assert.Contains("get_element_count: ", second.Value.Text);
            Assert.Contains("{\"count\":14}", second.Value.Text);
            Assert.True(second.Value.TokensIn > 0 && second.Value.TokensOut > 0);
        }

        [Theory]
        [MemberData(nameof(KeyEngines))]
        public async Task RefusedKeyBusyServiceAndGoneModel(EngineKind engine, string key, string model)
        {
            // Each service refuses a key of the wrong shape in its own way (Gemini with a 400).
            var refused = await Create(engine, EngineAuth.Key, "not-a-key-0123456789abcdef", model).ChatWithTools(Ask("hello"), Tools);
            Assert.Equal(ProviderErrorCodes.Auth, refused.ErrorCode);
            Assert.DoesNotContain("not-a-key", refused.Detail);

            // A 429 is waited out once and the same request answered.
            var busy = await Create(engine, EngineAuth.Key, key, model).ChatWithTools(Ask("hello [busy]"), Tools);
            Assert.True(busy.Ok, busy.ErrorCode + " " + busy.Detail);
            Assert.Equal(new[] { 5 }, _standIn.Waits);
            Assert.Equal("You wrote: hello [busy]", busy.Value.Text);

            var gone = await Create(engine, EngineAuth.Key, key, "retired-model").ChatWithTools(Ask("hello"), Tools);
            Assert.Equal(ProviderErrorCodes.ModelGone, gone.ErrorCode);
        }

        private IToolChatProvider Create(EngineKind engine, EngineAuth auth, string key, string model)
        {
            var config = new EngineConfig
            {
                Engine = engine, Auth = auth, Mode = EngineMode.Full, ModelId = model,
                Endpoint = engine == EngineKind.Azure ? EngineStandIn.AzureEndpoint : "",
                Deployment = engine == EngineKind.Azure ? model : "",
            };
            var built = EngineProviders.Create(config, key, new HttpClientTransport(), _standIn.Hooks(),
                new SignInStandIn("5f2b1c3d-0000-4000-8000-000000000001", "dana@office.example"));
            Assert.True(built.Ok, built.ErrorCode);
            return built.Value;
        }

        private static List<ToolChatMessage> Ask(string text)
        {
            return new List<ToolChatMessage>
            {
                new ToolChatMessage { Role = "system", Content = "You answer questions about the model." },
                new ToolChatMessage { Role = "user", Content = text, Trust = TrustLevel.User },
            };
        }
    }
}
