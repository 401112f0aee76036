namespace EvleDor.Core.Ai.Meetings.Workspace {
    using System.Collections.Generic;
    using EvleDor.Core.Ai.Providers;

    /// <summary>
    /// Settings for one transcribe-then-summarise run. Pipeline and Glossary start non-null;
    /// Provider, Summary and Terms are left null until set.
    /// </summary>
    public sealed class FlowOptions {
        public IInferenceProvider Provider { get; set; }
        public PipelineOptions Pipeline { get; set; } = new PipelineOptions();
        public SummaryOptions Summary { get; set; }
        public TermCorrectionOptions Terms { get; set; }
        public IReadOnlyList<string> Glossary { get; set; } = new List<string>();

        /// <summary>Whether a summary is written after transcription.</summary>
        public bool Summarize { get; set; } = true;

        /// <summary>Whether a confident term correction is applied without asking.</summary>
        public bool AutoApplyTerms { get; set; } = true;
    }

    /// <summary>
    /// Outcome of one run. FailedPart stays null unless a part failed, and SilentParts counts parts
    /// within PartCount.
    /// </summary>
    public sealed class FlowResult {
        public FlowState State { get; set; }

        /// <summary>
        /// <see cref="State"/> as the text it is saved with. The localisation
        /// key is derived from that same text.
        /// </summary>
        public string StateKey { get { return MeetingFlow.Wire (State); } }

        /// <summary>
        /// The identifier a language file is keyed by. It is built from the
        /// same text as <see cref="StateKey"/> rather than from a second copy
        /// of the names, so the key for a state can only exist together with
        /// the state itself.
        /// </summary>
        public string UiKey { get { return "meetings.flow.state." + MeetingFlow.Wire (State); } }
        /// <summary>
        /// Both keys below are read from State on every call, so they follow any change to State
        /// without being stored.
        /// </summary>
        public Transcript Transcript { get; set; }
        public TermCorrectionResult Terms { get; set; }
        public MeetingSummary Summary { get; set; }
        public bool SummarySaved { get; set; }
        public int PartCount { get; set; }
        public int SilentParts { get; set; }
        public int? FailedPart { get; set; }
    }
}
