using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Agent
{
    /// <summary>
    /// A minimal MCP (protocol 2024-11-05) client speaking over an abstract stream pair, so that
    /// the framing logic is testable without spawning a subprocess.
    /// </summary>
    /// <remarks>
    /// One request is in flight at a time (serialized by a semaphore), which keeps the framing free
    /// of request/response interleaving. A response whose id does not match is skipped.
    ///
    /// A pending read is kept across requests: a reply that outlived its call's deadline is read
    /// and skipped by the next call rather than handed to it. A request that runs over its deadline
    /// fails, and a stream that closes or breaks fails the request as closed.
    /// </remarks>
    public sealed class McpClient
    {
        public const string ProtocolVersion = "2024-11-05";

        private readonly TextWriter _toServer;
        private readonly TextReader _fromServer;
        private readonly TimeSpan _timeout;
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _initGate = new SemaphoreSlim(1, 1);
        private int _nextId;
        private bool _initialized;
        private Task<string> _pendingRead;

        public McpClient(TextWriter toServer, TextReader fromServer, TimeSpan? timeout = null)
        {
            _toServer = toServer ?? throw new ArgumentNullException(nameof(toServer));
            _fromServer = fromServer ?? throw new ArgumentNullException(nameof(fromServer));
            // With no timeout given, each request waits up to ten minutes.
            _timeout = timeout ?? TimeSpan.FromMinutes(10);
        }

        public async Task<Result<Unit>> Initialize(
            CancellationToken ct = default(CancellationToken), TimeSpan? timeout = null)
        {
            // The handshake runs only once; a failed one leaves the flag unset, so the next call
            // tries again.
            await _initGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (_initialized) return Result.Success();
                var response = await Request("initialize", new Dictionary<string, object>
                {
                    ["protocolVersion"] = ProtocolVersion,
                    ["capabilities"] = new Dictionary<string, object>(),
                    ["clientInfo"] = new Dictionary<string, object> { ["name"] = "solrivel-desktop", ["version"] = "1" },
                }, ct, timeout).ConfigureAwait(false);
                if (!response.Ok) return Result<Unit>.Failure(response.ErrorCode, response.UserMessageHe, response.Detail);
                // The initialized notification has no id and gets no reply, so it is written directly
                // instead of going through Request.
                await _gate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    await WriteLine(
                        MiniJson.Serialize(new Dictionary<string, object>
                        {
                            ["jsonrpc"] = "2.0", ["method"] = "notifications/initialized",
                        }), ct).ConfigureAwait(false);
                }
                finally { _gate.Release(); }
                _initialized = true;
                return Result.Success();
            }
            finally { _initGate.Release(); }
        }

        /// <summary>
        /// Calls a tool and flattens its text content. Tool-level errors (isError) are surfaced as
        /// failures so that the agent sees the reason instead of an empty result.
        /// </summary>
        public async Task<Result<string>> CallTool(
            string name, IDictionary<string, object> arguments,
            CancellationToken ct = default(CancellationToken), TimeSpan? timeout = null)
        {
            var initialized = await Initialize(ct, timeout).ConfigureAwait(false);
            if (!initialized.Ok) return Result<string>.Failure(initialized.ErrorCode, initialized.UserMessageHe, initialized.Detail);
            var response = await Request("tools/call", new Dictionary<string, object>
            {
                ["name"] = name,
                ["arguments"] = arguments,
            }, ct, timeout).ConfigureAwait(false);
            // Transport and protocol failures come back unchanged; only a reply that parsed as a
            // result is flattened here.
            if (!response.Ok) return response;
            McpResponse typed;
            try { typed = MiniJson.Deserialize<McpResponse>(response.Value); }
            catch (Exception) { typed = null; }
            // Text parts are joined with newlines. A reply that does not parse gives empty text
            // and counts as success.
            var text = string.Join(
                "\n",
                (typed?.Result?.Content ?? new List<McpContent>()).Select(c => c.Text));
            if (typed?.Result?.IsError == true)
                return Result<string>.Failure("mcp.toolError", text.Length > 0 ? text : L.T("solrivel.cards.tools.mcp.toolError"), null);
            return Result<string>.Success(text);
        }

        private async Task<Result<string>> Request(
            string method, object parameters, CancellationToken ct, TimeSpan? timeout = null)
        {
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Ids start at 1 and only go up, so a late reply to an earlier request never
                // matches the current id.
                var id = ++_nextId;
                await WriteLine(
                    MiniJson.Serialize(new Dictionary<string, object>
                    {
                        ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters,
                    }), ct).ConfigureAwait(false);

                // The deadline covers every line read for this request, including skipped
                // notifications, not just the first line.
                var deadline = DateTime.UtcNow + (timeout ?? _timeout);
                while (true)
                {
                    // One reader, kept from line to line rather than per call: a reply that outlived
                    // its own timeout has to be skipped by the next call, never handed to it.
                    var remaining = deadline - DateTime.UtcNow;
                    // At zero the delay finishes at once, so a line that is already waiting can
                    // still win the race.
                    if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
                    var read = _pendingRead ?? (_pendingRead = _fromServer.ReadLineAsync());
                    Task finished;
                    using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        finished = await Task.WhenAny(read, Task.Delay(remaining, cts.Token)).ConfigureAwait(false);
                        // Cancelling the linked source stops the delay timer once the race is
                        // decided; it does not touch the pending read.
                        cts.Cancel();
                    }
                    // Cancellation is checked only after the race, and the pending read is left
                    // for the next call.
                    ct.ThrowIfCancellationRequested();
                    if (!ReferenceEquals(finished, read))
                        // The reader stays where it was, so the next call reads from here and drops
                        // whatever arrives late.
                        return Result<string>.Failure("mcp.timeout", L.T("solrivel.cards.tools.mcp.timeout"), null);
                    // The read has finished, so it is cleared and the next loop starts a new one.
                    _pendingRead = null;
                    var line = await read.ConfigureAwait(false);
                    // A null line means the server closed its output.
                    if (line == null) return Result<string>.Failure("mcp.closed", L.T("solrivel.cards.tools.mcp.closed"), null);
                    if (line.Trim().Length == 0) continue;
                    McpResponse response;
                    try { response = MiniJson.Deserialize<McpResponse>(line); }
                    catch (Exception) { continue; } // a notification or chatter
                    // Replies that do not parse to an object, or whose id is a different
                    // request's, are dropped and reading carries on.
                    if (response == null || response.Id != id) continue;
                    if (response.Error != null)
                        return Result<string>.Failure("mcp.error", L.T("solrivel.cards.tools.mcp.serverError"), response.Error.Message);
                    // The raw line is returned so each caller can read the fields it needs.
                    return Result<string>.Success(line);
                }
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException || e is ObjectDisposedException)
            {
                // A closed or broken stream is a result, not an exception.
                _pendingRead = null;
                return Result<string>.Failure("mcp.closed", L.T("solrivel.cards.tools.mcp.closed"), null);
            }
            finally { _gate.Release(); }
        }

        private async Task WriteLine(string json, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // Each message is one line of JSON ending in a newline, flushed at once so the server
            // is not left waiting on a buffer.
            await _toServer.WriteAsync(json + "\n").ConfigureAwait(false);
            await _toServer.FlushAsync().ConfigureAwait(false);
        }
    }
}
