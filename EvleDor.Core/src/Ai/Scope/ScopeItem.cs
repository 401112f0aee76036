using System.Collections.Generic;

namespace EvleDor.Core.Ai.Scope
{
    /// <summary>
    /// פריט במודל שמולו נבדקת דרישת scope.
    /// </summary>
    public sealed class ScopeItem
    {
        public string StableId { get; set; } = "";
        public string Category { get; set; } = "";
        public List<string> Levels { get; set; } = new List<string>();
        public List<string> CustomTags { get; set; } = new List<string>();

        /// <summary>null אם הפרויקט לא מודל חדרים — "לא ידוע" אינו אמור להיראות כ-"לא".</summary>
        public string? RoomFunction { get; set; }

        public string? Facade { get; set; }

        public bool IsMamad { get; set; }

        public bool IsEntrance { get; set; }
        public bool IsWetRoom { get; set; }
        public string? Adjacency { get; set; }
    }
}
