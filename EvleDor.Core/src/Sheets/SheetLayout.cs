namespace EvleDor.Core.Sheets
{
    /// <summary>
    /// Fixed sheet geometry and placement rules, in paper feet and fractions of the sheet.
    /// </summary>
    public static class SheetLayout
    {
        /// <summary>
        /// Must stay in ascending order; the grow loop returns the first fitting step, which is the
        /// smallest only in this order.
        /// </summary>
        public static readonly int[] ScaleLadder = { 50, 75, 100, 150, 200 };

        public const string TitleBlockFamilyName = "EvleDorTitleBlock";

        // Placement fractions per view kind.
        public const double ElevationX = 0.42, ElevationY = 0.66;
        public const double PlanX = 0.42, PlanY = 0.40;
        public const double SectionX = 0.76, SectionY = 0.66;

        /// <summary>Fraction of the viewport height at which the table's top is placed.</summary>
        public const double TableTopFractionY = 0.30;

        /// <summary>Gap kept between a caption and the table's top edge, in feet (8 mm).</summary>
        public const double CaptionTableClearanceFeet = 0.026246719160104987; // 8 mm

        /// <summary>Maximum width of a curtain-wall elevation crop, as a fraction of the block interior.</summary>
        public const double CwElevationMaxWidthFraction = 0.86;

        /// <summary>Maximum height of a curtain-wall elevation crop, as a fraction of the block interior.</summary>
        public const double CwElevationMaxHeightFraction = 0.58;

        /// <summary>Keeps <paramref name="currentScale"/> when a <paramref name="cropWidthFeet"/> x
        /// <paramref name="cropHeightFeet"/> crop already fits within <paramref name="maxPaperWidthFeet"/> x
        /// <paramref name="maxPaperHeightFeet"/> at that scale; otherwise picks the smallest scale in
        /// <see cref="ScaleLadder"/> strictly greater than the current one that fits, and if none fits, the
        /// largest ladder value when it is greater than the current scale. Never returns a smaller scale.
        /// Invalid input returns the current scale unchanged. Pure arithmetic.</summary>
        public static int ChooseScaleToFit(double cropWidthFeet, double cropHeightFeet,
            int currentScale, double maxPaperWidthFeet, double maxPaperHeightFeet)
        {
            // Paper size equals model size divided by scale; for example a 30 ft crop at 1:100
            // takes 0.3 ft of paper.
            bool Fits(int s) => cropWidthFeet / s <= maxPaperWidthFeet
                && cropHeightFeet / s <= maxPaperHeightFeet;

            // A non-positive scale or paper limit would make the fit test meaningless, so the
            // input is handed back as is.
            if (currentScale <= 0 || maxPaperWidthFeet <= 0 || maxPaperHeightFeet <= 0)
            {
                return currentScale;
            }
            if (Fits(currentScale))
            {
                return currentScale;
            }
            // Grow path: the smallest ladder step strictly greater than current that fits.
            foreach (int s in ScaleLadder)
            {
                if (s <= currentScale) continue;
                if (Fits(s)) return s;
            }
            // Nothing fits: use 1:200 as the closest fit, but only if it still grows the scale; a
            // current scale above 200 is kept.
            int largestStep = ScaleLadder[ScaleLadder.Length - 1];
            return largestStep > currentScale ? largestStep : currentScale;
        }

        /// <summary>Decides where a view caption sits on the sheet, in paper coordinates, relative to its
        /// cropped view: directly below the crop when there is room above the table (plus
        /// <see cref="CaptionTableClearanceFeet"/>), otherwise above the crop.
        ///  - <paramref name="cropCenterY"/>/<paramref name="halfCropHeightFeet"/>: the crop's vertical extent.
        ///  - <paramref name="belowGapFeet"/>: the gap between the crop and the caption.
        ///  - <paramref name="tableTopFeet"/>: the table's top edge.
        ///  - <paramref name="placedAbove"/>: out — true when the caption was placed above the crop.
        /// Returns the caption's Y in paper feet.</summary>
        public static double CaptionYFor(double cropCenterY, double halfCropHeightFeet, double belowGapFeet,
            double tableTopFeet, out bool placedAbove)
        {
            // Caption Y under the crop; paper Y grows upward, so below means subtracting the half
            // height and gap.
            double candidateBelow = cropCenterY - halfCropHeightFeet - belowGapFeet;
            // Example: centre 0.5, half height 0.2, gap 0.02 gives 0.28; with the table top at
            // 0.27 this is under 0.27 plus about 0.026, so the caption moves up to 0.72.
            if (candidateBelow < tableTopFeet + CaptionTableClearanceFeet)
            {
                // Not enough room between the crop's bottom and the table's top: place above the crop instead.
                placedAbove = true;
                return cropCenterY + halfCropHeightFeet + belowGapFeet;
            }
            placedAbove = false;
            return candidateBelow;
        }
    }
}
