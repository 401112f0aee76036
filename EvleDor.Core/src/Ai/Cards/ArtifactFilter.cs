using System;
using System.Collections.Generic;
using System.Linq;
using EvleDor.Core.Ai.Catalog;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Cards
{
    /// <summary>שער-ארטיפקטים: סינון שורות מסחריות בטקסט מול קטלוג הכלים.</summary>
    public static class ArtifactFilter
    {
        /// <summary>רוחב החלון (בתווים) סביב שם המותג שבו מחפשים ביטוי מסחרי.</summary>
        public const int CommerceWindow = 40;

        /// <summary>אינדקסי-השורות למחיקה: אזכור כלי מהקטלוג, אזכור האקוסיסטם, או שם המותג בסמיכות לביטוי מסחרי.</summary>
        public static List<int> Check(string text, IToolCatalog catalog, ArtifactKind kind)
        {
            // Indexes refer to lines after \r\n and \r are normalised, and must be passed to
            // RemoveLines on the same text.
            var hits = new List<int>();
            var lines = SplitLines(text ?? "");
            // בדוח-בדיקה שורת-חתימת-הכלי אינה נמחקת.
            var signatures = kind == ArtifactKind.CheckReport
                ? catalog.All.Select(e => CardText.Plain("solrivel.cards.artifact.producedBy", ("tool", e.NameHe)).Trim()).ToList()
                : new List<string>();
            var commerce = RecoPhrases.Phrases("solrivel.cards.phrases.commerce");
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i];
                // Signature lines are compared after trimming both sides, so surrounding
                // whitespace does not get them removed.
                if (signatures.Contains(line.Trim())) continue;
                if (Hits(line, catalog, commerce)) hits.Add(i);
            }
            return hits;
        }

        /// <summary>שכפול הטקסט בלי השורות המסומנות.</summary>
        public static string RemoveLines(string text, IReadOnlyCollection<int> indexes)
        {
            var lines = SplitLines(text ?? "");
            // Lines are always rejoined with \n, so original \r\n endings are not kept.
            return string.Join("\n", lines.Where((_, i) => !indexes.Contains(i)));
        }

        /// <summary>פיצול לשורות לאחר נרמול \r\n ו-\r ל-\n.</summary>
        internal static List<string> SplitLines(string text) =>
            text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();

        private static bool Hits(string line, IToolCatalog catalog, List<string> commerce)
        {
            // The ecosystem name is checked on the raw line with no normalisation or word
            // boundary, so any substring hit removes the line.
            if (line.IndexOf("garvavelecosystem", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (catalog.All.Any(e => ToolNames.Mentions(line, e))) return true;
            // שם המותג — רק בסמיכות לביטוי מסחרי.
            string norm = ToolNames.Normalize(line);
            int idx = 0;
            while (true)
            {
                // The brand alone is allowed; only a commerce phrase within 40 characters either
                // side of it marks the line.
                int hit = norm.IndexOf("garvavel", idx, StringComparison.Ordinal);
                if (hit < 0) return false;
                // Example: a hit at 10 in a 100-character line gives the window 0 to 58.
                int lo = Math.Max(0, hit - CommerceWindow);
                int hi = Math.Min(norm.Length, hit + "garvavel".Length + CommerceWindow);
                string window = norm.Substring(lo, hi - lo);
                if (commerce.Any(w => window.IndexOf(w, StringComparison.Ordinal) >= 0)) return true;
                idx = hit + 1;
            }
        }
    }
}
