namespace EvleDor.Core.Ai.Meetings
{
    /// <summary>Where a transcription engine runs: on this machine or at a cloud service.</summary>
    public enum EngineKind
    {
        Local,
        Cloud
    }

    /// <summary>
    /// Outcome of one transcription run. Every refusal keeps the audio and carries its own state,
    /// so the caller can point at the right next step.
    /// </summary>
    public enum TranscriptState
    {
        Ok,
        EmptyFile,
        FileTooLarge,
        UnsupportedFormat,
        UnreadableAudio,
        SilentInput,
        CloudNotEnabled,
        EngineFailed
    }

    /// <summary>The cloud speech service a <see cref="CloudSpeechConfig"/> is meant for.</summary>
    public enum CloudSpeechProvider
    {
        AzureOpenAi,
        AzureSpeech,
        Google
    }

    /// <summary>
    /// Outcome of downloading the local speech model. <see cref="Succeeded"/> is another name for
    /// <see cref="Ok"/>, so both spellings compare equal.
    /// </summary>
    public enum LocalDownloadResult
    {
        Ok,
        Succeeded = Ok,
        Cancelled,
        NetworkError,
        DiskError,
        BadFile
    }

    /// <summary>Whether the local speech model is installed, missing, or cannot be had here.</summary>
    public enum LocalModelState
    {
        Missing,
        Ready,
        Unavailable
    }

    /// <summary>Why a summary line was dropped during anchor verification.</summary>
    public enum DropReason
    {
        NoAnchor,
        NoContentWords,
        NotInTranscript,
        DisagreesWithTranscript
    }

    /// <summary>The section a summary line belongs to.</summary>
    public enum SummaryKind
    {
        Decision,
        Task,
        Point
    }

    /// <summary>
    /// Outcome of summarising a meeting. <see cref="Valid"/>, <see cref="Ready"/> and
    /// <see cref="Written"/> are other names for <see cref="Ok"/>: a summary that succeeded.
    /// </summary>
    public enum SummaryState
    {
        Ok,
        Valid = Ok,
        Ready = Ok,
        Written = Ok,
        EmptyTranscript,
        TranscriptTooLong,
        ProviderFailed,
        ProviderTrainsOnData
    }
}
