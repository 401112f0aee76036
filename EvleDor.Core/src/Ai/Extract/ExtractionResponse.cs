/*
 * Plain data shapes for a list of lightweight requirement records; RequirementGate.Check judges
 * each RequirementLite against an axis table before it is accepted.
 */
using System.Collections.Generic;

namespace EvleDor.Core.Ai.Extract
{
    public sealed class ExtractionResponse
    {
        public List<RequirementLite> Requirements { get; set; } = new List<RequirementLite>();
    }

    public sealed class RequirementLite
    {
        /// <summary>
        /// Both bounds are nullable; Check tests ValueHigh only when Value has already passed the
        /// unit and range checks.
        /// </summary>
        public double? Value { get; set; }
        public double? ValueHigh { get; set; }
        public bool CostImpact { get; set; }
        public bool Uncertain { get; set; }
        public string RawSnippet { get; set; } = "";
        public string Axis { get; set; } = "";
        /// <summary>
        /// Single is the default; Disjunction and CrossReference change how Check treats a missing
        /// Value.
        /// </summary>
        public RequirementValueKind ValueKind { get; set; } = RequirementValueKind.Single;
        public List<string> Disjuncts { get; set; } = new List<string>();
        public string Operator { get; set; } = "";
        public string Unit { get; set; } = "";
        public string ScopeText { get; set; } = "";
        public AuthorityTier AuthorityTier { get; set; } = AuthorityTier.Consultant;
        public bool Mandatory { get; set; } = true;
    }
}
