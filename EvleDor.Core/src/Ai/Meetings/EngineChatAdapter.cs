/*
 * Adapts an IToolChatProvider to IInferenceProvider: Chat copies each message's role and content
 * into a ToolChatMessage, calls ChatWithTools with an empty tool list, and hands the whole reply
 * to onDelta in one call rather than streaming it. ExtractStructured and Vision always fail with
 * NotSupported.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Meetings
{
    // Presents a tool-capable engine as a plain chat provider. It offers no tools.
    public sealed class EngineChatAdapter : IInferenceProvider
    {
        /// <summary>
        /// Error codes returned in place of a result; EmptyReply also covers a failed reply that
        /// carries no code of its own.
        /// </summary>
        public const string NotSupported = "meeting_engine_not_supported";
        public const string EmptyReply = "meeting_engine_empty_reply";

        private static readonly ToolDefinition[] NoTools = new ToolDefinition[0];

        private readonly IToolChatProvider _engine;
        public ProviderCapabilities Capabilities { get; } = new ProviderCapabilities();
        public PrivacyBadge Privacy { get; } = new PrivacyBadge();

        public EngineChatAdapter(IToolChatProvider engine, string label)
        {
            _engine = engine ?? throw new System.ArgumentNullException(nameof(engine));
            // A blank label falls back to the engine's Engine value as text.
            Label = string.IsNullOrWhiteSpace(label) ? engine.Engine.ToString() : label;
        }

        public string Label { get; }

        public async Task<Result<ChatResult>> Chat(IReadOnlyList<ChatMessage> messages, System.Action<string> onDelta,
            CancellationToken ct = default)
        {
            // A null message list is sent as an empty conversation.
            var msgs = (messages ?? new List<ChatMessage>()).Select(m => new ToolChatMessage
            {
                Role = m.Role,
                Content = m.Content,
            }).ToList();

            var reply = await _engine.ChatWithTools(msgs, NoTools, ct).ConfigureAwait(false);
            if (!reply.Ok || reply.Value == null)
            {
                return Result<ChatResult>.Failure(reply.ErrorCode ?? EmptyReply, reply.UserMessageHe ?? "", reply.Detail);
            }
            if (string.IsNullOrWhiteSpace(reply.Value.Text))
            {
                // A successful reply with blank text still fails, so callers never receive an
                // empty ChatResult.
                return Result<ChatResult>.Failure(EmptyReply, "", null);
            }
            onDelta?.Invoke(reply.Value.Text);
            return Result<ChatResult>.Success(new ChatResult
            {
                Text = reply.Value.Text,
                TokensIn = reply.Value.TokensIn,
                TokensOut = reply.Value.TokensOut,
                ProviderLabel = Label,
            });
        }

        public Task<Result<InferenceResult>> ExtractStructured(string chunkText, string schemaJson,
            CancellationToken ct = default)
        {
            return Task.FromResult(Result<InferenceResult>.Failure(NotSupported, "", null));
        }

        public Task<Result<InferenceResult>> Vision(byte[] imageBytes, string schemaJson, CancellationToken ct = default)
        {
            return Task.FromResult(Result<InferenceResult>.Failure(NotSupported, "", null));
        }
    }
}
