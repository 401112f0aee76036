/*
 * Holds the brand name, the version the payload installs and every text the setup shows, each key
 * with a Hebrew and an English form. Strings wraps Entries in a StringTable, and the view looks
 * each text up by key, filling {brand} and {version} from its own values. The error screen builds
 * its key as "error." plus the OutcomeKind's name, so each kind it can show needs an entry here; a
 * key with no entry is shown as the key itself. Keys compare ordinally, so case must match
 * exactly, and the initializer assigns through the indexer, so a repeated key replaces the earlier
 * entry instead of failing.
 */
using System;
using System.Collections.Generic;

namespace Solrivel.DesktopSetup.Logic
{
    /// <summary>What the setup installs, and its own texts.</summary>
    public static class SetupInfo
    {
        /// <summary>
        /// Reaches the screens through {brand}, and Machine.InstallFolder uses it as the last
        /// folder of a fresh install under the user's Programs folder. An update keeps the folder
        /// the package recorded, so changing this moves only new installs.
        /// </summary>
        public const string Brand = "SOLRIVEL";

        /// <summary>The app version the payload installs; kept with the core's VsInfo.Version.</summary>
        public const string Version = "0.1.0";

        /// <summary>
        /// The window is laid out right to left and its steps line draws in he-IL, so the setup
        /// shows the Hebrew texts.
        /// </summary>
        public static StringTable Strings()
        {
            // Passing false makes the table return the first text of each pair, the Hebrew one.
            // The table keeps a reference to Entries and reads it directly, so both languages come
            // from the same dictionary.
            return new StringTable(Entries, false);
        }

        /// <summary>Key → { Hebrew, English }. The error texts are "error." and the OutcomeKind's name.</summary>
        internal static readonly Dictionary<string, string[]> Entries = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["window.title"] = new[] { "התקנת {brand}", "{brand} Setup" },
            ["steps.welcome"] = new[] { "ברוכים הבאים", "Welcome" },
            ["steps.runtime"] = new[] { "רכיב תצוגה", "Runtime" },
            ["steps.install"] = new[] { "התקנה", "Install" },
            ["steps.done"] = new[] { "סיום", "Done" },
            ["welcome.title"] = new[] { "ברוכים הבאים ל-{brand}", "Welcome to {brand}" },
            ["welcome.body"] = new[] { "ההתקנה מוסיפה את אפליקציית {brand} למחשב ומחברת אותה ל-Revit.",
                "Setup adds the {brand} app to this computer and connects it to Revit." },
            ["welcome.version"] = new[] { "גרסה {version}", "Version {version}" },
            ["welcome.desktop"] = new[] { "הוספת קיצור דרך בשולחן העבודה", "Add a desktop shortcut" },
            ["welcome.revitOpen"] = new[] { "Revit פתוח. אחרי ההתקנה סגור את Revit ופתח אותו שוב כדי ש-{brand} יתחבר אליו.",
                "Revit is open. After setup, close Revit and open it again so {brand} connects to it." },
            ["welcome.appOpen"] = new[] { "{brand} פתוח. סגור אותו ולחץ שוב על התקנה.", "{brand} is open. Close it, then click Install again." },
            ["welcome.install"] = new[] { "התקנה", "Install" },
            ["progress.title"] = new[] { "מתקין את {brand}…", "Installing {brand}…" },
            ["progress.body"] = new[] { "זה ייקח כמה רגעים.", "This takes a few moments." },
            ["progress.runtime"] = new[] { "מכין את רכיב התצוגה של Windows (WebView2)…", "Preparing the Windows display component (WebView2)…" },
            ["done.title"] = new[] { "{brand} מותקן", "{brand} is installed" },
            ["done.body"] = new[] { "אפשר לפתוח את {brand} עכשיו, או מאוחר יותר מתפריט התחל.", "Open {brand} now, or later from the Start menu." },
            ["done.revitOpen"] = new[] { "כדי לעבוד עם {brand} ב-Revit, סגור את Revit ופתח אותו שוב.", "To use {brand} in Revit, close Revit and open it again." },
            ["done.openFailed"] = new[] { "לא הצלחנו לפתוח את {brand}. פתח אותו מתפריט התחל.", "{brand} could not be opened. Open it from the Start menu." },
            ["done.open"] = new[] { "פתיחת {brand}", "Open {brand}" },
            ["close"] = new[] { "סגירה", "Close" },
            ["error.title"] = new[] { "ההתקנה לא הושלמה", "Setup did not finish" },
            ["error.Busy"] = new[] { "התקנה אחרת פועלת כרגע במחשב. חכה שתסתיים והפעל את ההתקנה שוב.",
                "Another installation is running on this computer. Wait for it to finish, then run setup again." },
            ["error.PackageMissing"] = new[] { "קובץ ההתקנה של {brand} שליד תוכנית ההתקנה חסר או פגום. הורד את ההתקנה מחדש.",
                "The {brand} package beside the setup is missing or damaged. Download the setup again." },
            ["error.Failed"] = new[] { "התקנת {brand} נכשלה.", "Installing {brand} failed." },
            ["error.RuntimeMissing"] = new[] { "קובץ ההתקנה של רכיב התצוגה (WebView2) חסר ליד תוכנית ההתקנה. הורד את ההתקנה מחדש.",
                "The display component (WebView2) installer is missing beside the setup. Download the setup again." },
            ["error.RuntimeFailed"] = new[] { "התקנת רכיב התצוגה של Windows (WebView2) נכשלה. בדוק את החיבור לאינטרנט והפעל את ההתקנה שוב.",
                "Installing the Windows display component (WebView2) failed. Check the internet connection, then run setup again." },
            ["error.log"] = new[] { "פרטים ביומן ההתקנה:", "Details are in the setup log:" },
        };
    }
}
