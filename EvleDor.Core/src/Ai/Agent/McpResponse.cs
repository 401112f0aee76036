/*
 * Plain classes that MiniJson fills from one reply line; McpClient reads Id, Error and each
 * Content Text from them.
 */
using System.Collections.Generic;

namespace EvleDor.Core.Ai.Agent
{
    /// <summary>Deserialization targets for the subset of the protocol this client reads.</summary>
    public sealed class McpResponse
    {
        /// <summary>
        /// A reply whose Id differs from the current request's id is skipped, so a late reply is
        /// dropped.
        /// </summary>
        public int Id { get; set; }
        public McpResult Result { get; set; }
        public McpError Error { get; set; }
    }

    public sealed class McpResult
    {
        public List<McpContent> Content { get; set; } = new List<McpContent>();
        /// <summary>
        /// When true, CallTool returns the joined text as a failure.
        /// </summary>
        public bool IsError { get; set; }
    }

    public sealed class McpContent
    {
        public string Text { get; set; } = "";
    }

    public sealed class McpError
    {
        public string Message { get; set; } = "";
    }
}
