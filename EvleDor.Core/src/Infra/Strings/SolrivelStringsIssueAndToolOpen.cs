namespace EvleDor.Core.Infra.Strings;

using System.Collections.Generic;

/// <summary>
/// The words of two of SOLRIVEL's ordinary answers: reporting a problem, and the card that asks
/// whether a tool should be opened. Each entry holds the Hebrew text first and the English text second.
/// </summary>
internal static class SolrivelStringsIssueAndToolOpen
{
    /// <summary>
    /// Like the shell table, this one uses indexer assignments, so a repeated key replaces the
    /// earlier entry without an error. Index 0 is Hebrew and index 1 is English. The
    /// "solrivel.toolopen" texts take the tool's display name as {0}. "solrivel.toolopen.name.office"
    /// holds the same name in both slots. The numbers in the option texts are part of the words.
    /// </summary>
    internal static readonly Dictionary<string, string[]> Entries = new Dictionary<string, string[]>
    {
        // Reporting a problem, and the answers under it.
        ["solrivel.issue.link"] = new[] { "דיווח תקלה", "Report a problem" },
        ["solrivel.issue.option.yes"] = new[] { "1. כן", "1. Yes" },
        ["solrivel.issue.option.no"] = new[] { "2. לא", "2. No" },
        ["solrivel.issue.declined"] = new[] { "בסדר, לא פתחתי.", "Okay, I did not open it." },

        // Asking before a tool is opened, and what happened when it was.
        ["solrivel.toolopen.question"] = new[] { "האם לפתוח את {0}?", "Should I open {0}?" },
        ["solrivel.toolopen.opened"] = new[] { "פתחתי את {0}.", "I opened {0}." },
        ["solrivel.toolopen.unavailable"] = new[] { "לא הצלחתי לפתוח את {0}.", "I could not open {0}." },
        ["solrivel.toolopen.name.office"] = new[] { "CALVARA Office", "CALVARA Office" },
    };
}
