using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using EvleDor.Core.Ai.Ingest;

namespace EvleDor.Core.Ai.Memory
{
    /// <summary>
    /// Where a quote stands in its source, and whether it stands there at all. A quote is in its
    /// source when its normalized form is a run of the source's normalized text: line breaks,
    /// page breaks and repeated spaces count as one space, combining marks (nikud) and bidi marks
    /// do not count, and typographic quotes and dashes equal their plain forms. Letters, digits
    /// and their order must match exactly.
    /// </summary>
    public static class QuoteAnchor
    {
        /// <summary>One line of a source and the 1-based page (form-feed section) it is on.</summary>
        public sealed class Line
        {
            public string Text { get; set; } = "";
            public int Page { get; set; }
        }

        private static readonly Regex CueRx = new Regex(
            @"^\s*(\d{1,2}:)?\d{1,2}:\d{2}[.,]\d{3}\s*-->\s*(\d{1,2}:)?\d{1,2}:\d{2}[.,]\d{3}",
            RegexOptions.CultureInvariant);

        /// <summary>Pages are split on form feeds, lines on any line break.</summary>
        public static IReadOnlyList<Line> SplitLines(string text)
        {
            var lines = new List<Line>();
            string[] pages = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\f');
            for (int p = 0; p < pages.Length; p++)
                foreach (string l in pages[p].Split('\n'))
                    lines.Add(new Line { Text = l, Page = p + 1 });
            return lines;
        }

        /// <summary>A WebVTT cue timing line, "00:01:02.000 --> 00:01:05.500".</summary>
        public static bool IsVttCue(string line)
        {
            return !string.IsNullOrEmpty(line) && CueRx.IsMatch(line);
        }

        /// <summary>
        /// The anchor of one line: "page 3, line 12" (the line counted within its page) for a paged
        /// source, the start time of the cue above it for a transcript, "line 40" otherwise.
        /// </summary>
        public static string AnchorOf(IReadOnlyList<Line> lines, int index, SourceKind kind)
        {
            if (lines == null || index < 0 || index >= lines.Count) return "";
            if (kind == SourceKind.Pdf)
            {
                int inPage = 1;
                for (int i = index - 1; i >= 0 && lines[i].Page == lines[index].Page; i--) inPage++;
                return string.Format(CultureInfo.InvariantCulture, "page {0}, line {1}", lines[index].Page, inPage);
            }
            if (kind == SourceKind.Vtt)
            {
                for (int i = index; i >= 0; i--)
                    if (IsVttCue(lines[i].Text))
                        return lines[i].Text.Trim().Split(new[] { ' ', '\t', '-' }, StringSplitOptions.RemoveEmptyEntries)[0];
            }
            return "line " + (index + 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The anchor of the line where the quote begins; "" when it is not in the text.</summary>
        public static string ComputeAnchor(string quote, string text, SourceKind kind)
        {
            IReadOnlyList<Line> lines = SplitLines(text);
            int at = Locate(quote, lines);
            return at < 0 ? "" : AnchorOf(lines, at, kind);
        }

        public static bool Verify(string quote, string sourceText)
        {
            return Locate(quote, SplitLines(sourceText)) >= 0;
        }

        /// <summary>
        /// The comparable form of a text: NFKC, combining and bidi marks out, typographic quotes
        /// and dashes as their plain forms, every run of whitespace one space, trimmed.
        /// </summary>
        public static string Norm(string quote)
        {
            if (string.IsNullOrEmpty(quote)) return "";
            string s;
            try { s = quote.Normalize(NormalizationForm.FormKC); }
            catch (ArgumentException) { s = quote; }
            s = HebrewGate.Canonicalize(s);
            var sb = new StringBuilder(s.Length);
            bool space = false;
            foreach (char c in s)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                if (char.IsWhiteSpace(c) || char.IsControl(c)) { space = sb.Length > 0; continue; }
                if (space) { sb.Append(' '); space = false; }
                sb.Append((c >= '\u2010' && c <= '\u2015') || c == '\u2212' || c == '\u05BE' ? '-' : c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The index of the line on which the quote's normalized form begins in the lines'
        /// normalized text, or -1. Transcript cue lines are left out, so a quote may run across two
        /// cues.
        /// </summary>
        private static int Locate(string quote, IReadOnlyList<Line> lines)
        {
            string q = Norm(quote);
            if (q.Length == 0) return -1;
            var joined = new StringBuilder();
            var starts = new List<int>();
            var owners = new List<int>();
            for (int i = 0; i < lines.Count; i++)
            {
                if (IsVttCue(lines[i].Text)) continue;
                string n = Norm(lines[i].Text);
                if (n.Length == 0) continue;
                if (joined.Length > 0) joined.Append(' ');
                starts.Add(joined.Length);
                owners.Add(i);
                joined.Append(n);
            }
            int pos = joined.ToString().IndexOf(q, StringComparison.Ordinal);
            if (pos < 0) return -1;
            int k = starts.BinarySearch(pos);
            if (k < 0) k = ~k - 1;
            return owners[Math.Max(0, k)];
        }
    }
}
