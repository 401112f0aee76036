namespace EvleDor.Core.Ai.Meetings.Workspace
{
    /// <summary>
    /// Progress of a meeting run: which part (1-based) of how many, and the pipeline's own
    /// progress inside that part.
    /// </summary>
    public sealed class FlowProgress
    {
        public int Part { get; set; }
        public int PartCount { get; set; }
        public PipelineProgress InPart { get; set; }
    }
}
