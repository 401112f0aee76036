namespace EvleDor.Core.Ai.Frozen
{
    /// <summary>The inference engine behind the agent. None = no engine chosen yet.</summary>
    public enum EngineKind
    {
        None,
        Azure,
        Anthropic,
        OpenAi,
        Gemini
    }

    /// <summary>What the engine may do after the fit gate.</summary>
    public enum EngineMode
    {
        NotSaved,
        /// <summary>Read-only tools: the fit score was too low for writes.</summary>
        Limited,
        Full,
        NotFit
    }

    /// <summary>How the engine authenticates: a stored key or a Microsoft sign-in.</summary>
    public enum EngineAuth
    {
        Key,
        /// <summary>Same member as <see cref="Key"/> under its other name.</summary>
        ApiKey = Key,
        MicrosoftSignIn
    }

    /// <summary>How a portfolio tool is reached from the pane.</summary>
    public enum ToolAvailability
    {
        Live,
        /// <summary>Same member as <see cref="Live"/>: a tool sold now, with a licence and a trial.</summary>
        Paid = Live,
        /// <summary>Same member as <see cref="Live"/> under its other name.</summary>
        Buyable = Live,
        Plugin,
        External,
        Coming
    }

    /// <summary>The kinds of <see cref="LicenseState"/>. Unknown is the default.</summary>
    public enum LicenseStateKind
    {
        Unknown,
        Licensed,
        Trial,
        TrialExhausted,
        NotInstalled
    }

    /// <summary>Why a provider reply ended. Vendor stop/error codes map onto
    /// these; <see cref="ProviderErrorCodes.For"/> maps them onto host codes.</summary>
    public enum ProviderStopReason
    {
        EndTurn,
        ToolUse,
        MaxTokens,
        Stop,
        Truncated,
        Auth,
        Quota,
        NoBalance,
        ModelGone,
        ContextOverflow,
        Network,
        Refused,
        Filtered,
        Unknown
    }

    /// <summary>Where a message's text came from. Untrusted text (documents,
    /// tool results) is wrapped before it reaches a provider.</summary>
    public enum TrustLevel
    {
        Untrusted,
        /// <summary>Written by the product itself.</summary>
        Office,
        /// <summary>The person's own words typed into the pane.</summary>
        User
    }
}
