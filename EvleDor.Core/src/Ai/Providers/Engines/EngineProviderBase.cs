/*
 * Holds the engine error codes and a template base for key-based chat providers with tool calling.
 * ChatWithTools checks the model id shape, a subclass config check and the conversation, then asks
 * the subclass for the body, posts it through PostRaw with the subclass retry rule, and maps HTTP
 * failures through ClassifyError. It then parses the body with the subclass parser. Every failure
 * detail and every successful reply passes through KeyScrub with the API key before it leaves.
 * Subclasses supply the URL, headers, body, retry rule, error mapping and parser.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Providers.Engines
{
    public static class EngineCodes
    {
        /// <summary>
        /// Lists all thirteen constants below; the constants are compile-time values, so using them
        /// before their declarations is fine.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            NotConnected, KeyUnreadable, ConfigCorrupt, NoKey, NoModel, NoEngine, NotFit, SaveFailed,
            FitCancelled, UntrustedOutsideTool, NoRestTransport, SignInUnavailable, NeedsSignIn,
        };

        public const string NotConnected = "engine.not_connected";
        public const string KeyUnreadable = "engine.key_unreadable";
        public const string ConfigCorrupt = "engine.config_corrupt";
        public const string NoKey = "engine.no_key";
        public const string NoModel = "engine.no_model";
        public const string NoEngine = "engine.no_engine";
        public const string NotFit = "engine.not_fit";
        public const string SaveFailed = "engine.save_failed";
        public const string FitCancelled = "engine.fit_cancelled";
        public const string UntrustedOutsideTool = "engine.untrusted_outside_tool";
        public const string NoRestTransport = "engine.no_rest_transport";
        public const string SignInUnavailable = "engine.signin_unavailable";
        public const string NeedsSignIn = "engine.needs_signin";
    }

    internal abstract class EngineProviderBase : HttpProviderBase, IToolChatProvider
    {
        protected readonly string ApiKey;
        protected readonly string ModelId;

        /// <summary>
        /// One letter or digit, then up to 127 more of letters, digits and ".", "_", ":", "-", so 1
        /// to 128 characters; \A and \z forbid even a trailing newline. "gpt-4o" matches, "my
        /// model" does not because of the space.
        /// </summary>
        private static readonly Regex ModelIdShape = new Regex(@"\A[A-Za-z0-9][A-Za-z0-9._:-]{0,127}\z",
            RegexOptions.CultureInvariant);

        protected EngineProviderBase(IHttpTransport transport, string apiKey, string modelId,
            int[] backoffMs, Func<int, CancellationToken, Task> delay)
            : base(transport, backoffMs, delay)
        {
            // Null becomes empty and spaces are trimmed, so the length and shape checks below see
            // the value that is actually sent.
            ApiKey = (apiKey ?? "").Trim();
            ModelId = (modelId ?? "").Trim();
        }

        public abstract EngineKind Engine { get; }
        protected abstract string EngineTag { get; }
        protected abstract string Url();
        protected abstract IReadOnlyDictionary<string, string> Headers();
        protected abstract string BuildBody(IReadOnlyList<ToolChatMessage> messages,
            IReadOnlyList<ToolDefinition> tools);
        protected abstract bool IsRetryable(HttpReply reply, int attempt);
        protected abstract ProviderStopReason ClassifyError(HttpReply reply);
        protected abstract Result<ToolChatReply> Parse(string body,
            IReadOnlyList<ToolChatMessage> messages);

        /// <summary>
        /// Subclasses return an error code to stop before any request is made; null means the
        /// configuration is usable.
        /// </summary>
        protected virtual string ConfigProblem()
        {
            return null;
        }

        public async Task<Result<ToolChatReply>> ChatWithTools(
            IReadOnlyList<ToolChatMessage> messages, IReadOnlyList<ToolDefinition> tools,
            CancellationToken ct = default)
        {
            // Empty is tested before the shape check, so a missing model is reported as NoModel
            // and not as ConfigCorrupt.
            if (ModelId.Length == 0)
            {
                return Fail(EngineCodes.NoModel, "engine=" + EngineTag);
            }
            if (!ModelIdShape.IsMatch(ModelId))
            {
                return Fail(EngineCodes.ConfigCorrupt, "engine=" + EngineTag + " model=bad");
            }
            var config = ConfigProblem();
            if (config != null) { return Fail(config, "engine=" + EngineTag); }
            var pre = ConversationCheck.Validate(messages);
            if (!pre.Ok) { return Fail(pre.ErrorCode, "engine=" + EngineTag); }
            // Null tools become an empty list, so BuildBody and AnyWrite can always iterate.
            tools = tools ?? new ToolDefinition[0];
            var body = BuildBody(messages, tools);
            // Headers and IsRetryable are passed as delegates, so PostRaw calls them itself.
            var reply = await PostRaw(Url(), body, Headers, IsRetryable, ct).ConfigureAwait(false);
            if (!reply.IsSuccess)
            {
                var stop = ClassifyError(reply);
                // The detail goes through SafeDetail with the key and then through Fail, which
                // scrubs it once more.
                return Fail(ProviderErrorCodes.For(stop), KeyScrub.SafeDetail(EngineTag, reply, ApiKey));
            }
            if (string.IsNullOrWhiteSpace(reply.Body))
            {
                return Fail("provider.bad_response", KeyScrub.SafeDetail(EngineTag, reply, ApiKey));
            }
            Result<ToolChatReply> parsed;
            try
            {
                parsed = Parse(reply.Body, messages);
            }
            catch (Exception)
            {
                // A parser exception becomes a bad_response failure instead of escaping, and the
                // exception itself is dropped.
                parsed = Result<ToolChatReply>.Failure("provider.bad_response", "", null);
            }
            if (!parsed.Ok)
            {
                return Fail(parsed.ErrorCode, KeyScrub.SafeDetail(EngineTag, reply, ApiKey));
            }
            // A successful reply is scrubbed too, so the key is removed from text, provider state
            // and tool calls.
            return Result<ToolChatReply>.Success(ScrubReply(parsed.Value));
        }

        /// <summary>
        /// The message is always empty; only the detail carries information, with the key scrubbed
        /// out.
        /// </summary>
        protected Result<ToolChatReply> Fail(string code, string detail)
        {
            return Result<ToolChatReply>.Failure(code, "", KeyScrub.Scrub(detail, ApiKey));
        }

        /// <summary>
        /// Mutates the reply in place and returns the same instance.
        /// </summary>
        private ToolChatReply ScrubReply(ToolChatReply r)
        {
            r.Text = KeyScrub.Scrub(r.Text, ApiKey);
            r.ProviderState = KeyScrub.Scrub(r.ProviderState, ApiKey);
            foreach (var call in r.ToolCalls)
            {
                call.Id = KeyScrub.Scrub(call.Id, ApiKey);
                call.Name = KeyScrub.Scrub(call.Name, ApiKey);
                call.ArgumentsJson = KeyScrub.Scrub(call.ArgumentsJson, ApiKey);
            }
            return r;
        }

        protected static bool AnyWrite(IReadOnlyList<ToolDefinition> tools)
        {
            foreach (var t in tools) { if (t.IsWrite) { return true; } }
            return false;
        }

        /// <summary>
        /// Clamps to the range 0 to int.MaxValue, with null giving 0; for example -5 gives 0, and
        /// 3000000000 gives 2147483647.
        /// </summary>
        internal static int Int(long? v)
        {
            if (!v.HasValue) { return 0; }
            return (int)System.Math.Max(0, System.Math.Min(int.MaxValue, v.Value));
        }

        /// <summary>
        /// True for 500, 502, 503 and 504, and for the non-standard 529.
        /// </summary>
        protected static bool IsServerBusy(int status)
        {
            return status == 500 || status == 502 || status == 503 || status == 504
                || status == 529;
        }
    }
}
