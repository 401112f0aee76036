using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EvleDor.Core.Ai.Ingest;

namespace EvleDor.Core.Ai.Index
{
    /// Hebrew text handling for the memory index. Hebrew is where keyword search usually breaks:
    /// letters can carry nikud and cantillation marks; the final letters ך ם ן ף ץ are different
    /// characters from their medial forms; many prefixes fuse to the next word; and what users type
    /// does not match what the note recorded. All of that is folded here, so the keyword search can
    /// compare spellings that differ. Digits are kept as they are and Latin words are lowercased.
    /// The prefixes, suffixes and equivalence rows come from HebrewLexicon.
    internal static class HebrewText
    {
        /// <summary>
        /// Longest prefix first, with an ordinal tiebreak, so the order is fixed for a given
        /// lexicon; Stems keeps every matching prefix, but IsStop and IsNumberToken return on the
        /// first prefix that leads to a hit.
        /// </summary>
        private static readonly string[] PrefixesLongestFirst = HebrewLexicon.Prefixes
            .OrderByDescending(p => p.Length).ThenBy(p => p, StringComparer.Ordinal).ToArray();
        /// <summary>
        /// Longest suffix first matters: Stems stops at the first suffix that ends the form, so a
        /// shorter suffix inside a longer one is never tried when the longer one matches.
        /// </summary>
        private static readonly string[] SuffixesLongestFirst = HebrewLexicon.Suffixes
            .OrderByDescending(p => p.Length).ToArray();
        private static readonly HashSet<string> Stop = BuildStop();

        private static HashSet<string> BuildStop()
        {
            var stop = new HashSet<string>(StringComparer.Ordinal);
            string[] list = ("מה מי מתי איך איפה למה האם"
                + " הוחלט הוחלטה החלטה החלטות החלטנו החליטו החליט על של את עם זה זו זאת יש אין לגבי בנושא נושא כל גם או אם כי"
                + " אבל יהיה תהיה יהיו היה היתה היו כמה איזה איזו אילו מהו מהי לנו אנחנו הם הן הוא היא אני לא כן"
                + " עד אחרי לפני כבר עוד רק סוכם סוכמה סוכמו סיכמנו סיכמו סיכם אושר אושרה אושרו אישרנו אישרו"
                + " נקבע נקבעה קבענו קבעו סגרנו סגרו נסגר נסגרה הוסכם הוסכמה אמרנו אמרו נאמר עשוי עשויה עשויים עשויות"
                + " עכשיו כעת כרגע בסוף סופית בעצם משהו מיוחד מיוחדת שם"
                + " ישיבה ישיבת ישיבות פגישה פגישת פגישות סיכום סיכומי פרוטוקול תמלול תמליל קובץ קבצים מסמך"
                + " תאריך כתוב כתובה כתובים תזכיר תזכירי לי צוות סיור עדכני עדכנית עדכניים עדכון עדכונים"
                + " אחרון אחרונה אחרונים סופי סופיים חומר חומרים מול ליד סמוך"
                + " לפי בגלל בתוך כלפי אצל אל"
                + " ייבנה תיבנה ייבנו יבנה יבנו לבנות בונים יבוצע תבוצע יבוצעו לבצע מבצעים יותקן תותקן יותקנו להתקין מתקינים "
                + "what who when where why how did does do was were is are the a an of to on for in about "
                + "decided decision decisions we our agreed approved said made now finally something special there "
                + "agree decide approve say pick picked choose chose chosen settle settled "
                + "be been being going gonna will would should shall can could might must "
                + "it its this that these those which with from by at as and or but if "
                + "so me you us i my your has have had get got any some here they them their let tell remind please also "
                + "still again current latest last final material materials meeting summary transcript "
                + "file document date").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Stop words go through the same fold as tokens (final letters, quotes, nikud, case),
            // so "איפה" and a token spelled with a final form compare equal.
            foreach (string w in list) stop.Add(FoldToken(w));
            return stop;
        }

