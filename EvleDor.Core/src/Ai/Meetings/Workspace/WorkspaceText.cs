using System;
using System.Collections.Generic;
using System.Linq;

namespace EvleDor.Core.Ai.Meetings.Workspace
{
    /// <summary>S033/T06.1 part 2: folded words plus their prefix-stripped forms.</summary>
    public static class WorkspaceText
    {
        /// <summary>
        /// Shortest folded word that counts as content; Forms also stops stripping a prefix once
        /// the remainder would drop below it.
        /// </summary>
        public const int MinContentLength = 2;

        /// <summary>
        /// Maps a Hebrew final letter form to its regular form, so a word ending the same way
        /// matches at any position; any other char is returned unchanged.
        /// </summary>
        private static char FoldFinal(char c)
        {
            foreach (var pair in HebrewLanguageData.FinalLetterFolds)
                if (pair[0] == c) return pair[1];
            return c;
        }

        public static string Norm(string word)
        {
            // TextTokens.Key folds the word first; an empty result is returned as is, so Tokenize
            // drops the token.
            var folded = TextTokens.Key(word);
            if (folded.Length == 0) return folded;
            var chars = folded.ToCharArray();
            // Final folding runs on every char, not only the last one.
            for (var i = 0; i < chars.Length; i++) chars[i] = FoldFinal(chars[i]);
            return new string(chars);
        }

        /// <summary>S088 T06: every folded word token with its start offset.</summary>
        public static List<TextToken> Tokenize(string text)
        {
            var result = new List<TextToken>();
            if (string.IsNullOrEmpty(text)) return result;
            // Start and Length record the raw span in the input text, not the folded Norm, whose
            // length can differ.
            int i = 0, n = text.Length;
            while (i < n)
            {
                if (!IsWordChar(text[i])) { i++; continue; }
                var s = i;
                while (i < n && IsWordChar(text[i])) i++;
                // A run of word chars is folded as one unit; a run whose folded form comes out
                // empty adds no token.
                var norm = Norm(text.Substring(s, i - s));
                if (norm.Length > 0)
                    result.Add(new TextToken { Start = s, Length = i - s, Norm = norm });
            }
            return result;
        }

        /// <summary>
        /// Letters PLUS combining marks. Hebrew vowel points are category Mn: without them a
        /// vowelled word would be split mid-word.
        /// </summary>
        private static bool IsWordChar(char c)
        {
            if (char.IsLetterOrDigit(c)) return true;
            var cat = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
            return cat == System.Globalization.UnicodeCategory.NonSpacingMark ||
                   cat == System.Globalization.UnicodeCategory.SpacingCombiningMark;
        }

        /// <summary>"השגריר" → ["השגריר", "שגריר"]; length is re-checked after each strip.</summary>
        public static List<string> Forms(string norm)
        {
            // The unstripped word is always first, so a word with no known prefix still matches
            // itself.
            var forms = new List<string> { norm };
            var cur = norm;
            // At most two one-letter prefixes are stripped, peeling left to right.
            for (var p = 0; p < 2; p++)
            {
                // Strips only while the remainder keeps at least MinContentLength chars: a
                // 3-letter word yields one strip, a 2-letter word none.
                if (cur.Length - 1 < MinContentLength) break;
                if (Array.IndexOf(HebrewLanguageData.OneLetterPrefixes, cur[0]) < 0) break;
                cur = cur.Substring(1);
                forms.Add(cur);
            }
            return forms;
        }

        /// <summary>A content word: long enough, and not a stopword in any of its forms.</summary>
        public static bool IsContentWord(string norm)
        {
            if (norm.Length < MinContentLength) return false;
            // A word is rejected if any form is a stopword, so a prefixed stopword is rejected as
            // well.
            return !Forms(norm).Any(Stop.Contains);
        }

        /// <summary>Each content word of the text, as its candidate-match forms.</summary>
        public static List<List<string>> ContentForms(string text)
        {
            return Tokenize(text).Where(t => IsContentWord(t.Norm))
                                 .Select(t => Forms(t.Norm)).ToList();
        }

