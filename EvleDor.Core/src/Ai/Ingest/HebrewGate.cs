using System.Text;
using EvleDor.Core.Ai.Catalog;

namespace EvleDor.Core.Ai.Ingest
{
    /// <summary>
    /// The one gate every line of extracted text passes before it is indexed or chunked. A
    /// logical source (docx, pptx, a drawing, OCR output) is already in reading order, so the gate
    /// only cleans it: control characters and bidi marks out, and one canonical spelling for the
    /// marks Hebrew writes in several ways (gershayim, geresh, typographic quotes), so that
    /// חמ״ל and חמ"ל are the same word to the search.
    /// </summary>
    public static class HebrewGate
    {
        /// <summary>A gated line.</summary>
        public sealed class Result
        {
            public string Text { get; set; } = "";
        }

        /// <summary>The alef-bet, final forms included, and the three Yiddish ligatures.</summary>
        public static bool IsHebrewLetter(char c)
        {
            return (c >= '\u05D0' && c <= '\u05EA') || (c >= '\u05F0' && c <= '\u05F2');
        }

        /// <summary>
        /// Gershayim and typographic double quotes become '"', geresh and typographic single
        /// quotes become '\''; bidi marks are removed. Nothing else changes, so the text keeps its
        /// letters, digits and line breaks.
        /// </summary>
        public static string Canonicalize(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (ToolNames.IsBidiMark(c)) continue;
                switch (c)
                {
                    case '\u05F4': case '\u201C': case '\u201D': case '\u201E': case '\u201F':
                        sb.Append('"');
                        break;
                    case '\u05F3': case '\u2018': case '\u2019': case '\u201A': case '\u201B':
                        sb.Append('\'');
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// A line of a source in reading order: canonical marks, and control characters other than
        /// tab, line and page breaks dropped (a stray NUL or escape from a broken file).
        /// </summary>
        public static Result GateLogicalSource(string line)
        {
            string canonical = Canonicalize(line);
            var sb = new StringBuilder(canonical.Length);
            foreach (char c in canonical)
            {
                if (char.IsControl(c) && c != '\t' && c != '\n' && c != '\r' && c != '\f') continue;
                sb.Append(c);
            }
            return new Result { Text = sb.ToString() };
        }
    }
}
