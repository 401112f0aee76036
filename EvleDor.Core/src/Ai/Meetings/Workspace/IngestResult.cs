/*
 * Holds the outcome of an ingest and turns its state into fixed wire strings. Ok, StateKey and
 * UiKey are all computed from State on each read, so setting State alone updates all three.
 */
namespace EvleDor.Core.Ai.Meetings.Workspace
{
    /// <summary>The outcome of bringing a recording into the workspace.</summary>
    public sealed class IngestResult
    {
        public IngestState State { get; set; }
        public MeetingMeta Meta { get; set; }
        public int Bookmarks { get; set; }
        public bool AlreadyDone { get; set; }

        public bool Ok
        {
            get { return State == IngestState.Ok; }
        }

        public string StateKey
        {
            get { return Wire(State); }
        }

        public string UiKey
        {
            // For example, NotFound gives "meetings.ingest.state.not-found".
            get { return "meetings.ingest.state." + Wire(State); }
        }

        public static string Wire(IngestState s)
        {
            switch (s)
            {
                case IngestState.Ok: return "ok";
                case IngestState.InvalidId: return "invalid-id";
                case IngestState.NotFound: return "not-found";
                case IngestState.StillRecording: return "still-recording";
                case IngestState.NotARecording: return "not-a-recording";
                // Any state without its own case above also reads as "io-error".
                default: return "io-error";
            }
        }
    }
}
