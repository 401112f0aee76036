namespace EvleDor.Core.Ai.Extract
{
    /// <summary>
    /// The shape of an extracted requirement value. Only Single and Range can be compared by the
    /// stringency engine; a CrossReference carries no value of its own.
    /// </summary>
    public enum RequirementValueKind
    {
        Single,
        Range,
        Disjunction,
        CrossReference
    }
}
