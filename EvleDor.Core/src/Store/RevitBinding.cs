using System.Collections.Generic;

namespace EvleDor.Core.Store
{
    /// <summary>
    /// How catalog state is tied to native Revit element(s). Identity is the FAMILY AND TYPE
    /// NAME STRINGS; the Revit type element id and any explicit instance ids are only caches,
    /// re-resolved by name, never a business identity.
    /// </summary>
    public sealed class RevitBinding
    {
        /// <summary>
        /// These name strings, not the ids below, are the identity a binding is re-resolved by.
        /// </summary>
        public string FamilyName { get; set; } = "";
        /// <summary>
        /// Compared as strings, so renaming the type in Revit breaks the binding.
        /// </summary>
        public string TypeName { get; set; } = "";
        /// <summary>
        /// The Revit TYPE ELEMENT ID, so a live Revit selection callback
        /// can passively rebind. 0 = unknown/stale (re-checked by name).
        /// </summary>
        public long RevitTypeId { get; set; }
        /// <summary>
        /// Instances tagged one by one. A cache, never a business identity.
        /// </summary>
        public List<long> ExplicitInstanceIds { get; set; }
    }
}
