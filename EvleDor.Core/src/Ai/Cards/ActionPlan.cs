using System.Collections.Generic;

namespace EvleDor.Core.Ai.Cards
{
    /// <summary>תוכנית-פעולה: הפעולה והקבצים שלה לפני אישור המשתמש.</summary>
    public sealed class ActionPlan
    {
        /// <summary>מזהה-הפעולה.</summary>
        public string ActionId { get; set; } = "";
        /// <summary>כמות-הקבצים; null כשאינה ידועה.</summary>
        public int? FileCount { get; set; }
        /// <summary>מספר השימושים המתוכננים.</summary>
        public int PlannedUses { get; set; }
        /// <summary>מספר השימושים אינו ידוע.</summary>
        public bool UsesUnknown { get; set; }
        /// <summary>נתיבי הקבצים.</summary>
        public List<string> Paths { get; set; } = new List<string>();
        /// <summary>שמות-הקבצים להצגה בכרטיס-האישור.</summary>
        public List<string> FileNames { get; set; } = new List<string>();
        /// <summary>הערות בעברית; ריק — אין הערות.</summary>
        public List<string> NotesHe { get; set; } = new List<string>();
        /// <summary>אין מה לתקן.</summary>
        public bool NothingToFix { get; set; }
        /// <summary>הקבצים כבר מתוקנים.</summary>
        public bool AlreadyFixed { get; set; }
        /// <summary>הסריקה המקדימה נכשלה.</summary>
        public bool ScanFailed { get; set; }
    }
}
