using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace EvleDor.Core.Ai.Index
{
    /// <summary>
    /// A date a file *talks about*, as distinct from when it was saved.
    ///
    /// Dates are taken out of the *text* and blanked from what remains, so
    /// the words left over no longer match on the date's digits or month name.
    /// </summary>
    internal static class DateRefs
    {
        private const RegexOptions Opts = RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;

        /// <summary>
        /// Four digits, a separator, then month and day; the lookbehind skips a year that follows a
        /// digit or a dot, so a version number like 1.2024-01-05 is not taken.
        /// </summary>
        private static readonly Regex Iso = new Regex(
            @"(?<![\d.])(\d{4})[-_.](\d{1,2})[-_.](\d{1,2})(?![\d])", Opts);

        /// <summary>
        /// The back-reference makes both separators the same, so 3.4-2020 is not a date. Groups are
        /// day, separator, month, year, read day-first.
        /// </summary>
        private static readonly Regex Numeric = new Regex(
            @"(?<![\d.\-/])(\d{1,2})([./\-])(\d{1,2})\2(\d{4}|\d{2})(?![\d])", Opts);

        private static readonly Regex DayMonth = BuildDayMonth();
        private static readonly Regex MonthDay = BuildMonthDay();

        private static readonly Dictionary<string, int> MonthByName = BuildMonthNames();

        private static Dictionary<string, int> BuildMonthNames()
        {
            // A spelling listed under two months keeps the later month, since the indexer
            // overwrites.
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int m = 0; m < HebrewLexicon.Months.Length; m++)
                foreach (var name in HebrewLexicon.Months[m])
                    map[name] = m + 1;
            return map;
        }

        // Longest names first, so a shorter spelling does not cut a longer
        // month name short.
        private static string MonthAlternation()
        {
            return string.Join("|",
                HebrewLexicon.Months.SelectMany(m => m)
                    .OrderByDescending(n => n.Length)
                    .Select(Regex.Escape));
        }

        /// <summary>
        /// `11ליולי 2008` and `11 ליולי 2008` both say 11 July 2008.  Hebrew
        /// writes "in <month>" by prefixing the month with bet / lamed / mem,
        /// which is why the prefix is optional in the pattern and the range
        /// is checked afterwards.
        /// </summary>
        private static Regex BuildDayMonth()
        {
            string prefix = @"[בלמ]?";
            string sep = @"\s*(?:[-\u05BE]\s*)?(?:of\s+)?" + prefix + @"[-\u05BE]?";
            return new Regex(
                @"(?<![\d.])(\d{1,2})(?:st|nd|rd|th)?" + sep +
                "(" + MonthAlternation() + @")(?![\p{L}])" +
                @"(?:\s*,?\s*(\d{4}))?",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        }

        private static Regex BuildMonthDay()
        {
            return new Regex(
                @"(?<![\p{L}])(" + MonthAlternation() + @")\.?\s+(\d{1,2})(?:st|nd|rd|th)?(?![\d.])" +
                @"(?:\s*,?\s*(\d{4}))?",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Every date worth reasoning about in `text`, with whatever they
        /// matched removed from it.  Repeated dates collapse to one.
        /// </summary>
        internal static List<DateRef> Find(string text, out string rest)
        {
            // The text is cleaned the same way as elsewhere before matching.
            var found = new List<DateRef>();
            rest = text ?? "";
            if (rest.Length == 0) return found;
            string work = HebrewText.PreClean(rest);

            // What has been taken, by position.  Removing as we go would
            // shift every index the later patterns are matched against.
            var taken = new bool[work.Length];

            void Take(Match m, int y, int mo, int d)
            {
                // A match overlapping any character already claimed by an earlier pattern is
                // dropped whole, so ISO wins over numeric, numeric over named-month forms.
                for (int i = m.Index; i < m.Index + m.Length; i++)
                    if (taken[i]) return;
                // An impossible date claims nothing, leaving its characters free for a later
                // pattern.
                if (!Valid(y, mo, d)) return;
                for (int i = m.Index; i < m.Index + m.Length; i++) taken[i] = true;
                var dr = new DateRef(y, mo, d);
                // Duplicates are skipped by DateRef equality, so a date written twice is reported
                // once but both spans are still blanked.
                if (!found.Contains(dr)) found.Add(dr);
            }

            foreach (Match m in Iso.Matches(work))
                Take(m, Year(m.Groups[1].Value), Int(m.Groups[2].Value), Int(m.Groups[3].Value));

            foreach (Match m in Numeric.Matches(work))
                Take(m, Year(m.Groups[4].Value), Int(m.Groups[3].Value), Int(m.Groups[1].Value));

            // The captured name is looked up exactly as written; the lookup ignores case, matching
            // the IgnoreCase pattern.
            foreach (Match m in DayMonth.Matches(work))
                Take(m, Year(m.Groups[3].Value), MonthByName[m.Groups[2].Value],
                    Int(m.Groups[1].Value));

            foreach (Match m in MonthDay.Matches(work))
                Take(m, Year(m.Groups[3].Value), MonthByName[m.Groups[1].Value],
                    Int(m.Groups[2].Value));

            // With nothing found the cleaned text is returned, not the raw input, so callers
            // always see PreClean output.
            if (found.Count == 0) { rest = work; return found; }

            var sb = new System.Text.StringBuilder(work.Length);
            // Blanked with spaces rather than removed, so neighbouring words stay apart and the
            // length stays the same.
            for (int k = 0; k < work.Length; k++) sb.Append(taken[k] ? ' ' : work[k]);
            rest = sb.ToString();
            return found;
        }

        internal static List<DateRef> Find(string text) { string unused; return Find(text, out unused); }

        static int Year(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;   // no year written
            int y = Int(s);
            // Two-digit years are taken as 20xx: 08 gives 2008, 95 gives 2095.
            return s.Length == 2 ? 2000 + y : y;
        }

        static bool Valid(int y, int m, int d)
        {
            if (m < 1 || m > 12 || d < 1 || d > 31) return false;
            if (y != 0 && (y < 1900 || y > 2200)) return false;
            // With no year, 2000 is used because it is a leap year, so 29 February without a year
            // is accepted.
            return d <= DateTime.DaysInMonth(y == 0 ? 2000 : y, m);
        }

        /// <summary>An ISO-style date string as a date, or null.</summary>
        internal static DateRef? FromIsoDate(string date)
        {
            if (string.IsNullOrEmpty(date)) return null;
            var m = Iso.Match(date);
            if (!m.Success) return null;
            // FromIsoDate uses only the first ISO-shaped match; a later valid one is not tried.
            int y = Year(m.Groups[1].Value), mo = Int(m.Groups[2].Value), d = Int(m.Groups[3].Value);
            return Valid(y, mo, d) ? new DateRef(y, mo, d) : (DateRef?)null;
        }

        internal static int Int(string s) => s.Aggregate(0, (n, c) => n * 10 + (int)char.GetNumericValue(c));
    }
}
