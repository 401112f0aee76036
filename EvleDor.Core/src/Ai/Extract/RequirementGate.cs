/*
 * Filters extracted requirements and removes duplicates. Check runs one RequirementLite through
 * ordered rules and returns null to accept it or one of the reason constants to reject it:
 * standard citations first, then qualitative axes, value presence, context cues, and last unit
 * conversion and range through the AxisTable. LineAround supplies extra context from the source
 * text for the cue checks. SameFinding decides whether two banked requirements are the same
 * finding, using document hash, axis, exact values and snippet containment.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using EvleDor.Core.Ai.Resolve;

namespace EvleDor.Core.Ai.Extract
{
    public static class RequirementGate
    {
        /// <summary>
        /// These reason codes are Check's only non-null results; null means the requirement passes.
        /// </summary>
        public const string NoValue = "noValue";
        public const string BadUnit = "badUnit";
        public const string OutOfRange = "outOfRange";
        public const string NoStandard = "noStandard";
        public const string CountOnly = "countOnly";
        public const string NotThickness = "notThickness";

        /// <summary>
        /// Only these two axes need a thickness cue in the surrounding text.
        /// </summary>
        static readonly HashSet<string> ThicknessAxes =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "frame_thickness_mm", "glazing_thickness",
            };

        /// <summary>
        /// Besides the word alternatives, it matches numeric layer forms such as "6+6" or "4/16".
        /// </summary>
        static readonly Regex ThicknessCue = new Regex(
            "עובי|דופן|thick|\\d\\s*\\+|\\d\\s*/\\s*\\d",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Bounds are inclusive and in the axis's canonical unit after ToCanonical. A measurable
        /// axis missing from this table still has to convert, but it has no range limit.
        /// </summary>
        static readonly Dictionary<string, (double Lo, double Hi)> Ranges =
            new Dictionary<string, (double, double)>(StringComparer.OrdinalIgnoreCase)
            {
                ["acoustic_rw"]         = (20, 75),
                ["thermal_u"]           = (0.1, 7.0),
                ["glazing_thickness"]   = (3, 80),
                ["frame_thickness_mm"]  = (0.5, 120),
                ["galvanization_micron"]= (20, 300),
                ["fire_rating"]         = (15, 240),
                ["railing_height"]      = (60, 200),
            };

        // ISO / EN / ת"י / תקן / NFPA / UL / IEC / ASTM / BS / DIN / ANSI reference.
        static readonly Regex StandardCitation = new Regex(
            "ת[\"״']?י\\s*\\d|תקן\\s*(ישראלי|מס|\\d)|\\b(ISO|EN|DIN|ASTM|BS|NFPA|UL|IEC|ANSI)\\s*-?\\s*\\d",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Check applies this to the snippet on every measurable axis, not only the thickness axes,
        /// and returns NotThickness on a match.
        /// </summary>
        static readonly Regex DiameterCue = new Regex(
            "קוטר|קטר|diameter|Ø",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Consulted only for non-measurable axes, where a bare count is not treated as a
        /// requirement value.
        /// </summary>
        static readonly HashSet<string> CountUnits = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "unit","units","item","items","pcs","piece","pieces","categories","category",
            "products","יחידה","יחידות","יח'","יח","פריטים","קטגוריות","חומרים","מוצרים"
        };

        public static string Check(RequirementLite r, AxisTable axes, string sourceText = null)
        {
            // A null axis becomes "", which then goes through the IsMeasurable path.
            var axis = (r.Axis ?? "").Trim();
            if (string.Equals(axis, "standard_ref", StringComparison.OrdinalIgnoreCase))
            {
                // A standard_ref with no value passes; one with a value must cite a standard in
                // its own snippet, for example "ISO 717", or it gets NoStandard.
                if (r.Value == null) return null;
                return StandardCitation.IsMatch(r.RawSnippet ?? "") ? null : NoStandard;
            }
            if (!axes.IsMeasurable(axis))
            {
                // Example: Value 3 with Unit "items" gives CountOnly; the same value with no unit
                // passes.
                return (r.Value != null && CountUnits.Contains((r.Unit ?? "").Trim()))
                    ? CountOnly : null;
            }
            // A disjunction without a single value passes if it lists at least one alternative;
            // one that carries a Value goes on to the normal checks.
            if (r.ValueKind == RequirementValueKind.Disjunction && r.Value == null)
                return r.Disjuncts != null && r.Disjuncts.Count > 0 ? null : NoValue;
            if (r.ValueKind == RequirementValueKind.CrossReference) return null;
            if (r.Value == null) return NoValue;

            // With no source text, or a snippet not found in it, LineAround returns "", so the cue
            // is looked for in the snippet alone.
            var lineCtx = r.RawSnippet + "\n" + LineAround(sourceText, r.RawSnippet);
            if (ThicknessAxes.Contains(axis) && !ThicknessCue.IsMatch(lineCtx)) return NotThickness;
            if (DiameterCue.IsMatch(r.RawSnippet ?? "")) return NotThickness;

            // Example: acoustic_rw with Value 40 and ValueHigh 80 passes on 40, then fails on 80
            // because it is above 75, giving OutOfRange.
            var verdict = InRange(axis, r.Value.Value, r.Unit, axes);
            if (verdict == null && r.ValueHigh != null) return InRange(axis, r.ValueHigh.Value, r.Unit, axes);
            return verdict;
        }

        // The sentence(s) around the value in the source text, for cue checks that
        // need context the model's raw_snippet didn't include.
        static string LineAround(string text, string snippet)
        {
            var needle = (snippet ?? "").Trim();
            if (string.IsNullOrEmpty(text) || needle.Length == 0) return "";
            // Only the first ordinal occurrence of the snippet is used as the anchor.
            var at = text.IndexOf(needle, StringComparison.Ordinal);
            if (at < 0) return "";
            var start = text.LastIndexOf('\n', at) + 1;
            var end = text.IndexOf('\n', at + needle.Length);
            if (end < 0) end = text.Length;
            // The window is clipped to the snippet's own line and to 160 characters on each side.
            // Example: snippet at 500 with length 10 on a line spanning 300 to 700 gives 340 to
            // 670.
            start = Math.Max(start, at - 160);
            end = Math.Min(end, at + needle.Length + 160);
            return text.Substring(start, end - start);
        }

        static string InRange(string axis, double value, string unit, AxisTable axes)
        {
            // A unit that cannot be converted is rejected as BadUnit before any range is looked
            // up.
            var c = axes.ToCanonical(axis, value, unit);
            if (c == null) return BadUnit;
            if (Ranges.TryGetValue(axis, out var r) && (c < r.Lo || c > r.Hi)) return OutOfRange;
            return null;
        }

        // Family-deterministic dedup after the LLM has spoken. SID: the same
        // requirement says the same thing regardless of phrasing.
        public static bool SameFinding(Requirement a, Requirement b) =>
            SameFinding(a, b, null);

        /// <summary>
        /// Aware version. With an axis table, any two qualitative (non-measurable)
        /// axes match by axis alone — so the model's normalize-across-runs variance
        /// (fire_rating vs fire_resistance) can't produce two cards for one finding.
        /// </summary>
        public static bool SameFinding(Requirement a, Requirement b, AxisTable axes)
        {
            // Requirements from different documents never match; two requirements that both lack
            // an anchor hash compare equal here.
            if (!string.Equals(a.Anchor?.DocHash, b.Anchor?.DocHash, StringComparison.Ordinal))
                return false;
            var axisMatch = string.Equals(a.Axis, b.Axis, StringComparison.OrdinalIgnoreCase);
            // Two qualitative axes with different names count as the same axis, except when either
            // one is standard_ref.
            if (!axisMatch && axes != null
                && !axes.IsMeasurable(a.Axis) && !axes.IsMeasurable(b.Axis)
                && !string.Equals(a.Axis, "standard_ref", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(b.Axis, "standard_ref", StringComparison.OrdinalIgnoreCase))
            {
                axisMatch = true;
            }
            if (!axisMatch) return false;
            // Nullable values are compared exactly, so 2.0 and 2.0000001 differ, while null
            // matches null.
            if (a.Value != b.Value || a.ValueHigh != b.ValueHigh) return false;
            var sa = AnchorVerifier.Normalize(a.RawSnippet);
            var sb = AnchorVerifier.Normalize(b.RawSnippet);
            // An empty normalized snippet never matches, because an empty string would otherwise
            // be found inside every other snippet.
            if (sa.Length == 0 || sb.Length == 0) return false;
            // Matches when either normalized snippet contains the other, so a shorter quote of the
            // same sentence merges with the longer one.
            return sa.IndexOf(sb, StringComparison.Ordinal) >= 0 ||
                   sb.IndexOf(sa, StringComparison.Ordinal) >= 0;
        }
    }
}
