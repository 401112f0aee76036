using System.Collections.Generic;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Providers;

namespace EvleDor.Core.Ai.Agent
{
    /// <summary>
    /// The per-call state the gates read for one tool call.
    /// </summary>
    public sealed class AgentCallContext
    {
        /// <summary>
        /// Defaults are never null, so gates can read any property without null checks.
        /// </summary>
        public ToolCallRequest Call { get; set; } = new ToolCallRequest();
        public AgentTool Tool { get; set; } = new AgentTool();

        /// <summary>Marked sources of the tool's request_file_paths; [] when unmarked.</summary>
        public IReadOnlyList<string> MarkedSources { get; set; } = new string[0];

        /// <summary>The visible part of the message that carried this call.</summary>
        public string UserText { get; set; } = "";

        public PathSet SeenPaths { get; set; } = new PathSet();
        public bool Marked { get; set; }
        public bool HasNewUserMessage { get; set; }

        /// <summary>The envelope's small result.text the dispatcher returns to the model after this call.</summary>
        public string ResultText { get; set; } = "";

        /// <summary>
        /// The turn's composed cards, in the order they will appear. Empty when they have not
        /// been composed yet.
        /// </summary>
        public IReadOnlyList<CardDto> TurnCards { get; set; } = new CardDto[0];

        /// <summary>
        /// Whether every call in this message has succeeded so far.
        /// </summary>
        public bool TurnOk { get; set; } = true;
    }

    /// <summary>
    /// What the agent does after a gate decision: the envelope returned to the model, the cards
    /// and code messages to show, and whether the turn ends.
    /// </summary>
    public sealed class GateOutcome
    {
        public bool EndTurn { get; set; }

        /// <summary>Builds the standard result envelope: ok, code, message_he and data.</summary>
        public static Dictionary<string, object> Env(bool ok, string code, string messageHe, object data = null)
        {
            // The data key is always present, holding null when no data is given.
            return new Dictionary<string, object>
            {
                ["ok"] = ok,
                ["code"] = code,
                ["message_he"] = messageHe,
                ["data"] = data,
            };
        }

        public Dictionary<string, object> Envelope { get; set; } = new Dictionary<string, object>();
        public List<CardDto> Cards { get; set; } = new List<CardDto>();
        public List<string> CodeMessagesHe { get; set; } = new List<string>();
        /// <summary>
        /// Empty string, never null, means no card was asked for.
        /// </summary>
        public string AskedToolId { get; set; } = "";
    }
}
