using System;
using System.Collections.Generic;
using EvleDor.Core.SharedParams;
using EvleDor.Core.Store;

namespace EvleDor.Core.Sheets
{
    /// <summary>Decides whether a sheet title-block parameter a user edited should be adopted back into the
    /// group, or left alone so the next push overwrites it. Pure string/dictionary logic, no Revit API,
    /// so the decision is host-testable.</summary>
    public static class SheetSyncDecision
    {
        public enum Action
        {
            /// <summary>No change to react to.</summary>
            None,
            /// <summary>The sheet value differs from both the table value and the last write: the user edited
            /// it, so it is adopted back into the group.</summary>
            AdoptSheetValue,
        }

        /// <summary>Seeds <see cref="ScheduleItem.SheetValuesWritten"/> for an item that has no snapshot yet,
        /// from the sheet's current values of the <see cref="SyncableParamToFieldKey"/> parameters. No-op
        /// (returns false) when the item is null, a snapshot already exists, or
        /// <paramref name="currentSheetValues"/> is null — the caller saves only on true.</summary>
        public static bool SeedBaseline(ScheduleItem item, IReadOnlyDictionary<string, string> currentSheetValues)
        {
            // An existing snapshot, even an empty one, is never overwritten, so the seed runs at
            // most once per item.
            if (item == null || item.SheetValuesWritten != null || currentSheetValues == null)
            {
                return false;
            }
            var seed = new Dictionary<string, string>(StringComparer.Ordinal);
            // Only the syncable parameters are seeded; others are never compared for adoption.
            foreach (var name in SyncableParamToFieldKey.Keys)
            {
                // A missing or null value is left out of the seed, so Decide treats its last write
                // as unknown.
                if (currentSheetValues.TryGetValue(name, out var value) && value != null)
                {
                    seed[name] = value;
                }
            }
            item.SheetValuesWritten = seed;
            return true;
        }

        /// <summary>Reacts to a sheet title-block read-back. Null and empty values are treated alike.
        ///  - sheetValue == tableValue: nothing to report. None.
        ///  - lastWritten == null: a non-empty sheet value is adopted; an empty one is not.
        ///  - sheetValue == lastWritten: the sheet still holds what sync wrote. None.
        ///  - otherwise the user edited the sheet. AdoptSheetValue.</summary>
        public static Action Decide(string sheetValue, string lastWritten, string tableValue)
        {
            // Null and empty are folded together so a cleared parameter equals an empty table
            // value.
            var read = sheetValue ?? "";
            var table = tableValue ?? "";

            if (string.Equals(read, table, StringComparison.Ordinal))
            {
                return Action.None;
            }
            // No record of a write: only a non-empty sheet value is adopted, so a blank sheet does
            // not wipe table values.
            if (lastWritten == null)
            {
                return read.Length > 0 ? Action.AdoptSheetValue : Action.None;
            }
            // The sheet still holds this add-in's own write while the table has since changed, so
            // the next push should win.
            if (string.Equals(read, lastWritten, StringComparison.Ordinal))
            {
                return Action.None;
            }
            return Action.AdoptSheetValue;
        }

        /// <summary>The sheet parameters whose edits are read back and adopted, mapped to their spec-field
        /// keys.</summary>
        public static readonly IReadOnlyDictionary<string, string> SyncableParamToFieldKey
            = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { CalvaraSheetParamCatalog.Description.Name, "description" },
                { CalvaraSheetParamCatalog.Location.Name, "location" },
                { CalvaraSheetParamCatalog.Leaf.Name, "leaf" },
                { CalvaraSheetParamCatalog.Glazing.Name, "glazing" },
                { CalvaraSheetParamCatalog.Hardware.Name, "hardware" },
                { CalvaraSheetParamCatalog.Frame.Name, "frame" },
                { CalvaraSheetParamCatalog.Finish.Name, "finish" },
                { CalvaraSheetParamCatalog.Notes.Name, "notes" },
            };
    }
}
