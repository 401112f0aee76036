using System.Collections.Generic;

namespace EvleDor.Core.Infra.Strings
{
    // Project memory - the tool's answers to the model, and the window's own
    // announcements. No JSON key is named; the model reads the words translated below.
    internal static class SolrivelStringsK
    {
        /// <summary>
        /// These are the same Hebrew-then-English pairs as the engine entries, merged into the one
        /// catalogue with Add. No solrivel.memory key may repeat a key from another group.
        /// </summary>
        internal static readonly Dictionary<string, string[]> Entries = new Dictionary<string, string[]>
        {
            ["solrivel.memory.quote_not_anchored"] = new[]
            {
                "ההחלטה לא נשמרה: הציטוט לא נמצא במקור.",
                "The decision was not saved: the quote is not in the source."
            },
            ["solrivel.memory.secret_in_text"] = new[]
            {
                "ההחלטה לא נשמרה: נראה שיש בה מפתח או סיסמה.",
                "The decision was not saved: it seems to contain a key or a password."
            },
            ["solrivel.memory.needs_supersedes"] = new[]
            {
                "כבר יש החלטה בנושא הזה. צריך לציין איזו החלטה היא מחליפה.",
                "A decision on this subject already exists. Say which decision this one replaces."
            },
            ["solrivel.memory.share_offline"] = new[]
            {
                "תיקיית הפרויקט לא זמינה, ולכן ההחלטה לא נשמרה.",
                "The project folder is not reachable, so the decision was not saved."
            },
            ["solrivel.memory.no_project"] = new[]
            {
                "אין פרויקט פתוח, ולכן ההחלטה לא נשמרה.",
                "No project is open, so the decision was not saved."
            },
            ["solrivel.memory.not_approved"] = new[]
            {
                "ההחלטה לא נשמרה: חסר אישור שלך.",
                "The decision was not saved: your approval is missing."
            },
            ["solrivel.memory.no_subject"] = new[] { "ההחלטה לא נשמרה: חסר נושא.", "The decision was not saved: the subject is missing." },
            ["solrivel.memory.write_failed"] = new[] { "ההחלטה לא נשמרה. נסה שוב.", "The decision was not saved. Try again." },
            ["solrivel.memory.unverified"] = new[] { "לא מאומת", "Not verified" },
            ["solrivel.memory.earlier_exists"] = new[] { "הייתה החלטה קודמת בנושא הזה.", "There was an earlier decision on this subject." },
            ["solrivel.memory.agents_changed"] = new[] { "קובץ ההנחיות שונה בתאריך {0}, להציג את השינוי?", "The guidance file changed on {0}. Show the change?" },
            ["solrivel.memory.agents_truncated"] = new[] { "קובץ ההנחיות ארוך מדי. נקרא רק החלק הראשון שלו.", "The guidance file is too long. Only its first part was read." },
            ["solrivel.memory.agents_binary"] = new[] { "קובץ ההנחיות לא נקרא כי הוא לא קובץ טקסט.", "The guidance file was not read because it is not a text file." },
            ["solrivel.memory.agents_huge"] = new[] { "קובץ ההנחיות לא נקרא כי הוא גדול מדי.", "The guidance file was not read because it is too large." },
            ["solrivel.memory.view_title"] = new[] { "החלטות הפרויקט", "Project decisions" },
            ["solrivel.memory.view_note"] = new[]
            {
                "הקובץ נבנה אוטומטית מתוך התיקייה decisions. שינוי כאן לא נשמר.",
                "Built automatically from the decisions folder. Changes here are not kept."
            },
            ["solrivel.memory.view_superseded"] = new[] { "הוחלפה", "Replaced" },
            ["solrivel.memory.progress.reading"] = new[] { "קורא את מסמכי הפרויקט: {0} מתוך {1}.", "Reading the project documents: {0} of {1}." },
            ["solrivel.memory.progress.ocr"] = new[] { "מזהה טקסט ב-{0} מסמכים סרוקים.", "Recognising text in {0} scanned documents." },
            ["solrivel.memory.progress.ocr_one"] = new[] { "מזהה טקסט במסמך סרוק אחד.", "Recognising text in one scanned document." },
            ["solrivel.memory.progress.done"] = new[] { "נקראו {0} מסמכים.", "{0} documents read." },
            ["solrivel.memory.progress.done_one"] = new[] { "נקרא מסמך אחד.", "One document read." },
            ["solrivel.memory.product_feedback"] = new[]
            {
                "זו הצעה לשינוי ב-SOLRIVEL עצמו, ולא החלטה של הפרויקט. לכן היא לא נשמרת בזיכרון הפרויקט.",
                "This is a suggestion to change SOLRIVEL itself, not a project decision. So it is not saved in the project memory."
            },
            ["solrivel.memory.index_reading"] = new[]
            {
                "המסמך הזה עדיין בקריאה (מסמך סרוק, זיהוי טקסט מקומי). בסך הכול {0} מסמכים עדיין בקריאה, והתוכן שלהם עוד לא בתוצאות. אפשר לשאול שוב בעוד דקה.",
                "This document is still being read (a scanned document, local text recognition). {0} documents in all are still being read, and their content is not in the results yet. Ask again in a minute."
            }
        };
    }
}
