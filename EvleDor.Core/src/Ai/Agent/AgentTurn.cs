using System.Collections.Generic;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Agent
{
    /// <summary>
    /// What one agent turn hands back to the pane: the answer text, the tools run, the cards,
    /// a pending write awaiting approval, and usage.
    /// </summary>
    public sealed class AgentTurn
    {
        /// <summary>
        /// A new turn starts Ok; only a failure sets it false, together with ErrorCode.
        /// </summary>
        public bool Ok { get; set; } = true;
        public string ErrorCode { get; set; } = "";
        public string Text { get; set; } = "";
        public List<string> ToolsRun { get; set; } = new List<string>();
        public List<CardDto> Cards { get; set; } = new List<CardDto>();
        public List<string> CodeMessagesHe { get; set; } = new List<string>();
        public List<string> AskedToolIds { get; set; } = new List<string>();
        /// <summary>Null when no write is waiting for approval.</summary>
        public PendingApproval Pending { get; set; }
        public int TokensIn { get; set; }
        public int TokensOut { get; set; }
        public ProviderStopReason Stop { get; set; }
        public bool StepCapReached { get; set; }
        public string DroppedText { get; set; } = "";
        public string GuardLineHe { get; set; } = "";
        public bool Marked { get; set; }
        public List<string> MarkedSources { get; set; } = new List<string>();
    }

    /// <summary>
    /// A tool call the host ran before the turn, recorded into the transcript with its result.
    /// </summary>
    public sealed class PreTurnCall
    {
        public string Name { get; set; } = "";
        public string ArgumentsJson { get; set; } = "";
        public string Result { get; set; } = "";
    }
}
