/*
 * Checks tool catalogue rows against fixed rules and reports every violation as text instead of
 * stopping at the first one. FindingCodes holds the finding codes a row may map to an action.
 * CatalogRules.Problems walks the rows once and keeps id and action sets that span all rows, so
 * duplicates between rows are caught. Each problem begins with a rule constant, then a colon, the
 * 1-based row position and the row's id.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Catalog
{
    /// <summary>
    /// Finding-code vocabulary for the tool catalogue. A code is "domain.signal".
    /// </summary>
    public static class FindingCodes
    {
        /// <summary>
        /// Both codes fit FindingPattern, one lowercase segment, a dot, then another segment.
        /// </summary>
        public const string LinksBrokenHebrew = "links.broken_hebrew";
        public const string UserBrokenHebrew = "user.broken_hebrew";

        /// <summary>Every known code, in a deterministic order for reporting.</summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            LinksBrokenHebrew,
            UserBrokenHebrew,
        };
    }

    /// <summary>
    /// Pure rule checks over tool catalogue rows, run before they are compiled into a
    /// catalogue by <see cref="ToolCatalog"/>.
    /// </summary>
    public static class CatalogRules
    {
        /// <summary>
        /// These rule names prefix the problem entries, so the broken rule is the text before the
        /// first colon.
        /// </summary>
        public const string RuleId = "id";
        public const string RuleIdUnique = "id_unique";
        public const string RuleRequired = "required";
        public const string RuleManualKey = "manual_key";
        public const string RuleActionPrefix = "action_prefix";
        public const string RuleActionUnique = "action_unique";
        public const string RuleFindingCode = "finding_code";
        public const string RuleFindingAction = "finding_action";
        public const string RulePaidUrls = "paid_urls";
        public const string RuleComingNoUrl = "coming_no_url";
        public const string RuleExternalUrls = "external_urls";

        private const string UrlRoot = "https://tools-store.example/";

        /// <summary>
        /// A valid id starts with a lowercase ASCII letter, followed by lowercase letters, digits
        /// or underscores: "dwg_editor" passes, while "2d" and "Dwg" fail.
        /// </summary>
        private static readonly Regex IdPattern =
            new Regex("^[a-z][a-z0-9_]*$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Digits are not allowed in either segment, so "links.broken_hebrew" passes but "links.v2"
        /// fails.
        /// </summary>
        private static readonly Regex FindingPattern =
            new Regex("^[a-z_]+\\.[a-z_]+$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Every broken rule in the rows, one entry per offense, in row order. An empty list
        /// means the rows are accepted. Entries are "rule: detail".
        /// </summary>
        public static List<string> Problems(IEnumerable<ToolCatalogEntry> entries)
        {
            List<string> problems = new List<string>();
            // Ordinal comparison means ids differing only in case count as different, although
            // IdPattern already rejects uppercase.
            HashSet<string> seenIds = new HashSet<string>(StringComparer.Ordinal);
            // This set spans every row, so the same action id under two tools is reported on the
            // later row.
            HashSet<string> seenActions = new HashSet<string>(StringComparer.Ordinal);
            // The counter is 1-based and counts null rows too, so row numbers in messages match
            // positions in the input.
            int row = 0;

            // A null sequence is treated as empty and yields an empty list, meaning accepted.
            foreach (ToolCatalogEntry entry in entries ?? Array.Empty<ToolCatalogEntry>())
            {
                row++;
                if (entry == null)
                {
                    problems.Add(RuleRequired + ": row " + row + " is null");
                    continue;
                }
                // A null id becomes empty, which fails IdPattern and shows as "row n ()".
                string id = entry.Id ?? "";
                string where = "row " + row + " (" + id + ")";

                // Only ids that pass the pattern are added to seenIds, so a malformed id is
                // reported once, never also as a duplicate.
                if (!IdPattern.IsMatch(id))
                {
                    problems.Add(RuleId + ": " + where + " id must match ^[a-z][a-z0-9_]*$");
                }
                else if (!seenIds.Add(id))
                {
                    problems.Add(RuleIdUnique + ": " + where + " id is not unique");
                }
                if (string.IsNullOrWhiteSpace(entry.NameHe))
                {
                    problems.Add(RuleRequired + ": " + where + " NameHe is empty");
                }
                if (string.IsNullOrWhiteSpace(entry.NameEn))
                {
                    problems.Add(RuleRequired + ": " + where + " NameEn is empty");
                }
                if (string.IsNullOrWhiteSpace(entry.IconId))
                {
                    problems.Add(RuleRequired + ": " + where + " IconId is empty");
                }
                if (string.IsNullOrWhiteSpace(entry.ManualWayKey))
                {
                    problems.Add(RuleRequired + ": " + where + " ManualWayKey is empty");
                }
                else if (L.T(entry.ManualWayKey) == entry.ManualWayKey)
                {
                    // L.T hands an unknown key back unchanged, which is the missing-key signal.
                    problems.Add(RuleManualKey + ": " + where + " ManualWayKey "
                        + entry.ManualWayKey + " is not in the string table");
                }

                // This holds only this row's non-null actions, so finding targets are checked
                // against the row's own actions.
                HashSet<string> actions = new HashSet<string>(StringComparer.Ordinal);
                foreach (string action in entry.ActionIds ?? Array.Empty<string>())
                {
                    // The action must be the id, a dot, then at least one character. With id
                    // "dwg_editor", "dwg_editor.fix_text" passes, while "dwg_editor." and
                    // "other.fix" fail.
                    if (action == null || !action.StartsWith(id + ".", StringComparison.Ordinal)
                        || action.Length <= id.Length + 1)
                    {
                        problems.Add(RuleActionPrefix + ": " + where + " action " + action
                            + " must start with " + id + ".");
                    }
                    if (action != null && !seenActions.Add(action))
                    {
                        problems.Add(RuleActionUnique + ": " + where + " action " + action
                            + " is not unique");
                    }
                    // An action is still added when it failed the prefix rule, so a finding
                    // pointing at it does not also raise finding_action.
                    if (action != null)
                    {
                        actions.Add(action);
                    }
                }

                foreach (KeyValuePair<string, string> finding in entry.FindingActions
                    ?? new Dictionary<string, string>())
                {
                    if (finding.Key == null || !FindingPattern.IsMatch(finding.Key))
                    {
                        problems.Add(RuleFindingCode + ": " + where + " finding " + finding.Key
                            + " must match ^[a-z_]+\\.[a-z_]+$");
                    }
                    // A finding whose target is missing from this row's actions is reported even
                    // when its code is valid.
                    if (finding.Value == null || !actions.Contains(finding.Value))
                    {
                        problems.Add(RuleFindingAction + ": " + where + " finding " + finding.Key
                            + " points at " + finding.Value + ", which is not one of its actions");
                    }
                }

                string purchase = entry.PurchaseUrl ?? "";
                string product = entry.ProductUrl ?? "";
                // Availability values other than these three get no URL check.
                switch (entry.Availability)
                {
                    case ToolAvailability.Paid:
                        // A paid tool needs both URLs under UrlRoot; an empty URL fails because
                        // nulls became "".
                        if (!purchase.StartsWith(UrlRoot, StringComparison.Ordinal)
                            || !product.StartsWith(UrlRoot, StringComparison.Ordinal))
                        {
                            problems.Add(RulePaidUrls + ": " + where
                                + " a paid tool needs PurchaseUrl and ProductUrl on " + UrlRoot);
                        }
                        break;
                    case ToolAvailability.Coming:
                        // A coming tool must leave both URLs unset or empty.
                        if (purchase.Length > 0 || product.Length > 0)
                        {
                            problems.Add(RuleComingNoUrl + ": " + where + " a coming tool holds no URL");
                        }
                        break;
                    case ToolAvailability.External:
                        if (purchase.Length > 0
                            || (product.Length > 0 && !product.StartsWith("https://", StringComparison.Ordinal)))
                        {
                            problems.Add(RuleExternalUrls + ": " + where
                                + " an external tool has no PurchaseUrl and a secure ProductUrl or none");
                        }
                        break;
                }
            }
            return problems;
        }
    }
}
