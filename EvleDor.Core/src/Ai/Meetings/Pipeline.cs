namespace EvleDor.Core.Ai.Meetings;

using EvleDor.Core.Model;

/// <summary>Options for the whole pipeline.</summary>
public sealed class PipelineOptions
{
    /// <summary>
    /// Optional injected decoder. When <c>null</c> the default decoder is used.
    /// </summary>
    public IAudioDecoder Decoder { get; set; }

    public ChunkOptions Chunking { get; set; } = new ChunkOptions();
    public NormalizeOptions Normalize { get; set; } = new NormalizeOptions();
    public SpeechDetectOptions Speech { get; set; } = new SpeechDetectOptions();

    /// <summary>
    /// Normalise the <b>whole</b> signal before the VAD runs.
    /// </summary>
    public bool NormalizeBeforeVad { get; set; } = true;

    /// <summary>
    /// Also normalise each chunk before transcribing it.
    /// </summary>
    public bool NormalizePerChunk { get; set; } = true;

    /// <summary>Merge same-speaker turns separated by at most this gap.</summary>
    public double SpeakerMergeGapSec { get; set; } = 2.5;

    /// <summary>Largest file the pipeline will read. Default 200 MB.</summary>
    public long MaxFileBytes { get; set; } = 200L * 1000 * 1000;
}

/// <summary>Coarse progress, chunk by chunk.</summary>
public struct PipelineProgress
{
    public int ChunkIndex;
    public int ChunkCount;
    /// <summary>
    /// Zero chunks report zero rather than dividing by zero; the value reaches 1 only if ChunkIndex
    /// is set to ChunkCount.
    /// </summary>
    public double Fraction => ChunkCount > 0 ? (double)ChunkIndex / ChunkCount : 0;
}
