using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Infra.Strings;

namespace EvleDor.Core.Ai.Catalog
{
    /// <summary>שמות ותוכן השמות של הקטלוג.</summary>
    public static class ToolNames
    {
        /// <summary>פרפיקס מפתחות שמות-נוספים: solrivel.cards.phrases.alias.&lt;toolId&gt;.</summary>
        public const string AliasKeyPrefix = "solrivel.cards.phrases.alias.";

        /// <summary>שמות-נוספים לכלי, דרך המחרוזות — פריטים מופרדים ב-'|'.</summary>
        public static IReadOnlyList<string> Aliases(string toolId)
        {
            // Hebrew aliases come first, then English; trimmed duplicates and empty segments are
            // dropped, so "a| a |" yields one "a".
            var result = new List<string>();
            if (string.IsNullOrEmpty(toolId)) return result;
            foreach (bool english in new[] { false, true }) // שתי השפות
            {
                string raw = SolrivelStrings.Find(AliasKeyPrefix + toolId, english) ?? "";
                foreach (var seg in raw.Split('|'))
                {
                    string v = seg.Trim();
                    if (v.Length > 0 && !result.Contains(v)) result.Add(v);
                }
            }
            return result;
        }

        /// <summary>הצורות שבהן ניתן לזהות כלי במסר.</summary>
        public static IReadOnlyList<string> FormsFor(ToolCatalogEntry entry)
        {
            // הזיהוי נושא את שמות שני הצדדים (עברית ואנגלית), ללא תלות בלוקל.
            var forms = new List<string>();
            void Add(string s) { if (!string.IsNullOrWhiteSpace(s) && !forms.Contains(s)) forms.Add(s); }
            Add(entry.NameHe);
            Add(entry.NameEn);
            string en = entry.NameEn ?? "";
            // "CALVARA Foo Bar" also matches as "Foo Bar", but "CALVARA Foo" does not add "Foo", so a
            // single generic word is not matched on its own.
            if (en.StartsWith("CALVARA ", StringComparison.OrdinalIgnoreCase))
            {
                string strip = en.Substring(4).Trim();
                if (strip.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length >= 2) Add(strip);
            }
            foreach (string alias in Aliases(entry.Id)) Add(alias);
            return forms;
        }

        /// <summary>נרמול: תיקנת אוניקוד + אותיות-קטנות + רווח יחיד + הורדת סימני-כיווניות/ניקוד.</summary>
        /// <remarks>
        /// שמות-הכלים עשויים להיכתב בניקוד (למשל "גְּרָיִט", "אוּפְטִימָה") אך הטקסט-הנסרק
        /// ייתן "גריט"/"אופטימה" — הורדת הניקוד משני הצדדים מבטיחה התאמת תת-מחרוזת זהה.
        /// </remarks>
        public static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // NFC constraint: composed form for stable matching across NFD/NFC inputs.
            string nfc;
            // Strings with invalid surrogates make Normalize throw; the raw text is used then so
            // matching still runs.
            try { nfc = s.Normalize(NormalizationForm.FormC); }
            catch (ArgumentException) { nfc = s; }
            var sb = new StringBuilder(nfc.Length);
            bool pendingSpace = false;
            foreach (char raw in nfc)
            {
                // Directional marks are dropped before any other step, so an embedded RLM cannot
                // split a name.
                if (IsBidiMark(raw)) continue;
                char c = raw;
                // U+05BE (מקף), '-' '_' → רווח.
                if (c == '\u05BE' || c == '-' || c == '_') c = ' ';
                else if (c >= 0x0591 && c <= 0x05C7) continue;   // nikud + cantillation marks
                if (char.IsWhiteSpace(c))
                {
                    // A space is only emitted before the next visible character, so leading,
                    // trailing and repeated whitespace collapse: "  A  b " gives "a b".
                    if (sb.Length > 0) pendingSpace = true;        // רווח בקצוות/כפול — רווח אחד
                }
                else
                {
                    if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
                    sb.Append(char.ToLowerInvariant(c));
                }
            }
            return sb.ToString();
        }

        /// <summary>תווי כיווניות (LRM/RLM/ALM/LRE-RLE/LRO-RLO/PDF/LRI-FSI-PDI) — UAX#9 explicit formatting.</summary>
        public static bool IsBidiMark(char c) =>
            c == '\u200E' || c == '\u200F' || (c >= '\u202A' && c <= '\u202E')
            || (c >= '\u2066' && c <= '\u2069') || c == '\u061C';

        /// <summary>האם הטקסט מזכיר את הכלי (שם/שם-מלא/alias), בגבולות מילה.</summary>
        public static bool Mentions(string text, ToolCatalogEntry entry)
        {
            string norm = Normalize(text);
            if (norm.Length == 0) return false;
            foreach (string form in FormsFor(entry))
                if (ContainsWord(norm, Normalize(form))) return true;
            return false;
        }

        /// <summary>הכלים המוזכרים בטקסט — לפי סדר הקטלוג.</summary>
        public static List<ToolCatalogEntry> MentionedIn(string text, IToolCatalog catalog) =>
            catalog.All.Where(e => Mentions(text, e)).ToList();

        /// <summary>הופעת המילה בגבולות-מילה: לפניה ואחריה אין תו אלפאנומרי.</summary>
        internal static bool ContainsWord(string normalizedText, string normalizedForm)
        {
            // An empty form would match everywhere, so it never counts as a mention.
            if (normalizedForm.Length == 0) return false;
            int idx = 0;
            while (true)
            {
                int hit = normalizedText.IndexOf(normalizedForm, idx, StringComparison.Ordinal);
                if (hit < 0) return false;
                int end = hit + normalizedForm.Length;
                // Example: form "grit" in "grits" fails nextOk, but it matches in "grit, x".
                bool prevOk = hit == 0 || !char.IsLetterOrDigit(normalizedText[hit - 1]);
                bool nextOk = end >= normalizedText.Length || !char.IsLetterOrDigit(normalizedText[end]);
                if (prevOk && nextOk) return true;
                // The search resumes one character after the hit, so an overlapping later
                // occurrence at a word boundary is still found.
                idx = hit + 1;
            }
        }
    }
}
