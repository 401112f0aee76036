using EvleDor.Core.Ai.Catalog;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Agent
{
    /// <summary>
    /// The estimate for an extraction run: how many documents and candidate chunks
    /// it covers, and what it is expected to cost.
    /// </summary>
    public sealed class ExtractionEstimate
    {
        public int Documents { get; set; }
        public int CandidateChunks { get; set; }

        /// <summary>
        /// In Israeli shekels; meaningless unless HasPrice is set.
        /// </summary>
        public double EstimatedCostIls { get; set; }

        /// <summary>Whether <see cref="EstimatedCostIls"/> rests on a known price.</summary>
        public bool HasPrice { get; set; }
    }

    /// <summary>What one document extraction produced — the receipt for the run that happened.</summary>
    public sealed class ExtractionOutcome
    {
        public int RequirementsAdmitted { get; set; }
        public int ChunksConsidered { get; set; }
        /// <summary>
        /// How many calls to the provider failed during the run; it does not stop the other counts
        /// from being reported.
        /// </summary>
        public int ProviderFailures { get; set; }

        /// <summary>The trial's documents still to convert; null when there is no count.</summary>
        public int? TrialRemaining { get; set; }
    }
}
