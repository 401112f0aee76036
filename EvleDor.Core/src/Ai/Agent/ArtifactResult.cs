namespace EvleDor.Core.Ai.Agent
{
    /// <summary>
    /// The result of regenerating a text: whether it was regenerated, how many lines were
    /// removed, the resulting text and the Hebrew notice for the user.
    /// </summary>
    public sealed class ArtifactResult
    {
        public bool Regenerated { get; set; }
        /// <summary>
        /// This counts lines, whereas FilteredText.Removed counts sentences.
        /// </summary>
        public int LinesRemoved { get; set; }
        public string Text { get; set; } = "";
        public string NoticeHe { get; set; } = "";
    }
}
