using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvleDor.Core.Ai.Providers
{
    /// <summary>
    /// The real transport: one shared HttpClient for every engine, listing and Azure call. A
    /// request that gets no HTTP reply (DNS, TLS, socket, timeout) comes back as a reply with
    /// TransportError set; only the caller's own cancellation is thrown.
    /// </summary>
    public sealed class HttpClientTransport : IRestTransport
    {
        private static readonly HttpClient Shared = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

        public Task<HttpReply> Post(string url, string body, IReadOnlyDictionary<string, string> headers, CancellationToken ct)
        {
            return Send("POST", url, body, headers, ct);
        }

        public async Task<HttpReply> Send(string method, string url, string body, IReadOnlyDictionary<string, string> headers,
            CancellationToken ct)
        {
            try
            {
                using (var request = new HttpRequestMessage(new HttpMethod(method), url))
                {
                    if (body != null) { request.Content = new StringContent(body, new UTF8Encoding(false), "application/json"); }
                    if (headers != null)
                    {
                        foreach (var h in headers) { request.Headers.TryAddWithoutValidation(h.Key, h.Value); }
                    }
                    using (var response = await Shared.SendAsync(request, ct).ConfigureAwait(false))
                    {
                        string text = response.Content == null ? "" : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return new HttpReply((int)response.StatusCode, text, false);
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception) { return new HttpReply(0, "", true); }
        }
    }
}
