/*
 * Describes which items a requirement applies to. An empty string, an empty or null list, or a
 * null flag each leaves its criterion unconstrained, the same convention PredicateEvaluator
 * applies item by item.
 */
using System.Collections.Generic;

namespace EvleDor.Core.Ai.Scope
{
    /// <summary>
    /// תנאי שפה-ניטרלי שמגדיר לאילו פריטים חלה דרישה.
    /// </summary>
    public sealed class ScopePredicate
    {
        public string Category { get; set; } = "";
        public string RoomFunction { get; set; } = "";
        public string FacadeOrientation { get; set; } = "";
        public List<string> Floors { get; set; } = new List<string>();
        public bool? IsMamad { get; set; }
        public bool? IsEntrance { get; set; }
        public bool? IsWetRoom { get; set; }
        public string Adjacency { get; set; } = "";
        public string Custom { get; set; } = "";

        /// <summary>
        /// Returns true only when no criterion is set, meaning the requirement covers every item. A
        /// Floors list set to null counts as empty.
        /// </summary>
        public bool IsBlanket()
        {
            return string.IsNullOrEmpty(Category)
                && string.IsNullOrEmpty(RoomFunction)
                && string.IsNullOrEmpty(FacadeOrientation)
                && (Floors == null || Floors.Count == 0)
                && IsMamad == null
                && IsEntrance == null
                && IsWetRoom == null
                && string.IsNullOrEmpty(Adjacency)
                && string.IsNullOrEmpty(Custom);
        }
    }
}
