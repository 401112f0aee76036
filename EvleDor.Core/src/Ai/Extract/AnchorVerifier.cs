using System;
using System.Globalization;
using System.Text;

namespace EvleDor.Core.Ai.Extract
{
    /// <summary>
    /// Checks that an extracted snippet really stands in its chunk, so a requirement the model made
    /// up never gets admitted. The comparison is on normalized text: the ways a PDF or the model
    /// may write the same characters differently are folded away, nothing else.
    /// </summary>
    public static class AnchorVerifier
    {
        /// <summary>True when the normalized snippet is non-empty and found in the normalized chunk text.</summary>
        public static bool Verify(string rawSnippet, string chunkText)
        {
            string snippet = Normalize(rawSnippet);
            if (snippet.Length == 0) return false;
            return Normalize(chunkText).IndexOf(snippet, StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Compatibility forms folded (NFKC), direction marks and zero-width characters dropped,
        /// Hebrew gershayim/geresh and typographic quotes and dashes written plainly, every run of
        /// white space one space, trimmed and lower-cased. For example "ת״י  1045" and "ת\"י 1045"
        /// normalize alike.
        /// </summary>
        public static string Normalize(string snippet)
        {
            if (string.IsNullOrEmpty(snippet)) return "";
            string folded = snippet.Normalize(NormalizationForm.FormKC);
            var sb = new StringBuilder(folded.Length);
            bool pendingSpace = false;
            foreach (char c in folded)
            {
                // Bidi marks, embeddings and isolates, zero-width characters and the BOM are all
                // format characters.
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format) continue;
                if (char.IsWhiteSpace(c)) { pendingSpace = sb.Length > 0; continue; }
                if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
                sb.Append(Plain(c));
            }
            return sb.ToString().ToLowerInvariant();
        }

        private static char Plain(char c)
        {
            switch (c)
            {
                case '\u05F4': case '\u201C': case '\u201D': case '\u201E': case '\u201F': return '"';
                case '\u05F3': case '\u2018': case '\u2019': case '\u201A': case '\u201B': return '\'';
                case '\u2010': case '\u2011': case '\u2012': case '\u2013': case '\u2014': case '\u2212': case '\u05BE': return '-';
                default: return c;
            }
        }
    }
}
