using System;
using System.Collections.Generic;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Cards
{
    /// <summary>
    /// The <c>link_status</c> buckets the link-check phase assigns, plus the helpers
    /// that read them: <see cref="WasRead"/> classifies a row and
    /// <see cref="DefaultFixList"/> picks the rows to fix.
    /// </summary>
    public static class LinkStatus
    {
        /// <summary>
        /// These values are compared ordinally, so a status in any other case matches none of them.
        /// </summary>
        public const string BrokenHebrew = "broken_hebrew";
        public const string Fixed = "fixed";
        public const string Clean = "clean";
        public const string Unreadable = "unreadable";
        public const string Missing = "missing";
        public const string Unchecked = "unchecked";

        /// <summary>
        /// Whether a row was actually fetched. Missing, unreadable and unchecked rows
        /// were never read.
        /// </summary>
        public static bool WasRead(string status)
            => string.Equals(status, BrokenHebrew, StringComparison.Ordinal)
               || string.Equals(status, Fixed, StringComparison.Ordinal)
               || string.Equals(status, Clean, StringComparison.Ordinal);

        /// <summary>
        /// Whether a row belongs to the default fix list: the broken_hebrew rows and
        /// the unchecked rows.
        /// </summary>
        public static bool InDefaultFix(string status)
            => string.Equals(status, BrokenHebrew, StringComparison.Ordinal)
               || string.Equals(status, Unchecked, StringComparison.Ordinal);

        /// <summary>
        /// The default fix list of a card's links: the broken_hebrew and unchecked rows,
        /// in the order the caller hands over. Rows without a path are skipped and each
        /// path is kept once, compared without regard to case.
        /// </summary>
        public static List<LinkInfo> DefaultFixList(IReadOnlyList<LinkInfo> links)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var fix = new List<LinkInfo>();
            // A null list yields an empty result rather than throwing.
            foreach (var link in links ?? Array.Empty<LinkInfo>())
            {
                if (link == null) continue;
                if (string.IsNullOrEmpty(link.Path)) continue;
                // Filtering by status comes before the duplicate check, so a read row that is not
                // in the fix list never claims its path ahead of a later broken_hebrew or
                // unchecked row.
                if (!InDefaultFix(link.Status)) continue;
                // Add returns false for a path already seen, so only the first row for a path is
                // kept; a later row differing only in letter case counts as a duplicate.
                if (!seen.Add(link.Path)) continue;
                fix.Add(link);
            }
            return fix;
        }
    }
}
