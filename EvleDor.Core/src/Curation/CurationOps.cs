using System;
using System.Collections.Generic;
using System.Linq;
using EvleDor.Core.Catalog;
using EvleDor.Core.Contracts;
using EvleDor.Core.Fields;
using EvleDor.Core.Numbering;
using EvleDor.Core.Store;

namespace EvleDor.Core.Curation
{
    /// <summary>
    /// Domain operations for curation: merge, split, orphan capture.
    /// All functions operate on a StoreDocument (and optionally a CatalogSnapshot).
    /// Key invariant: an item KEEPS its StableId — the "survivor" is the item with the
    /// LOWEST item number (stable numbering); if no number exists, the first selected item wins.
    /// </summary>
    public static class CurationOps
    {
        // ==================== MERGE ====================

        /// <param name="absorbedOrphansSink">Optional out-collection: when provided,
        /// every merged item that carried unresolved sheet refs is CAPTURED here BEFORE
        /// its removal — so the caller can surface them.</param>
        public static EvleDor.Core.Contracts.Result<string> MergeItems(
            StoreDocument store, IReadOnlyList<string> stableIds, ICollection<OrphanedSheetRefs> absorbedOrphansSink = null)
        {
            if (stableIds == null || stableIds.Count < 2)
            {
                return EvleDor.Core.Contracts.Result<string>.Failure("merge.tooFew", "יש לבחור לפחות שני פריטים למיזוג.");
            }

            // Duplicate ids collapse here. A selection such as [x, x] is rejected as too few, not
            // merged with itself.
            var distinctIds = stableIds.Distinct().ToList();
            if (distinctIds.Count < 2)
            {
                return EvleDor.Core.Contracts.Result<string>.Failure("merge.tooFew", "יש לבחור לפחות שני פריטים שונים למיזוג.");
            }

            // Resolve and validate
            var items = new List<ScheduleItem>();
            foreach (var id in distinctIds)
            {
                var item = store.Items.FirstOrDefault(i => i.StableId == id);
                if (item == null)
                {
                    return EvleDor.Core.Contracts.Result<string>.Failure("item.notFound", "אחד הפריטים שנבחרו לא נמצא.", id);
                }
                items.Add(item);
            }

            // Curtain walls and regular items are never mixed. A selection made only of curtain
            // walls, or only of regular items, passes this check.
            if (MixedCurtainWallSelection(items))
            {
                return EvleDor.Core.Contracts.Result<string>.Failure("merge.mixedCurtainWall", "לא ניתן למזג קיר מסך עם פריט רגיל — בחר קירות מסך בלבד או פריטים רגילים בלבד.");
            }

            // Discipline guardrails: all must match
            var disciplines = items.Select(i => i.Discipline).Distinct().ToList();
            if (disciplines.Count > 1)
            {
                return EvleDor.Core.Contracts.Result<string>.Failure("merge.disciplineMismatch", "לא ניתן למזג פריטים מדיסציפלינות שונות.");
            }

            // Pick survivor: lowest item number (natural numeric comparison); no number → first selected
            var survivor = PickSurvivor(items, distinctIds);
            // This compares references, which works because items are taken from store.Items. That
            // lets losers be removed from the same list later.
            var losers = items.Where(i => i != survivor).ToList();

            // Merge state into survivor
            foreach (var loser in losers)
            {
                // Each loser is folded in, in selection order. For spec fields, an earlier loser's
                // value is kept over a later loser's value for a key the survivor left empty.
                MergeBindingsInto(survivor, loser);
                MergeExclusionsInto(survivor, loser);
                MergeSpecFieldsInto(survivor, loser);
                MergeCompanionsInto(survivor, loser);
            }

            // Fix companion references: any remaining item whose companion list pointed at a loser
            // now points at the survivor
            var loserIds = new HashSet<string>(losers.Select(i => i.StableId));
            // Ids are rewritten before the losers are removed. Losers and the survivor are skipped
            // because their lists are rebuilt separately.
            foreach (var other in store.Items)
            {
                if (other == survivor || loserIds.Contains(other.StableId)) { continue; }
                bool changed = false;
                for (int i = 0; i < other.CompanionStableIds.Count; i++)
                {
                    if (loserIds.Contains(other.CompanionStableIds[i]))
                    {
                        other.CompanionStableIds[i] = survivor.StableId;
                        changed = true;
                    }
                }
                if (changed)
                {
                    // Deduplicate
                    other.CompanionStableIds = other.CompanionStableIds.Where(c => c != other.StableId).Distinct().ToList();
                    other.UpdatedAt = DateTimeOffset.UtcNow;
                }
            }

            // Before removing, capture any unresolved sheet refs on the losers
            foreach (var loser in losers)
            {
                // The capture must happen before Remove. After removal, the loser's unresolved
                // sheet refs would be unreachable.
                if (absorbedOrphansSink != null)
                {
                    var orphanRefs = OrphanedSheetRefs.Capture(loser);
                    if (orphanRefs.HasAny)
                    {
                        absorbedOrphansSink.Add(orphanRefs);
                    }
                }

                // Each loser is removed by reference. This loop iterates losers, not store.Items,
                // so the store list is never changed while it is being enumerated.
                store.Items.Remove(loser);
            }

            // Remove survivor from own companion list and insure clean
            survivor.CompanionStableIds = survivor.CompanionStableIds
                .Where(c => c != survivor.StableId && !loserIds.Contains(c)).Distinct().ToList();
            survivor.UpdatedAt = DateTimeOffset.UtcNow;

            return EvleDor.Core.Contracts.Result<string>.Success(survivor.StableId);
        }

