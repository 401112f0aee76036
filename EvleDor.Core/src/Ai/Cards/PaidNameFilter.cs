using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EvleDor.Core.Ai.Catalog;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Cards
{
    /// <summary>
    /// Strips whole sentences that name our paid products, or state their prices, out of model prose.
    /// 
    /// 1. It never builds a replacement for the sentence it removes. The sentence goes, and the user
    ///    still sees one card per eligible product.
    /// 
    /// 2. Removed sentences are counted, never kept with their text.
    /// </summary>
    public static class PaidNameFilter
    {
        /// <summary>The shekel sign, a currency mark on its own.</summary>
        internal const char ShekelSign = '₪';

        /// <summary>
        /// Convenience overload: no user message is considered, so only the reply itself and the
        /// asked set can make a bare price count as ours.
        /// </summary>
        public static FilteredText Strip(string text, IToolCatalog catalog,
            IEnumerable<string> askedToolIds) =>
            Strip(text, catalog, askedToolIds, null);

        public static FilteredText Strip(string text, IToolCatalog catalog,
            IEnumerable<string> askedToolIds, string userText)
        {
            // Ordinal set: product ids must match exactly, and a null list means nothing was asked
            // for.
            var asked = new HashSet<string>(askedToolIds ?? Enumerable.Empty<string>(), StringComparer.Ordinal);

            // A card the user already saw may still be named anywhere in the answer, price and all.
            var banned = catalog.All
                .Where(e => !asked.Contains(e.Id))
                .ToList();

            // A null reply is treated as empty, so Split yields no pieces and the result is an
            // empty text with zero removed.
            string raw = text ?? "";
            // Once any asked card, our name in the reply or our name in the user's message is
            // present, every bare price in the reply is suspect, even in a sentence that names
            // nothing.
            bool belowThereIsOneOfOurs = asked.Count > 0 || NamesOurs(raw, catalog) || NamesOurs(userText, catalog);

            var pieces = Split(raw);
            var sb = new StringBuilder();
            int removed = 0;
            foreach (var piece in pieces)
            {
                string sentence = piece.Sentence;
                // Blank pieces are never counted as removed; they keep their separator so line
                // structure survives.
                if (sentence.Trim().Length > 0
                    && (Offends(sentence, banned)
                        || StatesOurPrice(sentence, catalog)
                        || (belowThereIsOneOfOurs && LooksLikePrice(sentence))))
                {
                    // A removed sentence drops its separator too, so "A. B. C." with B removed
                    // becomes "A. C.".
                    removed++;
                    continue;
                }
                // Kept sentences are rejoined with their own separator, so the output reuses the
                // original spacing and line breaks.
                sb.Append(sentence).Append(piece.Separator);
            }

            // Trim drops the separator left after the last kept sentence.
            return new FilteredText { Text = sb.ToString().Trim(), Removed = removed };
        }

        // --- the decision ---------------------------------------------------------------------

        /// <summary>
        /// Does the text name one of our products - by a catalog name or by a brand word from the
        /// lexicon? When it does, any price in the reply is read as a price of ours.
        /// </summary>
        internal static bool NamesOurs(string text, IToolCatalog catalog)
        {
            string norm = RecoPhrases.Normalize(text);
            if (norm.Length == 0) return false;

            // The catalog's own names.
            if (catalog.All.Any(e => ToolNames.Mentions(text, e))) return true;

            // Brand words are matched on the normalized text, while catalog names above are
            // matched on the raw text.
            return RecoPhrases.Phrases("solrivel.cards.phrases.brand").Any(b => ToolNames.ContainsWord(norm, b));
        }

        /// <summary>
        /// Does this sentence quote a price at all? Numerals alone mean nothing - "מתאים
        /// ל-5 מכשירים" carries a digit - so a price is a currency mark, or a numeral together
        /// with a billing period.
        /// </summary>
        internal static bool LooksLikePrice(string sentence)
        {
            string norm = RecoPhrases.Normalize(sentence);
            if (norm.Length == 0) return false;

            // A currency mark alone is enough, with or without a digit.
            if (HasCurrency(norm)) return true;

            // A numeral with a billing period that stands as a word of its own.
            return norm.Any(char.IsDigit)
                && RecoPhrases.Phrases("solrivel.cards.phrases.pricePeriod").Any(p => ToolNames.ContainsWord(norm, p));
        }

        /// <summary>
        /// The shekel sign, or a currency phrase from the lexicon: a phrase with letters has to
        /// stand as a word, a symbol anywhere counts.
        /// </summary>
        private static bool HasCurrency(string normalized)
        {
            // The shekel sign counts anywhere, even glued to a number, as in "49₪".
            return normalized.IndexOf(ShekelSign) >= 0
                || RecoPhrases.Phrases("solrivel.cards.phrases.currency").Any(c =>
                    c.Any(char.IsLetter)
                        ? ToolNames.ContainsWord(normalized, c)
                        : normalized.IndexOf(c, StringComparison.Ordinal) >= 0);
        }

        /// <summary>Does the sentence name the ecosystem or one of the products the user did not ask about?</summary>
        internal static bool Offends(string sentence, IEnumerable<ToolCatalogEntry> banned)
        {
            // This ecosystem name is matched as a substring ignoring case, so it counts even
            // inside a longer word.
            if (sentence.IndexOf("vitruviusecosystem", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // Only products the user did not ask about are in the banned list; asked products may
            // still be named.
            foreach (var entry in banned)
                if (ToolNames.Mentions(sentence, entry)) return true;
            return false;
        }

        /// <summary>
        /// True when the sentence carries a currency mark and names one of our own products, by a
        /// catalog name or by a brand word.
        /// 
        /// A shekel amount in a sentence that names none of our products is left to the other checks.
        /// </summary>
        internal static bool StatesOurPrice(string sentence, IToolCatalog catalog)
        {
            string norm = RecoPhrases.Normalize(sentence);
            if (norm.Length == 0) return false;
            // Without a currency mark a named product alone is left to Offends, which spares asked
            // products.
            if (!HasCurrency(norm)) return false;
            // An asked product is included here too: its name next to a price removes the
            // sentence.
            if (catalog.All.Any(e => ToolNames.Mentions(sentence, e))) return true;
            return RecoPhrases.Phrases("solrivel.cards.phrases.brand").Any(b => ToolNames.ContainsWord(norm, b));
        }

        // --- splitting ------------------------------------------------------------------------

        /// <summary>
        /// Breaks text into sentences while keeping the separator with the sentence before it.
        /// A line break ends a sentence, and so does '.', '?', '!' or ':' followed by a space on the
        /// same line; a line of text with none of them counts as one sentence.
        /// </summary>
        internal static List<(string Sentence, string Separator)> Split(string text)
        {
            var pieces = new List<(string, string)>();
            int start = 0;
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (c == '\n' || c == '\r')
                {
                    // A run of line breaks such as "\r\n\r\n" becomes one separator, so the next
                    // sentence starts after all of them.
                    int e = i;
                    while (e < text.Length && (text[e] == '\n' || text[e] == '\r')) e++;
                    pieces.Add((text.Substring(start, i - start), text.Substring(i, e - i)));
                    start = i = e;
                    continue;
                }
                // A mark not followed by whitespace does not split, so "3.5" or "a.b" stays whole;
                // a mark at the very end of the text stays in the last sentence.
                if ((c == '.' || c == '?' || c == '!' || c == ':')
                    && i + 1 < text.Length && char.IsWhiteSpace(text[i + 1])
                    && text[i + 1] != '\n' && text[i + 1] != '\r')
                {
                    int e = i + 1;
                    while (e < text.Length && char.IsWhiteSpace(text[e]) && text[e] != '\n' && text[e] != '\r') e++;
                    pieces.Add((text.Substring(start, i + 1 - start), text.Substring(i + 1, e - i - 1)));
                    start = i = e;
                    continue;
                }
                i++;
            }
            // Trailing text with no terminator becomes a final piece with an empty separator.
            if (start < text.Length)
                pieces.Add((text.Substring(start), ""));
            return pieces;
        }
    }
}
