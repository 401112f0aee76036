namespace EvleDor.Core.Ai.Meetings.Calendar
{
    /// <summary>The calendar service an event or account comes from.</summary>
    public enum CalendarProvider
    {
        Microsoft,
        Google
    }

    /// <summary>Outcome of one calendar fetch.</summary>
    public enum CalendarFetchState
    {
        Ok,
        AuthNeeded,
        Offline,
        Error
    }
}
