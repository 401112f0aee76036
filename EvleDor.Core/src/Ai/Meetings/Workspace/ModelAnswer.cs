using System.Collections.Generic;
using System.Linq;

namespace EvleDor.Core.Ai.Meetings.Workspace
{
    /// <summary>Stable non-localised codes for the local meeting assistant. Presentation
    /// may localise them; file/schema never do.</summary>
    public static class ChatStateKeys
    {
        public const string UncheckedKey = "meetings.chat.unchecked";

        /// <summary>
        /// These strings are written to files and must stay stable; a new state missing here is
        /// written as "unknown".
        /// </summary>
        public static string Wire(ChatState s)
        {
            switch (s)
            {
                case ChatState.Answered: return "answered";
                case ChatState.NotFound: return "not-found";
                case ChatState.EmptyQuestion: return "empty-question";
                case ChatState.EmptyTranscript: return "empty-transcript";
                case ChatState.TooLong: return "too-long";
                case ChatState.ProviderFailed: return "provider-failed";
                case ChatState.ProviderTrainsOnData: return "provider-trains-on-data";
                case ChatState.NoMeetings: return "no-meetings";
            }
            return "unknown";
        }

        /// <summary>
        /// Resource key for one answer state. <c>NotFound</c> has its own workspace key; every
        /// other state maps to the chat state key built from its wire code.
        /// </summary>
        public static string UiKey(ChatState s) =>
            s == ChatState.NotFound ? "meetings.workspace.answer.not-found" : "meetings.chat.state." + Wire(s);

        /// <summary>Question suggestions used before any text is typed. They are user-facing
        /// example prompts (not answer file data) so they get their own localised keys.</summary>
        public static readonly string[] SuggestedQuestionKeys =
        {
            "meetings.chat.suggest.decisions",
            "meetings.chat.suggest.tasks",
            "meetings.chat.suggest.open",
            "meetings.chat.suggest.next",
        };
    }

    /// <summary>A jump target carried by a model answer line. It carries the meeting id
    /// because seconds alone do not identify one recording in a multi-meeting search.</summary>
    public sealed class ChatCitation
    {
        public string MeetingId { get; set; } = "";
        public double Seconds { get; set; }
        /// <summary>
        /// -1 means no segment was resolved for this citation.
        /// </summary>
        public int SegmentIndex { get; set; } = -1;
        public ChatCitation() { }
    }

    /// <summary>One visible answer line after verification and a stable copy form without
    /// raw model timestamp tags.</summary>
    public sealed class ChatAnswerLine
    {
        public string Text { get; set; } = "";
        public List<ChatCitation> Citations { get; set; } = new List<ChatCitation>();
        public ChatAnswerLine() { }
    }

    /// <summary>One turn of the recent conversation history.</summary>
    public sealed class ChatTurn
    {
        public bool FromUser { get; set; }
        public string Text { get; set; } = "";
        public ChatTurn() { }
    }

    /// <summary>
    /// Result of one local, retrieval-augmented question. It never exposes raw model lines.
    /// </summary>
    public sealed class ChatAnswer
    {
        public ChatState State { get; set; }
        public string ErrorCode { get; set; }
        public List<ChatAnswerLine> Lines { get; set; } = new List<ChatAnswerLine>();
        public int DroppedLines { get; set; }
        public bool AnchorsChecked { get; set; } = true;
        public int TokensIn { get; set; }
        public int TokensOut { get; set; }
        public int MeetingsSearched { get; set; }
        public int MeetingsSkipped { get; set; }
        public bool Sent { get; set; }
        public bool FromExcerpts { get; set; }
        public bool FromSummaries { get; set; }

        /// <summary>Stable, non-localised code of the answer state.</summary>
        public string StateKey => ChatStateKeys.Wire(State);
        /// <summary>
        /// An answered state has no status message, so the key is null.
        /// </summary>
        public string UiKey => State == ChatState.Answered ? null : ChatStateKeys.UiKey(State);
        /// <summary>Plain visible answer text, joined from already verified lines. Provider
        /// fields are impossible to bind because only ChatAnswerLine values form the string.</summary>
        public string PlainText => string.Join("\n", Lines.Select(l => l.Text));
    }

    /// <summary>Bounds for one question: history, question length, token budgets and how
    /// much meeting material goes into the prompt.</summary>
    public sealed class ChatOptions
    {
        public int MaxHistoryTurns { get; set; } = 6;
        public int MaxQuestionChars { get; set; } = 2000;
        public int PromptOverheadTokens { get; set; } = 300;
        public int ReplyTokens { get; set; } = 800;
        public int MaxExcerpts { get; set; } = 24;
        public int NeighbourLines { get; set; } = 1;
        public int MaxExcerptChars { get; set; } = 24000;
        /// <summary>Cap on how many usable meetings (those with a summary and/or a nonempty
        /// transcript) are considered per ask. Kept low on purpose: a local model's context
        /// budget is the binding limit.</summary>
        public int MaxSummaryMeetings { get; set; } = 8;
        /// <summary>Hard per-meeting line cap for summaries, separate from the overall budget
        /// that decides how many lines the whole prompt may carry.</summary>
        public int MaxSummaryLinesPerMeeting { get; set; } = 40;
        public AnchorVerifier Verifier { get; set; } = new AnchorVerifier();
    }
}
