/*
 * Works out which tool the pane may offer to open after a turn, and reads the user's yes or no
 * reply. ToolOpenIds is the closed set of six ids, and every candidate passes through it.
 * ToolOpenTrigger.Candidates collects ids from the turn's cards, action ids and tools run, then
 * from tool names and alias phrases in the user's text, and finally the issue report. Duplicates
 * are dropped and first-seen order is kept. Pick returns the first id the caller's predicate
 * accepts. Replies are compared after trimming, dropping one trailing period and lower-casing.
 */
using System;
using System.Collections.Generic;
using EvleDor.Core.Ai.Agent;
using EvleDor.Core.Ai.Catalog;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Pane
{
    public static class ToolOpenIds
    {
        public const string DwgEditor = "dwg_editor";
        public const string Schedules = "schedules";
        public const string EasyAreas = "easy_areas";
        public const string DwfTo = "dwf_to";
        public const string Office = "office";
        public const string IssueReport = "issue_report";

        public static readonly string[] All =
        {
            DwgEditor,
            Schedules,
            EasyAreas,
            DwfTo,
            Office,
            IssueReport
        };

        /// <summary>
        /// Exact, case-sensitive match against All, so "Office" is not known but "office" is.
        /// </summary>
        public static bool IsKnown(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            foreach (string known in All)
                if (string.Equals(known, id, StringComparison.Ordinal)) return true;
            return false;
        }
    }

    /// <summary>
    /// Only Office and IssueReport have a name key, so Contains is true for just those two ids.
    /// </summary>
    public static class PluginCapabilities
    {
        public static string NameKey(string openId)
        {
            switch (openId)
            {
                case ToolOpenIds.Office:
                    return "solrivel.toolopen.name.office";
                case ToolOpenIds.IssueReport:
                    return "solrivel.issue.link";
                default:
                    return "";
            }
        }

        public static bool Contains(string openId)
        {
            return NameKey(openId).Length > 0;
        }
    }

    public static class ToolOpenOffer
    {
        public const string Action = "openTool";
        public const string Event = "toolOpenOffer";
        public const string Kind = "toolOpenOffer";

        /// <summary>
        /// Accepts "1", the Hebrew word for yes, or "yes" after normalizing, so " Yes. " matches.
        /// IsNo accepts "2", the Hebrew no, or "no" in the same way.
        /// </summary>
        public static bool IsYes(string userText)
        {
            string text = Normalize(userText);
            return text == "1" || text == "כן" || text == "yes";
        }

        public static bool IsNo(string userText)
        {
            string text = Normalize(userText);
            return text == "2" || text == "לא" || text == "no";
        }

        /// <summary>
        /// Only one trailing period is removed, so "yes.." becomes "yes." and matches neither
        /// answer.
        /// </summary>
        private static string Normalize(string s)
        {
            if (s == null) return "";
            string t = s.Trim();
            if (t.EndsWith(".", StringComparison.Ordinal))
                t = t.Substring(0, t.Length - 1).Trim();
            return t.ToLowerInvariant();
        }
    }

    public static class IssueReportOffer
    {
        public const string Action = "openIssueReport";

        private static readonly string[] ProblemPhrases =
        {
            "לא עובד",
            "תקלה",
            "באג",
            "נתקע",
            "שגיאה"
        };

        /// <summary>
        /// Matches each phrase as an ordinal substring, so a phrase anywhere inside a longer
        /// message counts.
        /// </summary>
        public static bool HasProblemPhrase(string userText)
        {
            if (string.IsNullOrEmpty(userText)) return false;
            foreach (string phrase in ProblemPhrases)
                if (userText.IndexOf(phrase, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Delegates to ToolOpenOffer so both offers accept exactly the same replies.
        /// </summary>
        public static bool IsYes(string userText)
        {
            return ToolOpenOffer.IsYes(userText);
        }

        public static bool IsNo(string userText)
        {
            return ToolOpenOffer.IsNo(userText);
        }
    }

    public static class ToolOpenTrigger
    {
        /// <summary>
        /// Each alias is normalized and searched as a substring of the normalized user text.
        /// Several phrases can map to one id, and Add keeps it only once.
        /// </summary>
        private static readonly (string Search, string OpenId)[] Aliases =
        {
            ("תיקון טקסט", ToolOpenIds.DwgEditor),
            ("עברית הפוכה", ToolOpenIds.DwgEditor),
            ("אופיס", ToolOpenIds.Office),
            ("calvara office", ToolOpenIds.Office),
            ("שטחים", ToolOpenIds.EasyAreas),
            ("רשימות", ToolOpenIds.Schedules)
        };

        /// <summary>
        /// Returns null when no candidate is accepted. offerable is called for each candidate in
        /// order until one passes.
        /// </summary>
        public static string Pick(AgentTurn turn, string userText, IToolCatalog catalog, Func<string, bool> offerable)
        {
            foreach (string openId in Candidates(turn, userText, catalog))
                if (offerable(openId)) return openId;
            return null;
        }

        /// <summary>
        /// The order sets priority: card ToolId values, then card action prefixes, then tools run,
        /// then tool names mentioned, then aliases, and the issue report last. One tool-run name is
        /// rewritten to dwg_editor.fix_text so that it yields dwg_editor. Other tool-run names give
        /// an id only if they contain a dot and have a known prefix.
        /// </summary>
        public static IEnumerable<string> Candidates(AgentTurn turn, string userText, IToolCatalog catalog)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var all = new List<string>();
            if (turn != null)
            {
                foreach (CardDto card in turn.Cards)
                    if (card != null && !string.IsNullOrEmpty(card.ToolId)) Add(card.ToolId, seen, all);

                foreach (CardDto card in turn.Cards)
                    if (card != null)
                        Add(ActionTool(card.ActionId), seen, all);

                foreach (string name in turn.ToolsRun)
                    Add(ActionTool(string.Equals(name, "vitruvius_fix_text", StringComparison.Ordinal)
                                    ? "dwg_editor.fix_text"
                                    : name, catalog), seen, all);
            }
            foreach (ToolCatalogEntry t in ToolNames.MentionedIn(userText, catalog))
                Add(t.Id, seen, all);

            string norm = ToolNames.Normalize(userText);
            if (norm.Length > 0)
            {
                foreach ((string search, string openId) in Aliases)
                {
                    if (norm.IndexOf(ToolNames.Normalize(search), StringComparison.Ordinal) >= 0)
                        Add(openId, seen, all);
                }
            }

            // The same text is passed to both arguments of IsAboutProduct. If either check is
            // true, the issue report is offered after all other candidates.
            if (IssueReportOffer.HasProblemPhrase(userText) ||
                DecisionRecorder.IsAboutProduct(userText, userText))
            {
                Add(ToolOpenIds.IssueReport, seen, all);
            }

            return all;
        }

        /// <summary>
        /// Takes the part before the first dot and keeps it only if it is a known id.
        /// "schedules.export" gives schedules, while ".x", a name with no dot, or an unknown prefix
        /// gives null. The catalog argument does not affect the result.
        /// </summary>
        private static string ActionTool(string actionId, IToolCatalog catalog = null)
        {
            if (string.IsNullOrEmpty(actionId)) return null;
            int dot = actionId.IndexOf('.');
            if (dot <= 0) return null;
            string tool = actionId.Substring(0, dot);

            if (!ToolOpenIds.IsKnown(tool)) return null;

            return tool;
        }

        /// <summary>
        /// Silently drops null, empty or unknown ids, and keeps only the first occurrence of each
        /// id, preserving its position.
        /// </summary>
        private static void Add(string id, HashSet<string> seen, List<string> all)
        {
            if (string.IsNullOrEmpty(id) || !ToolOpenIds.IsKnown(id)) return;
            if (seen.Add(id)) all.Add(id);
        }
    }
}
