namespace EvleDor.Core.Ai.Ingest
{
    // A project subfolder offered in the folder checkbox list.
    public sealed class FolderCandidate
    {
        public bool Include { get; set; }
        /// <summary>
        /// Capped at ProjectDisciplines.CountCap, so 999 can mean more.
        /// </summary>
        public int Documents { get; set; }
        public string Path { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// "other" when no word in ProjectDisciplines.All matched the folder name.
        /// </summary>
        public string DisciplineId { get; set; } = "";
        public string DisciplineHe { get; set; } = "";
    }
}
