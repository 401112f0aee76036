namespace EvleDor.Core.Ai.Ingest
{
    // One consultant discipline: its id, Hebrew display name, whether its folders are
    // searched by default, and the normalised words that identify it in a folder name.
    public sealed class ConsultantField
    {
        public string Id { get; set; } = "";
        public string NameHe { get; set; } = "";
        public bool IncludeByDefault { get; set; } = true;
        /// <summary>
        /// Already normalised by D, so each entry is lower-case letters separated by single spaces.
        /// </summary>
        internal string[] Words { get; set; } = new string[0];
    }
}
