using EvleDor.Core.Ai.Meetings.Workspace;

namespace EvleDor.Core.Ai.Meetings.Calendar
{
    public static partial class OfferPlanner
    {
        /// <summary>The offer card reads its texts from the same table as the summary sheet.</summary>
        private static string S(string key, bool hebrew)
        {
            return SummaryDocument.S(key, hebrew);
        }
    }
}
