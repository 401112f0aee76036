using System;
using System.Collections.Generic;
using System.Linq;
using EvleDor.Core.Catalog;
using EvleDor.Core.Store;

namespace EvleDor.Core.Variants
{
    /// <summary>
    /// Collapses instances into dimension variants: one variant per distinct rounded
    /// (width, height), most frequent first, then largest area first. Keys of existing
    /// variants with the same dims are kept; new ones get the next free Hebrew letter
    /// (then numbers). Instances without usable dims land in the "?" bucket.
    /// </summary>
    public static class VariantDerivation
    {
        private const double RoundToCm = 1.0;

        public static List<Variant> Derive(IEnumerable<CatalogInstance> instances, List<Variant> existing = null, double roundStep = RoundToCm)
        {
            // Grouping happens on rounded dims, so 107.6 and 108.4 both collapse to 108 with a 1
            // cm step. Groups are ordered by count, then by area, which fixes letter order: with
            // no existing keys, the most common size gets the first letter.
            var groups = instances
                .GroupBy(i => (Width: RoundTo(i.WidthCm, roundStep), Height: RoundTo(i.HeightCm, roundStep)))
                .Where(g => g.Key.Width > 0 && g.Key.Height > 0)
                .OrderByDescending(g => g.Count())
                .ThenByDescending(g => g.Key.Width * g.Key.Height)
                .ToList();

            // This tests the raw values, while the group filter tests rounded ones. An instance at
            // 0.3 cm rounds to 0 and drops out of the groups, but it is not caught here either, so
            // it ends up in neither list.
            var undimensioned = instances.Where(i => i.WidthCm <= 0 || i.HeightCm <= 0).ToList();

            // Existing variants are matched on exact stored dims. Since they were stored rounded,
            // this only matches while the round step is unchanged. Among duplicates, the first one
            // wins.
            var existingByDims = (existing ?? new List<Variant>())
                .GroupBy(v => (Width: v.WidthCm, Height: v.HeightCm))
                .ToDictionary(g => g.Key, g => g.First());

            var result = new List<Variant>();
            var nextIndex = 0;
            // Legacy Latin keys are left out of the used set so their letters can be handed out
            // again; their dims then get a fresh Hebrew key below.
            var usedKeys = new HashSet<string>((existing ?? new List<Variant>())
                .Select(v => v.Key)
                .Where(k => !IsLegacyLatinAutoKey(k)));

            foreach (var group in groups)
            {
                string key;
                // A previous key is kept only for identical dims, so resizing a group loses its
                // letter and takes the next free one.
                if (existingByDims.TryGetValue((group.Key.Width, group.Key.Height), out var previous) && !IsLegacyLatinAutoKey(previous.Key))
                {
                    key = previous.Key;
                }
                else
                {
                    // nextIndex only moves forward within one derive, so a letter skipped as used
                    // is never retried.
                    key = NextFreeKey(usedKeys, ref nextIndex);
                    usedKeys.Add(key);
                }

                result.Add(new Variant
                {
                    Key = key,
                    WidthCm = group.Key.Width,
                    HeightCm = group.Key.Height,
                    Count = group.Count(),
                    InstanceIds = group.Select(i => i.ElementId).ToList(),
                    Levels = group.Select(i => i.Level).Where(l => !string.IsNullOrEmpty(l)).Distinct().ToList(),
                    Facades = group.Select(i => i.FacadeGuess).Where(f => !string.IsNullOrEmpty(f)).Distinct().ToList()
                });
            }

            if (undimensioned.Count > 0)
            {
                // The "?" bucket always comes last, with zero dims and no levels or facades.
                result.Add(new Variant
                {
                    Key = "?",
                    WidthCm = 0,
                    HeightCm = 0,
                    Count = undimensioned.Count,
                    InstanceIds = undimensioned.Select(i => i.ElementId).ToList()
                });
            }

            return result;
        }

        /// <summary>The next unused letter; once the alphabet runs out, the lowest unused number from 1.</summary>
        private static string NextFreeKey(HashSet<string> used, ref int nextIndex)
        {
            // Letters already held by kept keys are skipped. Once all 22 letters are used or
            // skipped, keys become "1", "2", … filling the lowest gap each time.
            while (nextIndex < MaxLetterKeys)
            {
                var letter = Letters[nextIndex];
                nextIndex++;
                if (!used.Contains(letter))
                    return letter;
            }

            var number = 1;
            while (used.Contains(number.ToString()))
                number++;
            return number.ToString();
        }

        /// <summary>A single lowercase Latin letter — an auto key from older versions, reassigned on derive.</summary>
        private static bool IsLegacyLatinAutoKey(string key)
        {
            // Hebrew or numeric keys never match this test, so only the single-letter a–z form is
            // treated as legacy.
            return key.Length == 1 && key[0] >= 'a' && key[0] <= 'z';
        }

        private static double RoundTo(double value, double step)
        {
            // Math.Round uses banker's rounding: with a 1 cm step, 100.5 rounds to 100 and 101.5
            // to 102.
            return Math.Round(value / step) * step;
        }

        private static readonly string[] Letters = "אבגדהוזחטיכלמנסעפצקרשת".Select(c => c.ToString()).ToArray();
        private static readonly int MaxLetterKeys = Letters.Length;
    }
}
