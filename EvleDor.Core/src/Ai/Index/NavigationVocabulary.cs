/*
 * Holds the fixed Hebrew and English word lists, regex patterns and display labels used to
 * recognise navigation questions, floors, versions and file details. The lists and patterns are
 * plain data; NavQuery reads StopWords, PrefixLetters, DecisionPattern, IsFloorWord and
 * IsLevelWord when it splits a question into content words and catalog filters. IsCatalogNoise
 * calls back into NavQuery.StripPrefix, so the two classes depend on each other.
 */
using System;
using System.Collections.Generic;

namespace EvleDor.Core.Ai.Index
{
    /// <summary>Closed Hebrew/drawing vocabulary for navigation recognition.</summary>
    internal static class NavigationVocabulary
    {
        internal static readonly string[] VersionQuestionWords =
            { "גרסה", "גרסת", "עדכנית", "העדכנית", "אחרונה", "האחרונה", "מעודכנת",
                "revision", "version", "latest" };

        /// <summary>
        /// Entries containing a space are two-word phrases, not single tokens.
        /// </summary>
        internal static readonly string[] CatalogQuestionWords =
            { "כמה", "אילו", "איזה", "אילו קבצים", "רשימת", "רשימה", "קבצים", "מסמכים",
                "how many", "list" };

        /// <summary>
        /// NavQuery checks each token both as written and after StripPrefix, so a prefixed form of
        /// a listed word is dropped too.
        /// </summary>
        internal static readonly string[] StopWords =
        {
            "מה","מי","מהו","מהי","מהם","מהן","איזה","איזו","אילו","כמה","האם","איפה","היכן",
            "מתי","למה","מדוע","איך","מאיפה","של","על","את","עם","לפי","אל","אצל","בין","עד",
            "מן","כל","גם","או","אבל","רק","אם","כי","לא","אין","יש","הוא","היא","הם","הן",
            "זה","זו","זאת","אלה","אלו","היה","הייתה","היו","להיות","שם","פה","עוד","כן",
            "אני","אנחנו","בפרויקט","בתיקייה","בתיקיה","בתיקיות","פרויקט","תיקייה","קובץ",
            "קבצים","מסמך","מסמכים","נמצא","נמצאים","קיים","קיימים","תגיד","תן","תראה",
            "אפשר","צריך","ציין","ציינו","רשום","רשומה","כתוב","כתובה","מופיע","מופיעה",
            "מופיעים",
            "the","a","of","in","is","what","which","how","many","where","when","who","does","do"
        };

        /// <summary>One-letter prefixes a person sticks on a word.</summary>
        internal static readonly string[] PrefixLetters = { "ו", "ה", "ב", "ל", "מ", "ש", "כ" };

        internal static readonly string[] DrawingWords =
            { "תכנית", "תוכנית", "תכניות", "תוכניות", "שרטוט", "שרטוטים", "חתך", "חתכים", "חזית", "חזיתות" };

        /// <summary>
        /// Index 0 is a placeholder so that each word sits at the index of its number; an entry
        /// with "|" holds two spellings in regex alternation form.
        /// </summary>
        internal static readonly string[] Ordinals =
        {
            "", "ראשונה", "שנייה|שניה", "שלישית", "רביעית", "חמישית", "שישית", "שביעית", "שמינית", "תשיעית", "עשירית"
        };

        /// <summary>The document types a person names, and the wordings they
        /// are written with.</summary>
        internal static readonly (string Id, string[] Words)[] DocTypes =
        {
            ("permit", new[] { "היתר" }),
            ("contract", new[] { "חוזה", "הסכם" }),
            ("minutes", new[] { "פרוטוקול", "ישיבה", "סיכום דיון", "סוכם", "סיכמנו", "הוחלט", "החלטנו" }),
            ("spec", new[] { "מפרט" }),
            ("boq", new[] { "כתב כמויות", "כמויות" }),
            ("approval", new[] { "אישור", "אישורים" }),
            ("invoice", new[] { "חשבונית", "חשבון", "תשלום" }),
            ("report", new[] { "חוות דעת", "דוח", "דו\"ח" }),
            ("tender", new[] { "מכרז", "חוברת" }),
            ("drawing", new[] { "תכנית", "תוכנית", "שרטוט", "מידה", "מידות" })
        };

