/*
 * Holds the fixed vocabulary for reading Hebrew and English text: stop words, attribute, quantity
 * and number words, prefix and suffix lists for Hebrew word forms, month names, synonym groups and
 * one pattern. No code here runs. Every member is a constant string, a static readonly array or a
 * compiled regex, so all callers share the same instances. The arrays are readonly only as
 * references, so a caller that writes into one changes it for every other caller. The password
 * pattern matches סיסמה or סיסמא, optional spaces, a colon or equals sign, and then the run of
 * non-space characters after it.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace EvleDor.Core.Ai.Index
{
    /// <summary>
    /// Has no methods. Each list is either one string of space-separated words or an array whose
    /// rows keep every spelling of one meaning together. The Equivalents groups overlap: color and
    /// colour sit in two groups, and עץ is in both the wood group and the tree group, so one word
    /// can lead to more than one group.
    /// </summary>
    internal static class HebrewLexicon
    {
        // Words that only shape how a question is asked and carry no subject of their own, in Hebrew and in English.
        internal const string StopWordsHe = "מה מי מתי איך איפה למה האם הוחלט הוחלטה החלטה החלטות החלטנו החליטו החליט על של את עם זה זו זאת יש אין לגבי בנושא נושא כל גם או אם כי אבל יהיה תהיה יהיו היה היתה היו כמה איזה איזו אילו מהו מהי לנו אנחנו הם הן הוא היא אני לא כן עד אחרי לפני כבר עוד רק סוכם סוכמה סוכמו סיכמנו סיכמו סיכם אושר אושרה אושרו אישרנו אישרו נקבע נקבעה קבענו קבעו סגרנו סגרו נסגר נסגרה הוסכם הוסכמה אמרנו אמרו נאמר עשוי עשויה עשויים עשויות עכשיו כעת כרגע בסוף סופית בעצם משהו מיוחד מיוחדת שם ישיבה ישיבת ישיבות פגישה פגישת פגישות סיכום סיכומי פרוטוקול תמלול תמליל קובץ קבצים מסמך תאריך כתוב כתובה כתובים תזכיר תזכירי לי צוות סיור עדכני עדכנית עדכניים עדכון עדכונים אחרון אחרונה אחרונים סופי סופיים חומר חומרים מול ליד סמוך לפי בגלל בתוך כלפי אצל אל ייבנה תיבנה ייבנו יבנה יבנו לבנות בונים יבוצע תבוצע יבוצעו לבצע מבצעים יותקן תותקן יותקנו להתקין מתקינים";
        /// <summary>
        /// Every entry is a lowercase single word. Tenses are listed one by one, as in choose,
        /// chose and chosen. The words many and much are not in this list, though they appear in
        /// QuantityWords.
        /// </summary>
        internal const string StopWordsEn = "what who when where why how did does do was were is are the a an of to on for in about decided decision decisions we our agreed approved said made now finally something special there agree decide approve say pick picked choose chose chosen settle settled be been being going gonna will would should shall can could might must it its this that these those which with from by at as and or but if so me you us i my your has have had get got any some here they them their let tell remind please also still again current latest last final material materials meeting summary transcript file document date";
        // words that name a measurable attribute of an element
        internal const string AttributeWords = "רוחב גובה אורך עומק עובי קוטר מידה מידות גוון צבע שטח נפח משקל קיבולת width height length depth thickness diameter size dimension dimensions color colour area volume weight capacity";
        /// <summary>
        /// Three single letters stored as one string, so each character stands on its own. A
        /// Contains test with one character checks whether it is in the set.
        /// </summary>
        internal const string MonthPrefixLetters = "בלמ";
        /// <summary>
        /// Space-separated like the stop lists. The word כמה is in StopWordsHe as well, so the two
        /// lists share it.
        /// </summary>
        internal const string QuantityWords = "כמה many much";

        // numbers spelled out in words, Hebrew and English
        internal const string NumberWords = "אחד אחת שניים שתיים שני שתי שלוש שלושה ארבע ארבעה חמש חמישה שש שישה שבע שבעה שמונה תשע תשעה עשר עשרה עשרים שלושים ארבעים חמישים שישים שבעים שמונים תשעים מאה מאתיים מאות אלף אלפים one two three four five six seven eight nine ten twenty hundred thousand";
        /// <summary>
        /// Six single letters read one character at a time, like MonthPrefixLetters. It shares מ
        /// with that set.
        /// </summary>
        internal const string VerbPrefixLetters = "יתנאמה";

        /// <summary>
        /// Longer prefixes come before the shorter ones they begin with, as in וכשה, then וכש, then
        /// וכ, then ו. Code that tries them in order and stops at the first match therefore strips
        /// as much as it can: for והקיר it finds וה before ו and leaves קיר.
        /// </summary>
        internal static readonly string[] Prefixes = { "וכשה", "וכש", "ושה", "וה", "וב", "ול", "ומ", "וש", "וכ", "שה", "שב", "של", "מה", "בה", "לה", "כש", "כה", "ו", "ה", "ב", "ל", "מ", "ש", "כ" };
        /// <summary>
        /// Also ordered longest first, with יימ ahead of ימ. The mem in these suffixes is the
        /// ordinary letter, not the final form ם. They match a word's ending only if its final mem
        /// is written as, or turned into, the ordinary form first.
        /// </summary>
        internal static readonly string[] Suffixes = { "יימ", "ימ", "ות", "ה", "ת", "י" };

        // Month names in Hebrew and English, with their abbreviations, one row per month.
        internal static readonly string[][] Months =
        {
            new[]{"ינואר","january","jan"}, new[]{"פברואר","february","feb"}, new[]{"מרץ","מרס","march","mar"}, new[]{"אפריל","april","apr"},
            new[]{"מאי","may"}, new[]{"יוני","june","jun"}, new[]{"יולי","july","jul"}, new[]{"אוגוסט","august","aug"},
            new[]{"ספטמבר","september","sept","sep"}, new[]{"אוקטובר","october","oct"}, new[]{"נובמבר","november","nov"}, new[]{"דצמבר","december","dec"},
        };
        // Groups of words that mean the same thing, each group one space-separated string.
        internal static readonly string[] Equivalents =
        {
            "lobby foyer לובי מבואה", "ceiling ceilings תקרה", "storey story level קומה", "flooring paving tiling tiles ריצוף אריחים",
            "wall walls קיר", "roof roofs rooftop גג", "facade facades elevation חזית", "cladding clad חיפוי", "window windows חלון", "door doors דלת",
            "glazing זיגוג", "glass זכוכית", "railing railings balustrade guardrail handrail מעקה", "balcony balconies מרפסת גזוזטרה גזוזטראות",
            "stair stairs staircase stairway stairwell מדרגות", "elevator elevators lift lifts מעלית", "parking garage carpark חניון חניה",
            "entrance entry כניסה", "exit יציאה",
            "width wide רוחב", "height high tall גובה", "length long אורך", "depth deep עומק", "thickness thick עובי",
            "diameter קוטר", "size dimension dimensions מידה מידות", "color colour shade tone גוון", "color colour paint צבע",
            "plaster render stucco טיח", "exterior external outside outer חיצוני", "interior internal inside inner פנימי",
            "budget תקציב", "reserve contingency רזרבה", "percent percentage אחוז", "finishes finishing גמר גמרים", "cost עלות",
            "acoustic acoustical אקוסטי", "insulation insulating בידוד", "thermal תרמי", "apartment apartments flat dwelling דירה", "tenant tenants resident residents דייר", "between בין",
            "yard courtyard garden חצר גינה", "pergola פרגולה", "fence fencing גדר", "street רחוב", "landscaping development פיתוח",
            "lighting light lights תאורה", "lamp lamps luminaire מנורה",
            "electrical electricity electric חשמל", "room rooms חדר", "corridor corridors hallway מסדרון", "sewage sewer ביוב",
            "drainage ניקוז", "water מים", "pipe pipes צינור", "tank מיכל", "fire אש", "firefighting extinguishing כיבוי",
            "steel פלדה", "metal metallic מתכת", "aluminum aluminium אלומיניום", "wood wooden timber עץ",
            "tree trees עץ עצים", "pine אורן", "olive זית", "planting plants נטיעה נטיעות", "stone אבן", "concrete בטון", "granite גרניט", "porcelain פורצלן",
            "shelter mamad ממד", "mailbox mailboxes mail דואר",
            "stroller strollers pram buggy עגלה עגלות", "storage storeroom מחסן", "basement מרתף", "ground קרקע", "structure skeleton שלד",
            "accessible accessibility נגיש נגישות", "disabled handicapped נכים", "solar סולארי", "panel panels פאנל",
            "conditioning hvac מיזוג", "condenser condensers מעבה מעבים", "enclosure screen מסתור", "generator גנרטור",
            "pool בריכה", "gym fitness כושר", "signage sign signs שילוט", "retaining תומך", "contractor קבלן", "supplier vendor ספק",
            "ramp רמפה", "capacity קיבולת", "noise רעש", "decibel decibels db דציבל", "gate שער", "sidewalk pavement מדרכה",
            "north northern צפון צפוני", "south southern דרום דרומי", "east eastern מזרח מזרחי", "west western מערב מערבי",
            "public ציבורי", "shared common משותף", "main primary ראשי", "emergency חירום", "triple משולש", "double כפול",
        };
        // A wider suffix list than Suffixes, used when reducing words to their skeleton.
        internal static readonly string[] SkeletonSuffixes = { "יימ", "ימ", "ות", "ית", "נו", "תי", "תמ", "תנ", "ה", "ת", "י", "ו" };

        // A Hebrew "password: value" pair.
        internal static readonly Regex PasswordHe = new Regex(@"סיסמ(ה|א)\s*[:=]\s*\S+", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    }
}
