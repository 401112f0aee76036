using System;

namespace EvleDor.Core.SharedParams
{
    /// <summary>Definition of one Garvavel-owned project shared parameter.</summary>
    public sealed class CalvaraParamSpec
    {
        /// <summary>
        /// Lookup key for the sheet values and the adoption map.
        /// </summary>
        public string Name { get; set; } = "";
        public Guid Guid { get; set; }
        public CalvaraParamType Type { get; set; }
        public bool InstanceScope { get; set; }
        /// <summary>The parameter group name: "Garvavel AI — רשימות" by default.</summary>
        public string GroupNameHe { get; set; } = "Garvavel AI — רשימות";
    }
}
