/*
 * Holds the whole persisted store for one project: field sets, schedule items, per-discipline
 * numbering, the last catalog snapshot, commits, issues and the binding map. CreateNew builds a
 * fresh store stamped with a single UTC instant. It seeds that store with the default field sets
 * and a numbering counter for each of four disciplines.
 */
using System;
using System.Collections.Generic;
using EvleDor.Core.Catalog;
using EvleDor.Core.Fields;

namespace EvleDor.Core.Store
{
    public sealed class StoreDocument
    {
        public const int CurrentSchemaVersion = 1;

        /// <summary>
        /// Defaults to CurrentSchemaVersion, so any document constructed in code, not only through
        /// CreateNew, carries the current version.
        /// </summary>
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;
        public string ProjectId { get; set; } = "";
        /// <summary>The identity of the host model this store belongs to. Null for a store created before
        /// this existed; the first Sync backfills it. See <see cref="StoreIdentityReconciler"/>.</summary>
        public string ModelIdentity { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }

        public Dictionary<string, FieldSetDefinition> FieldSets { get; set; } = new Dictionary<string, FieldSetDefinition>();
        public List<ScheduleItem> Items { get; set; } = new List<ScheduleItem>();
        public Dictionary<string, NumberingState> Numbering { get; set; } = new Dictionary<string, NumberingState>();
        public CatalogSnapshot LastCatalogSnapshot { get; set; }
        /// <summary>Commit history.</summary>
        public List<CommitLogEntry> Commits { get; set; } = new List<CommitLogEntry>();
        public List<IssueRecord> Issues { get; set; } = new List<IssueRecord>();
        /// <summary>stableId → current binding key map.</summary>
        public Dictionary<string, string> BindingMap { get; set; } = new Dictionary<string, string>();

        public static StoreDocument CreateNew(string projectId)
        {
            // Read once so that CreatedAt and UpdatedAt start out equal.
            var now = DateTimeOffset.UtcNow;
            // Numbering is keyed by the enum name from Discipline.ToString(), so lookups must use
            // the same text, such as "Aluminum".
            var doc = new StoreDocument
            {
                ProjectId = projectId,
                CreatedAt = now,
                UpdatedAt = now,
                FieldSets = DefaultFieldSets.All(),
                Numbering = new Dictionary<string, NumberingState>
                {
                    { Discipline.Aluminum.ToString(), new NumberingState() },
                    { Discipline.Metalwork.ToString(), new NumberingState() },
                    { Discipline.Carpentry.ToString(), new NumberingState() },
                    { Discipline.SpecialCarpentry.ToString(), new NumberingState() }
                }
            };
            return doc;
        }
    }

    public sealed class NumberingState
    {
        /// <summary>
        /// A fresh discipline starts counting at 1.
        /// </summary>
        public int NextNumber { get; set; } = 1;
        /// <summary>True when the numbering of this discipline is frozen.</summary>
        public bool Frozen { get; set; }
    }
}