        /// <summary>
        /// S061 T02 (R-061-10): the candidate-match forms of one anchor word. A stripped form
        /// is kept when it has at least three letters; the ה exception also keeps a
        /// two-letter form left after stripping a "ה" prefix.
        /// </summary>
        public static List<string> AnchorMatchForms(string norm)
        {
            // Anchor forms use a stricter floor than Forms: a stripped form needs three letters
            // unless the removed prefix was ה.
            var forms = new List<string> { norm };
            var cur = norm;
            for (var p = 0; p < 2; p++)
            {
                // Stops before stripping once cur is under three letters, so a two-letter form is
                // never stripped again.
                if (cur.Length < 3) break;                      // AnchorMinLength
                if (Array.IndexOf(HebrewLanguageData.OneLetterPrefixes, cur[0]) < 0) break;
                var removed = cur[0];
                cur = cur.Substring(1);
                // A stripped remainder too short to keep still becomes cur, but the loop then ends
                // at the length check on the next pass.
                if (cur.Length >= 3 || (cur.Length == 2 && removed == 'ה'))
                    forms.Add(cur);
            }
            return forms;
        }

        /// <summary>This session's AnchorWords — a content word, not a number shorter
        /// than three digits, not an English stopword.</summary>
        private static bool IsAnchorWord(string norm)
        {
            if (!IsContentWord(norm)) return false;
            if (AnchorStopEn.Contains(norm)) return false;
            // A short number is noise.
            if (norm.All(char.IsDigit) && norm.Length < 3) return false;
            return true;
        }

        /// <summary>S061 T02 (R-061-10): the session's AnchorWords, each with its forms.</summary>
        public static List<List<string>> AnchorWords(string text)
        {
            // Ordinal comparison: folded forms are compared code unit by code unit, with no
            // culture rules.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var words = new List<List<string>>();
            foreach (var t in Tokenize(text))
            {
                if (!IsAnchorWord(t.Norm)) continue;
                // A repeated word keeps only its first occurrence, so a line's list has no
                // duplicates.
                if (seen.Add(t.Norm)) words.Add(AnchorMatchForms(t.Norm));   // unique words
            }
            return words;
        }

        /// <summary>
        /// How many of one line's AnchorWords appear in the given segments' text,
        /// COUNTED once per word but not weighted.
        /// </summary>
        public static int CountSharedAnchorWords(List<List<string>> lineWords,
                                                 IEnumerable<string> segmentTexts)
        {
            // All forms from every segment go into one set, so a match can come from any segment.
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var s in segmentTexts)
                foreach (var t in Tokenize(s))
                {
                    if (!IsAnchorWord(t.Norm)) continue;
                    foreach (var f in AnchorMatchForms(t.Norm)) set.Add(f);
                }
            var shared = 0;
            foreach (var w in lineWords)
                if (w.Any(set.Contains)) shared++;              // once per word
            return shared;
        }

        /// <summary>Whole-line shared-word test — the S058 AC13 guard: an edit that
        /// shares nothing with its line is a different line, not a correction.</summary>
        public static bool SharesContentWord(List<List<string>> lineWords, string other)
        {
            // A line with no content words never shares one, so it returns false even if other is
            // empty too.
            if (lineWords.Count == 0) return false;
            var otherWords = ContentForms(other);
            foreach (var a in lineWords)
                foreach (var b in otherWords)
                    if (a.Any(b.Contains)) return true;
            return false;
        }

        /// <summary>Stopwords, folded, deduped.</summary>
        private static readonly HashSet<string> Stop = new HashSet<string>(
            HebrewLanguageData.StopwordList.Select(Norm));

        /// <summary>
        /// S061: the English glue an AnchorWord must not be. The corpus is bilingual
        /// and speakers switch mid-line, so "to"/"on"/"of" would shared-word-match
        /// almost any pair of speech windows and make the anchor useless. Scoped to
        /// the anchor job — the S058 matcher keeps its own incidental-word behaviour.
        /// </summary>
        private static readonly HashSet<string> AnchorStopEn = new HashSet<string>(StringComparer.Ordinal)
        {
            "a","an","is","on","in","at","to","of","it","as","be","by","or","if","we","he","she",
            "its","but","has","had","do","does","did","can","could","should","there","their",
            "them","then","than","so","no","yes","my","your","his","her","us","am","been","about",
            "into","over","what","which","who","when","where","how","all","any","some","one",
            "two","also","just"
        };
    }
}
