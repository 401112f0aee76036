using System;
using System.Collections.Generic;
using System.Linq;
using EvleDor.Core.Ai.Catalog;
using EvleDor.Core.Infra.Strings;

namespace EvleDor.Core.Ai.Cards
{
    /// <summary>Reads the user's own report about the Hebrew text, by phrases from the lexicon.</summary>
    public static class UserReports
    {
        /// <summary>
        /// How many words may separate a subject from the word that judges it fine.
        /// </summary>
        public const int FineWordWindow = 4;

        /// <summary>
        /// The single finding this class can express. Kept as a list so the gate's shape stays
        /// what it was: one finding is simply a one-element list.
        /// </summary>
        public static IReadOnlyList<string> Findings(string userText)
        {
            return ReportsBrokenHebrew(userText) ? new[] { "user.broken_hebrew" } : new string[0];
        }

        /// <summary>
        /// Does the message describe a problem <b>with the Hebrew</b>? It does when it holds a
        /// problem phrase that is not negated, together with a subject and a carrier.
        /// 
        /// The phrases live in the lexicon ("solrivel.cards.phrases.report.*"); the syntax lives here.
        /// </summary>
        public static bool ReportsBrokenHebrew(string userText)
        {
            var words = Words(userText);
            if (words.Count == 0) return false;
            var problems = Spans(words, "solrivel.cards.phrases.report.problem");
            var subjects = Spans(words, "solrivel.cards.phrases.report.subject");
            var carriers = Spans(words, "solrivel.cards.phrases.report.carrier");

            // A problem counts only when no negator ends on the word just before it.
            bool said = problems.Any(s => !NegatedBefore(words, s.Start));
            return said
                && subjects.Count > 0
                && carriers.Count > 0;
        }

        /// <summary>
        /// Has the user reported that the Hebrew is fine? No broken-Hebrew report, no problem
        /// phrase that is not negated, no request for a fix, and a judgement of "fine" that is not
        /// negated and follows a subject within <see cref="FineWordWindow"/> words.
        /// </summary>
        public static bool SaysTextIsFine(string userText)
        {
            var words = Words(userText);
            if (words.Count == 0) return false;
            // A broken-Hebrew report always wins over a "fine" judgement in the same message.
            if (ReportsBrokenHebrew(userText)) return false;
            var problems = Spans(words, "solrivel.cards.phrases.report.problem");
            if (problems.Any(s => !NegatedBefore(words, s.Start))) return false;
            if (Spans(words, "solrivel.cards.phrases.report.fixRequest").Count > 0) return false;
            var subjects = Spans(words, "solrivel.cards.phrases.report.subject");
            var judgements = Spans(words, "solrivel.cards.phrases.report.fine");
            foreach (var judgement in judgements)
            {
                if (NegatedBefore(words, judgement.Start)) continue;
                // The judgement must follow the subject: "fine text" with fine first does not
                // count.
                if (subjects.Any(s => judgement.Start > s.End && judgement.Start - s.End - 1 <= FineWordWindow))
                    return true;
            }
            return false;
        }

        // ------------------------------------------------------------------------------------

        internal static List<string> Words(string text)
        {
            if (string.IsNullOrEmpty(text)) return new List<string>();
            // The Hebrew geresh and curly quotes become a plain apostrophe before normalizing, so
            // all three spellings match alike.
            return RecoPhrases.Normalize(text.Replace('׳', '\'').Replace('’', '\'').Replace('‘', '\''))
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                // A token is the same with or without quote marks around it.
                .Select(w => w.Trim('\'')).Where(w => w.Length > 0).ToList();
        }

        /// <summary>
        /// Word spans where a phrase of the given key occurs. The first word of a phrase may carry
        /// a short proclitic - "הטקסט" is the same subject as "טקסט" - unless
        /// <paramref name="prefixes"/> is false; every other word must match exactly.
        /// </summary>
        internal static List<(int Start, int End)> Spans(List<string> words, string key, bool prefixes = true)
        {
            var spans = new List<(int, int)>();
            foreach (string raw in RecoPhrases.Phrases(key))
            {
                string[] form = raw.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Trim('\'')).Where(p => p.Length > 0).ToArray();
                if (form.Length == 0) continue;
                // Every start position is tried, so repeated or overlapping phrases each give a
                // span.
                for (int i = 0; i + form.Length <= words.Count; i++)
                {
                    if (prefixes ? !FirstWordMatches(words[i], form[0])
                                 : !string.Equals(words[i], form[0], StringComparison.Ordinal)) continue;
                    bool all = true;
                    for (int k = 1; k < form.Length && all; k++)
                        all = string.Equals(words[i + k], form[k], StringComparison.Ordinal);
                    if (all) spans.Add((i, i + form.Length - 1));
                }
            }
            return spans;
        }

        /// <summary>
        /// One token = one morphological unit: an exact form, or a form with a short proclitic
        /// stack. The alphabet of proclitics is part of the string, not of this method.
        /// </summary>
        private static bool FirstWordMatches(string word, string form)
        {
            if (string.Equals(word, form, StringComparison.Ordinal)) return true;
            int n = word.Length - form.Length;
            // Only one to three extra leading letters are allowed, and each must be in the
            // lexicon's proclitic list.
            if (n < 1 || n > 3 || !word.EndsWith(form, StringComparison.Ordinal)) return false;
            // A missing proclitic list means no prefixed form matches, only exact words.
            string prefixes = SolrivelStrings.Find("solrivel.cards.phrases.hebrewPrefixes", false) ?? "";
            for (int i = 0; i < n; i++)
                if (prefixes.IndexOf(word[i]) < 0) return false;
            return true;
        }

        /// <summary>Whether a negator phrase ends on the word right before the given one.</summary>
        private static bool NegatedBefore(List<string> words, int index)
        {
            if (index <= 0) return false;
            // Negators match exactly, with no proclitic, so a prefixed word is not read as a
            // negator.
            return Spans(words, "solrivel.cards.phrases.report.negator", false)
                .Any(n => n.End == index - 1);
        }
    }
}
