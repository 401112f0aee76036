namespace EvleDor.Core.Store
{
    /// <summary>
    /// Whether a committed write went to the type or to one instance.
    /// </summary>
    public enum CommitTargetScope
    {
        Type,
        Instance
    }

    /// <summary>
    /// Why the commit declined to write a target.
    /// </summary>
    public enum SkipReason
    {
        OwnedByAnother
    }

    /// <summary>
    /// How the notebook opened: writable, or read-only because another holder has the lock, a
    /// stale lock could be taken over, or the notebook belongs to a different model.
    /// </summary>
    public enum StoreOpenMode
    {
        ReadWrite,
        ReadOnlyOtherHolder,
        ReadOnlyStaleLockAvailable,
        ReadOnlyModelMismatch
    }

    /// <summary>
    /// Where an item's title came from: its type name or the user.
    /// </summary>
    public enum TitleSource
    {
        Type,
        Custom
    }

    /// <summary>
    /// How an item's width and height were measured.
    /// </summary>
    public enum WhSource
    {
        BoundingBox
    }
}
