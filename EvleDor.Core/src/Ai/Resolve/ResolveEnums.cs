namespace EvleDor.Core.Ai.Resolve
{
    /// <summary>
    /// The authority tier of a considered source, as shown on the explain card. Members mirror
    /// Ai.Extract.AuthorityTier in the same order, since values are cast straight across.
    /// </summary>
    public enum AuthorityTierRef
    {
        Office,
        Developer,
        Contractor,
        Fabricator,
        Consultant,
        Authority,
        Standard
    }

    /// <summary>
    /// Which rule picked the resolved value (§6.2).
    /// </summary>
    public enum ResolutionRule
    {
        SingleSource,
        StricterAtCommonScope,
        Conflict,
        LatticeIncomparable
    }

    /// <summary>
    /// A resolved value is proposed unless a stricter non-mandatory source still waits for the
    /// developer.
    /// </summary>
    public enum ResolvedStatus
    {
        Proposed,
        PendingDeveloper
    }

    /// <summary>
    /// Whether a larger or a smaller canonical value is the stricter one on an axis.
    /// </summary>
    public enum StrictDirection
    {
        HigherIsStricter,
        LowerIsStricter
    }
}
