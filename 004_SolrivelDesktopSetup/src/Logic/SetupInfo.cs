using System;
using System.Collections.Generic;

namespace Solrivel.DesktopSetup.Logic
{
    /// <summary>What the setup installs, and its own texts.</summary>
    public static class SetupInfo
    {
        public const string Brand = "SOLRIVEL";

        /// <summary>The app version the payload installs; kept with the core's VsInfo.Version.</summary>
        public const string Version = "0.1.0";

        /// <summary>
        /// The window is laid out right to left and its steps line draws in he-IL, so the setup
        /// shows the Hebrew texts.
        /// </summary>
        public static StringTable Strings()
        {
            return new StringTable(Entries);
        }

        /// <summary>Key → Hebrew text. The error texts are "error." and the OutcomeKind's name.</summary>
        internal static readonly Dictionary<string, string> Entries = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["window.title"] = "התקנת {brand}",
            ["steps.welcome"] = "ברוכים הבאים",
            ["steps.runtime"] = "רכיב תצוגה",
            ["steps.install"] = "התקנה",
            ["steps.done"] = "סיום",
            ["welcome.title"] = "ברוכים הבאים ל-{brand}",
            ["welcome.body"] = "ההתקנה מוסיפה את אפליקציית {brand} למחשב ומחברת אותה ל-Revit.",
            ["welcome.version"] = "גרסה {version}",
            ["welcome.desktop"] = "הוספת קיצור דרך בשולחן העבודה",
            ["welcome.revitOpen"] = "Revit פתוח. אחרי ההתקנה סגור את Revit ופתח אותו שוב כדי ש-{brand} יתחבר אליו.",
            ["welcome.appOpen"] = "{brand} פתוח. סגור אותו ולחץ שוב על התקנה.",
            ["welcome.install"] = "התקנה",
            ["progress.title"] = "מתקין את {brand}…",
            ["progress.body"] = "זה ייקח כמה רגעים.",
            ["progress.runtime"] = "מכין את רכיב התצוגה של Windows (WebView2)…",
            ["done.title"] = "{brand} מותקן",
            ["done.body"] = "אפשר לפתוח את {brand} עכשיו, או מאוחר יותר מתפריט התחל.",
            ["done.revitOpen"] = "כדי לעבוד עם {brand} ב-Revit, סגור את Revit ופתח אותו שוב.",
            ["done.openFailed"] = "לא הצלחנו לפתוח את {brand}. פתח אותו מתפריט התחל.",
            ["done.open"] = "פתיחת {brand}",
            ["close"] = "סגירה",
            ["error.title"] = "ההתקנה לא הושלמה",
            ["error.Busy"] = "התקנה אחרת פועלת כרגע במחשב. חכה שתסתיים והפעל את ההתקנה שוב.",
            ["error.PackageMissing"] = "קובץ ההתקנה של {brand} שליד תוכנית ההתקנה חסר או פגום. הורד את ההתקנה מחדש.",
            ["error.Failed"] = "התקנת {brand} נכשלה.",
            ["error.RuntimeMissing"] = "קובץ ההתקנה של רכיב התצוגה (WebView2) חסר ליד תוכנית ההתקנה. הורד את ההתקנה מחדש.",
            ["error.RuntimeFailed"] = "התקנת רכיב התצוגה של Windows (WebView2) נכשלה. בדוק את החיבור לאינטרנט והפעל את ההתקנה שוב.",
            ["error.log"] = "פרטים ביומן ההתקנה:",
        };
    }
}