        /// <summary>
        /// Zero-based, so a month's number is its index plus one.
        /// </summary>
        internal static readonly string[] Months =
        {
            "ינואר", "פברואר", "מרץ", "אפריל", "מאי", "יוני",
            "יולי", "אוגוסט", "ספטמבר", "אוקטובר", "נובמבר", "דצמבר"
        };

        internal static readonly string[] MeetingRecordWords =
            { "פרוטוקול", "סיכום פגישה", "סיכום ישיבה", "סיכום דיון", "ישיבת", "minutes", "protocol" };

        /// <summary>
        /// Unanchored stems, so "ישיב" also matches inside longer forms such as "ישיבה"; "e-?mail"
        /// takes both "email" and "e-mail".
        /// </summary>
        internal const string DecisionPattern =
            "החלט|הוחלט|סיכמנו|סוכם|ישיב|פגיש|סיכום דיון|שיחה|"
            + "מייל|אימייל|דוא\"ל|דואר|מכתב|הודעה|מי אמר|מי אישר|מי ביקש|decision|meeting|e-?mail";

        /// <summary>
        /// Prefix tests catch plural and construct forms of files and documents; StripPrefix lets
        /// "בפרויקט" reduce to "פרויקט" and count as noise.
        /// </summary>
        internal static bool IsCatalogNoise(string w) =>
            w.StartsWith("קבצ", StringComparison.Ordinal) || w.StartsWith("מסמכ", StringComparison.Ordinal)
            || w == "יש" || NavQuery.StripPrefix(w) == "פרויקט";

        internal static bool IsFloorWord(string w) => w == "קומה" || w == "קומת";

        /// <summary>
        /// FloorLabel4 is the roof word, so the roof counts as a named level alongside basement and
        /// ground.
        /// </summary>
        internal static bool IsLevelWord(string w) => w == "מרתף" || w == "קרקע" || w == FloorLabel4;

        /// <summary>
        /// Builds a fresh dictionary on each call, so a caller may change it without affecting
        /// others.
        /// </summary>
        internal static Dictionary<string, string> TypeAliases() => new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["אוטוקאד"] = "dwg", ["אקסל"] = "xlsx", ["וורד"] = "docx", ["פדף"] = "pdf", ["סקצ"] = "skp"
        };

        internal static bool IsBasementWord(string w) => w == "מרתף" || w == "מרתפים" || w == "basement" || w == "bsmt";

        internal static bool IsGroundWord(string w) => w == "קרקע" || w == "ground";

        internal static bool IsRoofWord(string w) => w == FloorLabel4 || w == "roof";

        /// <summary>
        /// The lookbehind keeps the floor word from matching at the tail of a longer word or
        /// number.
        /// </summary>
        internal const string FloorLead = "(?<![\\p{L}\\d])(?:קומה|קומת|ק|fl|l|floor|level|lvl)\\s*";

        /// <summary>
        /// Anchored to the whole token; leading zeros are consumed by 0*, so "ק05" captures "5" and
        /// "fl12" captures "12".
        /// </summary>
        internal const string FloorShortPattern = "^(?:ק|fl|l)0*(\\d{1,2})$";

        internal const string BasementPattern = "מרתף|basement|bsmt|(?<![\\p{L}\\d])b0?1(?![\\d])";
        internal const string GroundPattern = "קרקע|ground|(?<![\\p{L}\\d])gf(?![\\p{L}\\d])|";
        internal const string RoofPattern = "(?<![\\p{L}])גג|roof";

        /// <summary>
        /// Group 1 is an optional minus sign, group 2 the floor number and group 3 the end of a
        /// range: "קומות 2-4" gives "", "2", "4", and "level -1" gives "-", "1". The closing (?!\d)
        /// rejects a third digit.
        /// </summary>
        internal const string FloorNumPattern =
            "(?<![\\p{L}\\d])(?:קומה|קומת|קומות|ק|fl|floor|level|lvl|l)[\\s_]*(-)?\\s*0*(\\d{1,2})(?:\\s*[-–]\\s*0*(\\d{1,2}))?(?!\\d)";
        internal const string FloorBasePattern = "מרתף|basement|bsmt|(?<![\\p{L}\\d])b0?1(?![\\d])";
        internal const string FloorGroundPattern = "קרקע|ground|(?<![\\p{L}\\d])gf(?![\\p{L}\\d])";
        /// <summary>
        /// Unlike RoofPattern, this also forbids a letter after the roof word, so a longer word
        /// that begins with it does not match.
        /// </summary>
        internal const string FloorTopPattern = "(?<![\\p{L}])גג(?![\\p{L}])|roof";

