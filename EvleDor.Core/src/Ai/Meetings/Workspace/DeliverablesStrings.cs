namespace EvleDor.Core.Ai.Meetings.Workspace
{
    public static partial class Deliverables
    {
        /// <summary>The deliverables read their texts from the same table as the summary sheet.</summary>
        private static string S(string key, bool hebrew)
        {
            return SummaryDocument.S(key, hebrew);
        }
    }
}
