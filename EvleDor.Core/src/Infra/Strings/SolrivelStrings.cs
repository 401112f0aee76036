using System.Collections.Generic;

namespace EvleDor.Core.Infra.Strings
{
    /// <summary>
    /// The Garvavel strings, translated hard-coded - there is no resx in this product,
    /// and none is added: that would be the second strings system the §18 debt warns
    /// against. Two languages only - Hebrew and English; the English text is used for
    /// any other UI language.
    /// Each entry holds the Hebrew, then the English. The frontend's own copy lives in
    /// frontend/lib/strings.js under the same key - moving a string changes one key
    /// name, nowhere else. The Hebrew was reviewed against the English and the English
    /// values the reviewer confirmed were the same meaning were merged; a pinned drift test
    /// holds the two sides to the same keys.
    /// </summary>
    public static class SolrivelStrings
    {
        // The integrity tests read the merged dictionary the same way the lookup does.
        private static Dictionary<string, string[]> Build()
        {
            // Keys match character for character, case-sensitive and the same under any culture,
            // so "solrivel.Memory.no_project" finds nothing.
            Dictionary<string, string[]> all = new Dictionary<string, string[]>(System.StringComparer.Ordinal);
            Dictionary<string, string[]>[] groups =
            {
                SolrivelStringsE.Entries, SolrivelStringsC.Entries, SolrivelStringsK.Entries,
                SolrivelStringsU.Entries, SolrivelStringsW.Entries, SolrivelStringsIssueAndToolOpen.Entries,
                SolrivelStringsR.Entries, SolrivelStringsS.Entries, SolrivelStringsNav.Entries
            };
            foreach (Dictionary<string, string[]> group in groups)
            {
                foreach (KeyValuePair<string, string[]> entry in group)
                {
                    // Add throws ArgumentException for a key found in two groups. That happens
                    // inside the static initializer, so every use of SolrivelStrings then fails with
                    // TypeInitializationException. Group order never decides which text wins.
                    all.Add(entry.Key, entry.Value);
                }
            }
            return all;
        }

        /// <summary>
        /// Built once, on first use of the type, and never changed afterwards here.
        /// </summary>
        private static readonly Dictionary<string, string[]> All = Build();

        /// <summary>One key, one language. Null for a key this build does not have —
        /// the caller decides what an unknown key means.</summary>
        public static string Find(string key, bool english)
        {
            string[] text;
            // A null key throws ArgumentNullException rather than returning null.
            if (!All.TryGetValue(key, out text)) return null;
            // False returns the Hebrew text.
            return english ? text[1] : text[0];
        }

        /// <summary>One key in the current UI language (<see cref="L.Lang"/>).</summary>
        public static string Find(string key)
        {
            return Find(key, L.Lang == "en");
        }

        /// <summary>Every key, for the frontend copy's drift test.</summary>
        public static IReadOnlyCollection<string> Keys { get { return All.Keys; } }
    }
}
