using System;
using System.Text;
using System.Text.RegularExpressions;

namespace EvleDor.Core.Ai.Wizard
{
    /// <summary>
    /// Cleanup of a pasted bearer key.
    ///
    /// Pasting a copied key drags in whitespace, invisible marks and wrapper quotes;
    /// this strips them so the key itself is what gets stored.
    ///
    /// Deliberately permissive: it never alters the characters of the key itself.
    /// </summary>
    public static class WizardKey
    {
        /// <summary>
        /// The longest key the wizard accepts.
        /// </summary>
        public const int MaxLength = 512;

        /// <summary>
        /// Anchored at the start and case-insensitive, so "bearer xyz" and " BEARER xyz" lose the
        /// prefix but a "Bearer" later in the text is kept.
        /// </summary>
        static readonly Regex LeadingBearer = new Regex(
            @"^[\s\u200B\u200E\u200F\uFEFF]*Bearer\s+",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns the cleaned key, or <c>null</c> when nothing but whitespace and
        /// wrappers was pasted ("no key").
        /// </summary>
        public static string Clean(string raw)
        {
            // Null passes through as "no key" rather than throwing.
            if (raw == null) return null;

            // Leading whitespace can hide before a "Bearer <key>" paste. Lift that
            // prefix BEFORE stripping whitespace, or the Bearer token runs into the key.
            raw = LeadingBearer.Replace(raw, "");

            var sb = new StringBuilder(raw.Length);
            // Removes whitespace anywhere, including inside the key, so "ab cd" becomes "abcd".
            foreach (var ch in raw)
            {
                // Whitespace plus the invisible marks a pasted key can drag in:
                // U+200B zero-width space, U+200E/U+200F LRM/RLM, U+FEFF byte-order
                // mark. A BMP char only — surrogate halves survive, and they cannot
                // match any of these.
                if (char.IsWhiteSpace(ch) || ch == '\u200B' || ch == '\u200E' ||
                    ch == '\u200F' || ch == '\uFEFF')
                    continue;
                sb.Append(ch);
            }
            // Quotes are stripped after whitespace, so " \"abc\" " still unwraps to abc.
            var key = sb.ToString();

            // Wrapper quotes — straight, backtick, and angle. Only as a MATCHING pair,
            // so an interior wrapper survives.
            if (key.Length >= 2 && IsPair(key[0], key[key.Length - 1]))
                key = key.Substring(1, key.Length - 2);

            // A paste of just "\"\"" or "<>" unwraps to empty and is treated as no key. MaxLength
            // is not enforced here.
            if (key.Length == 0) return null;
            return key;
        }

        /// <summary>
        /// Each wrapper must pair with its own closer; "\"abc'" is left as is.
        /// </summary>
        static bool IsPair(char a, char b)
        {
            if (a == '"' && b == '"') return true;
            if (a == '\'' && b == '\'') return true;
            if (a == '`' && b == '`') return true;
            if (a == '<' && b == '>') return true;
            return false;
        }
    }
}
