/*
 * Ceilings for one extraction run: the document and page counts are checked before any call, and
 * the call and token totals are checked during the run. Also holds the error codes and the Hebrew
 * message for a run that exceeds or reaches them.
 */
namespace EvleDor.Core.Ai.Extract
{
    /// <summary>Ceilings for one extraction run. Demo() gives the demo-size ceiling.</summary>
    public sealed class ExtractionRunLimits
    {
        public const string ExceededCode = "ai.runLimitExceeded";
        public const string ReachedCode = "ai.runLimitReached";
        public const string ReachedMessageHe = "הריצה נעצרה כי הגיעה לתקרת הקריאות למודל. מה שכבר חולץ נשמר.";

        public int MaxDocuments { get; set; }
        public int MaxPages { get; set; }
        public int MaxCalls { get; set; }
        public long MaxTokens { get; set; }

        public static ExtractionRunLimits Demo() => new ExtractionRunLimits
        {
            MaxDocuments = 10, MaxPages = 150, MaxCalls = 400, MaxTokens = 500000
        };
    }
}
