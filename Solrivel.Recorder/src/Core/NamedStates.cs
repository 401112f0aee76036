namespace Solrivel.Recorder.Core
{
    /// <summary>
    /// The string keys the desktop translates: solrivel.recorder.error.&lt;code&gt; for errors and
    /// solrivel.recorder.state.&lt;name&gt; for named states.
    /// </summary>
    internal static class NamedStates
    {
        public const string ErrorPrefix = "solrivel.recorder.error.";
        public const string StatePrefix = "solrivel.recorder.state.";

        public static string ErrorKey(string code) => ErrorPrefix + code;

        public static string StringKey(string state) => StatePrefix + state;

        /// <summary>
        /// The key for a state that comes with a severity. The one screen-stalled text tells of a
        /// hidden or minimised window, the warning episode; an information episode (frames that do
        /// not change) has no text, so it carries no key and the desktop says nothing.
        /// </summary>
        public static string StringKeyFor(string state, string severity)
        {
            return severity == ScreenWatch.Info ? null : StringKey(state);
        }
    }
}
