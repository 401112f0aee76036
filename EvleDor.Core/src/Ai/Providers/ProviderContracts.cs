using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Providers
{
    /// <summary>A plain chat + structured-extraction provider (meetings, extraction).</summary>
    public interface IInferenceProvider
    {
        string Label { get; }
        PrivacyBadge Privacy { get; }
        ProviderCapabilities Capabilities { get; }
        Task<Result<ChatResult>> Chat(IReadOnlyList<ChatMessage> messages, Action<string> onDelta,
            CancellationToken ct = default);
        Task<Result<InferenceResult>> ExtractStructured(string chunkText, string schemaJson,
            CancellationToken ct = default);
    }

    /// <summary>One engine that chats with tool calls.</summary>
    public interface IToolChatProvider
    {
        EngineKind Engine { get; }
        Task<Result<ToolChatReply>> ChatWithTools(IReadOnlyList<ToolChatMessage> messages,
            IReadOnlyList<ToolDefinition> tools, CancellationToken ct = default);
    }

    /// <summary>The HTTP seam the engine providers post through (tests fake it).</summary>
    public interface IHttpTransport
    {
        /// <summary>
        /// A failure to reach the server comes back as a reply with TransportError set.
        /// </summary>
        Task<HttpReply> Post(string url, string body, IReadOnlyDictionary<string, string> headers,
            CancellationToken ct);
    }

    /// <summary>A transport that also sends arbitrary methods (GET listings, ARM calls).</summary>
    public interface IRestTransport : IHttpTransport
    {
        /// <summary>
        /// body may be null for methods without a body.
        /// </summary>
        Task<HttpReply> Send(string method, string url, string body, IReadOnlyDictionary<string, string> headers,
            CancellationToken ct);
    }

    /// <summary>A bearer-token source (Microsoft sign-in).</summary>
    public interface ITokenSource
    {
        Task<Result<string>> GetToken(string scope, bool forceRefresh = false, CancellationToken ct = default);
    }

    /// <summary>One HTTP reply as the providers see it.</summary>
    public sealed class HttpReply
    {
        public HttpReply(int statusCode, string body, bool transportError)
        {
            StatusCode = statusCode;
            Body = body ?? "";
            TransportError = transportError;
        }

        /// <summary>0 when no reply arrived.</summary>
        public int StatusCode { get; }
        public string Body { get; }
        /// <summary>The request never got an HTTP reply (DNS, TLS, socket, timeout).</summary>
        public bool TransportError { get; }
        public bool IsSuccess => !TransportError && StatusCode >= 200 && StatusCode < 300;
        public bool IsUnauthorized => !TransportError && StatusCode == 401;
        public bool IsRateLimited => !TransportError && StatusCode == 429;
    }
}
