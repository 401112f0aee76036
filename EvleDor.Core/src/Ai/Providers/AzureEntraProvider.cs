/*
 * Wraps the Azure sign-in engine as a plain chat provider and renames its failure codes for the
 * setup. The constructor builds an Azure engine config that uses Microsoft sign-in from the
 * endpoint, deployment and API version. It hands that config and the backoff hooks to an
 * AzureSignInProvider, which an EngineChatAdapter presents as a chat provider named "Azure
 * OpenAI". Chat forwards to the adapter and maps failures onto the ai.* codes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Meetings;
using EvleDor.Core.Ai.Providers.Engines;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Providers
{
    /// <summary>
    /// A plain chat provider on an Azure OpenAI deployment reached with the signed-in Microsoft
    /// session (no key): the sign-in engine presented without tools. Failures carry the ai.*
    /// codes the setup reads: a refused token is ai.authFailed, any other HTTP refusal
    /// ai.httpError with its status in the detail.
    /// </summary>
    internal sealed class AzureEntraProvider : IInferenceProvider
    {
        public const string AuthFailed = "ai.authFailed";
        public const string HttpError = "ai.httpError";
        public const string Network = "ai.network";

        private readonly EngineChatAdapter _chat;

        public AzureEntraProvider(IRestTransport transport, ITokenSource tokens, string endpoint, string deployment,
            string apiVersion, int[] backoffMs, Func<int, CancellationToken, Task> delay)
        {
            // Null arguments become empty strings, so the config never holds a null; the endpoint
            // is stored as given and is not normalized here.
            var config = new EngineConfig
            {
                Engine = Frozen.EngineKind.Azure,
                Endpoint = endpoint ?? "",
                Deployment = deployment ?? "",
                ApiVersion = apiVersion ?? "",
                Auth = EngineAuth.MicrosoftSignIn,
            };
            var hooks = new EngineHooks { BackoffMs = backoffMs, Delay = delay };
            // The sign-in engine asks for a bearer token on each call and fetches a fresh one once
            // when the service refuses it.
            _chat = new EngineChatAdapter(new AzureSignInProvider(transport, tokens, config, null, hooks), "Azure OpenAI");
        }

        public string Label => _chat.Label;
        public PrivacyBadge Privacy => _chat.Privacy;
        public ProviderCapabilities Capabilities => _chat.Capabilities;

        public async Task<Result<ChatResult>> Chat(IReadOnlyList<ChatMessage> messages, Action<string> onDelta,
            CancellationToken ct = default)
        {
            var reply = await _chat.Chat(messages, onDelta, ct).ConfigureAwait(false);
            if (reply.Ok) { return reply; }
            // Only the error code changes; the Hebrew message and the detail are kept. For
            // example, a ModelGone failure comes back as ai.httpError with the same message and
            // detail.
            switch (reply.ErrorCode)
            {
                case ProviderErrorCodes.Auth:
                    return Result<ChatResult>.Failure(AuthFailed, reply.UserMessageHe, reply.Detail);
                case ProviderErrorCodes.Network:
                    return Result<ChatResult>.Failure(Network, reply.UserMessageHe, reply.Detail);
                case ProviderErrorCodes.Quota:
                case ProviderErrorCodes.NoBalance:
                case ProviderErrorCodes.ModelGone:
                case ProviderErrorCodes.ContextOverflow:
                case ProviderErrorCodes.BadResponse:
                    return Result<ChatResult>.Failure(HttpError, reply.UserMessageHe, reply.Detail);
                default:
                    // Sign-in and configuration codes pass through as they are.
                    return reply;
            }
        }

        /// <summary>
        /// Structured extraction does no code mapping, so its failures keep the adapter's own
        /// codes.
        /// </summary>
        public Task<Result<InferenceResult>> ExtractStructured(string chunkText, string schemaJson, CancellationToken ct = default)
        {
            return _chat.ExtractStructured(chunkText, schemaJson, ct);
        }
    }
}
