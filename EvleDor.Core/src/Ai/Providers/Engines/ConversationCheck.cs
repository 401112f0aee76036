/*
 * Checks a tool conversation before it is sent. Every tool message must answer a distinct,
 * still-open call id from the latest assistant message. All of that assistant's calls must be
 * answered before the next user or assistant message, or before the end. System or assistant
 * messages marked Untrusted fail with their own code. CallFor finds the call a given tool message
 * answers.
 */
using System.Collections.Generic;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Providers.Engines
{
    internal static class ConversationCheck
    {
        public const string UntrustedOutsideTool = "engine.untrusted_outside_tool";

        public static Result<Unit> Validate(IReadOnlyList<ToolChatMessage> messages)
        {
            if (messages == null) return Fail("provider.bad_response");
            HashSet<string> pending = null;
            HashSet<string> issued = null;
            foreach (var m in messages)
            {
                if (m == null) return Fail("provider.bad_response");
                if (m.Role == "tool")
                {
                    // Remove fails for an id already answered, so a repeated result is rejected. A
                    // tool message after a user message finds issued null and fails.
                    if (issued != null && issued.Contains(m.ToolCallId ?? "") && pending.Remove(m.ToolCallId ?? ""))
                        continue;
                    return Fail("provider.unknown_call_id");
                }
                if ((m.Role == "system" || m.Role == "assistant")
                    && m.Trust == TrustLevel.Untrusted)
                    return Fail(UntrustedOutsideTool);
                // System messages neither close nor reset the open call set.
                if (m.Role == "system") continue;
                if (pending != null && pending.Count > 0) return Fail("provider.unknown_call_id");
                if (m.Role == "assistant")
                {
                    issued = new HashSet<string>();
                    pending = new HashSet<string>();
                    foreach (var c in m.ToolCalls ?? new List<ToolCallRequest>())
                    {
                        if (string.IsNullOrEmpty(c.Id) || !issued.Add(c.Id)) return Fail("provider.unknown_call_id");
                        pending.Add(c.Id);
                    }
                }
                else
                {
                    // A user message clears both sets, so later tool messages have nothing to
                    // answer.
                    issued = null;
                    pending = null;
                }
            }
            if (pending != null && pending.Count > 0) return Fail("provider.unknown_call_id");
            return Result.Success();
        }

        private static Result<Unit> Fail(string code) => Result.Failure(code);

        /// <summary>
        /// Only the nearest earlier assistant message is searched. If it lacks the id the result is
        /// null, even when an older assistant issued that id.
        /// </summary>
        public static ToolCallRequest CallFor(IReadOnlyList<ToolChatMessage> messages, int toolIndex)
        {
            string id = messages[toolIndex].ToolCallId ?? "";
            for (int i = toolIndex - 1; i >= 0; i--)
            {
                if (messages[i].Role != "assistant") continue;
                foreach (var c in messages[i].ToolCalls)
                    if (c.Id == id) return c;
                return null;
            }
            return null;
        }
    }
}
