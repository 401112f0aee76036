namespace EvleDor.Core.Infra.Strings;

using System.Collections.Generic;

/// <summary>
/// Strings of SOLRIVEL's floating chat panel: its chrome, its labels and its error messages.
/// Each entry holds the Hebrew text first and the English text second.
/// </summary>
internal static class SolrivelStringsU
{
    /// <summary>
    /// This table is filled with collection-initializer pairs, { key, value }. That form calls
    /// Dictionary.Add, so unlike the indexer-built tables, a duplicate key throws
    /// ArgumentException. The throw happens while the static field is being initialized, which
    /// surfaces as a TypeInitializationException the first time the class is touched. Index 0 is
    /// Hebrew and index 1 is English. The "solrivel.panel.err." suffixes use underscores, and a lookup
    /// must spell them exactly. "linkFindingsOne" is a whole phrase, while "linkFindings" is a
    /// plural noun with no number in it.
    /// </summary>
    internal static readonly Dictionary<string, string[]> Entries = new Dictionary<string, string[]>
    {
        // The panel's chrome.
        { "solrivel.panel.send", new[] { "שלח", "Send" } },
        { "solrivel.panel.input", new[] { "כתוב הודעה לסוכן", "Write to the agent" } },
        { "solrivel.panel.newChat", new[] { "שיחה חדשה", "New conversation" } },
        { "solrivel.panel.limited", new[] { "מצב מוגבל: כל שינוי דורש כרטיס אישור", "Limited mode: every change needs an approval card" } },
        { "solrivel.panel.loading", new[] { "טוען…", "Loading" } },
        { "solrivel.panel.loadFailed", new[] { "לא הצלחנו לטעון את SOLRIVEL. אפשר לסגור ולפתוח מחדש.", "SOLRIVEL could not be loaded. You can close and reopen it." } },
        { "solrivel.panel.engine", new[] { "מנוע", "Engine" } },
        { "solrivel.panel.project", new[] { "פרויקט", "Project" } },
        { "solrivel.panel.linkFindingsOne", new[] { "לינק אחד עם עברית הפוכה", "1 link with reversed Hebrew" } },
        { "solrivel.panel.linkFindings", new[] { "לינקים עם עברית הפוכה", "links with reversed Hebrew" } },
        { "solrivel.panel.examples", new[] { "אפשר לשאול למשל", "You can ask, for example" } },
        { "solrivel.panel.tools", new[] { "כלים", "Tools" } },
        { "solrivel.panel.cardNoAnswer", new[] { "הלחיצה לא קיבלה תשובה. אפשר לנסות שוב.", "The click got no answer. You can try again." } },
        { "solrivel.panel.busy", new[] { "עובד על זה", "Working on it" } },
        { "solrivel.panel.log", new[] { "השיחה", "Conversation" } },
        { "solrivel.panel.source", new[] { "הבקשה נוצרה אחרי קריאת:", "This request came after reading:" } },
        { "solrivel.panel.agentsMd", new[] { "הנחיות המשרד", "Office guidance" } },
        { "solrivel.panel.err.bad_payload", new[] { "הבקשה לא התקבלה. אפשר לנסות שוב", "The request was not accepted. You can try again" } },
        { "solrivel.panel.err.card_inactive", new[] { "הכרטיס הזה כבר לא פעיל", "This card is no longer active" } },
        { "solrivel.panel.err.busy", new[] { "עדיין עובד על הבקשה הקודמת", "Still working on the previous request" } },
        { "solrivel.panel.err.not_available", new[] { "הפעולה הזו עדיין לא זמינה", "This action is not available yet" } },
        { "solrivel.panel.err.unknown_verb", new[] { "הפעולה לא מוכרת", "Unknown action" } },
    };
}
