namespace EvleDor.Core.Fields
{
    /// <summary>
    /// The trade a schedule item belongs to. The member name is the key of its field set and
    /// numbering state, so names must not change.
    /// </summary>
    public enum Discipline
    {
        Aluminum,
        Metalwork,
        Carpentry,
        SpecialCarpentry
    }
}
