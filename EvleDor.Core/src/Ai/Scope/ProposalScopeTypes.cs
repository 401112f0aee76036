/*
 * Data shapes that flow through proposal scope matching: items to test, the Confirmed/Unverified
 * split with its leftover qualifier words, one proposed change, and a proposal resolved for one
 * axis together with its match.
 */
using System.Collections.Generic;

using EvleDor.Core.Fields;

namespace EvleDor.Core.Ai.Scope
{
    public sealed class ScopeTargetItem
    {
        public string StableId { get; set; } = "";
        public string Category { get; set; } = "";
        public Discipline Discipline { get; set; }
        /// <summary>
        /// Match skips items that are not included, and it skips curtain walls regardless of this
        /// flag.
        /// </summary>
        public bool Included { get; set; }
        public bool IsCurtainWall { get; set; }
    }

    public sealed class ProposalScopeMatch
    {
        public List<string> Confirmed { get; } = new List<string>();
        public List<string> Unverified { get; } = new List<string>();
        /// <summary>
        /// Holds the leftover scope words joined by single spaces. When it is non-empty, no item is
        /// confirmed.
        /// </summary>
        public string Qualifier { get; set; } = "";
    }

    public sealed class ProposalChange
    {
        public string? Axis { get; set; }
        public string StableId { get; set; } = "";
        public string Parameter { get; set; } = "";
        /// <summary>
        /// Expected as a number in invariant form, optionally followed by a space and the unit
        /// display label.
        /// </summary>
        public string Value { get; set; } = "";
    }

    public sealed class ResolvedProposal
    {
        public double ChosenValue { get; set; }
        public string CanonicalUnit { get; set; } = "";
        public ProposalScopeMatch Match { get; set; } = new ProposalScopeMatch();
    }
}