        private static bool MixedCurtainWallSelection(IReadOnlyList<ScheduleItem> items)
        {
            bool anyCurtain = items.Any(i => i.IsCurtainWall);
            bool anyNonCurtain = items.Any(i => !i.IsCurtainWall);
            return anyCurtain && anyNonCurtain;
        }

        /// <summary>Pick survivor: lowest numeric tail after the last dash of the item number;
        /// no number → first in requested order.</summary>
        private static ScheduleItem PickSurvivor(List<ScheduleItem> items, IReadOnlyList<string> requestedOrder)
        {
            ScheduleItem best = null;
            int bestValue = int.MaxValue;
            foreach (var item in items)
            {
                // Only the text after the LAST dash counts, so "A-2-10" sorts as 10 and not 2.
                var n = NumericTail(item.Number);
                if (n < bestValue) { bestValue = n; best = item; }
            }
            // A number only wins when its tail parses as an integer, so a group where no item has
            // a usable number falls through to requested order. Because the comparison above is
            // strict "<", a tie on the same tail keeps the earlier item in list order. Example:
            // "W-12" gives 12, "7" gives 7, "W-03" gives 3, and "W-3a" gives int.MaxValue, so
            // "W-03" survives.
            if (best != null && bestValue != int.MaxValue) { return best; }

            // No number — first in requested order
            foreach (var id in requestedOrder)
            {
                var item = items.FirstOrDefault(i => i.StableId == id);
                if (item != null) { return item; }
            }
            // Reached only when no requested id matches any item. Callers pass the ids the items
            // were resolved from, so this is a last resort.
            return items[0];
        }

        private static int NumericTail(string number)
        {
            if (string.IsNullOrEmpty(number)) { return int.MaxValue; }
            int dash = number.LastIndexOf('-');
            var tail = dash >= 0 ? number.Substring(dash + 1) : number;
            // A tail that is not a plain integer is treated like a missing number. The value
            // int.MaxValue is the sentinel that PickSurvivor tests for.
            return int.TryParse(tail, out int n) ? n : int.MaxValue;
        }

        private static void MergeBindingsInto(ScheduleItem survivor, ScheduleItem loser)
        {
            foreach (var binding in loser.RevitBindings)
            {
                // A binding counts as a duplicate only when both the type and the explicit id set
                // match. The same type with a different explicit subset is kept as a separate
                // binding.
                bool duplicate = survivor.RevitBindings.Any(b =>
                    b.RevitTypeId == binding.RevitTypeId && SameExplicitIds(b.ExplicitInstanceIds, binding.ExplicitInstanceIds));
                if (!duplicate)
                {
                    survivor.RevitBindings.Add(binding);
                }
            }
        }

