/*
 * Registers the failure codes the engines report, each with a message key, an optional action key
 * and an auto-retry flag, in one ordinal dictionary built at type initialization. Message looks a
 * code up, falls back to the bad_response text for null or unknown codes, and fills a {0}
 * placeholder.
 */
using System;
using System.Collections.Generic;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Providers.Engines
{
    public sealed class FailureEntry
    {
        /// <summary>
        /// Keys are the code under fixed prefixes, e.g. provider.auth gives
        /// solrivel.engines.fail.provider.auth. Without an action, the action key is empty.
        /// </summary>
        public FailureEntry(string code, bool autoRetry, bool hasAction = true)
        { Code = code; MessageKey = "solrivel.engines.fail." + code; ActionKey = hasAction ? "solrivel.engines.action." + code : ""; AutoRetry = autoRetry; }
        public string Code { get; }
        public string MessageKey { get; }
        public string ActionKey { get; }
        public bool AutoRetry { get; }
    }

    public static class FailureTable
    {
        public const string Truncated = "reply.truncated";
        public const string WriteNotRun = "write.not_run";
        public const string ToolTrouble = "engine.tool_trouble";
        public const string CapWarn = "cap.warn80";
        public const string CapStop = "cap.stop";

        private static readonly Dictionary<string, FailureEntry> Map = Build();

        private static Dictionary<string, FailureEntry> Build()
        {
            var m = new Dictionary<string, FailureEntry>(StringComparer.Ordinal);
            // Dictionary.Add throws on a repeated code, so the fixed codes, KeyCheckCodes and
            // EngineCodes must not overlap or initialization fails. provider.network is the only
            // code marked for auto-retry.
            void add(string code, bool retry = false, bool action = true) { m.Add(code, new FailureEntry(code, retry, action)); }
            add("provider.auth"); add("provider.quota"); add("provider.no_balance"); add("provider.model_gone");
            add("provider.context_overflow"); add("provider.network", retry: true); add("provider.refused"); add("provider.filtered");
            add("provider.bad_response"); add("provider.unknown_call_id");
            foreach (var c in KeyCheckCodes.All) { if (c != "key.valid") add(c); }
            foreach (var c in EngineCodes.All) add(c);
            add(Truncated, action: true);
            add(WriteNotRun, action: false);
            add(ToolTrouble);
            add(CapWarn, action: true);
            add(CapStop, action: true);
            return m;
        }

        public static FailureEntry For(string code) => code != null && Map.TryGetValue(code, out var e) ? e : null;
        public static IReadOnlyCollection<FailureEntry> Entries => Map.Values;

        public static string Message(string code, string arg = null)
        {
            var e = For(code);
            string text = L.T(e != null ? e.MessageKey : "solrivel.engines.fail.provider.bad_response");
            // Text without {0} is returned as is. Otherwise every {0} is replaced by arg, or
            // removed when arg is null.
            if (text.IndexOf("{0}", StringComparison.Ordinal) < 0) return text;
            return text.Replace("{0}", arg ?? "");
        }
    }
}