        /// Pre-tokenization cleanup: NFKC folds the compatibility variants PDFs mix in (presentation
        /// forms, fractions, fullwidth digits), then the zero-width characters and soft hyphens that
        /// defeat word boundaries are removed.
        internal static string PreClean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string normalized;
            // NFKC can throw ArgumentException on a lone surrogate; the text is then kept
            // unnormalized rather than lost.
            try { normalized = s.Normalize(NormalizationForm.FormKC); }
            catch (ArgumentException) { normalized = s; } // malformed surrogate input: keep raw
            var z = new StringBuilder(normalized.Length);
            string nfkc = normalized;
            for (int i = 0; i < nfkc.Length; i++)
            {
                char c = nfkc[i];
                // Drops zero-width space, ZWNJ, ZWJ, word joiner, BOM and soft hyphen, so a word
                // split by one of them becomes one token again.
                if (c == 0x200B || c == 0x200C || c == 0x200D || c == 0x2060 || c == 0xFEFF || c == 0x00AD) continue;
                z.Append(c);
            }
            return z.ToString();
        }

        /// Hebrew combining marks: nikud, cantillation and the other points in U+0591..U+05C7,
        /// except the maqaf, paseq and sof pasuq, which separate words.
        internal static bool IsNikud(char c) => c >= '\u0591' && c <= '\u05C7'
            && c != '\u05BE' && c != '\u05C0' && c != '\u05C3';

        /// Final forms (ך ם ן ף ץ) fold to their medial base.
        private static char FoldFinal(char c)
        {
            switch (c)
            {
                case 'ך': return 'כ';
                case 'ם': return 'מ';
                case 'ן': return 'נ';
                case 'ף': return 'פ';
                case 'ץ': return 'צ';
                default: return c;
            }
        }