        private static bool SameExplicitIds(List<long> a, List<long> b)
        {
            // A null list and an empty list count as the same set. An implicit binding with null
            // ids therefore duplicates one with an empty list.
            var sa = a == null ? new HashSet<long>() : new HashSet<long>(a);
            var sb = b == null ? new HashSet<long>() : new HashSet<long>(b);
            return sa.SetEquals(sb);
        }

        private static void MergeExclusionsInto(ScheduleItem survivor, ScheduleItem loser)
        {
            foreach (var id in loser.ExcludedInstanceIds)
            {
                if (!survivor.ExcludedInstanceIds.Contains(id))
                {
                    survivor.ExcludedInstanceIds.Add(id);
                }
            }
        }

        private static void MergeSpecFieldsInto(ScheduleItem survivor, ScheduleItem loser)
        {
            // Survivor's non-empty value WINS per key; loser only fills keys the survivor left empty.
            foreach (var kv in loser.SpecFields)
            {
                // An empty loser value never overwrites anything, even a key the survivor lacks.
                if (string.IsNullOrEmpty(kv.Value)) { continue; }
                if (!survivor.SpecFields.TryGetValue(kv.Key, out var existing) || string.IsNullOrEmpty(existing))
                {
                    survivor.SpecFields[kv.Key] = kv.Value;
                }
            }
        }

        private static void MergeCompanionsInto(ScheduleItem survivor, ScheduleItem loser)
        {
            foreach (var companionId in loser.CompanionStableIds)
            {
                // This keeps the survivor from becoming its own companion through a loser that
                // listed it.
                if (companionId == survivor.StableId) { continue; }
                if (!survivor.CompanionStableIds.Contains(companionId))
                {
                    survivor.CompanionStableIds.Add(companionId);
                }
            }
        }

        // ==================== SPLIT ====================

