/*
 * Turns a stored engine configuration and API key into a chat provider. Key auth trims the key,
 * requires a model, or a deployment for Azure, and builds the concrete provider for the engine.
 * Microsoft sign-in is accepted only for Azure and needs a token source. Both paths wrap the
 * result in LimitedModeProvider when the mode is Limited. EngineHooks carries optional overrides
 * for the base URL, backoff and delay.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Providers.Engines
{
    /// <summary>
    /// Optional overrides passed on to providers; any property left null is passed through as null.
    /// </summary>
    internal sealed class EngineHooks
    {
        /// <summary>
        /// Shared instance used whenever no hooks are given; its properties are settable, so
        /// changing them affects each later Create call without hooks.
        /// </summary>
        public static readonly EngineHooks Default = new EngineHooks();

        public Func<EngineKind, string> BaseUrlFor { get; set; }
        public int[] BackoffMs { get; set; }
        public Func<int, CancellationToken, Task> Delay { get; set; }
    }

    internal static class EngineProviders
    {
        /// <summary>
        /// Passes no token source, so sign-in configurations fall back to EngineSignIn.Current.
        /// </summary>
        public static Result<IToolChatProvider> Create(EngineConfig config, string apiKey,
            IHttpTransport transport, EngineHooks hooks = null)
        {
            return Create(config, apiKey, transport, hooks, null);
        }

        public static Result<IToolChatProvider> Create(EngineConfig config, string apiKey,
            IHttpTransport transport, EngineHooks hooks, ITokenSource tokens)
        {
            hooks = hooks ?? EngineHooks.Default;
            if (config == null) { return Fail(EngineCodes.NotConnected); }
            if (config.Auth == EngineAuth.MicrosoftSignIn)
            {
                return CreateSignIn(config, transport, hooks, tokens ?? EngineSignIn.Current);
            }
            // Any auth other than Key or MicrosoftSignIn is reported as a corrupt configuration.
            if (config.Auth != EngineAuth.Key)
            {
                return Fail(EngineCodes.ConfigCorrupt);
            }
            var key = (apiKey ?? "").Trim();
            // An empty or whitespace-only key is reported as KeyUnreadable, not NoKey.
            if (key.Length == 0) { return Fail(EngineCodes.KeyUnreadable); }
            // Stays null when there is no hook or the hook returns null for this engine.
            var baseUrl = hooks.BaseUrlFor == null ? null : hooks.BaseUrlFor(config.Engine);
            IToolChatProvider inner;
            switch (config.Engine)
            {
                case EngineKind.Anthropic:
                    if (String.IsNullOrWhiteSpace(config.ModelId)) { return Fail(EngineCodes.NoModel); }
                    inner = new AnthropicProvider(transport, key, config.ModelId, baseUrl,
                        hooks.BackoffMs, hooks.Delay);
                    break;
                case EngineKind.OpenAi:
                    if (String.IsNullOrWhiteSpace(config.ModelId)) { return Fail(EngineCodes.NoModel); }
                    inner = new OpenAiResponsesProvider(transport, key, config.ModelId, baseUrl,
                        hooks.BackoffMs, hooks.Delay);
                    break;
                case EngineKind.Gemini:
                    if (String.IsNullOrWhiteSpace(config.ModelId)) { return Fail(EngineCodes.NoModel); }
                    inner = new GeminiToolProvider(transport, key, config.ModelId, baseUrl,
                        hooks.BackoffMs, hooks.Delay);
                    break;
                case EngineKind.Azure:
                    // Azure needs a deployment rather than a model id, and a missing deployment
                    // also reports NoModel.
                    if (String.IsNullOrWhiteSpace(config.Deployment)) { return Fail(EngineCodes.NoModel); }
                    // When a base URL override is present the Azure target is not resolved, so an
                    // override works without a valid endpoint.
                    if (baseUrl == null && !AzureTarget.Resolve(config).Ok)
                    {
                        return Fail(EngineCodes.ConfigCorrupt);
                    }
                    inner = new AzureKeyProvider(transport, key, config.Endpoint, config.Deployment,
                        baseUrl, hooks.BackoffMs, hooks.Delay, config.ApiVersion, false);
                    break;
                default:
                    return Fail(EngineCodes.ConfigCorrupt);
            }
            // Limited mode wraps the provider so write tools are withheld and write calls are
            // rejected.
            return Result<IToolChatProvider>.Success(
                config.Mode == EngineMode.Limited ? new LimitedModeProvider(inner) : inner);
        }

        /// <summary>
        /// Checks run in order: engine, deployment, target, then token source, so SignInUnavailable
        /// appears only when the configuration is otherwise valid.
        /// </summary>
        private static Result<IToolChatProvider> CreateSignIn(EngineConfig config,
            IHttpTransport transport, EngineHooks hooks, ITokenSource tokens)
        {
            if (config.Engine != EngineKind.Azure)
            {
                return Fail(EngineCodes.ConfigCorrupt);
            }
            if (String.IsNullOrWhiteSpace(config.Deployment)) { return Fail(EngineCodes.NoModel); }
            var baseUrl = hooks.BaseUrlFor == null ? null : hooks.BaseUrlFor(config.Engine);
            if (baseUrl == null && !AzureTarget.Resolve(config).Ok)
            {
                return Fail(EngineCodes.ConfigCorrupt);
            }
            if (tokens == null) { return Fail(EngineCodes.SignInUnavailable); }
            IToolChatProvider inner = new AzureSignInProvider(transport, tokens, config, baseUrl, hooks);
            return Result<IToolChatProvider>.Success(
                config.Mode == EngineMode.Limited ? new LimitedModeProvider(inner) : inner);
        }

        /// <summary>
        /// Failures carry only a code, with an empty message and no detail.
        /// </summary>
        private static Result<IToolChatProvider> Fail(string code)
        {
            return Result<IToolChatProvider>.Failure(code, "", null);
        }
    }
}
