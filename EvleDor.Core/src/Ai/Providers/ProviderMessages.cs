using System.Collections.Generic;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Providers
{
    /// <summary>One message of a tool-chat transcript.</summary>
    public sealed class ToolChatMessage
    {
        /// <summary>system | user | assistant | tool.</summary>
        public string Role { get; set; } = "";
        public string Content { get; set; } = "";
        /// <summary>
        /// Defaults to Office, so a message the code writes itself needs no tag; document and tool
        /// text must be marked Untrusted explicitly.
        /// </summary>
        public TrustLevel Trust { get; set; } = TrustLevel.Office;
        /// <summary>The calls an assistant message made. Never null.</summary>
        public List<ToolCallRequest> ToolCalls { get; set; } = new List<ToolCallRequest>();
        /// <summary>The call a tool message answers.</summary>
        public string ToolCallId { get; set; } = "";
        public bool IsError { get; set; }
        /// <summary>Opaque engine state carried back on the next request.</summary>
        public string ProviderState { get; set; } = "";
        /// <summary>Empty = no image attached.</summary>
        public string ImageBase64 { get; set; } = "";
        public string ImageMime { get; set; } = "";
    }

    /// <summary>A tool offered to the model.</summary>
    public sealed class ToolDefinition
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>JSON schema of the arguments.</summary>
        public string ParametersJson { get; set; } = "";
        /// <summary>Write tools need approval and are hidden in Limited mode.</summary>
        public bool IsWrite { get; set; }
    }

    /// <summary>One tool call the model asked for.</summary>
    public sealed class ToolCallRequest
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string ArgumentsJson { get; set; } = "";
    }

    /// <summary>One tool-chat reply: text and/or tool calls, plus usage.</summary>
    public sealed class ToolChatReply
    {
        public string Text { get; set; } = "";
        public List<ToolCallRequest> ToolCalls { get; set; } = new List<ToolCallRequest>();
        public ProviderStopReason StopReason { get; set; }
        public int TokensIn { get; set; }
        public int TokensOut { get; set; }
        public int CachedTokensIn { get; set; }
        public int ReasoningTokens { get; set; }
        public string ProviderState { get; set; } = "";
    }

    /// <summary>One plain chat message (no tools).</summary>
    public sealed class ChatMessage
    {
        public string Role { get; set; } = "";
        public string Content { get; set; } = "";
    }

    /// <summary>A plain chat answer.</summary>
    public sealed class ChatResult
    {
        public string Text { get; set; } = "";
        public int TokensIn { get; set; }
        public int TokensOut { get; set; }
        public string ProviderLabel { get; set; } = "";
    }

    /// <summary>A structured-extraction answer (JSON text).</summary>
    public sealed class InferenceResult
    {
        public string Json { get; set; } = "";
        public int TokensIn { get; set; }
        public int TokensOut { get; set; }
    }

    /// <summary>Limits of a provider. 0 = unknown.</summary>
    public sealed class ProviderCapabilities
    {
        /// <summary>Context window in tokens.</summary>
        public int MaxContext { get; set; }
    }

    /// <summary>The privacy facts shown for a provider.</summary>
    public sealed class PrivacyBadge
    {
        /// <summary>True blocks meeting content from being sent.</summary>
        public bool TrainsOnData { get; set; }
    }
}
