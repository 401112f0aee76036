/*
 * Plain data types for a saved chat. A ChatFile stores the schema version, the ordered turns and
 * the session token totals. Each turn carries its role, text, time, token counts and citations,
 * and each citation points at a document hash, a page and a line range.
 */
using System;
using System.Collections.Generic;

namespace EvleDor.Core.Ai.Chat
{
    public sealed class ChatTurn
    {
        public string Role { get; set; } = "user";   // user | assistant | summary
        public string Text { get; set; } = "";
        public DateTimeOffset At { get; set; }
        public int TokensIn { get; set; }
        public int TokensOut { get; set; }
        public List<ChatCitation> Citations { get; set; } = new List<ChatCitation>();
    }

    public sealed class ChatCitation
    {
        public string DocHash { get; set; } = "";
        public int Page { get; set; }
        public int LineFirst { get; set; }
        public int LineLast { get; set; }
        public string Snippet { get; set; } = "";
        public string RequirementId { get; set; } = "";
    }

    public sealed class ChatFile
    {
        public int SchemaVersion { get; set; } = 1;
        /// <summary>
        /// Turns starts as an empty list, so a new file never has null turns.
        /// </summary>
        public List<ChatTurn> Turns { get; set; } = new List<ChatTurn>();
        public int SessionTokensIn { get; set; }
        public int SessionTokensOut { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }
    }
}
