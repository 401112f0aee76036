using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Ai.Providers.Engines;
using EvleDor.Core.Contracts;
using EvleDor.Core.Tests.Engines;
using EngineChatAdapter = EvleDor.Core.Ai.Meetings.EngineChatAdapter;

namespace EvleDor.Core.Tests.Extraction
{
    /// <summary>
    /// Asks for structured extraction over the chat adapter, which offers none itself: the schema and then
    /// the chunk in one user message, the reply's text taken as the JSON.
    /// </summary>
    internal sealed class ExtractionOverChat : IInferenceProvider
    {
        private readonly EngineChatAdapter _chat;

        public ExtractionOverChat(EngineChatAdapter chat) { _chat = chat; }

        /// <summary>The chat adapter over the Anthropic engine, pointed at the stand-in.</summary>
        public static EngineChatAdapter Adapter(EngineStandIn standIn, string model)
        {
            var config = new EngineConfig { Engine = EngineKind.Anthropic, Auth = EngineAuth.Key, Mode = EngineMode.Full, ModelId = model };
            return new EngineChatAdapter(EngineProviders.Create(config, EngineStandIn.AnthropicKey, new HttpClientTransport(), standIn.Hooks()).Value, model);
        }

        public string Label => _chat.Label;
        public PrivacyBadge Privacy => _chat.Privacy;
        public ProviderCapabilities Capabilities => _chat.Capabilities;

        public Task<Result<ChatResult>> Chat(IReadOnlyList<ChatMessage> messages, Action<string> onDelta, CancellationToken ct = default)
            => _chat.Chat(messages, onDelta, ct);

        public async Task<Result<InferenceResult>> ExtractStructured(string chunkText, string schemaJson, CancellationToken ct = default)
        {
            var ask = new[] { new ChatMessage { Role = "user", Content = schemaJson + "\n" + chunkText } };
            Result<ChatResult> reply = await _chat.Chat(ask, null, ct);
            if (!reply.Ok) return Result<InferenceResult>.Failure(reply.ErrorCode, reply.UserMessageHe, reply.Detail);
            return Result<InferenceResult>.Success(new InferenceResult { Json = reply.Value.Text, TokensIn = reply.Value.TokensIn, TokensOut = reply.Value.TokensOut });
        }
    }
}