        public static EvleDor.Core.Contracts.Result<string> SplitItem(
            StoreDocument store, CatalogSnapshot snapshot, string stableId,
            IReadOnlyList<long> instanceIds, string newTitle)
        {
            var source = store.Items.FirstOrDefault(i => i.StableId == stableId);
            if (source == null)
            {
                return EvleDor.Core.Contracts.Result<string>.Failure("item.notFound", "הפריט לא נמצא.");
            }
            if (source.IsCurtainWall)
            {
                return EvleDor.Core.Contracts.Result<string>.Failure("split.curtainWallBlocked", "לא ניתן לפצל קיר מסך.");
            }
            // The cheap argument checks come before the snapshot check. A missing snapshot is
            // reported only for an otherwise valid request.
            if (instanceIds == null || instanceIds.Count == 0)
            {
                return EvleDor.Core.Contracts.Result<string>.Failure("split.noInstances", "יש לבחור לפחות מופע אחד לפיצול.");
            }
            if (snapshot == null)
            {
                return EvleDor.Core.Contracts.Result<string>.Failure("split.noSnapshot", "בצע סריקה תחילה.");
            }

            var requestedSet = new HashSet<long>(instanceIds);

            // Validate: every ID belongs to this item's scope
            var ownInstanceIds = new HashSet<long>(source.Variants.SelectMany(v => v.InstanceIds));
            // Every requested id must already be one of the source's variant instances. Otherwise
            // the split is refused before anything is changed.
            if (requestedSet.Where(id => !ownInstanceIds.Contains(id)).ToList().Count > 0)
            {
                return EvleDor.Core.Contracts.Result<string>.Failure("split.foreignInstance", "חלק מהמופעים שנבחרו לא שייכים לפריט הזה.");
            }

            // Validate: not all instances — source must keep at least one
            if (ownInstanceIds.Except(requestedSet).ToList().Count == 0)
            {
                return EvleDor.Core.Contracts.Result<string>.Failure("split.wouldEmptySource", "לא ניתן לפצל את כל המופעים — לפחות מופע אחד חייב להישאר בפריט המקורי.");
            }

            // Build elementId→revitTypeId map from snapshot
            var elementTypeMap = new Dictionary<long, long>();
            foreach (var entry in snapshot.Entries)
            {
                foreach (var instance in entry.Instances)
                {
                    // If an element appears under several snapshot entries, the first entry's type
                    // wins. The map then gives one type per element.
                    if (!elementTypeMap.ContainsKey(instance.ElementId))
                    {
                        elementTypeMap[instance.ElementId] = entry.RevitTypeId;
                    }
                }
            }

            // Create clone
            var clone = new ScheduleItem
            {
                StableId = Ids.NewElementTypeStableId(),
                Discipline = source.Discipline,
                Included = source.Included,
                Title = string.IsNullOrWhiteSpace(newTitle) ? source.Title + " — פיצול" : newTitle,
                TitleSource = TitleSource.Custom,
                WhSource = source.WhSource,
                WhFamilyParamWidth = source.WhFamilyParamWidth,
                WhFamilyParamHeight = source.WhFamilyParamHeight,
                CreatedAt = DateTimeOffset.UtcNow,
                UpdatedAt = DateTimeOffset.UtcNow
            };

            // EXPLICIT-BINDING ROUTING (when the item targets bound instances):
            // move only the moved instances into new pinned bindings on the clone,
            // strip them from the source's matching explicit sets, and record them as
            // source exclusions (so they don't fall into the source's implicit set and
            // the reconcile pass keeps them off the source — no wrong auto-attach).
            foreach (var binding in source.RevitBindings)
            {
                // Which instances belong to THIS binding's type?
                var movedForBinding = new HashSet<long>();
                foreach (var kv in elementTypeMap)
                {
                    if (kv.Value == binding.RevitTypeId)
                    {
                        movedForBinding.Add(kv.Key);
                    }
                }

                // Only instances that are both requested and of this binding's type move. A
                // binding with no match adds nothing to the clone.
                var moved = requestedSet.Intersect(movedForBinding).ToList();
                if (moved.Count == 0) { continue; }

                // Each clone binding is explicit, holding only the moved ids. The clone therefore
                // never captures other instances of the same type.
                clone.RevitBindings.Add(new RevitBinding
                {
                    RevitTypeId = binding.RevitTypeId,
                    FamilyName = binding.FamilyName,
                    TypeName = binding.TypeName,
                    ExplicitInstanceIds = moved
                });
            }

            // Strip the moved instances from the source's explicit sets; for IMPLICIT
            // bindings (whole-type) record the instance as a source exclusion instead
            // — otherwise the type-wide default would re-capture the moved instance
            // (conflict ownership is explicit-first).
            foreach (var binding in source.RevitBindings.ToList())
            {
                // A non-empty explicit list marks a binding that is pinned to instances. Null or
                // empty means the binding covers the whole type, which is handled in the else
                // branch.
                if (binding.ExplicitInstanceIds != null && binding.ExplicitInstanceIds.Count > 0)
                {
                    binding.ExplicitInstanceIds = binding.ExplicitInstanceIds
                        .Where(id => !requestedSet.Contains(id)).ToList();
                    if (binding.ExplicitInstanceIds.Count == 0)
                    {
                        source.RevitBindings.Remove(binding);
                    }
                }
                else
                {
                    var bindingInstanceIds = new HashSet<long>();
                    foreach (var kv in elementTypeMap)
                    {
                        if (kv.Value == binding.RevitTypeId)
                        {
                            bindingInstanceIds.Add(kv.Key);
                        }
                    }
                    // A moved instance of a whole-type binding cannot be removed from a list.
                    // Excluding it keeps the source's type-wide binding from capturing it again.
                    foreach (var movedId in requestedSet.Intersect(bindingInstanceIds))
                    {
                        if (!source.ExcludedInstanceIds.Contains(movedId))
                        {
                            source.ExcludedInstanceIds.Add(movedId);
                        }
                    }
                }
            }

            source.UpdatedAt = DateTimeOffset.UtcNow;

            // The clone is added before numbering so that AutoNumberer sees it among the
            // discipline's pending items.
            store.Items.Add(clone);
            // Excluded clones are not numbered here.
            if (clone.Included)
            {
                AutoNumberer.AssignPending(store, clone.Discipline);
            }

            return EvleDor.Core.Contracts.Result<string>.Success(clone.StableId);
        }

