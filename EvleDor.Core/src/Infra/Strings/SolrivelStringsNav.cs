/*
 * Supplies a fixed table of bilingual texts for answers about project documents: citations,
 * not-found replies and their follow-up options, a notice for when no model is connected, and
 * names of document types. Each key maps to a two-element array, Hebrew first and English second.
 * The table is built once, on first use of the class, and nothing here reads or changes it
 * afterwards.
 */
using System.Collections.Generic;

namespace EvleDor.Core.Infra.Strings;

/// <summary>
/// Curated bilingual entries: key → { Hebrew, English }.
/// </summary>
internal static class SolrivelStringsNav
{
    /// <summary>
    /// In every entry index 0 is Hebrew and index 1 is English, and every key starts with
    /// "solrivel.nav.". Texts with {0} and {1} are composite-format templates, so whoever formats
    /// them must pass that many arguments: "solrivel.nav.cite" needs two and
    /// "solrivel.nav.cite.folder" needs one. The "notfound.markers" value is a single "|"-separated
    /// string per language, holding seven phrases in Hebrew and six in English, not an array of
    /// phrases. "opt2.none" is an alternative wording of "opt2" for when no web search engine is
    /// set up. Readonly fixes only the reference; the dictionary itself stays writable.
    /// </summary>
    internal static readonly Dictionary<string, string[]> Entries = new Dictionary<string, string[]>
    {
        ["solrivel.nav.cite"] = new[] { "(מקור: {0}, {1})", "(source: {0}, {1})" },
        ["solrivel.nav.anchor.file"] = new[] { "ברשימת הקבצים", "in the file list" },
        ["solrivel.nav.cite.catalog"] = new[] { "(מקור: קטלוג קבצי הפרויקט)", "(source: the project file catalog)" },
        ["solrivel.nav.cite.folder"] = new[] { "(מקור: תיקייה {0})", "(source: folder {0})" },
        ["solrivel.nav.decision.recorded"] = new[] { "לפי החלטה שנרשמה בפרויקט: {0} (מקור: {1}, {2}).", "According to a decision recorded in the project: {0} (source: {1}, {2})." },
        ["solrivel.nav.notfound.markers"] = new[] { "לא מצאתי|לא נמצא|לא נמצאו|לא הצלחתי למצוא|אין מידע|אין לי מידע|לא קיים מידע", "not found|could not find|couldn't find|did not find|no information|found no" },
        ["solrivel.nav.notfound.a"] = new[] { "לא נמצא בתיקיות הפרויקט.", "Not found in the project folders." },
        ["solrivel.nav.notfound.searched"] = new[] { "חיפשתי בתיקיות: {0}.", "I searched the folders: {0}." },
        ["solrivel.nav.notfound.queries"] = new[] { "ניסוחי חיפוש: {0}.", "Search queries: {0}." },
        ["solrivel.nav.notfound.expected"] = new[] { "המסמך שהייתי מצפה למצוא: {0}.", "The document I would expect to find: {0}." },
        ["solrivel.nav.notfound.related"] = new[] { "ערך קשור שנמצא (לא התשובה): {0}, {1}.", "A related value that was found (not the answer): {0}, {1}." },
        ["solrivel.nav.notfound.opt1"] = new[] { "1. להוסיף את המסמך לתיקיית הפרויקט", "1. Add the document to the project folder" },
        ["solrivel.nav.notfound.opt2"] = new[] { "2. לחפש באינטרנט", "2. Search the web" },
        ["solrivel.nav.notfound.opt2.none"] = new[] { "2. לחפש באינטרנט (לא הוגדר מנוע חיפוש באינטרנט)", "2. Search the web (no web search engine is set up)" },
        ["solrivel.nav.choice.add"] = new[] { "אפשר להוסיף את המסמך לתיקיית הפרויקט ולשאול שוב. האינדקס מתעדכן מעצמו.", "Add the document to the project folder and ask again. The index updates by itself." },
        ["solrivel.nav.choice.web.none"] = new[] { "לא הוגדר מנוע חיפוש באינטרנט, ולכן לא חיפשתי שם. אפשר להוסיף את המסמך לתיקיית הפרויקט ולשאול שוב.", "No web search engine is set up, so I did not search the web. You can add the document to the project folder and ask again." },
        ["solrivel.nav.codeonly.head"] = new[] { "אין מודל מחובר, ולכן אני מציג רק מה שנמצא בקבצי הפרויקט, כפי שהוא רשום:", "No model is connected, so I show only what is in the project files, as it is recorded:" },
        ["solrivel.nav.codeonly.current"] = new[] { "הגרסה העדכנית: {0} (תאריך {1}).", "The current version: {0} (date {1})." },
        ["solrivel.nav.codeonly.older"] = new[] { "גרסאות קודמות: {0}.", "Earlier versions: {0}." },
        ["solrivel.nav.codeonly.files"] = new[] { "נמצאו {0} קבצים: {1}", "Found {0} files: {1}" },
        ["solrivel.nav.view.unavailable"] = new[] { "קריאת תמונת עמוד אינה זמינה: אין מודל מחובר.", "Viewing a page picture is not available: no model is connected." },
        ["solrivel.nav.type.tender"] = new[] { "חוברת מכרז", "tender booklet" },
        ["solrivel.nav.type.permit"] = new[] { "היתר בנייה", "building permit" },
        ["solrivel.nav.type.contract"] = new[] { "חוזה או הסכם", "contract or agreement" },
        ["solrivel.nav.type.minutes"] = new[] { "פרוטוקול ישיבה", "meeting minutes" },
        ["solrivel.nav.type.spec"] = new[] { "מפרט טכני", "technical specification" },
        ["solrivel.nav.type.boq"] = new[] { "כתב כמויות", "bill of quantities" },
        ["solrivel.nav.type.approval"] = new[] { "אישור גורם מאשר", "approval letter" },
        ["solrivel.nav.type.drawing"] = new[] { "תכנית או שרטוט", "drawing" },
        ["solrivel.nav.type.invoice"] = new[] { "חשבון או חשבונית", "invoice" },
        ["solrivel.nav.type.report"] = new[] { "חוות דעת או דוח", "expert opinion or report" },
    };
}
