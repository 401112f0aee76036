/*
 * Talks to the Anthropic Messages API on top of the engine base, which is handed the transport,
 * key, model, backoff and delay. This class supplies the URL, headers, request body, reply parsing
 * and error rules. BuildBody lifts system messages into the top-level system array, folds runs of
 * tool results into user turns, and replays each assistant turn's saved raw content. Parse saves
 * the reply's raw content array as provider state, which is what BuildBody later reads back for
 * that turn.
 */
using System.Collections.Generic;
using System.Text;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Providers.Engines
{
    internal sealed class AnthropicProvider : EngineProviderBase
    {
        private readonly string _baseUrl;

        internal AnthropicProvider(IHttpTransport transport, string apiKey, string modelId, string baseUrl = null,
                                   int[] backoffMs = null, System.Func<int, System.Threading.CancellationToken, System.Threading.Tasks.Task> delay = null)
            : base(transport, apiKey, modelId, backoffMs, delay)
        {
            _baseUrl = (string.IsNullOrWhiteSpace(baseUrl) ? "https://api.anthropic.com" : baseUrl).TrimEnd('/');
        }

        public override EngineKind Engine => EngineKind.Anthropic;
        protected override string EngineTag => "anthropic";

        protected override string Url() => _baseUrl + "/v1/messages";

        protected override IReadOnlyDictionary<string, string> Headers() => new Dictionary<string, string>
        {
            ["x-api-key"] = ApiKey,
            ["anthropic-version"] = "2026-10-21"
        };

        protected override string BuildBody(IReadOnlyList<ToolChatMessage> messages, IReadOnlyList<ToolDefinition> tools)
        {
            var sb = new StringBuilder();
            sb.Append("{\"model\":"); JsonOut.Str(sb, ModelId);
            sb.Append(",\"max_tokens\":").Append(4096);

            // System messages, wherever they sit in the history, are gathered in order into the
            // top-level system array and skipped in the messages loop. Only the last block carries
            // the ephemeral cache_control marker, so the whole system prefix forms one cache
            // breakpoint.
            var sys = new List<string>();
            foreach (var m in messages) if (m.Role == "system") sys.Add(m.Content ?? "");
            if (sys.Count > 0)
            {
                sb.Append(",\"system\":[");
                for (int k = 0; k < sys.Count; k++)
                {
                    if (k > 0) sb.Append(',');
                    sb.Append("{\"type\":\"text\",\"text\":"); JsonOut.Str(sb, sys[k]);
                    if (k == sys.Count - 1) sb.Append(",\"cache_control\":{\"type\":\"ephemeral\"}");
                    sb.Append('}');
                }
                sb.Append(']');
            }

            if (tools.Count > 0)
            {
                sb.Append(",\"tools\":[");
                for (int k = 0; k < tools.Count; k++)
                {
                    if (k > 0) sb.Append(',');
                    sb.Append("{\"name\":"); JsonOut.Str(sb, tools[k].Name);
                    sb.Append(",\"description\":"); JsonOut.Str(sb, tools[k].Description);
                    sb.Append(",\"input_schema\":").Append(JsonOut.Obj(tools[k].ParametersJson));
                    // The same cache marker goes on the last tool only, so the full tool list is
                    // cached as one prefix.
                    if (k == tools.Count - 1) sb.Append(",\"cache_control\":{\"type\":\"ephemeral\"}");
                    sb.Append('}');
                }
                sb.Append(']');
                // When AnyWrite is true for these tools, the model still chooses freely, but
                // parallel tool use is turned off so at most one tool call comes back per turn.
                if (AnyWrite(tools))
                    sb.Append(",\"tool_choice\":{\"type\":\"auto\",\"disable_parallel_tool_use\":true}");
            }

            sb.Append(",\"messages\":[");
            bool first = true;
            for (int i = 0; i < messages.Count; i++)
            {
                var m = messages[i];
                if (m.Role == "system") continue;
                if (!first) sb.Append(',');
                first = false;

                // A run of consecutive tool messages becomes one user turn of tool_result blocks.
                // A user message right after the run is folded into that same turn as image and
                // text blocks, so no two user turns sit back to back. E.g. assistant, tool, tool,
                // user gives one user turn holding two results and a text block.
                if (m.Role == "tool")
                {
                    sb.Append("{\"role\":\"user\",\"content\":[");
                    bool fb = true;
                    while (i < messages.Count && messages[i].Role == "tool")
                    {
                        if (!fb) sb.Append(',');
                        fb = false;
                        var t = messages[i];
                        sb.Append("{\"type\":\"tool_result\",\"tool_use_id\":"); JsonOut.Str(sb, t.ToolCallId);
                        sb.Append(",\"content\":"); JsonOut.Str(sb, UntrustedWrap.ContentFor(t));
                        sb.Append(",\"is_error\":").Append(t.IsError ? "true" : "false").Append('}');
                        i++;
                    }
                    // The while loop leaves i on the first non-tool message. If that is the folded
                    // user message, the for loop's i++ then skips it as consumed. Otherwise i--
                    // steps back so that message is handled normally on the next pass.
                    if (i < messages.Count && messages[i].Role == "user")
                    {
                        if (messages[i].ImageBase64.Length > 0)
                        {
                            sb.Append(",{\"type\":\"image\",\"source\":{\"type\":\"base64\",\"media_type\":"); JsonOut.Str(sb, messages[i].ImageMime);
                            sb.Append(",\"data\":"); JsonOut.Str(sb, messages[i].ImageBase64); sb.Append("}}");
                        }
                        sb.Append(",{\"type\":\"text\",\"text\":"); JsonOut.Str(sb, UntrustedWrap.ContentFor(messages[i]));
                        sb.Append('}');
                    }
                    else i--;
                    sb.Append("]}");
                    continue;
                }

                if (m.Role == "assistant")
                {
                    sb.Append("{\"role\":\"assistant\",\"content\":");
                    // When Parse saved a raw content array under anthropic/content, it is sent
                    // back as stored. Without it, or if it is not an array, the turn is rebuilt
                    // from Content and ToolCalls.
                    string own = ProviderStateCodec.Read(m.ProviderState, "anthropic", "content");
                    if (own != null && JsonSlice.IsArray(own)) sb.Append(own);
                    else AppendRebuiltAssistant(sb, m);
                    sb.Append('}');
                    continue;
                }

                if (m.ImageBase64.Length > 0)
                {
                    sb.Append("{\"role\":\"user\",\"content\":[{\"type\":\"image\",\"source\":{\"type\":\"base64\",\"media_type\":");
                    JsonOut.Str(sb, m.ImageMime);
                    sb.Append(",\"data\":"); JsonOut.Str(sb, m.ImageBase64);
                    sb.Append("}},{\"type\":\"text\",\"text\":"); JsonOut.Str(sb, UntrustedWrap.ContentFor(m));
                    sb.Append("}]}");
                }
                else
                {
                    sb.Append("{\"role\":\"user\",\"content\":");
                    JsonOut.Str(sb, UntrustedWrap.ContentFor(m));
                    sb.Append('}');
                }
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// With no tool calls the content is a plain string. Otherwise it is an array: a text block
        /// (only when Content is non-empty), then one tool_use block per call, with arguments
        /// passed through JsonOut.Obj.
        /// </summary>
        private static void AppendRebuiltAssistant(StringBuilder sb, ToolChatMessage m)
        {
            if (m.ToolCalls.Count == 0) { JsonOut.Str(sb, m.Content); return; }
            sb.Append('[');
            bool first = true;
            if (!string.IsNullOrEmpty(m.Content))
            {
                sb.Append("{\"type\":\"text\",\"text\":"); JsonOut.Str(sb, m.Content); sb.Append('}');
                first = false;
            }
            foreach (var c in m.ToolCalls)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"type\":\"tool_use\",\"id\":"); JsonOut.Str(sb, c.Id);
                sb.Append(",\"name\":"); JsonOut.Str(sb, c.Name);
                sb.Append(",\"input\":").Append(JsonOut.Obj(c.ArgumentsJson)).Append('}');
            }
            sb.Append(']');
        }

        /// <summary>
        /// Fails with bad_response unless content is an array. Text blocks are concatenated in
        /// order, tool_use blocks become ToolCallRequests, and other block types are ignored. A
        /// single tool_use missing its id or name fails the whole reply.
        /// </summary>
        protected override Result<ToolChatReply> Parse(string body, IReadOnlyList<ToolChatMessage> messages)
        {
            string content = JsonSlice.Member(body, "content");
            if (content == null || !JsonSlice.IsArray(content)) return Result<ToolChatReply>.Failure("provider.bad_response");

            var reply = new ToolChatReply();
            var text = new StringBuilder();
            foreach (var block in JsonSlice.Items(content))
            {
                string type = JsonSlice.Str(block, "type");
                if (type == "text") text.Append(JsonSlice.Str(block, "text") ?? "");
                else if (type == "tool_use")
                {
                    string id = JsonSlice.Str(block, "id"), name = JsonSlice.Str(block, "name");
                    string inputJson = JsonSlice.Member(block, "input");
                    if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(name))
                        return Result<ToolChatReply>.Failure("provider.bad_response");
                    reply.ToolCalls.Add(new ToolCallRequest { Id = id, Name = name, ArgumentsJson = JsonOut.Obj(inputJson) });
                }
            }
            reply.Text = text.ToString();

            string sr = JsonSlice.Str(body, "stop_reason") ?? "";
            // end_turn and stop_sequence count as a normal finish, and max_tokens and pause_turn
            // count as truncation. A context-window stop becomes a context_overflow failure
            // instead of a reply. Any unlisted reason keeps the reply with StopReason Unknown.
            switch (sr)
            {
                case "end_turn": case "stop_sequence": reply.StopReason = ProviderStopReason.EndTurn; break;
                case "tool_use": reply.StopReason = ProviderStopReason.ToolUse; break;
                case "max_tokens": case "pause_turn": reply.StopReason = ProviderStopReason.Truncated; break;
                case "refusal": reply.StopReason = ProviderStopReason.Refused; break;
                case "model_context_window_exceeded": return Result<ToolChatReply>.Failure("provider.context_overflow");
                default: reply.StopReason = ProviderStopReason.Unknown; break;
            }

            string usage = JsonSlice.Member(body, "usage");
            int input = Int(JsonSlice.Num(usage, "input_tokens"));
            int created = Int(JsonSlice.Num(usage, "cache_creation_input_tokens"));
            int read = Int(JsonSlice.Num(usage, "cache_read_input_tokens"));
            // Fresh, cache-written and cache-read input come back as separate counts and are
            // summed. E.g. 100 + 2000 + 5000 gives TokensIn 7100, of which CachedTokensIn is 5000.
            reply.TokensIn = input + created + read;
            reply.TokensOut = Int(JsonSlice.Num(usage, "output_tokens"));
            reply.CachedTokensIn = read;
            reply.ReasoningTokens = 0;
            // This trimmed content array is what BuildBody reads back when this assistant turn is
            // sent again.
            reply.ProviderState = ProviderStateCodec.Wrap("anthropic", "content", content.Trim(), null, null);
            return Result<ToolChatReply>.Success(reply);
        }

        protected override bool IsRetryable(HttpReply reply, int attempt) => AnthropicErrors.IsRetryable(reply);
        protected override ProviderStopReason ClassifyError(HttpReply reply) => AnthropicErrors.Classify(reply);
    }
}