        public static EvleDor.Core.Contracts.Result<string> SplitBinding(
            StoreDocument store, string stableId, long revitTypeId)
        {
            var source = store.Items.FirstOrDefault(i => i.StableId == stableId);
            if (source == null)
            {
                return EvleDor.Core.Contracts.Result<string>.Failure("item.notFound", "הפריט לא נמצא.");
            }

            // With fewer than two bindings, the source would be left with none once one was moved
            // out.
            if (source.RevitBindings.Count <= 1)
            {
                return EvleDor.Core.Contracts.Result<string>.Failure("split.onlyOneBinding", "לפריט יש טיפוס אחד בלבד — אין מה להפריד.");
            }

            // Only the first binding with this type id is moved.
            var binding = source.RevitBindings.FirstOrDefault(b => b.RevitTypeId == revitTypeId);
            if (binding == null)
            {
                return EvleDor.Core.Contracts.Result<string>.Failure("split.bindingNotFound", "הטיפוס המבוקש לא נמצא בפריט הזה.");
            }

            // Remove binding from the source item
            source.RevitBindings.Remove(binding);
            source.UpdatedAt = DateTimeOffset.UtcNow;

            // Clone with the removed binding
            var clone = new ScheduleItem
            {
                StableId = Ids.NewElementTypeStableId(),
                Discipline = source.Discipline,
                Included = source.Included,
                Title = binding.TypeName,
                TitleSource = TitleSource.Type,
                WhSource = source.WhSource,
                WhFamilyParamWidth = source.WhFamilyParamWidth,
                WhFamilyParamHeight = source.WhFamilyParamHeight,
                IsCurtainWall = source.IsCurtainWall,
                RevitBindings = { binding },
                ExcludedInstanceIds = new List<long>(source.ExcludedInstanceIds), // copy exclusions
                CreatedAt = DateTimeOffset.UtcNow,
                UpdatedAt = DateTimeOffset.UtcNow
            };

            store.Items.Add(clone);
            if (clone.Included)
            {
                AutoNumberer.AssignPending(store, clone.Discipline);
            }

            return EvleDor.Core.Contracts.Result<string>.Success(clone.StableId);
        }

        // ==================== MERGE BY FAMILY ====================

        /// <summary>
        /// A field whose non-empty values DIVERGE across one merge-by-FAMILY group. The caller
        /// resolves each and applies the resolutions via <see cref="MergeFieldResolution"/>.
        /// </summary>
        public sealed class MergeFieldConflict
        {
            public string FamilyName { get; set; } = "";
            public string FieldKey { get; set; } = "";

            /// <summary>The value the merged survivor already carries for this field (pinned to it),
            /// or empty when the survivor doesn't have one of its own.</summary>
            public string SurvivorValue { get; set; } = "";

            /// <summary>The survivor's own value when it has one; otherwise the first non-empty value
            /// in the group, in survivor-then-group order.</summary>
            public string DefaultValue { get; set; } = "";

            /// <summary>Every DISTINCT non-empty value in the group other than the survivor's.</summary>
            public List<string> AbsorbedValues { get; set; } = new List<string>();
        }

        /// <summary>
        /// The caller's chosen resolution for one <see cref="MergeFieldConflict"/> group, passed
        /// INTO <see cref="MergeByFamily"/> so the merge itself never surfaces a conflict prompt.
        /// </summary>
        public sealed class MergeFieldResolution
        {
            public string FamilyName { get; set; } = "";
            public string FieldKey { get; set; } = "";

            /// <summary>The value EVERY item in <see cref="FamilyName"/>'s group should share for
            /// <see cref="FieldKey"/>.</summary>
            public string Value { get; set; } = "";
        }

