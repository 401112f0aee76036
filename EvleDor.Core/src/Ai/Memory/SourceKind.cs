namespace EvleDor.Core.Ai.Memory
{
    /// <summary>
    /// How a source text is laid out: PDF pages joined by form feeds, plain lines, or a WebVTT
    /// transcript whose cue lines are skipped when anchoring.
    /// </summary>
    public enum SourceKind
    {
        Pdf,
        Lines,
        Vtt
    }
}
