namespace Solrivel.Recorder.Core
{
    /// <summary>What happens to a finished recording's media: the choices of the end question.</summary>
    internal static class Retention
    {
        public const string Delete = "delete";
        public const string TenDays = "keep10d";
        public const string Forever = "keepForever";
        public const int Days = 10;

        public static bool IsChoice(string mode)
        {
            return mode == Delete || mode == TenDays || mode == Forever;
        }
    }
}
