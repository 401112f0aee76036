namespace EvleDor.Core.Ai.Meetings.Workspace
{
    /// <summary>
    /// Outcome of one workspace file operation. Anything that is not <see cref="Ok"/> leaves the
    /// files as they were.
    /// </summary>
    public enum WorkspaceState
    {
        Ok,
        NotFound,
        InvalidId,
        InvalidArgument,
        AlreadyExists,
        Corrupt,
        IoError
    }

    /// <summary>
    /// Outcome of one transcribe-then-summarise run. <see cref="Completed"/> is another name for
    /// <see cref="Ok"/>, so both spellings compare equal.
    /// </summary>
    public enum FlowState
    {
        Ok,
        Completed = Ok,
        MeetingUnavailable,
        ConsentLocalOnly,
        NoAudio,
        TranscriptFailed,
        IoError
    }

    /// <summary>Outcome of bringing a finished recording into the workspace.</summary>
    public enum IngestState
    {
        Ok,
        InvalidId,
        NotFound,
        StillRecording,
        NotARecording,
        IoError
    }

    /// <summary>Whether a meeting's audio is on disk, was never there, or was removed by retention.</summary>
    public enum MediaState
    {
        None,
        Present,
        Purged
    }

    /// <summary>Outcome of one question asked of the meetings.</summary>
    public enum ChatState
    {
        Answered,
        NotFound,
        EmptyQuestion,
        EmptyTranscript,
        TooLong,
        NoMeetings,
        ProviderTrainsOnData,
        ProviderFailed
    }

    /// <summary>Why a cited time anchor was accepted or refused.</summary>
    public enum AnchorReason
    {
        Verified,
        Malformed,
        NoTimestamps,
        Negative,
        BeyondEnd,
        TimeOutOfRange,
        NoContentWords,
        WordsDoNotMatchTime,
        SameLineAlreadyCited
    }

    /// <summary>What is shown of an answer once its anchors are checked.</summary>
    public enum AnswerOutcome
    {
        Show,
        HideAll,
        NotFound
    }
}
