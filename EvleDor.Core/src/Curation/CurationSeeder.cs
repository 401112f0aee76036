using System;
using System.Collections.Generic;
using System.Linq;
using EvleDor.Core.Store;

namespace EvleDor.Core.Curation
{
    /// <summary>
    /// Store-level upkeep of the seeded items.
    /// </summary>
    public static class CurationSeeder
    {
        /// <summary>
        /// The retired seeder exploded a curtain wall into its parts: next to the curtain-wall group it
        /// seeded one regular item per panel or opening, tied to the wall as its companions. Panels are
        /// now lettered inside the wall's own group (CwPanelLettering), so those companion items are
        /// removed, together with every reference to them. Returns how many were removed; a store
        /// without them is left untouched.
        /// </summary>
        public static int MigrateLegacyCurtainWallExplosion(StoreDocument doc)
        {
            // Only regular items named as a companion of a curtain-wall group are exploded parts;
            // a curtain wall tied to another curtain wall stays.
            var companions = new HashSet<string>(doc.Items
                .Where(i => i.IsCurtainWall)
                .SelectMany(i => i.CompanionStableIds), StringComparer.Ordinal);
            var exploded = new HashSet<string>(doc.Items
                .Where(i => !i.IsCurtainWall && companions.Contains(i.StableId))
                .Select(i => i.StableId), StringComparer.Ordinal);
            if (exploded.Count == 0) return 0;

            var removed = doc.Items.RemoveAll(i => exploded.Contains(i.StableId));

            foreach (var item in doc.Items)
            {
                if (item.CompanionStableIds.RemoveAll(exploded.Contains) > 0)
                    item.UpdatedAt = DateTimeOffset.UtcNow;
            }
            foreach (var key in doc.BindingMap.Keys.Where(exploded.Contains).ToList())
                doc.BindingMap.Remove(key);
            return removed;
        }
    }
}
