using System;

namespace EvleDor.Core.Store
{
    /// <summary>Decides what to do about the <see cref="StoreDocument.ModelIdentity"/> check on a
    /// Sync. Pure domain logic — no document access, no IO, no logging. The caller reads the model's
    /// identity, persists the store when <see cref="Reconcile"/> backfilled, and reports a mismatch.</summary>
    public static class StoreIdentityReconciler
    {
        public enum Outcome
        {
            /// <summary>Same identity on both sides, or nothing to compare (null store / null model) —
            /// sync normally; nothing changed on the store.</summary>
            Match,
            /// <summary>The store had no recorded identity (null/empty), so the current model's
            /// identity was written onto <c>store</c> in place — the caller must persist it. Every store
            /// created before this field existed takes this path on its first Sync; it is NOT a mismatch.</summary>
            Backfilled,
            /// <summary>The store's recorded identity differs from the current model's. Not a hard gate:
            /// the caller surfaces it and continues syncing.</summary>
            Mismatch,
        }

        /// <summary>Compares <c>store.ModelIdentity</c> against <paramref name="modelUniqueId"/>. Returns the
        /// outcome and mutates <c>store.ModelIdentity</c> only on <see cref="Outcome.Backfilled"/> — never on
        /// mismatch (the stored value is the evidence of the mismatch). Comparison is ordinal.</summary>
        public static Outcome Reconcile(StoreDocument store, string modelUniqueId)
        {
            // No store means nothing to compare, so syncing goes on as a match.
            if (store == null)
            {
                return Outcome.Match;
            }
            // Without a model identity nothing is recorded, so a blank value is never written over
            // the store.
            if (string.IsNullOrWhiteSpace(modelUniqueId))
            {
                return Outcome.Match;
            }
            // Whitespace counts as unrecorded, so such a store is backfilled and not reported as a
            // mismatch.
            if (string.IsNullOrWhiteSpace(store.ModelIdentity))
            {
                store.ModelIdentity = modelUniqueId;
                return Outcome.Backfilled;
            }
            // Ordinal: identities differing only in case are a mismatch.
            if (!string.Equals(store.ModelIdentity, modelUniqueId, StringComparison.Ordinal))
            {
                return Outcome.Mismatch;
            }
            return Outcome.Match;
        }
    }
}