        internal const string FloorLabel1 = "מרתף (-01)";
        internal const string FloorLabel2 = "מרתף ";
        internal const string FloorLabel3 = "קרקע (00)";
        internal const string FloorLabel4 = "גג";

        /// <summary>
        /// Tool description text for the agent model, in English with Hebrew discipline examples.
        /// </summary>
        internal const string ToolText5 =
            "Query the catalog of ALL project files, including zip member names. Words name a file "
            + "type (dwf, dwg, pdf), a discipline (חשמל, קונסטרוקציה, אינסטלציה) or part of a file "
            + "or folder name; all words must hold. Returns the exact count and the list. Use it for "
            + "any question of structure: how many files, which folders, what exists, where the "
            + "files of a given discipline are. Pass the name word exactly as the user wrote it, in "
            + "their language, not translated.";
        /// <summary>
        /// Captures the three date numbers in order; the year must be two or four digits with no
        /// digit after, so "date: 5/3/245" does not match.
        /// </summary>
        internal const string DateLabelPattern = "(?:תאריך|עדכון|date|rev\\.?\\s*date)\\s*[:\\-]?\\s*(\\d{1,2})[./](\\d{1,2})[./](\\d{2}|\\d{4})(?!\\d)";

        /// <summary>
        /// Group 1 is the version number; the trailing \b means "v1234" yields no match, because no
        /// split of its digits ends at a word boundary.
        /// </summary>
        internal const string VersionRevWordPattern =
            "(?:מהדורה|מהד['׳’]?|גרסה|revision|rev\\.?|version|ver\\.?|v)\\s*[:\\-]?\\s*(\\d{1,3})\\b";

        /// <summary>
        /// No capture groups: each alternative matches a whole marker, whether a version tag, a
        /// "(2)" counter, a "-copy" suffix or a date in either layout.
        /// </summary>
        internal const string VersionStemNoisePattern =
            "(?:מהדורה|מהד['׳’]?|גרסה|revision|rev\\.?|version|ver\\.?|v)\\s*[:\\-_]?\\s*\\d{1,3}"
            + "|\\(\\d+\\)|[-_ ]copy\\b|\\d{1,2}[.\\-_]\\d{1,2}[.\\-_]\\d{2,4}|\\d{4}[-_]\\d{2}[-_]\\d{2}";

        /// <summary>
        /// The same two date layouts as the end of VersionStemNoisePattern.
        /// </summary>
        internal const string VersionDatePattern = "\\d{1,2}[.\\-_]\\d{1,2}[.\\-_]\\d{2,4}|\\d{4}[-_]\\d{2}[-_]\\d{2}";
        internal const string VersionWord7 = "רשימות";
        internal const string VersionWord8 = "רשימת";

        internal const string RvtLabel9 = "קובץ Revit: ";
        /// <summary>
        /// RvtLabel10 and RvtLabel11 open and close one parenthesis, so a value placed between them
        /// sits inside it.
        /// </summary>
        internal const string RvtLabel10 = "תמונת תצוגה מקדימה קיימת בקובץ (";
        internal const string RvtLabel11 = " בתים, לא נקראה כטקסט)";
        internal const string RvtLabel12 = "גרסת Revit: ";
        internal const string RvtLabel13 = "נתיב הקובץ שממנו נשמר המודל (Central/original path): ";
        internal const string RvtLabel14 = "נתיב הקובץ בעת השמירה האחרונה: ";
        internal const string RvtLabel15 = "חשבון Autodesk/משתמש שמירה: ";
        internal const string RvtLabel16 = "שפת Revit: ";
        internal const string RvtLabel17 = "קובץ מקושר: ";
        internal const string DwfLabel18 = "גיליון: ";
        internal const string DwfLabel19 = "גודל נייר: ";
        internal const string PptxLabel21 = "הערות הדובר:";
    }
}