        /// <summary>
        /// Detects <see cref="MergeFieldConflict"/>s across the PROPOSED merge groups — the SAME
        /// candidate set <see cref="MergeByFamily"/> will consume (non-curtain-wall,
        /// all-bindings-implicit, single FamilyName, within the discipline; 2+ per group). Paired
        /// with the SAME deterministic survivor pick (<see cref="PickSurvivor"/> over the group's
        /// own order, exactly as MergeByFamily orders it), so the survivor value shown is the
        /// value that survives.
        ///
        /// A field is a conflict iff it has 2+ DISTINCT non-empty values across the group.
        /// Identical non-empty values across all items → NO entry (silently unifiable). A field
        /// where only ONE item has a non-empty value (others empty) → NO entry either — filling
        /// an empty from the one donor is the normal fill-if-empty case, not a decision.
        ///
        /// PURE DETECTION, NO MUTATION.
        /// </summary>
        public static List<MergeFieldConflict> DetectMergeByFamilyConflicts(
            StoreDocument store, Discipline discipline)
        {
            var conflicts = new List<MergeFieldConflict>();

            var groups = MergeByFamilyGroups(store, discipline);
            foreach (var group in groups)
            {
                var itemList = group.ToList();
                var candidateIds = itemList.Select(i => i.StableId).ToList();
                // The ids are passed in the group's own order, which is the same order
                // MergeByFamily passes to MergeItems. The survivor picked here is therefore the
                // one that merge keeps.
                var survivor = PickSurvivor(itemList, candidateIds);

                var losers = itemList.Where(i => i != survivor).ToList();

                // Collect every non-empty spec-field value across the whole group, keeping first-seen
                // order — survivor first (PickSurvivor's pick), then the losers.
                var byField = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                void collect(ScheduleItem it)
                {
                    foreach (var kv in it.SpecFields)
                    {
                        if (string.IsNullOrEmpty(kv.Value)) { continue; }
                        if (!byField.TryGetValue(kv.Key, out var values))
                        {
                            byField[kv.Key] = values = new List<string>();
                        }
                        // Values are kept once each, in first-seen order. The survivor's value, if
                        // it has one, sits at index 0.
                        if (!values.Contains(kv.Value)) { values.Add(kv.Value); }
                    }
                }

                collect(survivor);
                foreach (var item in losers) { collect(item); }

                foreach (var kv in byField)
                {
                    // A single distinct non-empty value, whether shared by all items or held by
                    // one donor, is not a conflict.
                    if (kv.Value.Count < 2) { continue; }

                    // A missing or null survivor value becomes "". In that case every distinct
                    // value counts as absorbed.
                    var survivorValue = survivor.SpecFields.TryGetValue(kv.Key, out var existing) ? existing ?? "" : "";

                    // Default: a pre-existing SURVIVOR value; else the FIRST collected value.
                    var defaultValue = !string.IsNullOrEmpty(survivorValue) ? survivorValue : kv.Value[0];
                    conflicts.Add(new MergeFieldConflict
                    {
                        FamilyName = group.Key,
                        FieldKey = kv.Key,
                        SurvivorValue = survivorValue,
                        DefaultValue = defaultValue,
                        AbsorbedValues = kv.Value.Where(v => !string.Equals(v, survivorValue, StringComparison.Ordinal)).ToList()
                    });
                }
            }

            return conflicts;
        }

