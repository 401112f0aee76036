namespace EvleDor.Core.Curation
{
    /// <summary>Opening size override (CM) for one drawn instance.</summary>
    public readonly struct DimOverride
    {
        /// <summary>
        /// Width and height are in centimetres. The values are stored as given, with no range
        /// check.
        /// </summary>
        public readonly double WidthCm;
        public readonly double HeightCm;
        public DimOverride(double widthCm, double heightCm) { WidthCm = widthCm; HeightCm = heightCm; }
    }
}
