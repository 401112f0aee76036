using System.Collections.Generic;
using EvleDor.Core.Fields;

namespace EvleDor.Core.Store
{
    /// <summary>
    /// One group of schedule elements and everything generated for it; persisted in the store and
    /// matched across syncs by StableId.
    /// </summary>
    public sealed class ScheduleItem
    {
        /// <summary>
        /// Identity that survives renumbering; Capture and the store's BindingMap key on it, so it
        /// must not change once assigned.
        /// </summary>
        public string StableId { get; set; } = "";
        /// <summary>
        /// Null until numbered.
        /// </summary>
        public string Number { get; set; }
        public Discipline Discipline { get; set; }
        public string Title { get; set; } = "";

        /// <summary>True = the user included this group; an unchecked row is archived in the store and
        /// re-included by its StableId on the next Sync, with every chosen value intact.</summary>
        public bool Included { get; set; } = true;

        /// <summary>
        /// The model elements this group is bound to.
        /// </summary>
        public List<RevitBinding> RevitBindings { get; set; } = new List<RevitBinding>();
        /// <summary>Instance ids the user un-checked, so they are not collected again on later syncs.
        /// An older document simply deserializes it empty.</summary>
        public List<long> ExcludedInstanceIds { get; set; } = new List<long>();
        /// <summary>
        /// Where Title came from.
        /// </summary>
        public TitleSource TitleSource { get; set; }
        /// <summary>Width/height parameter names the group was split on. Null on items created before
        /// this existed.</summary>
        public string WhFamilyParamWidth { get; set; }
        public string WhFamilyParamHeight { get; set; }

        /// <summary>
        /// How width and height were measured; defaults to the element bounding box.
        /// </summary>
        public WhSource WhSource { get; set; } = WhSource.BoundingBox;
        /// <summary>
        /// Chosen spec values keyed by field key such as "description" or "location"; sheet values
        /// and spec cards read these keys.
        /// </summary>
        public Dictionary<string, string> SpecFields { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Size variants; the one keyed "?" holds instances whose size could not be read and is
        /// kept out of the A/C slots and counts.
        /// </summary>
        public List<Variant> Variants { get; set; } = new List<Variant>();
        /// <summary>Curtain wall only: true when the group is a curtain-wall group linked to the model.</summary>
        public bool IsCurtainWall { get; set; }
        /// <summary>Curtain wall only: true when the group lost its link to the model's panels or openings.</summary>
        public bool LostModelLink { get; set; }

        /// <summary>The generated sheet's element id. Null = not yet generated.</summary>
        public long? SheetElementId { get; set; }
        /// <summary>The sheet number written on the generated sheet.</summary>
        public string SheetNumber { get; set; }
        /// <summary>
        /// StableIds of other groups tied to this one.
        /// </summary>
        public List<string> CompanionStableIds { get; set; } = new List<string>();
        /// <summary>
        /// Views generated for this group; Capture reads them to find what to delete before a
        /// rebuild.
        /// </summary>
        public List<GeneratedViewRef> GeneratedViews { get; set; } = new List<GeneratedViewRef>();

        /// <summary>Ids of the caption TextNotes drawn on the sheet, so a later Sync or delete can locate
        /// and remove exactly those notes.</summary>
        public List<long> SheetCaptionNoteIds { get; set; }

        /// <summary>The sheet parameter values this add-in last wrote, keyed by parameter name, so the next
        /// sync can tell a user edit apart from its own write. Null on a store written before this existed;
        /// <see cref="Sheets.SheetSyncDecision.SeedBaseline"/> seeds it from the current sheet.</summary>
        public Dictionary<string, string> SheetValuesWritten { get; set; }

        /// <summary>Ids of the curtain-wall panel-letter TextNotes on the generated sheet. A store written
        /// before this existed deserializes as null.</summary>
        public List<long> CwPanelLetterNoteIds { get; set; }

        /// <summary>Ids of the boxes drawn behind the panel-letter notes.</summary>
        public List<long> CwPanelLetterBoxIds { get; set; }
        /// <summary>Ids of the section flag TextNotes this add-in drew. A store written before this existed
        /// deserializes as null.</summary>
        public List<long> PlanSectionFlagIds { get; set; }

        /// <summary>The orientation stamps this add-in last wrote to each generated view. Null on a store
        /// written before this existed.</summary>
        public Dictionary<string, string> ViewOrientationStamps { get; set; }

        /// <summary>
        /// Set when the item is created; UpdatedAt moves on each change.
        /// </summary>
        public System.DateTimeOffset CreatedAt { get; set; }
        public System.DateTimeOffset UpdatedAt { get; set; }
    }

