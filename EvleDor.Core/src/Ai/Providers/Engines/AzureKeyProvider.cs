/*
 * Sends chat-completions requests to an Azure OpenAI deployment with either an api-key header or a
 * bearer token. It reuses the shared ChatCompletions builder and reader and the OpenAI error
 * rules. AzureTarget resolves the target twice: once without a version for the model id, and once
 * with the explicit version for the endpoint and version. An unresolvable target leaves the
 * endpoint empty and ConfigProblem reporting engine.config_corrupt, unless a base URL override is
 * given.
 */
using System.Collections.Generic;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Providers.Engines
{
    internal sealed class AzureKeyProvider : EngineProviderBase
    {
        private readonly string _endpoint;
        private readonly string _apiVersion;
        private readonly bool _endpointOk;
        private readonly bool _bearer;

        internal AzureKeyProvider(IHttpTransport transport, string apiKey, string endpoint, string deployment,
                                  string baseUrlOverride = null, int[] backoffMs = null,
                                  System.Func<int, System.Threading.CancellationToken, System.Threading.Tasks.Task> delay = null,
                                  string apiVersion = null, bool bearer = false)
            : base(transport, apiKey, DeploymentOf(endpoint, deployment), backoffMs, delay)
        {
            _bearer = bearer;
            var target = AzureTarget.Resolve(endpoint, deployment, apiVersion);
            _apiVersion = target.Ok ? target.Value.ApiVersion : AzureWire.ApiVersion;
            // An override replaces the resolved endpoint and counts as valid even when resolution
            // failed. The API version still comes from the resolution or the default.
            if (!string.IsNullOrWhiteSpace(baseUrlOverride))
            {
                _endpoint = baseUrlOverride.TrimEnd('/');
                _endpointOk = true;
            }
            else
            {
                _endpointOk = target.Ok;
                _endpoint = target.Ok ? target.Value.Endpoint : "";
            }
        }

        /// <summary>
        /// Returns the deployment taken from the endpoint path when resolution succeeds, otherwise
        /// the raw deployment or empty. No API version is passed, so a bad explicit version does
        /// not change the model id.
        /// </summary>
        private static string DeploymentOf(string endpoint, string deployment)
        {
            var target = AzureTarget.Resolve(endpoint, deployment);
            return target.Ok ? target.Value.Deployment : (deployment ?? "");
        }

        public override EngineKind Engine => EngineKind.Azure;
        protected override string EngineTag => AzureWire.Tag;
        protected override string ConfigProblem() => _endpointOk ? null : "engine.config_corrupt";

        protected override string Url() => _endpoint + AzureWire.ChatPath(ModelId, _apiVersion);

        internal string ApiVersionInUse => _apiVersion;

        protected override IReadOnlyDictionary<string, string> Headers()
        {
            if (!_bearer)
                return new Dictionary<string, string> { [AzureWire.KeyHeader] = ApiKey };
            return new Dictionary<string, string> { [AzureWire.BearerHeader] = AzureWire.BearerPrefix + ApiKey };
        }

        protected override string BuildBody(IReadOnlyList<ToolChatMessage> messages, IReadOnlyList<ToolDefinition> tools)
            => ChatCompletions.BuildToolChatBody(ModelId, messages, tools, true, AzureWire.MaxTokens);

        protected override Result<ToolChatReply> Parse(string body, IReadOnlyList<ToolChatMessage> messages)
        {
            var result = ChatCompletions.ReadToolChat(body);
            if (!result.Ok) return Result<ToolChatReply>.Failure("provider.bad_response");
            // Provider state is cleared, so this engine keeps nothing raw with the reply.
            result.Value.ProviderState = "";
            return result;
        }

        protected override bool IsRetryable(HttpReply reply, int attempt) => OpenAiErrors.IsRetryable(reply);
        protected override ProviderStopReason ClassifyError(HttpReply reply) => OpenAiErrors.Classify(reply);
    }
}
