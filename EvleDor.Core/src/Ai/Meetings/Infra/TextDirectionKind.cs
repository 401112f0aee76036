namespace EvleDor.Core.Ai.Meetings.Infra
{
    /// <summary>The writing direction a piece of text shows: none, left-to-right, right-to-left or both.</summary>
    public enum TextDirectionKind
    {
        Neutral,
        Ltr,
        Rtl,
        Mixed
    }
}
