using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Catalog;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Providers.Engines
{
    /// <summary>
    /// An Azure OpenAI deployment reached with the signed-in Microsoft session instead of a key:
    /// the same chat wire as the key engine, with a bearer token asked for on every call. A token
    /// the service turns down is fetched fresh once before the refusal is reported.
    /// </summary>
    internal sealed class AzureSignInProvider : IToolChatProvider
    {
        private readonly IHttpTransport _transport;
        private readonly ITokenSource _tokens;
        private readonly EngineConfig _config;
        private readonly string _baseUrl;
        private readonly EngineHooks _hooks;

        internal AzureSignInProvider(IHttpTransport transport, ITokenSource tokens, EngineConfig config, string baseUrl,
                                     EngineHooks hooks)
        {
            _transport = transport;
            _tokens = tokens;
            _config = config;
            _baseUrl = baseUrl;
            _hooks = hooks ?? EngineHooks.Default;
        }

        public EngineKind Engine => EngineKind.Azure;

        public async Task<Result<ToolChatReply>> ChatWithTools(IReadOnlyList<ToolChatMessage> messages,
            IReadOnlyList<ToolDefinition> tools, CancellationToken ct = default)
        {
            Result<ToolChatReply> reply = null;
            for (int round = 0; round < 2; round++)
            {
                var token = await _tokens.GetToken(ExternalPages.AzureCognitiveScope, round > 0, ct).ConfigureAwait(false);
                // Without a token there is no session to call with; the wizard offers the sign-in.
                if (token == null || !token.Ok || string.IsNullOrEmpty(token.Value))
                {
                    return Result<ToolChatReply>.Failure(EngineCodes.NeedsSignIn, token?.UserMessageHe ?? "", token?.ErrorCode);
                }
                var inner = new AzureKeyProvider(_transport, token.Value, _config.Endpoint, _config.Deployment, _baseUrl,
                    _hooks.BackoffMs, _hooks.Delay, _config.ApiVersion, bearer: true);
                reply = await inner.ChatWithTools(messages, tools, ct).ConfigureAwait(false);
                if (reply.ErrorCode != ProviderErrorCodes.Auth) { return reply; }
            }
            return reply;
        }
    }
}
