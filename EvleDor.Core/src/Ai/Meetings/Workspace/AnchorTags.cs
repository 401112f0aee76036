using System.Text.RegularExpressions;

namespace EvleDor.Core.Ai.Meetings.Workspace
{
    /// <summary>
    /// The shape of time tags a model writes, before they are verified. A range tag is one claim
    /// bounded by two times, so it is read as its start.
    /// </summary>
    public static class AnchorTags
    {
        /// <summary>
        /// Group 1 is the start time as written: M:SS or H:MM:SS. The dash may be a hyphen, an en
        /// dash or an em dash, with or without spaces around it.
        /// </summary>
        private static readonly Regex RangeRx = new Regex(
            @"\[\s*(\d+\s*:\s*\d+(?:\s*:\s*\d+)?)\s*[-\u2013\u2014]\s*\d+\s*:\s*\d+(?:\s*:\s*\d+)?\s*\]",
            RegexOptions.Compiled);

        /// <summary>
        /// <c>[12:34-12:40]</c> and <c>[12:34 – 12:40]</c> become <c>[12:34]</c>; single tags and
        /// everything else are left exactly as they are.
        /// </summary>
        public static string CollapseRanges(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return RangeRx.Replace(text, m => "[" + m.Groups[1].Value + "]");
        }
    }
}
