/*
 * Turns a tool conversation into a request for Gemini's generateContent endpoint and reads the
 * reply back, by overriding the hooks of EngineProviderBase. BuildBody moves system messages into
 * systemInstruction, folds each run of tool results into one user turn, and replays an assistant
 * turn from the service's own saved parts when it has them. Parse reads the first candidate,
 * numbers calls that come without ids, leaves thought parts out of the text and maps the finish
 * reason. The candidate's content is wrapped into ProviderState under the "gemini" tag, and the
 * next BuildBody reads it back from there, so the two must agree on tag and key. Retry and error
 * decisions are handed to GeminiErrors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Providers.Engines
{
    /// <summary>
    /// Engine for Gemini's generateContent endpoint. Gemini gives function calls no ids, so the
    /// reply numbers them; a tool result goes back under the name of the call it answers.
    /// </summary>
    internal sealed class GeminiToolProvider : EngineProviderBase
    {
        /// <summary>
        /// Used when the caller passes a null or blank baseUrl.
        /// </summary>
        public const string DefaultBaseUrl = "https://generativelanguage.googleapis.com";
        /// <summary>
        /// The key under which Parse wraps the content and BuildBody reads it back; changing it
        /// leaves earlier saved turns to be rebuilt from text and calls.
        /// </summary>
        private const string Tag = "gemini";
        private const string ModelPrefix = "models/";

        private readonly string _baseUrl;

        /// <summary>
        /// The model name is stripped of its prefix before it reaches the base class.
        /// </summary>
        internal GeminiToolProvider(IHttpTransport transport, string apiKey, string modelId, string baseUrl = null,
                                    int[] backoffMs = null, Func<int, CancellationToken, Task> delay = null)
            : base(transport, apiKey, StripPrefix(modelId), backoffMs, delay)
        {
            _baseUrl = (string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl).TrimEnd('/');
        }

        /// <summary>"models/gemini-2.5-flash" gives "gemini-2.5-flash"; null gives "".</summary>
        public static string StripPrefix(string name)
        {
            // Whitespace is trimmed before the prefix test, so " models/x " gives "x"; the test is
            // ordinal, so "Models/x" is kept whole.
            string t = (name ?? "").Trim();
            return t.StartsWith(ModelPrefix, StringComparison.Ordinal) ? t.Substring(ModelPrefix.Length) : t;
        }

        public override EngineKind Engine => EngineKind.Gemini;
        protected override string EngineTag => Tag;

        /// <summary>
        /// With the default base and model "gemini-2.5-flash" this gives
        /// .../v1beta/models/gemini-2.5-flash:generateContent.
        /// </summary>
        protected override string Url() => _baseUrl + "/v1beta/models/" + ModelId + ":generateContent";

        /// <summary>
        /// The key travels in a header, and a new dictionary is built on each call.
        /// </summary>
        protected override IReadOnlyDictionary<string, string> Headers() => new Dictionary<string, string>
        {
            ["x-goog-api-key"] = ApiKey
        };

        protected override string BuildBody(IReadOnlyList<ToolChatMessage> messages, IReadOnlyList<ToolDefinition> tools)
        {
            var sb = new StringBuilder();
            sb.Append("{\"contents\":[");
            // A first flag is needed rather than i > 0, because skipped system messages can come
            // before the first turn written.
            bool first = true;
            for (int i = 0; i < messages.Count; i++)
            {
                var m = messages[i];
                if (m.Role == "system") { continue; }
                if (!first) { sb.Append(','); }
                first = false;

                // A run of tool messages is one user turn of function responses; a user message
                // right after the run joins that turn as a text part, as on the Messages wire.
                if (m.Role == "tool")
                {
                    sb.Append("{\"role\":\"user\",\"parts\":[");
                    bool fp = true;
                    // This inner loop moves the same i as the outer for loop, eating the whole run
                    // of tool messages.
                    while (i < messages.Count && messages[i].Role == "tool")
                    {
                        if (!fp) { sb.Append(','); }
                        fp = false;
                        // Gemini matches results to calls by name; when no call is found for this
                        // result the name is written as "".
                        var call = ConversationCheck.CallFor(messages, i);
                        sb.Append("{\"functionResponse\":{\"name\":"); JsonOut.Str(sb, call == null ? "" : call.Name);
                        // IsError chooses whether the text goes under "error" or under "result".
                        sb.Append(",\"response\":{"); sb.Append(messages[i].IsError ? "\"error\":" : "\"result\":");
                        JsonOut.Str(sb, UntrustedWrap.ContentFor(messages[i])); sb.Append("}}}");
                        i++;
                    }
                    // A following user message joins this turn, and the outer i++ then moves past
                    // it; otherwise i-- steps back, so the outer i++ lands on the message that
                    // ended the run. For [user, assistant, tool, tool, assistant] the loop writes
                    // indices 2 and 3, stops at 4, steps back to 3, and the for loop resumes at 4.
                    if (i < messages.Count && messages[i].Role == "user") { sb.Append(','); AppendUserParts(sb, messages[i]); }
                    else { i--; }
                    sb.Append("]}");
                    continue;
                }

                if (m.Role == "assistant")
                {
                    sb.Append("{\"role\":\"model\",\"parts\":");
                    // The service's own parts, thought signatures included, are replayed as they
                    // came; without them the turn is rebuilt from its text and calls.
                    string own = JsonSlice.Member(ProviderStateCodec.Read(m.ProviderState, Tag, "content"), "parts");
                    // Saved state is used only when its parts are a JSON array.
                    if (own != null && JsonSlice.IsArray(own)) { sb.Append(own); }
                    else { AppendRebuiltParts(sb, m); }
                    sb.Append('}');
                    continue;
                }

                sb.Append("{\"role\":\"user\",\"parts\":[");
                AppendUserParts(sb, m);
                sb.Append("]}");
            }
            sb.Append(']');

            var sys = new StringBuilder();
            // Every system message is joined in order with a blank line between them.
            foreach (var m in messages) { if (m.Role == "system") { if (sys.Length > 0) { sys.Append("\n\n"); } sys.Append(m.Content); } }
            if (sys.Length > 0) { sb.Append(",\"systemInstruction\":{\"parts\":[{\"text\":"); JsonOut.Str(sb, sys.ToString()); sb.Append("}]}"); }

            // Every declaration goes into a single tools element.
            if (tools.Count > 0)
            {
                sb.Append(",\"tools\":[{\"functionDeclarations\":[");
                for (int k = 0; k < tools.Count; k++)
                {
                    if (k > 0) { sb.Append(','); }
                    sb.Append("{\"name\":"); JsonOut.Str(sb, tools[k].Name);
                    sb.Append(",\"description\":"); JsonOut.Str(sb, tools[k].Description);
                    // The JSON-schema field takes the schema as written; "parameters" would need
                    // it cut down to Gemini's own schema subset.
                    sb.Append(",\"parametersJsonSchema\":").Append(JsonOut.Obj(tools[k].ParametersJson)).Append('}');
                }
                sb.Append("]}]");
            }
            // The output limit is fixed at 4096 whatever the caller wants.
            sb.Append(",\"generationConfig\":{\"maxOutputTokens\":4096}}");
            return sb.ToString();
        }

        /// <summary>
        /// A text part is always written, even when empty; an image follows as inlineData.
        /// </summary>
        private static void AppendUserParts(StringBuilder sb, ToolChatMessage m)
        {
            sb.Append("{\"text\":"); JsonOut.Str(sb, UntrustedWrap.ContentFor(m)); sb.Append('}');
            if (m.ImageBase64.Length > 0)
            {
                sb.Append(",{\"inlineData\":{\"mimeType\":"); JsonOut.Str(sb, m.ImageMime);
                sb.Append(",\"data\":"); JsonOut.Str(sb, m.ImageBase64); sb.Append("}}");
            }
        }

        private static void AppendRebuiltParts(StringBuilder sb, ToolChatMessage m)
        {
            sb.Append('[');
            bool first = true;
            // The text part is written when there is text or when there are no calls, so the parts
            // array is never empty; empty content with two calls gives only two functionCall
            // parts.
            if (!string.IsNullOrEmpty(m.Content) || m.ToolCalls.Count == 0)
            {
                sb.Append("{\"text\":"); JsonOut.Str(sb, m.Content); sb.Append('}');
                first = false;
            }
            foreach (var c in m.ToolCalls)
            {
                if (!first) { sb.Append(','); }
                first = false;
                sb.Append("{\"functionCall\":{\"name\":"); JsonOut.Str(sb, c.Name);
                // Unlike on the Chat Completions wire, args is a JSON object, not a string.
                sb.Append(",\"args\":").Append(JsonOut.Obj(c.ArgumentsJson)).Append("}}");
            }
            sb.Append(']');
        }

        /// <summary>
        /// A reply without candidates is a blocked prompt, reported as filtered. Thought parts are
        /// left out of the text.
        /// </summary>
        protected override Result<ToolChatReply> Parse(string body, IReadOnlyList<ToolChatMessage> messages)
        {
            var reply = new ToolChatReply();
            var candidates = JsonSlice.Items(JsonSlice.Member(body, "candidates"));
            // Usage is read before the candidate check, so a blocked prompt still reports its
            // token counts.
            ReadUsage(body, reply);
            if (candidates.Count == 0)
            {
                // No candidates and no blockReason is treated as a malformed reply.
                if (JsonSlice.Str(JsonSlice.Member(body, "promptFeedback"), "blockReason") == null)
                {
                    return Result<ToolChatReply>.Failure("provider.bad_response");
                }
                reply.StopReason = ProviderStopReason.Filtered;
                return Result<ToolChatReply>.Success(reply);
            }

            var candidate = candidates[0];
            var content = JsonSlice.Member(candidate, "content");
            var text = new StringBuilder();
            foreach (var part in JsonSlice.Items(JsonSlice.Member(content, "parts")))
            {
                var call = JsonSlice.Member(part, "functionCall");
                if (call != null)
                {
                    var name = JsonSlice.Str(call, "name");
                    // A function call with no name fails the whole reply.
                    if (string.IsNullOrEmpty(name)) { return Result<ToolChatReply>.Failure("provider.bad_response"); }
                    var id = JsonSlice.Str(call, "id");
                    reply.ToolCalls.Add(new ToolCallRequest
                    {
                        Id = string.IsNullOrEmpty(id) ? "call_" + (reply.ToolCalls.Count + 1).ToString(CultureInfo.InvariantCulture) : id,
                        Name = name,
                        ArgumentsJson = JsonOut.Obj(JsonSlice.Member(call, "args")),
                    });
                    continue;
                }
                // Parts flagged as thought are skipped, and the other text parts are joined with
                // no separator.
                if (JsonSlice.Bool(part, "thought") == true) { continue; }
                text.Append(JsonSlice.Str(part, "text") ?? "");
            }
            reply.Text = text.ToString();

            switch (JsonSlice.Str(candidate, "finishReason") ?? "")
            {
                // As on Chat Completions, STOP with calls present counts as ToolUse.
                case "STOP": reply.StopReason = reply.ToolCalls.Count > 0 ? ProviderStopReason.ToolUse : ProviderStopReason.Stop; break;
                case "MAX_TOKENS": reply.StopReason = ProviderStopReason.MaxTokens; break;
                case "SAFETY": case "RECITATION": case "BLOCKLIST": case "PROHIBITED_CONTENT": case "SPII": case "IMAGE_SAFETY":
                    reply.StopReason = ProviderStopReason.Filtered; break;
                default: reply.StopReason = ProviderStopReason.Unknown; break;
            }
            if (content != null && JsonSlice.IsObject(content))
            {
                // The whole content object is kept, trimmed, so that the next request can replay
                // its parts as they came.
                reply.ProviderState = ProviderStateCodec.Wrap(Tag, "content", content.Trim());
            }
            return Result<ToolChatReply>.Success(reply);
        }

        // Thinking tokens are billed as output, so they are counted in TokensOut as well.
        private static void ReadUsage(string body, ToolChatReply reply)
        {
            var usage = JsonSlice.Member(body, "usageMetadata");
            // Candidates 100 and thoughts 40 give TokensOut 140 and ReasoningTokens 40.
            int thoughts = Int(JsonSlice.Num(usage, "thoughtsTokenCount"));
            reply.TokensIn = Int(JsonSlice.Num(usage, "promptTokenCount"));
            reply.TokensOut = Int(JsonSlice.Num(usage, "candidatesTokenCount")) + thoughts;
            reply.CachedTokensIn = Int(JsonSlice.Num(usage, "cachedContentTokenCount"));
            reply.ReasoningTokens = thoughts;
        }

        /// <summary>
        /// The attempt number is ignored; the decision rests only on the reply.
        /// </summary>
        protected override bool IsRetryable(HttpReply reply, int attempt) => GeminiErrors.IsRetryable(reply);
        protected override ProviderStopReason ClassifyError(HttpReply reply) => GeminiErrors.Classify(reply);
    }
}
