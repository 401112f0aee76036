/*
 * Keeps tool-chat input inside rough size limits, estimating one token per four characters.
 * TrimToolResult shortens one oversized tool result. FitHistory drops the oldest exchanges until
 * the history fits a budget, keeping system messages and never separating an assistant's calls
 * from their results.
 */
using System;
using System.Collections.Generic;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Providers.Engines
{
    public static class ContextBudget
    {
        public const int FixedTokens = 8000;
        public const int HistoryTokens = 24000;
        public const int ToolResultTokens = 2000;
        public const string MoreKey = "solrivel.engines.context.more";

        public static int EstimateTokens(string s) => string.IsNullOrEmpty(s) ? 0 : Math.Max(1, s.Length / 4);

        public static string TrimToolResult(string content)
        {
            string text = content ?? "";
            // Text up to 8003 characters estimates at no more than 2000 tokens and passes
            // unchanged.
            if (EstimateTokens(text) <= ToolResultTokens) return text;
            string marker = L.T(MoreKey);
            // Longer text is cut at keep = 8000 minus the marker length minus one characters, or
            // at the last newline at or before keep when one exists past index 0. E.g. a
            // 20000-character result with a 20-character marker keeps at most 7979 characters,
            // then a newline and the marker.
            int keep = FixedTokens - marker.Length - 1;
            if (keep < 0) keep = 0;
            int cut = text.LastIndexOf('\n', Math.Min(keep, text.Length - 1));
            if (cut <= 0) cut = keep;
            return text.Substring(0, cut).TrimEnd('\r') + "\n" + marker;
        }

        public static IReadOnlyList<ToolChatMessage> FitHistory(IReadOnlyList<ToolChatMessage> messages, int budget = HistoryTokens)
        {
            var pinned = new List<ToolChatMessage>();
            var groups = new List<List<ToolChatMessage>>();
            foreach (var m in messages ?? new ToolChatMessage[0])
            {
                if (m.Role == "system") { pinned.Add(m); continue; }
                // A tool message joins the last group when that group starts with an assistant
                // that made calls, or with a tool message. Results stay with their call, and
                // orphan results clump together.
                if (m.Role == "tool" && groups.Count > 0 && GroupOpen(groups[groups.Count - 1]))
                    groups[groups.Count - 1].Add(m);
                else
                    groups.Add(new List<ToolChatMessage> { m });
            }

            int total = 0;
            var sizes = new List<int>();
            foreach (var g in groups)
            {
                int size = 0;
                foreach (var m in g) size += Size(m);
                sizes.Add(size);
                total += size;
            }

            int cut = 0;
            // The oldest groups go first, but the newest group always stays, even when it alone is
            // over budget. After each drop, following groups that start with a tool message go
            // too. E.g. sizes 10000, 9000 and 8000 against 24000: dropping the first leaves 17000.
            while (total > budget && cut < groups.Count - 1)
            {
                total -= sizes[cut]; cut++;
                while (cut < groups.Count - 1 && groups[cut][0].Role == "tool")
                { total -= sizes[cut]; cut++; }
            }

            // System messages come first in the result, ahead of all kept groups, whatever their
            // original position.
            var result = new List<ToolChatMessage>(pinned);
            for (int i = cut; i < groups.Count; i++) result.AddRange(groups[i]);
            return result;
        }

        private static bool GroupOpen(List<ToolChatMessage> g)
            => (g[0].Role == "assistant" && g[0].ToolCalls.Count > 0)
               || g[0].Role == "tool";

        private static int Size(ToolChatMessage m)
        {
            int n = EstimateTokens(m.Content);
            foreach (var c in m.ToolCalls) n += EstimateTokens(c.Name) + EstimateTokens(c.ArgumentsJson);
            return n;
        }
    }
}
