using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EvleDor.Core.Ai.Providers.Engines
{
    /// <summary>
    /// The posting loop under every engine: one request, and a bounded number of waits and
    /// resends while the service answers with something the engine calls retryable.
    /// </summary>
    internal abstract class HttpProviderBase
    {
        /// <summary>Three resends, about 12 seconds of waiting in all.</summary>
        private static readonly int[] DefaultBackoffMs = { 1000, 3000, 8000 };

        private readonly IHttpTransport _transport;
        private readonly int[] _backoffMs;
        private readonly Func<int, CancellationToken, Task> _delay;

        protected HttpProviderBase(IHttpTransport transport, int[] backoffMs, Func<int, CancellationToken, Task> delay)
        {
            _transport = transport;
            _backoffMs = backoffMs ?? DefaultBackoffMs;
            _delay = delay ?? ((ms, ct) => Task.Delay(ms, ct));
        }

        /// <summary>
        /// Posts the body and returns the last reply. The headers are built again for every send.
        /// A transport that throws counts as a reply with TransportError set; the caller's
        /// cancellation is passed on as an exception.
        /// </summary>
        protected async Task<HttpReply> PostRaw(string url, string body, Func<IReadOnlyDictionary<string, string>> headers,
            Func<HttpReply, int, bool> isRetryable, CancellationToken ct)
        {
            for (int attempt = 0; ; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                HttpReply reply;
                try { reply = await _transport.Post(url, body, headers(), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception) { reply = new HttpReply(0, "", true); }
                if (reply.IsSuccess || attempt >= _backoffMs.Length || !isRetryable(reply, attempt)) { return reply; }
                await _delay(_backoffMs[attempt], ct).ConfigureAwait(false);
            }
        }
    }
}
