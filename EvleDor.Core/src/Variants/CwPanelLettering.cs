using System.Collections.Generic;
using System.Linq;
using EvleDor.Core.Store;

namespace EvleDor.Core.Variants
{
    /// <summary>
    /// CW-* — per-PANEL lettering.
    ///
    /// A panel letter identifies a DISTINCT PANEL DESIGN. Two panels with the same
    /// width/height are the SAME design, so they get the SAME letter. We derive
    /// it from DIMENSION VARIANTS, which collapse equal-(W,H) panels into one
    /// variant — so using variant keys gives a dimension-safe letter for free:
    /// identical dims share a variant and therefore share a letter.
    /// </summary>
    public static class CwPanelLettering
    {
        /// <summary>
        /// Map each instance id to its panel-design key. Pure — no Revit API.
        /// Takes <paramref name="variants"/> as an explicit argument; never reads a store.
        /// </summary>
        public static Dictionary<long, string> LetterByInstance(IReadOnlyList<Variant> variants)
        {
            var map = new Dictionary<long, string>();
            if (variants == null) return map;
            // The "?" bucket is excluded here, so undimensioned instances never receive a panel
            // letter and stay absent from the map.
            var real = variants.Where(v => v.Key != "?" && v.InstanceIds.Count > 0).ToList();
            // With fewer than two real variants every panel shares one design, so an empty map
            // means "no lettering" rather than a single letter.
            if (real.Count < 2) return map; // a single-dim group has no design variants
            foreach (var v in real)
                foreach (var id in v.InstanceIds)
                    map[id] = v.Key;
            return map;
        }
    }
}
