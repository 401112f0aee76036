namespace EvleDor.Core.Ai.Meetings
{
    /// <summary>Where a term suggestion stands with the user.</summary>
    public enum SuggestionState
    {
        Pending,
        Accepted,
        Dismissed
    }

    /// <summary>Why a proposed term correction was refused.</summary>
    public enum TermRejectReason
    {
        NotGlossaryTerm,
        NotSimilar,
        ContainsDigit,
        ProtectedWord,
        PrefixChanged,
        LineTooLong,
        PureDeletion,
        PureInsertion,
        RunTooLong,
        RunSwallowsWord,
        OneLetterWordDropped,
        ConcatenatedSimilar
    }

    /// <summary>Outcome of one term-correction pass over a transcript.</summary>
    public enum TermCorrectionOutcome
    {
        Accepted,
        Suggested,
        NothingToCorrect,
        EmptyGlossary,
        NoChanges,
        ProviderTrainsOnData,
        ProviderFailed,
        RejectedLineMismatch,
        RejectedNewSentence,
        RejectedTokenCount,
        RejectedLineTokenCount,
        RejectedGlossary
    }

    /// <summary>Why a term suggestion is shown with a caution rather than applied.</summary>
    public enum CautionReason
    {
        CommonWord,
        TermIsCommonWord,
        ShortTerm,
        MultiTokenRun,
        MultiWordTerm,
        PrefixDropped,
        AmbiguousTerm,
        NegatingPrefix,
        OverlappingSuggestion
    }

    /// <summary>How one token changed between the original and the corrected line.</summary>
    public enum TokenChangeKind
    {
        Replace,
        Insert,
        Delete
    }
}
