/*
 * Talks to the OpenAI Responses endpoint for tool-using chat, building each request from the whole
 * message history and reading back text, tool calls, stop reason and token usage. Requests are
 * sent with store false, so no conversation is kept on the server. Instead, Parse saves the
 * reply's raw output array in ProviderState through ProviderStateCodec, and BuildBody splices
 * those items back unchanged when that assistant turn is replayed. The overrides plug into
 * EngineProviderBase, and error mapping and retry decisions are delegated to OpenAiErrors.
 */
using System;
using System.Collections.Generic;
using System.Text;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Providers.Engines
{
    /// <summary>The OpenAI Responses API. Stateless request: no
    /// previous_response_id; reasoning carried via include:["reasoning.encrypted_content"];
    /// assistant turns replayed as their ORIGINAL output items verbatim.</summary>
    internal sealed class OpenAiResponsesProvider : EngineProviderBase
    {
        private readonly string _baseUrl;

        internal OpenAiResponsesProvider(IHttpTransport transport, string apiKey, string modelId,
                                         string? baseUrl = null, int[]? backoffMs = null,
                                         Func<int, System.Threading.CancellationToken, System.Threading.Tasks.Task>? delay = null)
            : base(transport, apiKey, modelId, backoffMs, delay)
        {
            // A null or blank base URL falls back to OpenAiWire.BaseUrl; the trailing slash is
            // trimmed before ResponsesPath is appended.
            _baseUrl = (string.IsNullOrWhiteSpace(baseUrl) ? OpenAiWire.BaseUrl : baseUrl).TrimEnd('/');
        }

        public override EngineKind Engine => EngineKind.OpenAi;
        protected override string EngineTag => OpenAiWire.Tag;

        protected override string Url() { return _baseUrl + OpenAiWire.ResponsesPath; }

        protected override IReadOnlyDictionary<string, string> Headers()
        {
            return new Dictionary<string, string> { [OpenAiWire.AuthHeader] = "Bearer " + ApiKey };
        }

        protected override string BuildBody(IReadOnlyList<ToolChatMessage> messages, IReadOnlyList<ToolDefinition> tools)
        {
            var sb = new StringBuilder();
            // The JSON is written by hand: strings go through JsonOut.Str and embedded objects
            // through JsonOut.Obj.
            sb.Append("{\"model\":"); JsonOut.Str(sb, ModelId);

            // system → instructions (not input items)
            var instr = new StringBuilder();
            // All system messages are joined, separated by a blank line, into the single
            // instructions field, and they are skipped later when input is built.
            foreach (var m in messages) { if (m.Role == "system") { if (instr.Length > 0) { instr.Append("\n\n"); } instr.Append(m.Content); } }
            if (instr.Length > 0) { sb.Append(",\"instructions\":"); JsonOut.Str(sb, instr.ToString()); }

            // Because store is false, the encrypted reasoning is requested so it can travel inside
            // the output items that are later replayed.
            sb.Append(",\"store\":false,\"include\":["); JsonOut.Str(sb, OpenAiWire.IncludeEncryptedReasoning); sb.Append(']');
            sb.Append(",\"max_output_tokens\":").Append(OpenAiWire.MaxOutputTokens);

            if (tools.Count > 0)
            {
                // Parallel tool calls are turned off whenever AnyWrite reports true for the tool
                // set.
                if (AnyWrite(tools)) { sb.Append(",\"parallel_tool_calls\":false"); }
                sb.Append(",\"tools\":[");
                for (int i = 0; i < tools.Count; i++)
                {
                    if (i > 0) { sb.Append(','); }
                    // Flat: type/name/description/parameters (NOT Chat-Completions-nested, no "function" wrapper).
                    sb.Append("{\"type\":\"function\",\"name\":"); JsonOut.Str(sb, tools[i].Name);
                    sb.Append(",\"description\":"); JsonOut.Str(sb, tools[i].Description);
                    sb.Append(",\"parameters\":").Append(JsonOut.Obj(tools[i].ParametersJson));
                    sb.Append(",\"strict\":false}");
                }
                sb.Append(']');
            }

            sb.Append(",\"input\":[");
            bool first = true;
            // Writes a comma before every input item except the first, across all message kinds.
            void Sep() { if (!first) { sb.Append(','); } first = false; }
            foreach (var m in messages)
            {
                if (m.Role == "system") { continue; }
                if (m.Role == "tool")
                {
                    // Tool results become function_call_output items linked by call_id, and their
                    // content passes through UntrustedWrap.ContentFor, as user text does.
                    Sep(); sb.Append("{\"type\":\"function_call_output\",\"call_id\":"); JsonOut.Str(sb, m.ToolCallId);
                    sb.Append(",\"output\":"); JsonOut.Str(sb, UntrustedWrap.ContentFor(m)); sb.Append('}');
                    continue;
                }
                if (m.Role == "assistant")
                {
                    // Saved items are used only when the state carries the openai tag, the current
                    // codec version and a non-empty array.
                    var state = ProviderStateCodec.Read(m.ProviderState, OpenAiWire.Tag, "items");
                    var items = state != null && JsonSlice.IsArray(state) ? JsonSlice.Items(state) : null;
                    if (items != null && items.Count > 0)
                    {
                        foreach (var it in items) { Sep(); sb.Append(it); }   // original item, verbatim
                    }
                    else
                    {
                        // Without saved items the turn is rebuilt: its text as an assistant
                        // message, then one function_call item per tool call.
                        if (!string.IsNullOrEmpty(m.Content)) { Sep(); sb.Append("{\"type\":\"message\",\"role\":\"assistant\",\"content\":[{\"type\":\"output_text\",\"text\":"); JsonOut.Str(sb, m.Content); sb.Append("}]}"); }
                        foreach (var c in m.ToolCalls)
                        {
                            Sep(); sb.Append("{\"type\":\"function_call\",\"call_id\":"); JsonOut.Str(sb, c.Id);
                            sb.Append(",\"name\":"); JsonOut.Str(sb, c.Name);
                            // Arguments are normalised with JsonOut.Obj and then written as a JSON
                            // string value rather than a nested object.
                            sb.Append(",\"arguments\":"); JsonOut.Str(sb, JsonOut.Obj(c.ArgumentsJson)); sb.Append('}');
                        }
                    }
                    continue;
                }
                // user
                Sep();
                // A user message with an image becomes an input_text part plus an input_image part
                // whose data URL is built from the MIME type and the base64 body.
                if (m.ImageBase64.Length > 0)
                {
                    sb.Append("{\"role\":\"user\",\"content\":[{\"type\":\"input_text\",\"text\":"); JsonOut.Str(sb, UntrustedWrap.ContentFor(m));
                    sb.Append("},{\"type\":\"input_image\",\"image_url\":"); JsonOut.Str(sb, "data:" + m.ImageMime + ";base64," + m.ImageBase64); sb.Append("}]}");
                }
                else { sb.Append("{\"role\":\"user\",\"content\":"); JsonOut.Str(sb, UntrustedWrap.ContentFor(m)); sb.Append('}'); }
            }
            sb.Append("]}");
            return sb.ToString();
        }

        protected override Result<ToolChatReply> Parse(string body, IReadOnlyList<ToolChatMessage> messages)
        {
            var status = JsonSlice.Str(body, "status") ?? "";
            // A "failed" status is mapped through the code in the body's error object; no output
            // is read.
            if (status == "failed")
            {
                return Result<ToolChatReply>.Failure(ProviderErrorCodes.For(OpenAiErrors.FromCode(JsonSlice.Member(body, "error"))), "", null);
            }
            var output = JsonSlice.Member(body, "output");
            // A missing or non-array output fails as a bad response.
            if (output == null || !JsonSlice.IsArray(output))
            {
                return Result<ToolChatReply>.Failure("provider.bad_response", "", null);
            }

            var reply = new ToolChatReply();
            var text = new StringBuilder();
            bool refusal = false;
            // Text from every output_text part is concatenated in order; other item types, such as
            // reasoning, are not read here but are kept in ProviderState.
            foreach (var item in JsonSlice.Items(output))
            {
                var type = JsonSlice.Str(item, "type");
                if (type == "message")
                {
                    var content = JsonSlice.Member(item, "content");
                    foreach (var part in JsonSlice.Items(content))
                    {
                        var pt = JsonSlice.Str(part, "type");
                        if (pt == "output_text") { text.Append(JsonSlice.Str(part, "text") ?? ""); }
                        else if (pt == "refusal") { refusal = true; }
                    }
                }
                else if (type == "function_call")
                {
                    var id = JsonSlice.Str(item, "call_id");
                    var name = JsonSlice.Str(item, "name");
                    // A function call missing call_id or name fails the whole reply, discarding
                    // any text and calls already gathered.
                    if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(name))
                    {
                        return Result<ToolChatReply>.Failure("provider.bad_response", "", null);
                    }
                    reply.ToolCalls.Add(new ToolCallRequest
                    {
                        Id = id,
                        Name = name,
                        ArgumentsJson = JsonOut.Obj(JsonSlice.Str(item, "arguments")),
                    });
                }
            }
            reply.Text = text.ToString();

            // Precedence: a refusal part wins over the status. "incomplete" maps its reason to
            // MaxTokens or Filtered, "completed" gives ToolUse when any call was parsed and Stop
            // otherwise, and any other status gives Unknown.
            if (refusal) { reply.StopReason = ProviderStopReason.Refused; }
            else if (status == "incomplete")
            {
                var det = JsonSlice.Str(JsonSlice.Member(body, "incomplete_details"), "reason") ?? "";
                reply.StopReason = det == "max_output_tokens" ? ProviderStopReason.MaxTokens
                                 : det == "content_filter" ? ProviderStopReason.Filtered
                                 : ProviderStopReason.Unknown;
            }
            else if (status == "completed")
            {
                reply.StopReason = reply.ToolCalls.Count > 0 ? ProviderStopReason.ToolUse : ProviderStopReason.Stop;
            }
            else { reply.StopReason = ProviderStopReason.Unknown; }

            var usage = JsonSlice.Member(body, "usage");
            reply.TokensIn = Int(JsonSlice.Num(usage, "input_tokens"));
            reply.TokensOut = Int(JsonSlice.Num(usage, "output_tokens"));
            // Cached input and reasoning counts come from the nested details objects inside usage.
            reply.CachedTokensIn = Int(JsonSlice.Num(JsonSlice.Member(usage, "input_tokens_details"), "cached_tokens"));
            reply.ReasoningTokens = Int(JsonSlice.Num(JsonSlice.Member(usage, "output_tokens_details"), "reasoning_tokens"));

            // Carry the ORIGINAL items verbatim (reasoning items included verbatim too).
            reply.ProviderState = ProviderStateCodec.Wrap(OpenAiWire.Tag, "items", output.Trim());
            // The state set above has the shape {"e":"openai","v":1,"items":[...]}, which is what
            // ProviderStateCodec.Read in BuildBody accepts on the next turn.
            return Result<ToolChatReply>.Success(reply);
        }

        /// <summary>
        /// Retrying and error classification both follow OpenAiErrors; the attempt number is not
        /// consulted.
        /// </summary>
        protected override bool IsRetryable(HttpReply reply, int attempt) { return OpenAiErrors.IsRetryable(reply); }
        protected override ProviderStopReason ClassifyError(HttpReply reply) { return OpenAiErrors.Classify(reply); }
    }
}
