/*
 * Produces the display strings for a group's spec card, each falling back to the dash when there
 * is nothing to show. It covers dimensions through DimsFormatter, the total count, floors, facades
 * and the location field. The floor and facade rules match SheetTableValues, which writes "" where
 * this writes the dash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EvleDor.Core.Store;
using EvleDor.Core.Variants;

namespace EvleDor.Core.Sheets
{
    /// <summary>Single source of the spec-card values (dimensions, count, floor, facade, location); each
    /// falls back to <see cref="Dash"/> when there is nothing to show.</summary>
    public static class SpecCardValues
    {
        public const string Dash = "—";

        public static string Dims(ScheduleItem item)
        {
            // A null item or null variant list is formatted as an empty list, and a null or empty
            // result becomes the dash.
            var result = DimsFormatter.Format(item?.Variants ?? new List<Variant>());
            return string.IsNullOrEmpty(result) ? Dash : result;
        }

        public static string Count(ScheduleItem item)
        {
            // Counts of "?" variants are left out, so a group whose only instances lack dimensions
            // shows the dash; a total of zero or less also shows it.
            int n = (item?.Variants ?? new List<Variant>()).Where(v => v.Key != "?").Sum(v => v.Count);
            return n > 0 ? n.ToString(CultureInfo.InvariantCulture) : Dash;
        }

        public static string Floor(ScheduleItem item)
        {
            var levels = (item?.Variants ?? new List<Variant>())
                .SelectMany(v => v.Levels ?? new List<string>())
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(l => l, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return levels.Count > 0 ? string.Join(", ", levels) : Dash;
        }

        public static string Facade(ScheduleItem item)
        {
            var dirs = (item?.Variants ?? new List<Variant>())
                .SelectMany(v => v.Facades ?? new List<string>())
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Distinct(StringComparer.Ordinal)
                .Select(HebrewFacade)
                .ToList();
            return dirs.Count > 0 ? string.Join("/", dirs) : Dash;
        }

        public static string Location(ScheduleItem item)
            => item?.SpecFields != null && item.SpecFields.TryGetValue("location", out var v)
                && !string.IsNullOrWhiteSpace(v) ? v : Dash;

        private static string HebrewFacade(string f) => f == "N" ? "צ" : f == "S" ? "ד" : f == "E" ? "מז" : f == "W" ? "מע" : f;
    }
}