        /// <param name="resolutions">Optional per-group/field conflict choices resolved UP-FRONT
        /// by the caller: after a successful merge, every group whose FamilyName matches a
        /// resolution gets its survivor spec-field FORCE-SET to that chosen value (overwriting
        /// the fill-if-empty default) — so the merge itself NEVER prompts. Fields with no
        /// resolution keep the unchanged fill-if-empty behavior.</param>
        public static MergeByFamilyResult MergeByFamily(
            StoreDocument store, Discipline discipline, ICollection<OrphanedSheetRefs> absorbedOrphansSink = null,
            IReadOnlyList<MergeFieldResolution> resolutions = null)
        {
            var result = new MergeByFamilyResult();
            var groups = MergeByFamilyGroups(store, discipline);

            foreach (var group in groups)
            {
                var itemList = group.ToList();
                // Note whether the group's non-empty spec values disagree, checked BEFORE merge
                // mutates anything; such a group is still merged (survivor's value wins) and is
                // reported in UnifiedConflictFamilies.
                var conflictsBefore = HasSpecFieldConflict(itemList);
                var candidateIds = itemList.Select(i => i.StableId).ToList();
                // The group is already within one discipline and contains no curtain walls, so
                // those merge checks pass here.
                EvleDor.Core.Contracts.Result<string> merge = MergeItems(store, candidateIds, absorbedOrphansSink);

                // A failed group is left untouched and reported as skipped.
                if (merge.Ok)
                {
                    result.GroupsMerged++;
                    // With distinct ids, a successful merge removes all items except one.
                    result.ItemsAbsorbed += itemList.Count - 1;
                    if (conflictsBefore)
                    {
                        result.UnifiedConflictFamilies.Add(group.Key);
                    }
                    // Apply any up-front choices to the merged survivor — AFTER MergeItems,
                    // whose fill-if-empty spec copy already filled the empty fields but
                    // NEVER overrode the survivor's own non-empty value. A resolution FORCE-sets
                    // the chosen value (overwriting that fill) onto the survivor for
                    // the (FamilyName,FieldKey) the caller chose one value for.
                    if (resolutions != null && resolutions.Count > 0)
                    {
                        // The survivor is looked up again by the returned id, because MergeItems
                        // removed the losers from store.Items.
                        var survivor = store.Items.FirstOrDefault(i => i.StableId == merge.Value);
                        if (survivor != null)
                        {
                            foreach (var resolution in resolutions)
                            {
                                if (resolution == null || string.IsNullOrEmpty(resolution.FieldKey)) { continue; }
                                // Resolutions are matched to the group by an exact ordinal family
                                // name, the same comparer used for grouping. A resolution for a
                                // family with no merged group is ignored.
                                if (!string.Equals(resolution.FamilyName, group.Key, StringComparison.Ordinal)) { continue; }
                                // This overwrites even the survivor's own non-empty value. A null
                                // Value is stored as "".
                                survivor.SpecFields[resolution.FieldKey] = resolution.Value ?? "";
                            }
                            survivor.UpdatedAt = DateTimeOffset.UtcNow;
                        }
                    }
                }
                else
                {
                    result.SkippedFamilies.Add(group.Key);
                }
            }

            return result;
        }

        public sealed class MergeByFamilyResult
        {
            public int GroupsMerged { get; set; }
            public int ItemsAbsorbed { get; set; }
            public List<string> UnifiedConflictFamilies { get; } = new List<string>();
            public List<string> SkippedFamilies { get; } = new List<string>();
        }

        /// <summary>The merge-by-FAMILY candidate groups — the SINGLE source of truth for
        /// group eligibility shared by MergeByFamily AND DetectMergeByFamilyConflicts (so
        /// the up-front conflict detection always inspects EXACTLY the groups the merge will
        /// consume, and they can never disagree about which items qualify).</summary>
        private static List<IGrouping<string, ScheduleItem>> MergeByFamilyGroups(StoreDocument store, Discipline discipline)
        {
            return store.Items
                .Where(i => i.Discipline == discipline)
                .Where(i => !i.IsCurtainWall)
                .Where(i => i.RevitBindings.Count > 0)
                .Where(i => i.RevitBindings.All(b => b.ExplicitInstanceIds == null || b.ExplicitInstanceIds.Count == 0))
                .Where(i => !string.IsNullOrEmpty(i.RevitBindings[0].FamilyName))
                .Where(i => i.RevitBindings.All(b => string.Equals(b.FamilyName, i.RevitBindings[0].FamilyName, StringComparison.Ordinal)))
                .GroupBy(i => i.RevitBindings[0].FamilyName, StringComparer.Ordinal)
                .Where(g => g.Count() > 1)
                .ToList();
        }

        /// <summary>True when the group holds a real spec conflict: two spec fields with the same
        /// key and DIFFERENT non-empty values — empty always defers to the non-empty one (it is
        /// compatible with anything).</summary>
        private static bool HasSpecFieldConflict(IReadOnlyList<ScheduleItem> items)
        {
            // The first non-empty value seen for each key is the reference. Any later differing
            // non-empty value ends the scan early.
            var seen = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var item in items)
            {
                foreach (var kv in item.SpecFields)
                {
                    if (string.IsNullOrEmpty(kv.Value)) { continue; }
                    if (seen.TryGetValue(kv.Key, out var prior))
                    {
                        if (!string.Equals(prior, kv.Value, StringComparison.Ordinal)) { return true; }
                    }
                    else
                    {
                        seen[kv.Key] = kv.Value;
                    }
                }
            }
            return false;
        }
    }
}
