using System;
using System.Collections.Generic;

namespace EvleDor.Core.Store
{
    /// <summary>One committed parameter write: which target, which parameter, what value.</summary>
    public sealed class CommitChange
    {
        /// <summary>
        /// Stable type id of the target; for an instance target this still names its type.
        /// </summary>
        public string ElementTypeStableId { get; set; } = "";
        public CommitTargetScope TargetScope { get; set; }
        public string Parameter { get; set; } = "";
        public string NewValue { get; set; } = "";
        /// <summary>Provenance key (VistaTagParamMapper.BuildProvenanceKey) when the target is an
        /// instance inside a generic-family panel whose wrapper type was stamped. Lets rollback
        /// re-find the member after the runtime nested-family proxy id has changed.
        /// Type-targets don't need this and leave it null.</summary>
        public string ProvenanceKey { get; set; }
    }

    /// <summary>
    /// A target the commit declined to write, with the reason and, for ownership conflicts, the
    /// owner.
    /// </summary>
    public sealed class CommitSkip
    {
        public string ElementTypeStableId { get; set; } = "";
        public SkipReason Reason { get; set; }
        /// <summary>For <see cref="SkipReason.OwnedByAnother"/>: who owns it.
        /// Null for the other skip reasons. Surfaced on the published entry so the panel
        /// status strip can name the owner ("מבעלות [שם]") without re-reading Revit.</summary>
        public string OwnerName { get; set; }
        public string Parameter { get; set; } = "";
    }

    /// <summary>
    /// A value the commit is ABOUT to overwrite, captured by the same apply routine that tries the
    /// write, BEFORE calling Set (so a write that throws mid-symbol still reports what it overwrote).
    /// The panel resolves these to readable labels (variant index → letter + panel-type name) to
    /// build its "↺ (X instances)" mini-panel line, and snapshots the target's
    /// element ids for the message-click → select-those-instances nav.
    /// </summary>
    public sealed class CommitBeforeValue
    {
        public string ElementTypeStableId { get; set; } = "";
        public CommitTargetScope TargetScope { get; set; }
        /// <summary>The instance overwritten when <see cref="TargetScope"/> is Instance; null for type targets.</summary>
        public long? InstanceElementId { get; set; }
        public string Parameter { get; set; } = "";
        /// <summary>The stored value BEFORE the write. Null = the param had no value.</summary>
        public string OldValue { get; set; }
    }

    /// <summary>
    /// Skipped and BeforeValues may be non-empty even when Succeeded is false, because
    /// before-values are captured ahead of each Set.
    /// </summary>
    public sealed class CommitLogEntry
    {
        public string Id { get; set; } = "";
        public DateTimeOffset At { get; set; }
        public string Label { get; set; } = "";
        public bool Succeeded { get; set; }
        public List<string> CommittedElementTypeStableIds { get; set; } = new List<string>();
        public List<CommitSkip> Skipped { get; set; } = new List<CommitSkip>();
        public List<CommitBeforeValue> BeforeValues { get; set; } = new List<CommitBeforeValue>();
        /// <summary>
        /// Null on success.
        /// </summary>
        public string FailureReason { get; set; }
    }
}
