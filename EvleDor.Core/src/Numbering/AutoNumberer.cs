/*
 * Assigns and rearranges item numbers of the form prefix-N per discipline of a StoreDocument.
 * Per-discipline state lives in store.Numbering, keyed by the discipline's name. AssignPending
 * fills blank numbers on included items in creation order. RenumberFromOne compacts included
 * numbers around numbers held by excluded items, and TryRenumber sets one number, swapping with
 * any holder. Freeze makes RenumberFromOne and TryRenumber refuse changes, but AssignPending does
 * not check it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvleDor.Core.Fields;
using EvleDor.Core.Store;

namespace EvleDor.Core.Numbering
{
    public static class AutoNumberer
    {
        public static void AssignPending(StoreDocument store, Discipline discipline)
        {
            string key = discipline.ToString();
            FieldSetDefinition def;
            // A discipline with no field-set definition is left untouched, since there is no
            // prefix to use.
            if (!store.FieldSets.TryGetValue(key, out def)) return;
            string prefix = def.NumberPrefix;

            NumberingState st;
            if (!store.Numbering.TryGetValue(key, out st))
            {
                st = new NumberingState();
                store.Numbering[key] = st;
            }

            // Takes numeric tails of all the discipline's items, included or not, so new numbers
            // avoid every one of them; tails that don't parse are ignored.
            var used = new HashSet<int>(store.Items
                .Where(i => i.Discipline == discipline)
                .Select(i => NumericTail(i.Number))
                .Where(n => n > 0));

            var pending = store.Items
                .Where(i => i.Discipline == discipline && string.IsNullOrEmpty(i.Number) && i.Included)
                .OrderBy(i => i.CreatedAt)
                .ToList();

            // Example: NextNumber 0 and used {1,2,4} give two pending items 3 then 5, after which
            // NextNumber becomes 6.
            int next = Math.Max(1, st.NextNumber);
            foreach (var item in pending)
            {
                while (used.Contains(next)) next++;
                item.Number = prefix + "-" + next;
                used.Add(next);
                next++;
            }

            // NextNumber only moves up here, and is raised past the highest existing number even
            // when nothing was pending.
            if (used.Count > 0)
                st.NextNumber = Math.Max(st.NextNumber, used.Max() + 1);
        }

        public static bool RenumberFromOne(StoreDocument store, Discipline discipline)
        {
            string key = discipline.ToString();
            FieldSetDefinition def;
            if (!store.FieldSets.TryGetValue(key, out def)) return false;

            NumberingState existing;
            if (store.Numbering.TryGetValue(key, out existing) && existing.Frozen) return false;

            string prefix = def.NumberPrefix;
            // Included items without a numeric tail keep their number; the rest are renumbered in
            // their current numeric order.
            var ordered = store.Items
                .Where(i => i.Discipline == discipline && i.Included && NumericTail(i.Number) > 0)
                .OrderBy(i => NumericTail(i.Number)).ToList();
            var taken = new HashSet<int>(store.Items
                .Where(i => i.Discipline == discipline && !i.Included)
                .Select(i => NumericTail(i.Number))
                .Where(n => n > 0));
            // Example: included items 3, 7, 9 with an excluded item holding 2 become 1, 3, 4, and
            // NextNumber is set to 5.
            int next = 1;
            foreach (var item in ordered)
            {
                while (taken.Contains(next)) next++;
                item.Number = prefix + "-" + (next++);
            }

            NumberingState st;
            if (!store.Numbering.TryGetValue(key, out st))
            {
                st = new NumberingState();
                store.Numbering[key] = st;
            }
            // Unlike AssignPending, this can lower NextNumber.
            st.NextNumber = next;
            return true;
        }

        public static bool TryRenumber(StoreDocument store, ScheduleItem item, string newNumber)
        {
            string key = item.Discipline.ToString();
            NumberingState st;
            // With no state for the discipline the change is allowed, and st stays null, so
            // NextNumber is not updated below.
            if (store.Numbering.TryGetValue(key, out st) && st.Frozen) return false;

            var conflict = store.Items.FirstOrDefault(i =>
                i.Discipline == item.Discipline && i.Number == newNumber && !ReferenceEquals(i, item));
            string old = item.Number;
            item.Number = newNumber;
            // The item that held newNumber takes the old number, so the two are swapped rather
            // than duplicated.
            if (conflict != null) conflict.Number = old;

            if (st != null)
            {
                int n = NumericTail(newNumber);
                if (n > 0) st.NextNumber = Math.Max(st.NextNumber, n + 1);
            }
            return true;
        }

        public static void MarkDeleted(StoreDocument store, ScheduleItem item)
        {
        }

        /// <summary>
        /// Creates the state if missing, so freezing works before any numbering has happened.
        /// </summary>
        public static void Freeze(StoreDocument store, Discipline discipline)
        {
            string key = discipline.ToString();
            NumberingState st;
            if (!store.Numbering.TryGetValue(key, out st))
            {
                st = new NumberingState();
                store.Numbering[key] = st;
            }
            st.Frozen = true;
        }

        /// <summary>
        /// Parses the part after the last dash: "D-12" and "12" give 12, while null, empty or a
        /// non-numeric tail such as "12a" give 0, which callers treat as unnumbered.
        /// </summary>
        private static int NumericTail(string number)
        {
            if (string.IsNullOrEmpty(number)) return 0;
            int dash = number.LastIndexOf('-');
            string tail = dash >= 0 ? number.Substring(dash + 1) : number;
            int val;
            return int.TryParse(tail, out val) ? val : 0;
        }
    }
}
