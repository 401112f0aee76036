using System;
using System.Collections.Generic;
using System.Linq;
using EvleDor.Core.Ai.Catalog;
using EvleDor.Core.Infra.Strings;

namespace EvleDor.Core.Ai.Cards
{
    /// <summary>
    /// Phrase tests on the user's message. Matching is by whole word, so a phrase inside a
    /// longer word never counts. The phrases live string-keyed in the lexicon rather than as
    /// Hebrew literals in source.
    /// </summary>
    public static class RecoPhrases
    {
        /// <summary>
        /// How many words may separate a brand or product name from a sales phrase for the
        /// two to count as one ask.
        /// </summary>
        public const int CommerceWordWindow = 3;

        public static bool IsStop(string text) { return MatchesAny(text, "solrivel.cards.phrases.stop"); }
        public static bool IsWhy(string text) { return MatchesAny(text, "solrivel.cards.phrases.why"); }
        public static bool IsCommerce(string text) { return MatchesAny(text, "solrivel.cards.phrases.commerce"); }

        /// <summary>
        /// A sales phrase and a name of one of our products in the same message, at most
        /// <see cref="CommerceWordWindow"/> words apart. The names are the lexicon's brand words
        /// and the given product names.
        /// </summary>
        public static bool IsCommerceAbout(string text, IEnumerable<string> names)
        {
            string text0 = Normalize(text);
            if (text0.Length == 0) return false;
            var commerce = Phrases("solrivel.cards.phrases.commerce");
            var brands = Phrases("solrivel.cards.phrases.brand");

            var commerceSpans = new List<(int S, int E)>();
            foreach (string form in commerce)
                commerceSpans.AddRange(WordSpans(text0, form));
            if (commerceSpans.Count == 0) return false;

            var brandSpans = new List<(int S, int E)>();
            foreach (string form in brands.Concat((names ?? Enumerable.Empty<string>()).Select(n => Normalize(n)))
                         .Where(f => f.Length > 0).Distinct())
                brandSpans.AddRange(WordSpans(text0, form));

            foreach (var a in commerceSpans)
                foreach (var b in brandSpans)
                {
                    // Gap is the number of words strictly between the spans; overlapping or
                    // adjacent spans give 0.
                    int gap = a.S > b.E ? a.S - b.E - 1 : b.S > a.E ? b.S - a.E - 1 : 0;
                    // Example: "buy" at word 0 and a brand at word 4 have gap 3 and count; word 5
                    // would not.
                    if (gap <= CommerceWordWindow) return true;
                }
            return false;
        }

        /// <summary>
        /// Whole-word occurrences of <paramref name="normalizedForm"/>, as first and last word
        /// indexes; a multi-word form spans several words.
        /// </summary>
        internal static List<(int S, int E)> WordSpans(string normalizedText, string normalizedForm)
        {
            var spans = new List<(int, int)>();
            if (normalizedForm.Length == 0) return spans;
            int from = 0;
            // Every start is tried, so overlapping occurrences are all found.
            while (from <= normalizedText.Length - normalizedForm.Length)
            {
                int at = normalizedText.IndexOf(normalizedForm, from, StringComparison.Ordinal);
                if (at < 0) break;
                int end = at + normalizedForm.Length;
                // Word bounds test letters and digits, so a form inside a longer word is skipped.
                bool leftWord = at == 0 || !char.IsLetterOrDigit(normalizedText[at - 1]);
                bool rightWord = end >= normalizedText.Length || !char.IsLetterOrDigit(normalizedText[end]);
                if (leftWord && rightWord)
                {
                    int word = WordIndex(normalizedText, at);
                    // The end index counts spaces in the form, which assumes normalized single
                    // spaces between words.
                    spans.Add((word, word + normalizedForm.Count(ch => ch == ' ')));
                }
                from = at + 1;
            }
            return spans;
        }

        private static int WordIndex(string normalizedText, int charIndex)
        {
            int n = 0;
            for (int i = 0; i < charIndex; i++) if (normalizedText[i] == ' ') n++;
            return n;
        }

        internal static List<string> Phrases(string key)
        {
            var list = new List<string>();
            // Both the male and female lexicon cells are merged, without duplicates, so either
            // form of address matches.
            foreach (bool female in new[] { false, true })
            {
                string cell = SolrivelStrings.Find(key, female) ?? "";
                // A cell holds several forms separated by '|'; a missing cell gives no phrases.
                foreach (string part in cell.Split('|'))
                {
                    string form = Normalize(part);
                    if (form.Length > 0 && !list.Contains(form)) list.Add(form);
                }
            }
            return list;
        }

        private static bool MatchesAny(string text, string key)
        {
            string text0 = Normalize(text);
            if (text0.Length == 0) return false;
            foreach (string phrase in Phrases(key))
                if (ToolNames.ContainsWord(text0, phrase)) return true;
            return false;
        }

        /// <summary>Lowercase, trimmed, and punctuation separated from its word.</summary>
        internal static string Normalize(string s)
        {
            string folded = ToolNames.Normalize(s);
            var sb = new System.Text.StringBuilder(folded.Length);
            foreach (char raw in folded)
            {
                char c = raw == '’' ? '\'' : raw;
                // The apostrophe is kept as part of a word, while other punctuation becomes a
                // space that splits words.
                sb.Append(char.IsPunctuation(c) && c != '\'' ? ' ' : c);
            }
            // Normalized again to collapse the spaces that punctuation left behind.
            return ToolNames.Normalize(sb.ToString());
        }
    }
}
