// Stand-in for the AI engine services: the reply rules for the meeting prompts (term
// correction, a question about a meeting, a summary), read from the user texts alone:
//  - a last user text opening with a "GLOSSARY:" list ("- term" lines) and "[id] text" lines:
//    every such line back, each word one letter away from a term (a letter changed, added or
//    dropped) heard as that term;
//  - a last user text opening with "QUESTION:": the first "[MM:SS] text" line of the earlier user
//    texts that holds a word of four letters or more of the question, tagged with its time up to
//    the next line's ("[01:05-02:10]"); NOT_FOUND when no line does;
//  - a last user text holding "[MM:SS] text" lines: a summary, "TOP: " and the first line's
//    text, then each line as a key point "- P: text [MM:SS]".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Stubs.Engines
{
    public static class MeetingRules
    {
        private static readonly Regex Tagged = new Regex(@"^\[(\d+:\d\d)\]\s*(.*)$");
        private static readonly Regex Word = new Regex(@"\p{L}+");

        /// <summary>The reply to a meeting prompt, or null when the chat holds none.</summary>
        public static string Answer(Conversation chat)
        {
            string last = chat.LastUserText();
            if (last.StartsWith("GLOSSARY:", StringComparison.Ordinal)) { return Correct(Lines(last)); }
            if (last.StartsWith("QUESTION:", StringComparison.Ordinal)) { return Cite(chat, last.Substring(9)); }
            var tagged = TaggedLines(last);
            return tagged.Count == 0 ? null : Summary(tagged);
        }

        private static string Correct(List<string> lines)
        {
            var terms = lines.SkipWhile(l => l != "GLOSSARY:").Skip(1).TakeWhile(l => l.StartsWith("- ", StringComparison.Ordinal))
                .Select(l => l.Substring(2)).ToList();
            var back = lines.Where(l => l.StartsWith("[", StringComparison.Ordinal)).Select(l => Word.Replace(l, w =>
                terms.FirstOrDefault(t => OneApart(w.Value.ToLowerInvariant(), t.ToLowerInvariant())) ?? w.Value));
            return string.Join("\n", back);
        }

        private static string Cite(Conversation chat, string question)
        {
            var words = Word.Matches(question.ToLowerInvariant()).Cast<Match>().Select(m => m.Value).Where(w => w.Length >= 4).ToList();
            var said = chat.Turns.Take(chat.Turns.Count - 1).Where(t => t.Role == "user").SelectMany(t => TaggedLines(t.Text)).ToList();
            for (int i = 0; i < said.Count; i++)
            {
                string text = said[i].Value.ToLowerInvariant();
                if (!words.Any(text.Contains)) { continue; }
                string until = i + 1 < said.Count ? "-" + said[i + 1].Key : "";
                return said[i].Value + " [" + said[i].Key + until + "]";
            }
            return "NOT_FOUND";
        }

        private static string Summary(List<KeyValuePair<string, string>> tagged)
        {
            var b = new StringBuilder("TOP: ").Append(tagged[0].Value).Append('\n');
            foreach (var line in tagged) { b.Append("- P: ").Append(line.Value).Append(" [").Append(line.Key).Append("]\n"); }
            return b.ToString();
        }

        /// <summary>The "[MM:SS] text" lines of a text: the tag's time and the line's text.</summary>
        private static List<KeyValuePair<string, string>> TaggedLines(string text)
        {
            var found = new List<KeyValuePair<string, string>>();
            foreach (string line in Lines(text))
            {
                Match m = Tagged.Match(line);
                if (m.Success) { found.Add(new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Value)); }
            }
            return found;
        }

        private static List<string> Lines(string text)
        {
            return text.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        }

        /// <summary>Same length with one letter changed, or one letter more or less.</summary>
        private static bool OneApart(string a, string b)
        {
            if (a == b || Math.Abs(a.Length - b.Length) > 1) { return false; }
            int i = 0;
            while (i < a.Length && i < b.Length && a[i] == b[i]) { i++; }
            if (a.Length == b.Length) { return a.Substring(i + 1) == b.Substring(i + 1); }
            return a.Length > b.Length ? a.Substring(i + 1) == b.Substring(i) : a.Substring(i) == b.Substring(i + 1);
        }
    }
}
