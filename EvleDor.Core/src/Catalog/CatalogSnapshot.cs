using System.Collections.Generic;

namespace EvleDor.Core.Catalog
{
    /// <summary>
    /// The model elements seen by the last scan, grouped by Revit type.
    /// </summary>
    public sealed class CatalogSnapshot
    {
        public List<CatalogEntry> Entries { get; set; } = new List<CatalogEntry>();
    }

    /// <summary>
    /// One Revit type in a snapshot with the instances placed from it.
    /// </summary>
    public sealed class CatalogEntry
    {
        public long RevitTypeId { get; set; }
        public List<CatalogInstance> Instances { get; set; } = new List<CatalogInstance>();
    }

    /// <summary>
    /// One placed instance with its measured size; zero width or height means the size could not
    /// be read.
    /// </summary>
    public sealed class CatalogInstance
    {
        public long ElementId { get; set; }
        public double WidthCm { get; set; }
        public double HeightCm { get; set; }
        public string Level { get; set; } = "";
        public string FacadeGuess { get; set; } = "";
    }
}
