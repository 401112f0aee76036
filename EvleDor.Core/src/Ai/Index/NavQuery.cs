using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EvleDor.Core.Ai.Index
{
    /// <summary>
    /// What is actually asked, apart from the words that ask it. A question
    /// is split into the words it is about and the words it merely uses to ask.
    /// </summary>
    internal static class NavQuery
    {
        /// <summary>
        /// Ordinal comparison, so folded tokens must match the stored spelling exactly.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> Stop =
            new System.Collections.Generic.HashSet<string>(NavigationVocabulary.StopWords, StringComparer.Ordinal);

        /// <summary>One-letter prefixes a person sticks on a word. ושחקן, למגרש,
        /// בתכנית and כתוב are one letter more of the same concept; Stop then
        /// decides what is left over.</summary>
        static readonly string[] Prefixes = NavigationVocabulary.PrefixLetters;

        /// <summary>Tokens that name a file type.</summary>
        static readonly System.Collections.Generic.HashSet<string> FileTypes =
            new System.Collections.Generic.HashSet<string>(
                new[] { "dwg", "dwf", "dwfx", "dxf", "pdf", "xlsx", "docx", "pptx", "zip", "skp",
                    "3dm", "jpg", "jpeg", "png", "tif", "rvt", "rfa", "ifc", "txt" },
                StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The stem needs at least two characters, and a trailing letter or digit is refused, so
        /// "a.pdf" and "x.pdfs" do not count as file names.
        /// </summary>
        static readonly Regex FileNameRx = new Regex(
            "[\\p{L}\\d_\\-]{2,}\\.(?:pdf|docx?|xlsx?|pptx?|txt|md|vtt|eml|msg|csv|dwg|dwf|dwfx|zip)(?![\\p{L}\\d])",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>Words naming a communication or minutes, whatever their form.</summary>
        static readonly Regex DecisionRx = new Regex(NavigationVocabulary.DecisionPattern,
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Strips at most two one-letter prefixes, and only while at least three letters remain, so
        /// "ובתכנית" loses "ו" and "ב" while short words keep their first letter.
        /// </summary>
        internal static string StripPrefix(string w)
        {
            // Latin words are returned unchanged; only text with a Hebrew letter is stripped.
            if (string.IsNullOrEmpty(w) || !IsHebrew(w)) return w;
            string s = w;
            for (int pass = 0; pass < 2; pass++)
            {
                bool cut = false;
                foreach (string p in Prefixes)
                    if (s.StartsWith(p, StringComparison.Ordinal) && s.Length - 1 >= 3)
                    { s = s.Substring(1); cut = true; break; }
                if (!cut) break;
            }
            return s;
        }

        /// <summary>
        /// U+05D0 to U+05EA span the Hebrew letters, so niqqud and punctuation alone do not count
        /// as Hebrew.
        /// </summary>
        static bool IsHebrew(string w) => w.Any(c => c >= 0x5D0 && c <= 0x5EA);

        /// <summary>
        /// The folded words of a text, with the request wording left in.
        /// </summary>
        internal static List<string> Tokens(string text)
        {
            var words = new List<string>();
            // Splits only on spaces, so folding must already have turned other separators into
            // spaces.
            foreach (string t in ProjectCatalog.Fold(text ?? "").Split(
                new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                words.Add(t);
            return words;
        }

        internal static List<string> ContentWords(string text)
        {
            var words = new List<string>();
            foreach (string raw in Tokens(text))
            {
                if (Stop.Contains(raw) || Stop.Contains(StripPrefix(raw))) continue;
                // Single letters are dropped, but single digits are kept because they may name a
                // floor.
                if (raw.Length < 2 && !raw.All(char.IsDigit)) continue;
                // Duplicates are dropped and first-seen order kept.
                if (!words.Contains(raw)) words.Add(raw);
            }
            return words;
        }

        /// <summary>
        /// The two longest non-numeric content words, in their original order.
        /// </summary>
        internal static List<string> TopNouns(List<string> words)
        {
            // Ties in length keep input order because OrderByDescending is stable.
            var ranked = words.Where(w => !w.All(char.IsDigit)).OrderByDescending(w => w.Length).Take(2)
                .ToList();
            // Filters the original list, so output order follows the question and not the length
            // ranking.
            return words.Where(ranked.Contains).ToList();
        }

        /// <summary>
        /// The words of a catalog question the catalog filters by: file types,
        /// numbered floors, named levels and disciplines.
        /// </summary>
        internal static List<string> CatalogWords(string text)
        {
            var words = new List<string>();
            var tokens = Tokens(text);
            for (int i = 0; i < tokens.Count; i++)
            {
                string raw = tokens[i];
                string norm = StripPrefix(raw);
                // Matched before prefix stripping; the set ignores case, so "PDF" matches, but the
                // token keeps the case it was typed in.
                if (FileTypes.Contains(raw))
                {
                    if (!words.Contains(raw)) words.Add(raw);
                    continue;
                }
                // Two-token floor labels: "קומה" plus a number is one word.
                if (NavigationVocabulary.IsFloorWord(norm) && i + 1 < tokens.Count
                    && tokens[i + 1].All(char.IsDigit))
                {
                    // "קומה 3" becomes one word, and the index is advanced past the number so it
                    // is not read again.
                    string combined = norm + " " + tokens[i + 1];
                    if (!words.Contains(combined)) words.Add(combined);
                    i++;
                    continue;
                }
                // Named floors: basement, ground, roof.
                if (NavigationVocabulary.IsLevelWord(norm))
                {
                    if (!words.Contains(norm)) words.Add(norm);
                    continue;
                }
                // A discipline asked about by name; other words are left out.
                var field = Ingest.ProjectDisciplines.Classify(norm);
                // Archive is left out, as are unclassified words, so it never becomes a filter.
                if (field.Id != Ingest.ProjectDisciplines.Other.Id
                    && field.Id != "archive")
                {
                    if (!words.Contains(norm)) words.Add(norm);
                }
            }
            return words;
        }

        internal static bool NamesFile(string text) => FileNameRx.IsMatch(text ?? "");

        internal static bool IsDecisionQuestion(string text) => DecisionRx.IsMatch(text ?? "");
    }
}
