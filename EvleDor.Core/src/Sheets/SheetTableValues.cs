/*
 * Turns one schedule group into the complete set of sheet title-block parameter writes. Compute
 * sorts the variants into two dimension slots and an overflow line, gathers floors and facades
 * from every variant, and copies the eight spec fields unless the field set excludes them. It then
 * adds the scale label and discipline letter. Every parameter always gets an entry, "" included,
 * so a rerun overwrites whatever an earlier write left.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EvleDor.Core.Fields;
using EvleDor.Core.SharedParams;
using EvleDor.Core.Store;

namespace EvleDor.Core.Sheets
{
    /// <summary>Single source of the sheet table values written to the owned CalvaraSheetParamCatalog sheet
    /// params. <see cref="Compute"/> returns the writes: key = param NAME (<see cref="CalvaraParamSpec.Name"/>),
    /// value = what to store (may be ""). The eight cell params are also registered with
    /// <see cref="SheetSyncDecision.SyncableParamToFieldKey"/>, so a user edit on the sheet can be adopted
    /// back into the group.</summary>
    public static class SheetTableValues
    {
        public sealed class Result
        {
            public Dictionary<string, string> Values { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public static Result Compute(ScheduleItem item, FieldSetDefinition fs)
        {
            var r = new Result();
            // A null item becomes an empty one, so every value comes out empty. A null field set
            // means no exclusions, an empty scale label and an empty discipline letter.
            item = item ?? new ScheduleItem();
            // Exclusion keys match case-insensitively, so "Notes" in SheetExcludedKeys also blanks
            // the "notes" field.
            var excluded = new HashSet<string>(fs?.SheetExcludedKeys ?? new List<string>(), StringComparer.OrdinalIgnoreCase);

            // ---- schedule variants → slots A / C / More ----
            var variants = (item.Variants ?? new List<Variant>())
                .Where(v => v.Key != "?")
                .OrderBy(v => v.Key, StringComparer.Ordinal)
                .ToList();
            // Variants keyed "?" never take a slot. Example: keys "B", "?", "A", "D" order as A,
            // B, D, so A fills slot A, B fills slot C, and D goes to the More line.
            Variant a = variants.Count >= 1 ? variants[0] : null;
            Variant c = variants.Count >= 2 ? variants[1] : null;
            List<Variant> more = variants.Skip(2).ToList();
            // Only the first "?" variant is used, and FormatMore prints its count only when
            // positive, never its dimensions.
            Variant missing = (item.Variants ?? new List<Variant>()).FirstOrDefault(v => v.Key == "?");

            r.Values[CalvaraSheetParamCatalog.DimsA.Name] = a != null ? SlotDims(a) : "";
            r.Values[CalvaraSheetParamCatalog.CountA.Name] = a != null ? SlotCount(a) : "";
            r.Values[CalvaraSheetParamCatalog.DimsC.Name] = c != null ? SlotDims(c) : "";
            r.Values[CalvaraSheetParamCatalog.CountC.Name] = c != null ? SlotCount(c) : "";
            r.Values[CalvaraSheetParamCatalog.DimsMore.Name] = FormatMore(more, missing);
            r.Values[CalvaraSheetParamCatalog.Floor.Name] = Floor(item);
            r.Values[CalvaraSheetParamCatalog.Facade.Name] = Facade(item);
            r.Values[CalvaraSheetParamCatalog.Description.Name] = Field(item, excluded, "description");
            r.Values[CalvaraSheetParamCatalog.Location.Name] = Field(item, excluded, "location");
            r.Values[CalvaraSheetParamCatalog.Leaf.Name] = Field(item, excluded, "leaf");
            r.Values[CalvaraSheetParamCatalog.Glazing.Name] = Field(item, excluded, "glazing");
            r.Values[CalvaraSheetParamCatalog.Hardware.Name] = Field(item, excluded, "hardware");
            r.Values[CalvaraSheetParamCatalog.Frame.Name] = Field(item, excluded, "frame");
            r.Values[CalvaraSheetParamCatalog.Finish.Name] = Field(item, excluded, "finish");
            r.Values[CalvaraSheetParamCatalog.Notes.Name] = Field(item, excluded, "notes");
            r.Values[CalvaraSheetParamCatalog.Scale.Name] = ScaleLabel(fs);
            r.Values[CalvaraSheetParamCatalog.DisciplineLetter.Name] = fs?.NumberPrefix ?? "";
            return r;
        }

        /// <summary>
        /// Width and height print with at most one decimal in invariant culture, e.g. 90 by 210.5
        /// cm gives "90×210.5".
        /// </summary>
        private static string SlotDims(Variant v)
            => v.WidthCm.ToString("0.#", CultureInfo.InvariantCulture) + "×" + v.HeightCm.ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>
        /// A zero or negative count leaves the cell empty rather than printing 0.
        /// </summary>
        private static string SlotCount(Variant v)
            => v.Count > 0 ? v.Count.ToString(CultureInfo.InvariantCulture) : "";

        private static string FormatMore(List<Variant> more, Variant missing)
        {
            var parts = new List<string>();
            if (more != null)
            {
                // Each overflow variant reads "Key: W×H", followed by its count and unit suffix
                // only when the count is positive.
                parts.AddRange(more.Select(v => v.Key + ": " + SlotDims(v) + (v.Count > 0 ? " — " + v.Count.ToString(CultureInfo.InvariantCulture) + " יח'" : "")));
            }
            if (missing != null && missing.Count > 0)
            {
                parts.Add("חסרות מידות — " + missing.Count.ToString(CultureInfo.InvariantCulture) + " יח'");
            }
            return parts.Count > 0 ? string.Join(" · ", parts) : "";
        }

        private static string Floor(ScheduleItem item)
        {
            // Levels come from every variant, the "?" one included. Duplicates are dropped
            // case-insensitively, keeping the first spelling seen, and the rest are sorted, so
            // "L2", "l2", "L1" gives "L1, L2".
            var levels = (item.Variants ?? new List<Variant>())
                .SelectMany(v => v.Levels ?? new List<string>())
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(l => l, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return levels.Count > 0 ? string.Join(", ", levels) : "";
        }

        private static string Facade(ScheduleItem item)
        {
            // Facade codes are de-duplicated by exact case before mapping and keep first-seen
            // order, unlike Floor, which sorts.
            var dirs = (item.Variants ?? new List<Variant>())
                .SelectMany(v => v.Facades ?? new List<string>())
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Distinct(StringComparer.Ordinal)
                .Select(HebrewFacade)
                .ToList();
            return dirs.Count > 0 ? string.Join("/", dirs) : "";
        }

        /// <summary>
        /// Maps the uppercase compass letters N, S, E and W to fixed labels; any other code,
        /// lowercase included, passes through unchanged.
        /// </summary>
        private static string HebrewFacade(string f)
            => f == "N" ? "צ" : f == "S" ? "ד" : f == "E" ? "מז" : f == "W" ? "מע" : f;

        private static string Field(ScheduleItem item, HashSet<string> excluded, string key)
        {
            if (excluded.Contains(key))
            {
                return "";
            }
            return item.SpecFields != null && item.SpecFields.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : "";
        }

        /// <summary>The scale label "1 : N" from the field set's default scale; "" when there is no field set
        /// or no positive scale.</summary>
        private static string ScaleLabel(FieldSetDefinition fs)
        {
            if (fs == null)
            {
                return "";
            }
            // Math.Round uses banker's rounding, so a denominator of 100.4 gives "1 : 100", while
            // 0.5 rounds to 0 and gives "".
            int scale = (int)Math.Round(fs.DefaultScaleDenominator);
            return scale > 0 ? "1 : " + scale.ToString(CultureInfo.InvariantCulture) : "";
        }
    }
}
