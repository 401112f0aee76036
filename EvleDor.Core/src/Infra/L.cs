/*
 * Keeps the active UI language as process-wide static state and maps dotted keys to Hebrew or
 * English text. Set is the only writer of Lang and reduces any input to "he" or "en". IsRtl and T
 * read Lang on each call, so text fetched before a Set keeps the old language. Bilingual pairs for
 * the ribbon, common buttons, store warnings and scan prompts live in a table built once, when the
 * class is first used.
 */
using System.Collections.Generic;
using EvleDor.Core.Infra.Strings;

namespace EvleDor.Core.Infra
{
    // Bilingual UI strings. Default Hebrew; English when the language is set to "en".
    // Strings ship compiled into the DLL; keep the keys stable ("area.screen.what").
    public static class L
    {
        /// <summary>
        /// True for every value other than "en"; since Set stores only "he" or "en", this means
        /// right-to-left exactly while Hebrew is active.
        /// </summary>
        public static bool IsRtl { get { return Lang != "en"; } }
        /// <summary>
        /// Starts as Hebrew, so lookups before any Set call return the Hebrew text; the private
        /// setter leaves Set as the only way to change it.
        /// </summary>
        public static string Lang { get; private set; } = "he";

        public static void Set(string lang)
        {
            // Ignores case and surrounding blanks and sends everything else to Hebrew: " EN "
            // becomes "en", while null, "" and "fr" all become "he".
            Lang = (lang ?? "").Trim().ToLowerInvariant() == "en" ? "en" : "he";
        }

        /// <summary>
        /// Lookup order: the local table first, then SolrivelStrings, then the key itself. A key
        /// present in both places resolves to the local table's text.
        /// </summary>
        public static string T(string key)
        {
            Pair p;
            // Dictionary lookup here is ordinal and case-sensitive, so "Common.OK" misses this
            // table and goes on to the fallback; a null key makes TryGetValue throw
            // ArgumentNullException before any fallback runs.
            if (Table.TryGetValue(key, out p))
                return Lang == "en" ? p.En : p.He;
            // The bool passed on asks SolrivelStrings for English. A null from it falls through to
            // the raw key, so the screen shows e.g. "common.ok" and never an empty string.
            return SolrivelStrings.Find(key, Lang == "en") ?? key;   // a missing key shows the key (bug stays visible)
        }

        /// <summary>
        /// Holds one key's two translations; it is stored by value in the table and is readonly, so
        /// an entry cannot change after the initializer builds it.
        /// </summary>
        private readonly struct Pair
        {
            public readonly string He, En;
            public Pair(string he, string en) { He = he; En = en; }
        }

