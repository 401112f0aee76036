namespace EvleDor.Core.Ai.Meetings.Workspace
{
    /// <summary>A token of a text: its position there and its normalized form.</summary>
    public sealed class TextToken
    {
        public int Start { get; set; }
        public int Length { get; set; }
        public string Norm { get; set; } = "";
    }
}
