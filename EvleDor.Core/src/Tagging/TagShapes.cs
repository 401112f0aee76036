using EvleDor.Core.Fields;

namespace EvleDor.Core.Tagging
{
    /// <summary>
    /// The tag SHAPE is a property of the custom TAG FAMILY: the family
    /// <c>EvleDorTag</c> has one TYPE per shape outline. Windows (old+new aluminum)
    /// are CIRCLED, metal frames are HEXAGONS.
    /// </summary>
    public static class TagShapes
    {
        /// <summary>Tag family natural key — loadable by name.</summary>
        public const string FamilyName = "EvleDorTag";

        /// <summary>The circle TYPE name (windows: old+new aluminum).</summary>
        public const string CircleTypeName = "עיגול";
        /// <summary>The hexagon TYPE name (metal frames).</summary>
        public const string HexagonTypeName = "משושה";

        /// <summary>Spec card family natural key — loadable by name.</summary>
        public const string SpecCardFamilyName = "EvleDorSpecCard";

        /// <summary>
        /// The shape TYPE name for a discipline: windows (old+new aluminum) stay
        /// CIRCLED, metal frames are HEXAGONS.
        /// </summary>
        public static string ShapeTypeNameFor(Discipline discipline)
            => discipline == Discipline.Metalwork ? "משושה" : "עיגול";
    }
}
