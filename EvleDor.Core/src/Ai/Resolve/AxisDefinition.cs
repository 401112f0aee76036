/*
 * Plain settable data for one axis: its axis key, canonical unit, a map from unit name to a
 * number, and its strict direction.
 */
using System.Collections.Generic;

using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Resolve
{
    public sealed class AxisDefinition
    {
        public string Axis { get; set; } = "";
        public string CanonicalUnit { get; set; } = "";
        public Dictionary<string, double> Conversions { get; set; } = new Dictionary<string, double>();
        public StrictDirection StrictDirection { get; set; }
    }
}
