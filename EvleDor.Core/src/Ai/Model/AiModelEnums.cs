namespace EvleDor.Core.Ai.Model
{
    /// <summary>
    /// What became of one page: text read directly, waiting for OCR, read by OCR (OcrdLow when the
    /// OCR result is poor), or skipped.
    /// </summary>
    public enum AiPageState
    {
        ExtractedText,
        NeedsOcr,
        Ocrd,
        OcrdLow,
        Skipped
    }

    /// <summary>
    /// How extraction treats a chunk. None, the default, means the chunk is extracted as usual.
    /// </summary>
    public enum ChunkDisposition
    {
        None,
        NoRequirementsPrefilter
    }
}
