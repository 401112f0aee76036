/*
 * Writes a Chat Completions request body as JSON by appending to a StringBuilder, and reads a
 * reply body back into a ToolChatReply. BuildToolChatBody writes the model and token limit, then
 * an optional tools array, then the messages, each shaped by its role: tool result, assistant turn
 * with its calls, system text, user text with an image, or plain user text. ReadToolChat takes
 * only the first choice, collects its tool calls, picks a stop reason and copies the usage counts.
 * The two methods are static and share no state, so the caller pairs each body with the reply it
 * brings.
 */
using System.Collections.Generic;
using System.Text;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Providers.Engines
{
    /// <summary>
    /// The Chat Completions wire (Azure OpenAI deployments): the request body written by hand and
    /// the reply mapped onto the shared reply type.
    /// </summary>
    internal static class ChatCompletions
    {
        /// <summary>
        /// messages is read without a null check, but tools may be null or empty and then no tools
        /// member is written; withTools set to false also leaves the tools out when some are given.
        /// </summary>
        public static string BuildToolChatBody(string modelId, IReadOnlyList<ToolChatMessage> messages,
            IReadOnlyList<ToolDefinition> tools, bool withTools, int maxTokens)
        {
            var sb = new StringBuilder();
            // The object opened here is closed by the "]}" at the end, so every member written
            // after the model starts with its own comma.
            sb.Append("{\"model\":"); JsonOut.Str(sb, modelId);
            // Reasoning deployments refuse max_tokens; max_completion_tokens is read by every
            // deployment on the API versions in use.
            sb.Append(",\"max_completion_tokens\":").Append(maxTokens);
            if (withTools && tools != null && tools.Count > 0)
            {
                // anyWrite is the OR of IsWrite over every tool offered: with three tools where
                // only the second writes, it ends true and parallel_tool_calls:false follows the
                // array.
                bool anyWrite = false;
                sb.Append(",\"tools\":[");
                for (int i = 0; i < tools.Count; i++)
                {
                    if (i > 0) { sb.Append(','); }
                    anyWrite |= tools[i].IsWrite;
                    sb.Append("{\"type\":\"function\",\"function\":{\"name\":"); JsonOut.Str(sb, tools[i].Name);
                    sb.Append(",\"description\":"); JsonOut.Str(sb, tools[i].Description);
                    // Unlike the name and description, which are quoted, the parameters from
                    // JsonOut.Obj go in unquoted as a JSON value.
                    sb.Append(",\"parameters\":").Append(JsonOut.Obj(tools[i].ParametersJson)).Append("}}");
                }
                sb.Append(']');
                // As on the other services, a write tool on offer means one call per turn.
                if (anyWrite) { sb.Append(",\"parallel_tool_calls\":false"); }
            }
            // The messages array is always written, so an empty list gives "messages":[].
            sb.Append(",\"messages\":[");
            for (int i = 0; i < messages.Count; i++)
            {
                var m = messages[i];
                if (i > 0) { sb.Append(','); }
                // Roles are tested in the order tool, assistant, system; any other role, "user" or
                // unknown, falls through to the two user branches.
                if (m.Role == "tool")
                {
                    sb.Append("{\"role\":\"tool\",\"tool_call_id\":"); JsonOut.Str(sb, m.ToolCallId);
                    // Tool results and user text pass through UntrustedWrap.ContentFor; system and
                    // assistant text go in as they are.
                    sb.Append(",\"content\":"); JsonOut.Str(sb, UntrustedWrap.ContentFor(m)); sb.Append('}');
                }
                else if (m.Role == "assistant")
                {
                    sb.Append("{\"role\":\"assistant\",\"content\":");
                    // An assistant turn that only called tools carries null content.
                    if (string.IsNullOrEmpty(m.Content) && m.ToolCalls.Count > 0) { sb.Append("null"); }
                    else { JsonOut.Str(sb, m.Content); }
                    // The tool_calls member appears only when the turn has calls; an assistant
                    // turn with text and no calls is just role and content.
                    if (m.ToolCalls.Count > 0)
                    {
                        sb.Append(",\"tool_calls\":[");
                        for (int k = 0; k < m.ToolCalls.Count; k++)
                        {
                            var c = m.ToolCalls[k];
                            if (k > 0) { sb.Append(','); }
                            sb.Append("{\"id\":"); JsonOut.Str(sb, c.Id);
                            sb.Append(",\"type\":\"function\",\"function\":{\"name\":"); JsonOut.Str(sb, c.Name);
                            // The arguments travel as a JSON string holding the object.
                            sb.Append(",\"arguments\":"); JsonOut.Str(sb, JsonOut.Obj(c.ArgumentsJson)); sb.Append("}}");
                        }
                        sb.Append(']');
                    }
                    sb.Append('}');
                }
                else if (m.Role == "system")
                {
                    sb.Append("{\"role\":\"system\",\"content\":"); JsonOut.Str(sb, m.Content); sb.Append('}');
                }
                else if (m.ImageBase64.Length > 0)
                {
                    // A user message with an image becomes a content array of a text part and then
                    // an image_url part; with ImageMime "image/png" the url starts
                    // "data:image/png;base64,".
                    sb.Append("{\"role\":\"user\",\"content\":[{\"type\":\"text\",\"text\":"); JsonOut.Str(sb, UntrustedWrap.ContentFor(m));
                    sb.Append("},{\"type\":\"image_url\",\"image_url\":{\"url\":");
                    JsonOut.Str(sb, "data:" + m.ImageMime + ";base64," + m.ImageBase64); sb.Append("}}]}");
                }
                else
                {
                    sb.Append("{\"role\":\"user\",\"content\":"); JsonOut.Str(sb, UntrustedWrap.ContentFor(m)); sb.Append('}');
                }
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// The first choice's text, tool calls, stop reason and usage. No choice, or a call without
        /// an id or name, is provider.bad_response.
        /// </summary>
        public static Result<ToolChatReply> ReadToolChat(string body)
        {
            // A missing or empty choices array is bad_response; when there are several choices,
            // all but items[0] are ignored.
            var choices = JsonSlice.Member(body, "choices");
            var items = JsonSlice.Items(choices);
            if (items.Count == 0) { return Result<ToolChatReply>.Failure("provider.bad_response"); }
            var choice = items[0];
            var message = JsonSlice.Member(choice, "message");
            if (!JsonSlice.IsObject(message)) { return Result<ToolChatReply>.Failure("provider.bad_response"); }

            // Null content, as in a turn that only calls tools, becomes an empty string.
            var reply = new ToolChatReply { Text = JsonSlice.Str(message, "content") ?? "" };
            foreach (var call in JsonSlice.Items(JsonSlice.Member(message, "tool_calls")))
            {
                var id = JsonSlice.Str(call, "id");
                var function = JsonSlice.Member(call, "function");
                var name = JsonSlice.Str(function, "name");
                // One call without an id or name fails the whole reply, and the calls gathered
                // before it are dropped.
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(name)) { return Result<ToolChatReply>.Failure("provider.bad_response"); }
                // The arguments arrive as a string and are turned back into an object through
                // JsonOut.Obj.
                reply.ToolCalls.Add(new ToolCallRequest { Id = id, Name = name, ArgumentsJson = JsonOut.Obj(JsonSlice.Str(function, "arguments")) });
            }

            // A refusal outranks the finish reason, as on the Responses wire.
            if (!string.IsNullOrEmpty(JsonSlice.Str(message, "refusal"))) { reply.StopReason = ProviderStopReason.Refused; }
            else
            {
                // A missing finish_reason reads as "" and ends in Unknown.
                switch (JsonSlice.Str(choice, "finish_reason") ?? "")
                {
                    // A "stop" that still carries calls counts as ToolUse: two calls with
                    // finish_reason "stop" give ToolUse, not Stop.
                    case "stop": reply.StopReason = reply.ToolCalls.Count > 0 ? ProviderStopReason.ToolUse : ProviderStopReason.Stop; break;
                    case "tool_calls": reply.StopReason = ProviderStopReason.ToolUse; break;
                    case "length": reply.StopReason = ProviderStopReason.MaxTokens; break;
                    case "content_filter": reply.StopReason = ProviderStopReason.Filtered; break;
                    default: reply.StopReason = ProviderStopReason.Unknown; break;
                }
            }

            // The cached and reasoning counts sit one level down, in prompt_tokens_details and
            // completion_tokens_details; every count goes through EngineProviderBase.Int.
            var usage = JsonSlice.Member(body, "usage");
            reply.TokensIn = EngineProviderBase.Int(JsonSlice.Num(usage, "prompt_tokens"));
            reply.TokensOut = EngineProviderBase.Int(JsonSlice.Num(usage, "completion_tokens"));
            reply.CachedTokensIn = EngineProviderBase.Int(JsonSlice.Num(JsonSlice.Member(usage, "prompt_tokens_details"), "cached_tokens"));
            reply.ReasoningTokens = EngineProviderBase.Int(JsonSlice.Num(JsonSlice.Member(usage, "completion_tokens_details"), "reasoning_tokens"));
            return Result<ToolChatReply>.Success(reply);
        }
    }
}
