using System;
using System.Collections.Generic;
using System.Linq;
using EvleDor.Core.Ai.Catalog;
using EvleDor.Core.Ai.Cards;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Catalog
{
    /// <summary>מיפוי צרכי-מקצוע לכלים — שאלת ה-"למה צריך" של המשתמש מקבלת תשובה עובדתית.</summary>
    public static class ToolNeeds
    {
        /// <summary>פרפיקס מפתחות-המחרוזת של ייעוד הכלים.</summary>
        public const string PurposeKeyPrefix = "solrivel.cards.catalog.purpose.";

        /// <summary>צרכי-המקצוע (מזהים סמנטיים קבועים) שהכלי פותר — לפי סדר-העדיפות שלו.</summary>
        public static IReadOnlyList<string> NeedsOf(string toolId)
        {
            string[] arr;
            // Unknown or null ids give an empty list, never null.
            return toolId != null && ByTool.TryGetValue(toolId, out arr) ? arr : new string[0];
        }

        /// <summary>הצורך העיקרי של הכלי, או "" כשאין.</summary>
        public static string PrimaryNeedOf(string toolId) => NeedsOf(toolId).FirstOrDefault() ?? "";

        /// <summary>כל צרכי-המקצוע שהקטלוג מעניק למשתמש, בלי כפילות.</summary>
        public static List<string> All(IToolCatalog catalog)
        {
            var names = new List<string>();
            // A null catalogue falls back to the default one; needs keep catalogue order, and then
            // each tool's priority order.
            foreach (var entry in catalog == null ? ToolCatalog.Default.All : catalog.All)
                foreach (string name in NeedsOf(entry.Id))
                    if (!names.Contains(name)) names.Add(name);
            return names;
        }

        /// <summary>הכלי הפותר צורך נתון — לכרטיס-המסר שלו.</summary>
        public static ToolCatalogEntry ToolFor(string needId, IToolCatalog catalog) =>
            string.IsNullOrEmpty(needId)
                ? null
                : (catalog == null ? ToolCatalog.Default : catalog).All
                    .FirstOrDefault(t => NeedsOf(t.Id).Contains(needId, StringComparer.Ordinal));

        /// <summary>מזהה-הפעולה של הכלי עבור הצורך — dwg_editor.fix_text לצורך reversed_hebrew_dwg
        /// כשהכלי מציע אותה; אחרת "".</summary>
        public static string ActionFor(string needId, ToolCatalogEntry tool)
        {
            // Only this one need maps to an action, and only when the tool really offers that
            // action.
            if (tool == null || !string.Equals(needId, "reversed_hebrew_dwg", StringComparison.Ordinal)) return "";
            if (!tool.ActionIds.Contains("dwg_editor.fix_text", StringComparer.Ordinal)) return "";
            return "dwg_editor.fix_text";
        }

        /// <summary>מה הכלי מאפשר — הגרסה המקוצרת של הייעוד: dwg→DWG וכו'.</summary>
        public static string Purpose(ToolCatalogEntry tool)
        {
            if (tool == null) return "";
            string key = PurposeKeyPrefix + tool.Id;
            // L.T returns the key itself when no string exists, so this equality means the purpose
            // is missing.
            if (L.T(key) == key) return ""; // אין מחרוזת לכלי — אין שורה שבורה
            return CardText.Plain(key, ("dwg", "DWG"), ("xref", "XREF"), ("ctb", "CTB"),
                ("app", "Revit"), ("dwf", "DWF"), ("pdf", "PDF"));
        }

        /// <summary>שורת הייעוד של הכלי בכרטיס, או null כשאין ייעוד.</summary>
        public static CardLine PurposeLine(ToolCatalogEntry tool)
        {
            string purpose = Purpose(tool);
            return purpose.Length == 0 ? null : CardText.Line("body", "solrivel.cards.catalog.purposeLine", ("purpose", purpose));
        }

        /// <summary>תפריט הכלים: שם + ייעוד במשפט-תגובה — כלי בהקמה מסומן "בקרוב", חיצוני "נפתח בחלון חדש".</summary>
        public static string CatalogLine(ToolCatalogEntry tool)
        {
            string purpose = Purpose(tool);
            // With no purpose the "coming" text stands in as the whole line, so it is not appended
            // a second time below.
            string l = purpose.Length == 0
                ? CardText.Plain("solrivel.cards.coming.reply", ("tool", tool.NameHe))
                : CardText.Plain("solrivel.cards.catalog.line", ("tool", tool.NameHe), ("purpose", purpose));
            // מסר-ה"בקרוב" רק לכלי שאמור להגיע בקרוב.
            if (purpose.Length > 0 && tool.Availability == ToolAvailability.Coming)
                l += "\n" + CardText.Plain("solrivel.cards.coming.reply", ("tool", tool.NameHe));
            // The external note is added whatever the purpose, so an external tool always tells
            // the user it opens in a new window.
            if (tool.Availability == ToolAvailability.External)
                l += "\n" + CardText.Plain("solrivel.cards.external.reply", ("tool", tool.NameHe));
            return l;
        }

        // מזהה הכלי ← צרכי-המקצוע, לפי סדר-העדיפות — מזהי-צורך סמנטיים קבועים.
        private static readonly IReadOnlyDictionary<string, string[]> ByTool =
            new Dictionary<string, string[]>(StringComparer.Ordinal)
            {
                ["dwg_editor"] = new[] { "reversed_hebrew_dwg", "xref", "dwg_layers", "ctb" },
                ["easy_areas"] = new[] { "area_plans" },
                ["schedules"] = new[] { "schedules" },
                ["dwf_to"] = new[] { "dwf_convert" },
            };
    }
}
