using System;
using System.Collections.Generic;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Resolve
{
    /// <summary>
    /// §6.2 — lattice metadata per axis: direction (stricter/reference), canonical unit, conversion factors
    /// to canonical.
    /// Unconvertible unit → no canonical value; refusing the comparison is the caller's responsibility.
    /// </summary>
    public sealed class AxisTable
    {
        /// <summary>
        /// Axis names match case-insensitively, so "Thermal_U" and "thermal_u" address the same
        /// definition.
        /// </summary>
        private readonly Dictionary<string, AxisDefinition> _byAxis = new Dictionary<string, AxisDefinition>(StringComparer.OrdinalIgnoreCase);

        public AxisTable(IEnumerable<AxisDefinition> defs)
        {
            // A later definition for the same axis replaces an earlier one; duplicates never
            // throw.
            foreach (var d in defs) _byAxis[d.Axis] = d;
        }

        public static AxisTable Default()
        {
            return new AxisTable(new[]
            {
                new AxisDefinition {
                    // The empty-string key lets a value with no unit convert at factor 1, so a
                    // unitless number is read as already canonical.
                    Axis = "acoustic_rw", CanonicalUnit = "dB", StrictDirection = StrictDirection.HigherIsStricter,
                    Conversions = new Dictionary<string, double> { {"dB", 1.0}, {"", 1.0} }
                },
                new AxisDefinition {
                    Axis = "thermal_u", CanonicalUnit = "W/m2K", StrictDirection = StrictDirection.LowerIsStricter,
                    Conversions = new Dictionary<string, double> { {"W/m2K", 1.0}, {"", 1.0} }
                },
                new AxisDefinition {
                    Axis = "glazing_thickness", CanonicalUnit = "mm", StrictDirection = StrictDirection.HigherIsStricter,
                    Conversions = new Dictionary<string, double> { {"mm", 1.0}, {"מ\"מ", 1.0}, {"cm", 10.0}, {"ס\"מ", 10.0}, {"", 1.0} }
                },
                new AxisDefinition {
                    Axis = "frame_thickness_mm", CanonicalUnit = "mm", StrictDirection = StrictDirection.HigherIsStricter,
                    Conversions = new Dictionary<string, double> { {"mm", 1.0}, {"מ\"מ", 1.0}, {"cm", 10.0}, {"", 1.0} }
                },
                new AxisDefinition {
                    // Galvanization thickness — higher micron = thicker coating = more stringent.
                    Axis = "galvanization_micron", CanonicalUnit = "micron", StrictDirection = StrictDirection.HigherIsStricter,
                    Conversions = new Dictionary<string, double> { {"micron", 1.0}, {"מיקרון", 1.0}, {"", 1.0} }
                },
                new AxisDefinition {
                    Axis = "fire_rating", CanonicalUnit = "min", StrictDirection = StrictDirection.HigherIsStricter,
                    Conversions = new Dictionary<string, double> { {"min", 1.0}, {"minutes", 1.0}, {"דקות", 1.0}, {"", 1.0} }
                },
                new AxisDefinition {
                    // Railing height in cm. Accept mm/m/cm variants.
                    Axis = "railing_height", CanonicalUnit = "cm", StrictDirection = StrictDirection.HigherIsStricter,
                    Conversions = new Dictionary<string, double> { {"cm", 1.0}, {"ס\"מ", 1.0}, {"mm", 0.1}, {"m", 100.0}, {"מ'", 100.0}, {"", 1.0} }
                },
            });
        }

        /// <summary>
        /// Returns a new AxisTable starting from <see cref="Default"/> and overriding any axes supplied in
        /// <paramref name="overrideJson"/> (JSON array of <see cref="AxisDefinition"/>). Entries without an
        /// axis name are ignored. Null/whitespace override yields the defaults.
        /// </summary>
        public static AxisTable WithOverride(string overrideJson)
        {
            var table = Default();
            // A null, empty or whitespace override returns the defaults unchanged.
            if (string.IsNullOrWhiteSpace(overrideJson)) return table;
            try
            {
                // An override replaces the whole definition for its axis, including its conversion
                // table; it is not merged with the default entry.
                var overrides = MiniJson.Deserialize<List<AxisDefinition>>(overrideJson);
                if (overrides != null)
                    foreach (var d in overrides)
                        if (!string.IsNullOrWhiteSpace(d.Axis))
                            table._byAxis[d.Axis] = d;
            }
            catch { /* malformed override — fall through to defaults */ }
            // A parse failure keeps the defaults, so one bad override string never breaks
            // resolution.
            return table;
        }

        public AxisDefinition Get(string axis)
        {
            // A null axis name returns null instead of throwing from the dictionary lookup.
            return axis != null && _byAxis.TryGetValue(axis, out var d) ? d : null;
        }

        public bool IsMeasurable(string axis) => Get(axis) != null;

        /// <summary>
        /// Converts a value in <paramref name="unit"/> to canonical. Accepts aliasing: the src unit is
        /// matched against the axis's conversion table by both exact match and a normalised comparison
        /// (trim, ASCII superscript collapse, case-insensitive). Returns null if no conversion found —
        /// caller must refuse.
        /// </summary>
        public double? ToCanonical(string axis, double value, string unit)
        {
            // An unknown axis gives null, the same result as an unconvertible unit.
            var def = Get(axis);
            if (def == null) return null;
            var u = unit ?? "";
            // Lookups try the raw unit first, then the trimmed unit, then a normalised scan of
            // every key, so exact keys always win over aliases.
            if (def.Conversions.TryGetValue(u, out var factor)) return value * factor;
            // Normalisation path: trim + collapse non-printing variants.
            var trimmed = u.Trim();
            if (def.Conversions.TryGetValue(trimmed, out var factor2)) return value * factor2;
            // For example "W/m²K" normalises to "w/m2k", which matches the "W/m2K" key, so the
            // value converts at factor 1.0.
            var norm = NormaliseUnit(u);
            foreach (var kv in def.Conversions)
                if (NormaliseUnit(kv.Key) == norm) return value * kv.Value;
            return null;
        }

        internal static string NormaliseUnit(string unit)
        {
            // Whitespace-only units normalise to empty, so they match the empty-key factor.
            if (string.IsNullOrWhiteSpace(unit)) return "";
            var sb = new System.Text.StringBuilder(unit.Length);
            foreach (var c in unit)
            {
                // Dropping the dot means "W/m·K" and "W/m.K" collapse together, but they still
                // differ from "W/m2K" because the digit stays.
                if (char.IsWhiteSpace(c) || c == '·' || c == '.' || c == '*') continue;
                if (c == '²') { sb.Append('2'); continue; }
                if (c == '³') { sb.Append('3'); continue; }
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }
    }
}
