using System;
using System.Collections.Generic;
using EvleDor.Core.Ai.Model;

namespace EvleDor.Core.Ai.Metering
{
    /// <summary>
    /// Prices an extraction run before it starts, from the chunks it would send. The per-call
    /// figures are the ones the extraction records against the ledger afterwards (two calls per
    /// chunk, 460 tokens in and 120 out each), so the preview and the spend agree.
    /// </summary>
    public static class CostEstimator
    {
        public const int CallsPerChunk = 2;
        public const int TokensInPerCall = 460;
        public const int TokensOutPerCall = 120;

        public sealed class Estimate
        {
            public int CandidateChunks { get; set; }
            public double EstimatedCostIls { get; set; }
            /// <summary>False when the provider has no price row; the cost is then 0.</summary>
            public bool HasPrice { get; set; }
        }

        /// <summary>
        /// Counts the chunks that would reach the provider, by the extraction's own skip rules: not
        /// yet processed, not held for an operator question and not set aside by the prefilter.
        /// </summary>
        public static Estimate ForChunks(IReadOnlyList<AiChunk> chunks, IEnumerable<string> processedChunkIds,
            UsageLedgerFile prices, string providerLabel)
        {
            var processed = new HashSet<string>(processedChunkIds ?? new string[0], StringComparer.Ordinal);
            int candidates = 0;
            foreach (AiChunk chunk in chunks ?? new AiChunk[0])
            {
                if (processed.Contains(chunk.ChunkId) || chunk.OperatorUnsafe
                    || chunk.Disposition == ChunkDisposition.NoRequirementsPrefilter) continue;
                candidates++;
            }

            ModelPrice price = prices?.PriceFor(providerLabel);
            long calls = (long)candidates * CallsPerChunk;
            return new Estimate
            {
                CandidateChunks = candidates,
                HasPrice = price != null,
                EstimatedCostIls = price == null ? 0 : price.CostOf(calls * TokensInPerCall, calls * TokensOutPerCall),
            };
        }
    }
}