    /// <summary>
    /// One generated view and its caption note; an id of 0 means none was recorded.
    /// </summary>
    public sealed class GeneratedViewRef
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Compared by exact text; "SpecCard" marks the spec-card view whose caption Capture
        /// collects.
        /// </summary>
        public string Kind { get; set; } = "";
        public long ViewElementId { get; set; }
        public long TextNoteElementId { get; set; }
        /// <summary>Annotations (such as dimensions) placed in this view, which deleting the sheet's viewport
        /// does not remove.</summary>
        public List<long> OwnedAnnotationIds { get; set; }
    }

    /// <summary>The element ids a generated group owns — its sheet, views, dimensions and caption notes —
    /// captured before the group is rebuilt, so they can be removed afterwards.</summary>
    public sealed class OrphanedSheetRefs
    {
        public string StableId { get; set; } = "";
        /// <summary>
        /// 0 stands for no sheet, matching Capture's mapping of a null SheetElementId.
        /// </summary>
        public long SheetElementId { get; set; }
        public List<long> ViewElementIds { get; set; } = new List<long>();
        public List<long> DimensionIds { get; set; } = new List<long>();
        public List<long> CaptionNoteIds { get; set; } = new List<long>();
        /// <summary>The spec-card view's caption TextNote, stored on
        /// <see cref="GeneratedViewRef.TextNoteElementId"/>.</summary>
        public List<long> SpecCardTagIds { get; set; } = new List<long>();

        /// <summary>False only when there is nothing recorded to delete.</summary>
        public bool HasAny
        {
            get
            {
                // The sheet id counts only when non-zero, so an item never generated with no views
                // reports false.
                return SheetElementId != 0 || ViewElementIds.Count > 0 || DimensionIds.Count > 0
                    || CaptionNoteIds.Count > 0 || SpecCardTagIds.Count > 0;
            }
        }

        /// <summary>Snapshots a group's sheet and every generated view ref. A
        /// <see cref="GeneratedViewRef"/> whose view id is 0 is skipped.</summary>
        public static OrphanedSheetRefs Capture(ScheduleItem item)
        {
            // A null SheetElementId is stored as 0 so HasAny ignores it.
            var refs = new OrphanedSheetRefs
            {
                StableId = item.StableId,
                SheetElementId = item.SheetElementId ?? 0,
            };
            foreach (var v in item.GeneratedViews)
            {
                if (v.ViewElementId != 0)
                {
                    refs.ViewElementIds.Add(v.ViewElementId);
                }
                // Null on older view refs; skipped instead of failing.
                if (v.OwnedAnnotationIds != null)
                {
                    // Every owned annotation goes into DimensionIds, whatever its kind.
                    refs.DimensionIds.AddRange(v.OwnedAnnotationIds);
                }
                // The spec-card view's caption note lives on the ref (TextNoteElementId), not in CaptionNoteIds.
                if (v.Kind == "SpecCard" && v.TextNoteElementId != 0)
                {
                    refs.SpecCardTagIds.Add(v.TextNoteElementId);
                }
            }
            // Null on stores written before caption ids were recorded.
            if (item.SheetCaptionNoteIds != null)
            {
                refs.CaptionNoteIds.AddRange(item.SheetCaptionNoteIds);
            }
            return refs;
        }
    }

    /// <summary>
    /// One size group within an item; Key sorts the sheet slots and "?" marks missing dimensions.
    /// </summary>
    public sealed class Variant
    {
        public string Key { get; set; } = "";
        /// <summary>
        /// Centimetres; printed with at most one decimal on the sheet.
        /// </summary>
        public double WidthCm { get; set; }
        public double HeightCm { get; set; }
        /// <summary>
        /// Instance count; 0 leaves the sheet count cell empty.
        /// </summary>
        public int Count { get; set; }
        public List<long> InstanceIds { get; set; } = new List<long>();
        public List<string> Levels { get; set; } = new List<string>();
        public List<string> Facades { get; set; } = new List<string>();
    }

    /// <summary>
    /// One issue of the schedules, with the groups it changed.
    /// </summary>
    public sealed class IssueRecord
    {
        public int Number { get; set; }
        public System.DateTimeOffset At { get; set; }
        public string Description { get; set; } = "";
        public List<string> ChangedItemStableIds { get; set; } = new List<string>();
        public long RevisionElementId { get; set; }
        public string Status { get; set; } = "";
    }
}
