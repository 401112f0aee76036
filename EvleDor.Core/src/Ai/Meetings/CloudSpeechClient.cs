/*
 * Sends WAV audio to a configured https speech service and turns the replies into one
 * EngineChunkResult or a named failure key. RecognizeAsync checks the config and audio, cuts long
 * audio into MaxRequestSeconds parts with Split, sends each part through SendWithRetriesAsync, and
 * shifts the returned times by the part's offset before merging. SendWithRetriesAsync paces sends,
 * has the subclass build each request, and maps the HTTP status to a failure key. It retries
 * network errors, 429, 5xx and service-unavailable replies with growing waits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace EvleDor.Core.Ai.Meetings
{
    /// <summary>Settings a cloud provider exchanges with the app.</summary>
    public sealed class CloudSpeechConfig
    {
        /// <summary>The provider's endpoint URL, exactly as the user entered it.</summary>
        public string Endpoint { get; set; } = "";

        /// <summary>The API key, exactly as entered.</summary>
        public string ApiKey { get; set; } = "";

        /// <summary>Language tag passed to the provider.</summary>
        public string Language { get; set; } = "";

        /// <summary>An explicit model id, or empty for the provider's own default.</summary>
        public string Model { get; set; }

        /// <summary>Version segment for provider families that are versioned in the path.
        /// Empty means the client's own default.</summary>
        public string ApiVersion { get; set; }

        /// <summary>Longest clip the provider accepts per request, in seconds. Longer audio is
        /// split into parts of this length and the results merged back together.</summary>
        public double MaxRequestSeconds { get; set; } = 55;

        /// <summary>Byte ceiling a single request may reach.</summary>
        public int MaxRequestBytes { get; set; } = 8 * 1000 * 1000;

        /// <summary>Times a failed request is re-sent after the first try.</summary>
        public int MaxRetries { get; set; } = 3;

        /// <summary>Minimum spacing between requests, 0 for no pacing.</summary>
        public double MinSecondsBetweenRequests { get; set; }

        /// <summary>Per-request transport timeout shared by every cloud provider.</summary>
        public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(60);

        /// <summary>Upper bound on a retry wait; a larger server-supplied Retry-After hint is
        /// capped to this value.</summary>
        public TimeSpan MaxRetryDelay { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>True only when the endpoint is a usable https URL and a key and language are present.
        /// Clients report not-configured instead of firing a request that cannot succeed.</summary>
        internal bool Complete
        {
            get
            {
                return ParsedEndpoint() != null
                    && !string.IsNullOrWhiteSpace(ApiKey)
                    && !string.IsNullOrWhiteSpace(Language);
            }
        }
        /// <summary>
        /// Trims the text and accepts only an absolute https URI with no user info, query or
        /// fragment; anything else gives null, which Complete and RecognizeAsync both treat as not
        /// configured.
        /// </summary>
        internal Uri ParsedEndpoint()
        {
            if (string.IsNullOrWhiteSpace(Endpoint)) return null;
            Uri u;
            if (!Uri.TryCreate(Endpoint.Trim(), UriKind.Absolute, out u)) return null;
            if (u.Scheme != Uri.UriSchemeHttps) return null;
            if (!string.IsNullOrEmpty(u.UserInfo)) return null;
            if (!string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment)) return null;
            return u;
        }
        /// <summary>
        /// Returns only the type name, so formatting the object never includes Endpoint or ApiKey.
        /// </summary>
        public override string ToString()
        {
            return "CloudSpeechConfig";
        }
    }

    public abstract class CloudSpeechClientBase : ICloudSpeechClient
    {
        /// <summary>Which family this instance speaks for.</summary>
        public abstract CloudSpeechProvider Provider { get; }

        private readonly CloudSpeechConfig _cfg;
        private readonly HttpClient _http;
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;
        private readonly Action<string> _diag;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Clock time in seconds before which the next send must not start; -1 until the first
        /// paced send.
        /// </summary>
        private double _nextSendAt = -1;

        protected CloudSpeechClientBase(CloudSpeechConfig cfg, HttpMessageHandler handler,
            Func<TimeSpan, CancellationToken, Task> delay, Action<string> diag)
        {
            _cfg = cfg ?? throw new ArgumentNullException("cfg");
            // A handler created here does not follow redirects and is disposed with the client,
            // while a passed-in handler is left to its owner. The client's own timeout is off
            // because each attempt sets one through a linked token.
            _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false },
                disposeHandler: handler == null) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            _delay = delay ?? ((t, ct) => Task.Delay(t, ct));
            _diag = diag;
        }

        /// <summary>
        /// Called afresh for every attempt, because each message is disposed after use. The result
        /// must keep the endpoint's host, or the call fails as not configured without sending. An
        /// exception thrown here counts as a network failure and is retried.
        /// </summary>
        protected abstract HttpRequestMessage BuildRequest(Uri endpoint, CloudSpeechConfig cfg,
            byte[] wav, CloudSpeechRequest original);
        /// <summary>
        /// Receives the body of a 2xx reply. A thrown exception becomes cloud.bad-response, and a
        /// result failing with cloud.service-unavailable is retried like a network failure.
        /// </summary>
        protected abstract EngineChunkResult ParseSuccess(string body);

        protected abstract bool IsLanguageComplaint(string body);

        /// <summary>Override to retry a request-shape 400.
        /// Returns false by default: a 400 naming an unsupported language must stay terminal.</summary>
        protected virtual bool RetryAfterRejection(string body) { return false; }

        private void Note(string code)
        {
            // An exception from the diagnostics sink is swallowed, so it cannot change a
            // recognition result.
            try { if (_diag != null) _diag(code); } catch { }
        }

        /// <summary>
        /// Checks config, then non-empty audio, then caller cancellation; every failure comes back
        /// as a result carrying a key, not as an exception.
        /// </summary>
        public async Task<EngineChunkResult> RecognizeAsync(CloudSpeechRequest request, CancellationToken ct)
        {
            var endpoint = _cfg.ParsedEndpoint();
            if (endpoint == null || !_cfg.Complete)
                return Named("cloud.not-configured");
            if (request == null || request.WavBytes == null || request.WavBytes.Length == 0)
                return Named("cloud.bad-response", "empty-audio");
            if (ct.IsCancellationRequested) return Named("cloud.cancelled");

            List<KeyValuePair<double, byte[]>> parts;
            try
            {
                parts = Split(request.WavBytes, _cfg.MaxRequestSeconds);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                return Named("cloud.bad-response", "audio");
            }

            var all = new EngineChunkResult { Ok = true };
            bool anyNoTime = false;
            foreach (var part in parts)
            {
                // Parts are sent one at a time, so results from parts already sent are discarded
                // when a later part is too large or fails.
                if (part.Value.Length > _cfg.MaxRequestBytes)
                    return Named("cloud.request-too-large", "local-limit");
                var part1 = await SendWithRetriesAsync(endpoint, part.Value, request, ct)
                    .ConfigureAwait(false);
                if (!part1.Ok) return part1;
                if (!part1.HasTimestamps) anyNoTime = true;
                foreach (var s in part1.Segments)
                {
                    // part.Key is the part's start in the full recording. With 55 s parts, a
                    // segment at 3.0–4.5 s in the second part becomes 58.0–59.5 s, and its words
                    // move with it.
                    if (s.HasTime && part.Key > 0)
                    {
                        s.StartSec += part.Key;
                        s.EndSec += part.Key;
                        if (s.Words != null)
                            foreach (var w in s.Words)
                            {
                                w.StartSec += part.Key;
                                w.EndSec += part.Key;
                            }
                    }
                    all.Segments.Add(s);
                }
            }
            // If any part came back without times, every merged segment's times become -1 and its
            // words are dropped, so the result never mixes timed and untimed segments.
            all.HasTimestamps = !anyNoTime;
            if (!all.HasTimestamps)
                foreach (var s in all.Segments)
                {
                    s.StartSec = s.EndSec = -1;
                    s.Words = null;
                }
            return all;
        }

        private async Task<EngineChunkResult> SendWithRetriesAsync(Uri endpoint, byte[] wav,
            CloudSpeechRequest original, CancellationToken ct)
        {
            var host = endpoint.Host;

            // attempt starts at 0, so the backoff waits of 2^attempt seconds run 1, 2, 4 s.
            // Network, 429, 5xx and service-unavailable failures are retried only while attempt is
            // below MaxRetries.
            for (int attempt = 0; ; attempt++)
            {
                HttpResponseMessage resp = null;
                string body = "";
                bool netFailure = false;
                try
                {
                    // With 2 s spacing and the last send at clock 10 s, a send at 11 s waits 1 s.
                    // The next slot is booked before the send, so a failed attempt still counts.
                    if (_cfg.MinSecondsBetweenRequests > 0)
                    {
                        double wait = _nextSendAt - _clock.Elapsed.TotalSeconds;
                        if (_nextSendAt >= 0 && wait > 0)
                        {
                            Note("cloud.pace");
                            await _delay(TimeSpan.FromSeconds(wait), ct).ConfigureAwait(false);
                        }
                        _nextSendAt = _clock.Elapsed.TotalSeconds + _cfg.MinSecondsBetweenRequests;
                    }
                    using (var req = BuildRequest(endpoint, _cfg, wav, original))
                    using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        if (req.RequestUri == null ||
                            !string.Equals(req.RequestUri.Host, host, StringComparison.OrdinalIgnoreCase))
                            return Named("cloud.not-configured", "host");
                        // With ResponseContentRead, the timeout covers downloading the body as
                        // well as the headers.
                        cts.CancelAfter(_cfg.RequestTimeout);
                        resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token)
                            .ConfigureAwait(false);
                        body = resp.Content == null
                            ? ""
                            : await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    resp?.Dispose();
                    // The caller's token separates a cancellation from the per-request timeout,
                    // which fires only on the linked source.
                    if (ct.IsCancellationRequested) return Named("cloud.cancelled");
                    return Named("engine.timed-out");
                }
                catch (Exception)
                {
                    netFailure = true;
                }

                if (netFailure)
                {
                    resp?.Dispose();
                    // Network failures back off 1, 2, 4 s, and MaxRetryDelay does not cap these
                    // waits. Once retries run out or the wait is cancelled, the failure is final.
                    if (attempt >= _cfg.MaxRetries || !await WaitAsync(
                            TimeSpan.FromSeconds(Math.Pow(2, attempt)), attempt, "net", ct).ConfigureAwait(false))
                    {
                        if (ct.IsCancellationRequested) return Named("cloud.cancelled");
                        return Named("cloud.service-unavailable", "network");
                    }
                    continue;
                }

                // Status and Retry-After are read before disposing; the body string was already
                // read inside the using block.
                int code = (int)resp.StatusCode;
                var retryAfter = ReadRetryAfter(resp);
                resp.Dispose();

                if (code >= 200 && code < 300)
                {
                    EngineChunkResult result;
                    try
                    {
                        result = ParseSuccess(body);
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        return Named("cloud.bad-response", "unparseable");
                    }
                    // A parsed reply that reports the service as unavailable is retried on the
                    // network backoff schedule while attempts remain.
                    if (!result.Ok && result.ErrorKey == "cloud.service-unavailable" &&
                        attempt < _cfg.MaxRetries &&
                        await WaitAsync(TimeSpan.FromSeconds(Math.Pow(2, attempt)), attempt, "svc", ct)
                            .ConfigureAwait(false))
                        continue;
                    if (!result.Ok) Note(result.ErrorKey ?? "");
                    return result;
                }

                if (code == 401 || code == 403)
                    return Named("cloud.auth-failed", "http " + code);
                if (code == 413)
                    return Named("cloud.request-too-large", "http 413");
                // A 400 is resolved in order: a retry the subclass asks for, then a language
                // complaint, then size wording in the body, then a plain rejection.
                if (code == 400)
                {
                    if (RetryAfterRejection(body))
                    {
                        Note("cloud.retry shape");
                        continue;
                    }
                    else if (IsLanguageComplaint(body))
                    {
                        return Named("cloud.unsupported-language", "http 400");
                    }
                    else
                    {
                        // Matches English wording in the lower-cased body, such as "too long" or
                        // "exceeds", to report a size problem.
                        var lo = body.ToLowerInvariant();
                        if (lo.IndexOf("too long", StringComparison.Ordinal) >= 0
                            || lo.IndexOf("too large", StringComparison.Ordinal) >= 0
                            || lo.IndexOf("exceeds", StringComparison.Ordinal) >= 0)
                            return Named("cloud.request-too-large", "http 400");
                        return Named("cloud.rejected", "http 400");
                    }
                }

                if (code == 429 || (code >= 500 && code <= 599))
                {
                    // A server Retry-After takes the place of the backoff but is capped, so a 120
                    // s hint waits 30 s with the default MaxRetryDelay.
                    TimeSpan wait = retryAfter ?? TimeSpan.FromSeconds(Math.Pow(2, attempt));
                    if (wait > _cfg.MaxRetryDelay) wait = _cfg.MaxRetryDelay;
                    if (attempt < _cfg.MaxRetries &&
                        await WaitAsync(wait, attempt, "http " + code, ct).ConfigureAwait(false))
                        continue;
                    if (ct.IsCancellationRequested) return Named("cloud.cancelled");
                    return Named(code == 429 ? "cloud.quota-or-rate" : "cloud.service-unavailable",
                        "http " + code);
                }

                // The default handler does not follow redirects, so a 3xx reply is treated as an
                // unexpected response.
                if (code >= 300 && code < 400)
                    return Named("cloud.bad-response", "http " + code);

                return Named("cloud.rejected", "http " + code);
            }
        }

        /// <summary>
        /// Returns false when the wait is cancelled, or when the token is cancelled by the time the
        /// wait ends; callers treat false as giving up. The note numbers retries from 1.
        /// </summary>
        private async Task<bool> WaitAsync(TimeSpan t, int attempt, string why,
            CancellationToken ct)
        {
            Note("cloud.retry " + (attempt + 1) + " " + why);
            try
            {
                await _delay(t, ct).ConfigureAwait(false);
                return !ct.IsCancellationRequested;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }
        /// <summary>
        /// A delta is used as it stands, and a date becomes the time left until it, both clamped at
        /// zero. A missing or unreadable header gives null.
        /// </summary>
        private static TimeSpan? ReadRetryAfter(HttpResponseMessage r)
        {
            try
            {
                var ra = r.Headers.RetryAfter;
                if (ra == null) return null;
                if (ra.Delta.HasValue)
                    return ra.Delta.Value < TimeSpan.Zero ? TimeSpan.Zero : ra.Delta.Value;
                if (ra.Date.HasValue)
                {
                    var d = ra.Date.Value - DateTimeOffset.UtcNow;
                    return d < TimeSpan.Zero ? TimeSpan.Zero : d;
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Only the key reaches the diagnostics sink; the detail travels in the result.
        /// </summary>
        private EngineChunkResult Named(string key, string detail = null)
        {
            Note(key);
            return EngineChunkResult.Fail(key, detail);
        }
        /// <summary>
        /// Returns pairs of start second and WAV bytes. Audio no longer than maxSec, or any maxSec
        /// of zero or less, comes back as the original bytes at offset 0. Longer audio is decoded
        /// to mono and re-encoded as 16-bit mono parts at the source rate: 120 s at 16 kHz with
        /// maxSec 55 gives parts at 0, 55 and 110 s, the last 10 s long.
        /// </summary>
        internal static List<KeyValuePair<double, byte[]>> Split(byte[] wav, double maxSec)
        {
            var a = WavCodec.Read(wav);
            var outp = new List<KeyValuePair<double, byte[]>>();
            if (maxSec <= 0 || a.DurationSec <= maxSec)
            {
                outp.Add(new KeyValuePair<double, byte[]>(0, wav));
                return outp;
            }

            int part = (int)(maxSec * a.Rate);
            for (int pos = 0; pos < a.Samples.Length; pos += part)
            {
                int len = Math.Min(part, a.Samples.Length - pos);
                var piece = new float[len];
                Array.Copy(a.Samples, pos, piece, 0, len);
                outp.Add(new KeyValuePair<double, byte[]>((double)pos / a.Rate,
                    WavCodec.WriteMono16(piece, a.Rate)));
            }
            return outp;
        }

        /// <summary>
        /// The key is trimmed and added without header format checks; whether the add succeeded is
        /// not checked.
        /// </summary>
        protected static void AddKey(HttpRequestMessage req, string header, string key)
        {
            req.Headers.TryAddWithoutValidation(header, key.Trim());
        }
    }
}