        private static string FoldToken(string t)
        {
            var sb = new StringBuilder(t.Length);
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                // Quotes are removed here, after Tokenize has already kept them inside a word, so
                // חמ"ל folds to one token without the mark.
                if (IsNikud(c) || c == '\'' || c == '"') continue;
                sb.Append(char.ToLowerInvariant(FoldFinal(c)));
            }
            return sb.ToString();
        }

        /// A single token cleaned, canonicalized by the gate and folded, the same way
        /// Tokenize folds the words of a text.
        internal static string NormalizeToken(string t)
        {
            if (string.IsNullOrEmpty(t)) return "";
            // Same order as Tokenize (PreClean, Canonicalize, fold), so a single token and the
            // same word inside a text fold to the same string.
            return FoldToken(HebrewGate.Canonicalize(PreClean(t)));
        }

        /// Lowercased tokens (≥2 chars unless singles are kept), keeping digits, Latin words and
        /// folded Hebrew words. Pre-cleanup runs first; nikud is skipped inside a word so it never
        /// splits one.
        internal static List<string> Tokenize(string s) { return Tokenize(s, false); }
        internal static List<string> Tokenize(string s, bool keepSingles)
        {
            var tokens = new List<string>();
            if (string.IsNullOrEmpty(s)) return tokens;
            // Canonicalize runs before splitting, so its rewritten spelling is the one that gets
            // tokenized.
            string cleaned = HebrewGate.Canonicalize(PreClean(s)); // one canonical spelling per concept
            var cur = new StringBuilder();
            for (int i = 0; i < cleaned.Length; i++)
            {
                char c = cleaned[i];
                if (IsNikud(c)) continue;
                // IsLetterOrDigit covers any script, so letters outside Hebrew and Latin also
                // build tokens.
                if (char.IsLetterOrDigit(c)) cur.Append(c);
                else
                {
                    // A quote or apostrophe BETWEEN two Hebrew letters is part of the
                    // spelling — abbreviations and traditional numerals (חמ"ל, ת"א, צה"ל,
                    // ג'נטלמן) — so the word stays one word. Anywhere else it is a
                    // quotation or punctuation and the word ends there.
                    if ((c == '"' || c == '\'') && cur.Length > 0
                        && HebrewGate.IsHebrewLetter(cur[cur.Length - 1]))
                    {
                        // The next character is looked up past any nikud, so a pointed letter
                        // after the quote still counts as Hebrew.
                        char? after = NextLetter(cleaned, i + 1);
                        if (after is char af && HebrewGate.IsHebrewLetter(af)) continue;
                    }
                    // A single Hebrew letter before a hyphen or maqaf (ב-, ה-, ל-...) is a
                    // prefix attached to the next word, not a word of its own, so it is
                    // dropped even when single letters are kept.
                    bool prefixAttach = cur.Length == 1 && HebrewGate.IsHebrewLetter(cur[0])
                        && (c == '-' || c == '\u05BE');
                    // The letter is dropped only when singles would otherwise be kept; without
                    // singles Flush drops it anyway.
                    Flush(cur, tokens, keepSingles && !prefixAttach);
                }
            }
            // Flushes the last word; a trailing single letter here is never a hyphen prefix, so
            // keepSingles alone decides.
            Flush(cur, tokens, keepSingles);
            return tokens;
        }

        private static char? NextLetter(string s, int from)
        {
            for (int i = from; i < s.Length; i++) if (!IsNikud(s[i])) return s[i];
            return null;
        }

        private static void Flush(StringBuilder cur, List<string> into, bool keepSingles)
        {
            if (cur.Length == 0) return;
            string t = FoldToken(cur.ToString());
            cur.Clear();
            // Length is checked after folding, so a word that was only quote marks or nikud adds
            // nothing.
            if (t.Length > 1 || (keepSingles && t.Length == 1)) into.Add(t);
        }

        /// Stem candidates for one word: the full form plus the form with a known prefix removed and,
        /// for each of those, the form with its longest known suffix removed. Indexing all of them is
        /// what lets "לפרויקט" meet a query for "פרויקט".
        ///
        /// Only one prefix is ever removed, and what is left after removing a prefix or a suffix
        /// must still be at least three letters long.
        internal static HashSet<string> Stems(string token)
        {
            var s = new HashSet<string>(StringComparer.Ordinal) { token };
            if (!IsHebrewWord(token)) return s;
            var forms = new List<string> { token };
            foreach (string p in PrefixesLongestFirst)
            {
                // At least three letters must remain; e.g. a two-letter prefix on a four-letter
                // word is not removed.
                if (token.Length - p.Length < 3) continue;
                if (!token.StartsWith(p, StringComparison.Ordinal)) continue;
                string body = token.Substring(p.Length);
                // Only prefix-stripped bodies not seen before are queued for suffix removal; the
                // full token is already the first form.
                if (s.Add(body)) forms.Add(body);
            }
            foreach (string form in forms)
            {
                foreach (string suf in SuffixesLongestFirst)
                {
                    if (!form.EndsWith(suf, StringComparison.Ordinal)) continue;
                    // break, not continue: when the longest matching suffix would leave under
                    // three letters, no shorter suffix is tried.
                    if (form.Length - suf.Length < 3) break;
                    s.Add(form.Substring(0, form.Length - suf.Length));
                    break;
                }
            }
            return s;
        }

        private static HashSet<string> LoadWords(string list)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var w in list.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) set.Add(FoldToken(w));
            return set;
        }

        /// Skeletons of a word: the word and the word with a known prefix removed, each with and
        /// without any skeleton suffix, reduced to their letters minus ו and י. A form that begins
        /// with one of the fused letters י ת נ א מ ה also yields the skeleton of the form without it.
        /// Skeletons shorter than two letters are not kept.
        internal static HashSet<string> Skeletons(string token)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            // Words under three letters get no skeletons, so an empty set means "no skeleton
            // match" for short or non-Hebrew tokens.
            if (!IsHebrewWord(token) || token.Length < 3) return set;
            var forms = new List<string> { token };
            foreach (string p in PrefixesLongestFirst)
            {
                // Skeleton prefixes may leave two letters, one fewer than Stems allows, so
                // skeletons reach shorter bodies.
                if (token.Length - p.Length < 2) continue;
                if (token.StartsWith(p, StringComparison.Ordinal)) forms.Add(token.Substring(p.Length));
            }
            var tops = new List<string>();
            foreach (string form in forms)
            {
                tops.Add(form);
                foreach (string suf in HebrewLexicon.SkeletonSuffixes)
                {
                    // Unlike Stems, every matching skeleton suffix is removed, not only the
                    // longest.
                    if (form.Length - suf.Length < 2) continue;
                    if (form.EndsWith(suf, StringComparison.Ordinal)) tops.Add(form.Substring(0, form.Length - suf.Length));
                }
            }
            foreach (string top in tops)
            {
                AddSkeleton(set, top);
                // The fused-letter form is only tried on forms of three or more letters, so at
                // least two remain before ו and י are dropped.
                if (top.Length >= 3 && "יתנאמה".IndexOf(top[0]) >= 0) AddSkeleton(set, top.Substring(1));
            }
            return set;
        }
        private static void AddSkeleton(System.Collections.Generic.HashSet<string> set, string form)
        {
            var sk = new System.Text.StringBuilder(form.Length);
            foreach (char ch in form) { if (ch == 'ו' || ch == 'י') continue; sk.Append(ch); }
            // A form that was mostly ו and י may shrink below two letters and is then skipped.
            if (sk.Length >= 2) set.Add(sk.ToString());
        }

        /// Quantity vocabulary, both languages.
        private static readonly HashSet<string> Quantity = LoadWords("כמה many much");
        /// Number words from either language: digits are matched by the
        /// char.IsDigit branch, these cover the words.
        private static readonly HashSet<string> Numbers = LoadWords("אחד אחת שניים שתיים שני שתי שלוש שלושה ארבע ארבעה חמש חמישה שש שישה שבע שבעה שמונה תשע תשעה עשר עשרה עשרים שלושים ארבעים חמישים שישים שבעים שמונים תשעים מאה מאתיים מאות אלף אלפים one two three four five six seven eight nine ten twenty hundred thousand");

        private const string Attribute = "רוחב גובה אורך עומק עובי קוטר מידה מידות גוון צבע שטח נפח משקל קיבולת "
            + "width height length depth thickness diameter size dimension dimensions color colour area volume weight capacity";

        /// Attribute names in both languages (width, height, length, diameter...), normalized.
        private static readonly HashSet<string> Attributes = BuildAttributes();
        private static HashSet<string> BuildAttributes()
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            // Attributes go through NormalizeToken, so they meet query tokens that were
            // canonicalized by the gate.
            foreach (string w in Attribute.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) set.Add(NormalizeToken(w));
            return set;
        }

        /// True when the token names a measurement or property of something rather than the thing.
        internal static bool IsAttribute(string token) => !string.IsNullOrEmpty(token) && Stems(token).Overlaps(Attributes);

        /// The tokens of a text without its stop words.
        internal static List<string> ContentTokens(string s) => Tokenize(s).Where(t => !IsStop(t)).ToList();

        /// True when the question asks how many there are.
        internal static bool AsksQuantity(string query)
        {
            // Only an exact folded token counts; a prefixed "כמה" would not.
            return Tokenize(query).Any(t => Quantity.Contains(t));
        }

        /// Whether a token says a number: it holds a digit, or it is a number word in either
        /// language, possibly behind one fused Hebrew prefix.
        internal static bool IsNumberToken(string token)
        {
            // Any digit anywhere makes it a number token, so "3מ" or "a1" qualify.
            foreach (char c in token) if (char.IsDigit(c)) return true;
            if (Numbers.Contains(token)) return true;
            // Number words take fused prefixes the same way other Hebrew words do.
            if (!IsHebrewWord(token)) return false;
            foreach (string p in PrefixesLongestFirst)
                if (token.Length - p.Length >= 2 && token.StartsWith(p, StringComparison.Ordinal)
                    && Numbers.Contains(token.Substring(p.Length))) return true;
            return false;
        }
        private static bool IsHebrewWord(string t)
        {
            foreach (char c in t) if (!HebrewGate.IsHebrewLetter(c)) return false;
            return t.Length > 0;
        }

        /// True for a stop word, or a Hebrew stop word behind one fused prefix, as long as at
        /// least two letters are left after the prefix.
        internal static bool IsStop(string token)
        {
            if (Stop.Contains(token)) return true;
            if (!IsHebrewWord(token)) return false;
            foreach (string p in PrefixesLongestFirst)
            {
                // Guards against a prefix plus a one-letter remainder matching a stop word.
                if (token.Length - p.Length < 2) continue;            // leave at least two letters
                if (!token.StartsWith(p, StringComparison.Ordinal)) continue;
                if (Stop.Contains(token.Substring(p.Length))) return true;
            }
            return false;
        }

        /// Maps every stem of every member of an equivalence row (HebrewLexicon.Equivalents)
        /// to all the row's members.
        private static Dictionary<string, HashSet<string>> BuildEquivalents()
        {
            var map = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (string list in HebrewLexicon.Equivalents)
            {
                List<string> members = list.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(NormalizeToken).Where(m => m.Length > 0).ToList();
                foreach (string m in members)
                {
                    // Hebrew members are keyed by all their stems, so a prefixed or suffixed query
                    // form finds the row; other members only by their exact form.
                    HashSet<string> seedStems = IsHebrewWord(m) ? Stems(m) : new HashSet<string>(StringComparer.Ordinal) { m };
                    foreach (string seed in seedStems)
                    {
                        if (!map.TryGetValue(seed, out HashSet<string> s)) map[seed] = s = new HashSet<string>(StringComparer.Ordinal);
                        s.UnionWith(members);
                    }
                }
            }
            return map;
        }
        private static readonly Dictionary<string, HashSet<string>> EquivalentIndex = BuildEquivalents();
        /// Equivalent spellings of a token (empty set when there are none), without the token itself.
        internal static HashSet<string> Equivalents(string token)
        {
            var found = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(token)) return found;
            IEnumerable<string> bases;
            if (IsHebrewWord(token)) bases = Stems(token);
            else
            {
                // English plurals: "ies" becomes "y", "es" and "s" are dropped.
                var forms = new List<string> { token };
                // The length limits keep short words like "yes" or "is" from being cut to one or
                // two letters.
                if (token.Length > 4 && token.EndsWith("ies", StringComparison.Ordinal)) forms.Add(token.Substring(0, token.Length - 3) + "y");
                if (token.Length > 3 && token.EndsWith("es", StringComparison.Ordinal)) forms.Add(token.Substring(0, token.Length - 2));
                if (token.Length > 3 && token.EndsWith("s", StringComparison.Ordinal)) forms.Add(token.Substring(0, token.Length - 1));
                bases = forms;
            }
            foreach (string b in bases)
                if (EquivalentIndex.TryGetValue(b, out HashSet<string> s)) found.UnionWith(s);
            // Removed last, so a row that lists the token itself does not return it.
            found.Remove(token); // its own direct postings already answer the exact form, in full weight
            return found;
        }

        /// The canonical subject key: the subject's content words, each reduced to ONE canonical
        /// form, joined by spaces. Single-letter tokens are kept as they are. The canonical form is
        /// deterministic: among everything a token reduces to through repeated stemming, the
        /// SHORTEST is kept, ties broken ordinally.
        internal static string SubjectKey(string subject)
        {
            var parts = new List<string>();
            foreach (string t in Tokenize(subject, keepSingles: true).Where(t => t.Length == 1 || !IsStop(t)))
            {
                if (t.Length == 1) { parts.Add(t); continue; }
                var forms = new HashSet<string>(StringComparer.Ordinal) { t };
                var queue = new Queue<string>(); queue.Enqueue(t);
                // The 64-form cap bounds the search on a word whose stems keep producing new
                // forms; canonical choice is made over what was found.
                while (queue.Count > 0 && forms.Count < 64)
                    foreach (string s in Stems(queue.Dequeue()))
                        if (forms.Add(s)) queue.Enqueue(s);
                string canon = t;
                foreach (string f in forms)
                    if (f.Length < canon.Length || (f.Length == canon.Length && string.CompareOrdinal(f, canon) < 0)) canon = f;
                parts.Add(canon);
            }
            return string.Join(" ", parts);
        }

    }
}