        /// <summary>
        /// Built with index initializers, so a key listed twice keeps its last text instead of
        /// throwing. Labels with "\n" carry a line break, and the Brand.Name entries use that same
        /// text in both languages. The interpolated entries read Brand.Name once, when this table
        /// is built.
        /// </summary>
        private static readonly Dictionary<string, Pair> Table = new Dictionary<string, Pair>
        {
            ["ribbon.panel.schedules"] = new Pair("רשימות חכמות", "EvleDor"),
            ["ribbon.openDashboard"] = new Pair("רשימות\nחכמות", "Smart\nSchedules"),
            ["ribbon.openDashboard.tip"] = new Pair("פותח את לוח הרשימות: סורק את המודל, מארגן לפריטים, ומאפשר עריכה ישירה של פרמטרי הרשימה בטבלה.",
                "Opens the schedules dashboard: scans the model, organizes items, and lets you edit schedule parameters directly in a grid."),
            ["ribbon.rescan"] = new Pair("סרוק\nמחדש", "Rescan\nModel"),
            ["ribbon.rescan.tip"] = new Pair("סורק מחדש את קטגוריות הרשימות במודל (חלונות/דלתות/קירות מסך/מסגרות/נגרות) ומעדכן את הקטלוג.",
                "Rescans the schedule-relevant categories in the model and refreshes the catalog."),
            ["ribbon.license"] = new Pair("הפעלה\nורישיון", "Activate\n& License"),
            ["ribbon.license.tip"] = new Pair("הזן מפתח הפעלה (VITS-XXXX-XXXX-XXXX) או בדוק את מצב הניסיון החינמי.",
                "Enter an activation key (VITS-XXXX-XXXX-XXXX) or check the free-trial status."),
            ["ribbon.solrivel"] = new Pair(Brand.Name, Brand.Name),
            ["ribbon.solrivel.tip"] = new Pair("פותח או סוגר את SOLRIVEL בפאנל בצד המסך: שיחה על המודל ועל מסמכי הפרויקט, וכלים שעובדים גם בלי AI. החיבור ל-Microsoft של המשרד נעשה באפליקציית SOLRIVEL, שנפתחת מהפאנל.",
                "Shows or hides SOLRIVEL in a side panel: chat about the model and the project documents, plus tools that work without AI. The office's Microsoft connection is set up in the SOLRIVEL app, opened from the panel."),
            ["ribbon.solrivel.paneMissing1"] = new Pair($"הפאנל של {Brand.Name} לא נטען בהפעלה של Revit.", $"The {Brand.Name} panel did not load when Revit started."),
            ["ribbon.solrivel.paneMissing2"] = new Pair("סגור את Revit ופתח אותו שוב.", "Close Revit and open it again."),
            ["ribbon.aiHealth"] = new Pair("בריאות\nAI", "AI\nHealth"),
            ["ribbon.aiHealth.tip"] = new Pair("בודק את תקינות חיבור ה-AI (מפתח, שרת, פריסה) ומציג אבחון בעברית עם פעולה לתיקון.",
                "Probes the AI connection (key, endpoint, deployment) and shows a Hebrew diagnosis with a one-click fix."),
            ["common.comingSoon"] = new Pair("הכלי בפיתוח — יגיע בקרוב.", "This tool is in development — coming soon."),
            ["common.error"] = new Pair("שגיאה", "Error"),
            ["common.ok"] = new Pair("אישור", "OK"),
            ["common.cancel"] = new Pair("ביטול", "Cancel"),
            // —— store ——
            ["store.locked.title"] = new Pair("הפרויקט נעול", "Project locked"),
            ["store.locked.body"] = new Pair("משתמש אחר עורך כעת את רשימות הפרויקט הזה. תוכל להמשיך בתצוגת קריאה-בלבד.",
                "Another user is currently editing this project's schedules. You can continue in read-only view."),
            ["store.takeover.body"] = new Pair("הנעילה הקודמת נראית תקועה (אין פעימת-חיים מעל 3 דקות). להשתלט על העריכה?",
                "The previous lock looks stale (no heartbeat for over 3 minutes). Take over editing?"),
            ["store.schemaNewer.body"] = new Pair("קובץ הרשימות נשמר בגרסת תוכנה חדשה יותר. עדכן את הפלאגין כדי לערוך.",
                "The schedules file was saved by a newer plugin version. Update the plugin to edit."),
            ["store.identity.mismatch"] = new Pair("קובץ הרשימות בתיקייה הזו שייך למודל אחר — בחר תיקיית פרויקט נכונה (\"שנה…\" בכותרת הלוח). הנתונים לא נמחקו; הלוח נפתח לקריאה בלבד.",
                "The schedules store in this folder belongs to a different model — pick the correct project folder (\"Change…\" in the dashboard header). No data was deleted; the dashboard opened read-only."),
            // —— scan ——
            ["scan.progress.title"] = new Pair("סורק את המודל…", "Scanning model…"),
            ["scan.done.title"] = new Pair("הסריקה הושלמה", "Scan complete"),
            ["scan.designOptions.body"] = new Pair("יש אלמנטים באופציות תכנון — בחר אילו לכלול.",
                "There are elements in design options — choose which to include."),
        };
    }
}
