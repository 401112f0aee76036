using System;
using System.Globalization;

namespace EvleDor.Core.Sheets
{
    /// <summary>Builds and compares the orientation stamp recorded for a generated view: the algorithm
    /// version, the view kind and the view's outward direction rounded to three decimals.</summary>
    public static class ViewOrientationStamp
    {
        /// <summary>
        /// Part of every stamp; changing it makes all recorded stamps fail to match.
        /// </summary>
        public const string AlgoVersion = "A2";
        private const int Decimals = 3;

        /// <summary>
        /// Example: kind "Elevation" with direction (0.70710, -0.70710, 0) gives
        /// "A2|Elevation|0.707,-0.707,0".
        /// </summary>
        public static string Build(string kindKey, double outwardX, double outwardY, double outwardZ)
        {
            var direction = Quantize(outwardX) + "," + Quantize(outwardY) + "," + Quantize(outwardZ);
            return AlgoVersion + "|" + kindKey + "|" + direction;
        }

        /// <summary>
        /// Null and empty are the same, so an unrecorded stamp matches an empty computed one.
        /// </summary>
        public static bool Matches(string recorded, string computed)
            => string.Equals(recorded ?? "", computed ?? "", StringComparison.Ordinal);

        public static bool IsMissing(string recorded)
            => string.IsNullOrEmpty(recorded);

        private static string Quantize(double v)
        {
            // Rounding to three decimals hides tiny floating drift between runs, so the same
            // direction yields the same stamp.
            double rounded = Math.Round(v, Decimals, MidpointRounding.AwayFromZero);
            if (rounded == 0d)
            {
                // Folds negative zero into zero so the text never reads "-0".
                rounded = 0d;
            }
            return rounded.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
