using System.Collections.Generic;
using System.Linq;
using EvleDor.Core.Store;

namespace EvleDor.Core.Variants
{
    /// <summary>
    /// Formats design-variant dims for UI text. Variants are ALREADY stored rounded to the
    /// 1 cm step (VariantDerivation), so plain decimal is exact — no rounding happens here.
    /// </summary>
    public static class DimsFormatter
    {
        /// <summary>
        /// "1080×960" for a single variant; "א: 1080×960, ב: 960×1080" for several;
        /// "" when there are none / all are the "?" bucket.
        /// </summary>
        public static string Format(IReadOnlyList<Variant> variants)
        {
            // A null list is treated as empty, and the "?" bucket never appears in UI text.
            var real = (variants ?? new List<Variant>()).Where(v => v.Key != "?").ToList();
            if (real.Count == 0) return "";
            if (real.Count == 1) return FormatDims(real[0]);
            return string.Join(", ", real.Select(v => v.Key + ": " + FormatDims(v)));
        }

        /// <summary>
        /// "0.#" drops a trailing ".0", so 108.0 prints as "108" and 108.5 as "108.5"; values finer
        /// than one decimal are rounded by the format itself.
        /// </summary>
        private static string FormatDims(Variant v) => $"{v.WidthCm:0.#}×{v.HeightCm:0.#}";
    }
}
