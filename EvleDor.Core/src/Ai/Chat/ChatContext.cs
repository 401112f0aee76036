using System.Collections.Generic;
using EvleDor.Core.Ai.Providers;

namespace EvleDor.Core.Ai.Chat
{
    /// <summary>
    /// What one chat turn is shown of the document set: the messages, a few snippets, the actions on
    /// offer and the items they belong to.
    /// </summary>
    public sealed class ChatContext
    {
        public List<ChatMessage> Messages { get; set; } = new List<ChatMessage>();
        public List<RetrievedSnippet> Snippets { get; set; } = new List<RetrievedSnippet>();
        public List<ChatAction> Actions { get; set; } = new List<ChatAction>();
        public List<string> RelevantItemIds { get; set; } = new List<string>();
    }

    /// <summary>One structured item worth mentioning in the answer.</summary>
    public sealed class ChatItemSummary
    {
        public string StableId { get; set; } = "";
        public string Number { get; set; } = "";
        public string Title { get; set; } = "";
        public string Discipline { get; set; } = "";
        public string Dims { get; set; } = "";
        public int Count { get; set; }
    }

    /// <summary>One passage from a document — enough to show it under the answer.</summary>
    public sealed class RetrievedSnippet
    {
        public string DocHash { get; set; } = "";
        public int Page { get; set; }
        /// <summary>
        /// LineFirst and LineLast give the passage's line range on Page.
        /// </summary>
        public int LineFirst { get; set; }
        public int LineLast { get; set; }
        public string Text { get; set; } = "";
        /// <summary>
        /// Score is kept as a whole number alongside the passage.
        /// </summary>
        public int Score { get; set; }
        public string RequirementId { get; set; } = "";
    }

    /// <summary>
    /// An action the shell can run from an answer.
    /// </summary>
    public sealed class ChatAction
    {
        public string Kind { get; set; } = "";
        public string LabelHe { get; set; } = "";
        /// <summary>
        /// Args is a plain string map whose keys depend on Kind.
        /// </summary>
        public Dictionary<string, string> Args { get; set; } = new Dictionary<string, string>();
    }
}
