using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace EvleDor.Core.Ai.Agent
{
    /// <summary>
    /// What the earlier turns let the model use: its own numerals and the fixed
    /// materialized values the dispatcher handed back. Anything outside it was the model's
    /// computation, and a sentence that is only that goes when the number does.
    /// </summary>
    /// <remarks>
    /// Values are canonicalized (13000 / 13000.0 → 13000), so formatting alone does not
    /// strip a sentence. This catches invented numerals, not a sentence that constructs
    /// ratios or derived analytics from several real ones.
    /// ISO dates and day.month.year tokens are folded to a date: the floor reads a
    /// machine-written ISO value but a user writes 29.2.2026, and without the cross-form
    /// key the introduction sentence guarding the figure is the sentence that goes.
    /// </remarks>
    public static class Numbers
    {
        public static HashSet<string> In(string text)
        {
            HashSet<string> values = new HashSet<string>(System.StringComparer.Ordinal);
            // Each token adds all of its readings, so "1,500" makes both "1500" and "1.5" known.
            foreach (Match token in Number.Matches(text ?? ""))
                foreach (string canonical in Canonical(token.Value)) values.Add(canonical);
            // An ISO date is split by the number pattern into "2026", "2", "29"; this adds the
            // joined date key as well.
            foreach (Match iso in IsoDate.Matches(text ?? ""))
            {
                string key = DateKey(iso.Groups[1].Value, iso.Groups[2].Value, iso.Groups[3].Value);
                if (key != null) values.Add(key);
            }
            return values;
        }

        /// <summary>
        /// Digits joined by dots or commas form one token, so "29.2.2026" and "13,000.50" each
        /// match once.
        /// </summary>
        private static readonly Regex Number = new Regex(@"\d+(?:[.,]\d+)*", RegexOptions.CultureInvariant);
        /// <summary>
        /// A leading "1. " or "2) " is kept as a prefix and not checked, so list numbering never
        /// drops an item.
        /// </summary>
        private static readonly Regex ListMarker = new Regex(@"^\s*\d{1,2}[.)]\s+", RegexOptions.CultureInvariant);
        /// <summary>
        /// Splitting after the end mark keeps the punctuation with its sentence.
        /// </summary>
        private static readonly Regex SentenceEnd = new Regex(@"(?<=[.!?…])\s+", RegexOptions.CultureInvariant);
        private static readonly Regex DottedDate = new Regex(@"^(\d{1,2})\.(\d{1,2})\.(\d{2}|\d{4})$", RegexOptions.CultureInvariant);
        private static readonly Regex IsoDate = new Regex(@"(?<!\d)(\d{4})-(\d{1,2})-(\d{1,2})(?!\d)", RegexOptions.CultureInvariant);

        /// <summary>
        /// Sentences whose every number is one of the given values survive in the
        /// answer's own order — a response that is only the invention goes entirely.
        /// </summary>
        public static string DropUnknown(string text, HashSet<string> known)
        {
            List<string> kept = new List<string>();
            foreach (string line in (text ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                // Blank lines are kept so paragraph breaks survive; the final trim removes those
                // at the ends.
                if (line.Trim().Length == 0) { kept.Add(line); continue; }

                Match marker = ListMarker.Match(line);
                string prefix = marker.Success ? marker.Value : "";
                string body = line.Substring(prefix.Length);

                List<string> sentences = new List<string>();
                foreach (string sentence in SentenceEnd.Split(body))
                    if (sentence.Trim().Length > 0 && AllKnown(sentence, known)) sentences.Add(sentence);
                // Kept sentences rejoin with a single space; a line with none left is dropped,
                // marker included.
                if (sentences.Count > 0) kept.Add(prefix + string.Join(" ", sentences));
            }
            string result = string.Join("\n", kept).Trim();
            // What remains with no letter or digit, such as a lone list marker or punctuation,
            // counts as empty.
            return result.Any(char.IsLetterOrDigit) ? result : "";
        }

        private static bool AllKnown(string sentence, HashSet<string> known)
        {
            // Numbers inside an ISO date whose date key is known are covered by that date.
            List<Match> dates = IsoDate.Matches(sentence).Cast<Match>()
                .Where(iso => known.Contains(DateKey(iso.Groups[1].Value, iso.Groups[2].Value, iso.Groups[3].Value) ?? ""))
                .ToList();
            foreach (Match token in Number.Matches(sentence))
                if (!dates.Any(iso => token.Index >= iso.Index && token.Index < iso.Index + iso.Length)
                    && !Canonical(token.Value).Any(known.Contains)) return false;
            return true;
        }

        /// <summary>
        /// One token, every comparable form: a day.month.year token is the date, and
        /// anything else may carry a decimal comma or a thousands comma.
        /// </summary>
        private static IEnumerable<string> Canonical(string token)
        {
            Match dotted = DottedDate.Match(token);
            // A dotted token that is not a real date, such as 31.2.2026, falls through and is read
            // as plain numbers.
            if (dotted.Success)
            {
                string fromDots = DateKey(dotted.Groups[3].Value, dotted.Groups[2].Value, dotted.Groups[1].Value);
                if (fromDots != null) { yield return fromDots; yield break; }
            }
            // "1,500" gives "1,500", "1500" and "1.5"; the first does not parse and stays as
            // written, the other two canonicalize.
            foreach (string form in new List<string>
                { token, token.Replace(",", ""), token.Replace(',', '.') }.Distinct())
            {
                decimal value;
                // Thousands separators are not allowed here, so commas only ever parse through the
                // two rewritten forms.
                if (decimal.TryParse(form, NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out value))
                    yield return value.ToString("0.############", CultureInfo.InvariantCulture);
                else
                    yield return form;
            }
        }

        /// <summary>Year-month-day in the one spelling ISO dates take, or null when the parts are not a date.</summary>
        private static string DateKey(string year, string month, string day)
        {
            int y, m, d;
            if (!int.TryParse(year, NumberStyles.None, CultureInfo.InvariantCulture, out y)
                || !int.TryParse(month, NumberStyles.None, CultureInfo.InvariantCulture, out m)
                || !int.TryParse(day, NumberStyles.None, CultureInfo.InvariantCulture, out d)) return null;
            // Two-digit years are taken as 2000 onward: 29.2.26 is 2026-02-29, which fails the day
            // check.
            if (year.Length == 2) y += 2000;
            // Only years in a plausible range count as dates.
            if (y < 1900 || y > 2199 || m < 1 || m > 12
                || d < 1 || d > System.DateTime.DaysInMonth(y, m)) return null;
            // The "date:" prefix keeps a date key from ever equalling a plain number's canonical
            // form.
            return "date:" + y.ToString("0000", CultureInfo.InvariantCulture)
                + "-" + m.ToString("00", CultureInfo.InvariantCulture)
                + "-" + d.ToString("00", CultureInfo.InvariantCulture);
        }
    }
}
