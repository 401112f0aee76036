/*
 * Three cloud speech-to-text clients each turn one WAV chunk into an HTTP request and turn the
 * service's JSON reply into an EngineChunkResult, overriding the request, parse and rejection
 * hooks of CloudSpeechClientBase. The Google client sends base64 raw 16-bit PCM inside a JSON
 * body, the Azure OpenAI client posts multipart form data and can downgrade itself to a plain json
 * response format, and the Azure Speech client posts the WAV bytes unchanged. Each parser either
 * returns a failure keyed cloud.* or a successful result whose segments keep their times only when
 * every kept segment is timed; otherwise all times are reset to -1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Contracts;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Meetings
{
    /// <summary>
    /// Posts the chunk as inline base64 audio with word offsets, word confidence and punctuation
    /// requested, authenticated through AddKey with the X-Goog-Api-Key header.
    /// </summary>
    public sealed class GoogleSpeechClient : CloudSpeechClientBase
    {
        public GoogleSpeechClient(CloudSpeechConfig cfg, HttpMessageHandler handler = null,
            Func<TimeSpan, CancellationToken, Task> delay = null, Action<string> diag = null)
            : base(cfg, handler, delay, diag)
        {
        }

        public override CloudSpeechProvider Provider => CloudSpeechProvider.Google;

        protected override HttpRequestMessage BuildRequest(Uri endpoint, CloudSpeechConfig cfg, byte[] wav,
            CloudSpeechRequest original)
        {
            // Language is trimmed without a null check, so CloudSpeechConfig.Language must be set
            // before a request is built.
            var config = new Dictionary<string, object>
            {
                ["encoding"] = "LINEAR16",
                ["sampleRateHertz"] = 16000,
                ["audioChannelCount"] = 1,
                ["languageCode"] = cfg.Language.Trim(),
                ["enableWordTimeOffsets"] = true,
                ["enableWordConfidence"] = true,
                ["enableAutomaticPunctuation"] = true,
            };
            // Model is optional; a blank value leaves the model key out of the config.
            if (!string.IsNullOrWhiteSpace(cfg.Model))
            {
                config["model"] = cfg.Model.Trim();
            }

            var body = new Dictionary<string, object>
            {
                ["config"] = config,
                ["audio"] = new Dictionary<string, object>
                {
                    ["content"] = Convert.ToBase64String(RawPcm(wav)),
                },
            };

            var req = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new StringContent(MiniJson.Serialize(body), Encoding.UTF8, "application/json"),
            };
            AddKey(req, "X-Goog-Api-Key", cfg.ApiKey);
            return req;
        }

        /// <summary>
        /// Decodes the WAV with WavCodec.Read and re-encodes its float samples as signed 16-bit
        /// little-endian, clamping to [-1, 1] first so loud samples saturate instead of wrapping;
        /// e.g. 0.5 becomes round(16383.5) = 16384, bytes 0x00 0x40, and -1.0 becomes -32767, bytes
        /// 0x01 0x80.
        /// </summary>
        private static byte[] RawPcm(byte[] wav)
        {
            var pcm = WavCodec.Read(wav);
            var raw = new byte[pcm.Samples.Length * 2];
            for (int i = 0; i < pcm.Samples.Length; i++)
            {
                var v = (int)Math.Round(Math.Max(-1f, Math.Min(1f, pcm.Samples[i])) * 32767.0);
                // Shifting a negative int is arithmetic and the masks keep the low two bytes,
                // which gives the two's-complement encoding.
                raw[2 * i] = (byte)(v & 0xff);
                raw[2 * i + 1] = (byte)((v >> 8) & 0xff);
            }
            return raw;
        }

        protected override EngineChunkResult ParseSuccess(string body)
        {
            GResponse resp;
            try
            {
                // A blank body is parsed as an empty object, so it yields a successful result with
                // no segments rather than a parse failure.
                resp = MiniJson.Deserialize<GResponse>(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                return EngineChunkResult.Fail("cloud.bad-response", "unparseable");
            }
            if (resp == null)
            {
                return EngineChunkResult.Fail("cloud.bad-response", "unparseable");
            }

            var r = new EngineChunkResult { Ok = true };
            bool anyNoTiming = false;
            foreach (var result in resp.results ?? new List<GResult>())
            {
                // Only the first alternative of each result is read; a result with no alternative
                // or a null transcript fails the whole chunk, while a blank transcript is simply
                // skipped.
                var alt = result.alternatives?.FirstOrDefault();
                if (alt == null || alt.transcript == null)
                {
                    return EngineChunkResult.Fail("cloud.bad-response", "missing-transcript");
                }
                if (string.IsNullOrWhiteSpace(alt.transcript))
                {
                    continue;
                }
                var seg = new TranscriptSegment { Text = alt.transcript.Trim(), StartSec = -1, EndSec = -1 };
                var words = new List<WordTiming>();
                foreach (var w in alt.words ?? new List<GWord>())
                {
                    if (string.IsNullOrWhiteSpace(w.word)) continue;
                    // A word is kept only if both offsets parse as non-negative durations and its
                    // end is not before its start; dropped words do not fail the segment.
                    if (!TryDur(w.startTime, out var ws) || !TryDur(w.endTime, out var we) || we < ws) continue;
                    words.Add(new WordTiming { Text = w.word.Trim(), StartSec = ws, EndSec = we, Confidence = w.confidence });
                }
                if (words.Count > 0)
                {
                    seg.Words = words;
                    // The segment span runs from the first kept word's start to the last kept
                    // word's end, in the order the words arrive.
                    seg.StartSec = words[0].StartSec;
                    seg.EndSec = words[words.Count - 1].EndSec;
                }
                else
                {
                    // One segment without usable word timings is enough to turn timestamps off for
                    // the whole chunk.
                    anyNoTiming = true;
                }
                r.Segments.Add(seg);
            }
            r.HasTimestamps = !anyNoTiming;
            // Timing is all-or-nothing: when any segment lacked words, every segment is reset to
            // -1 with no words, so callers never see a mix of timed and untimed segments.
            if (!r.HasTimestamps)
            {
                foreach (var s in r.Segments)
                {
                    s.StartSec = -1; s.EndSec = -1; s.Words = null;
                }
            }
            return r;
        }

        /// <summary>
        /// Parses durations written as seconds with a trailing s, e.g. "1.250s" gives 1.25; null, a
        /// bare "s", a missing suffix, a number that fails invariant-culture parsing, or a negative
        /// value returns false.
        /// </summary>
        private static bool TryDur(string s, out double sec)
        {
            sec = 0;
            if (s == null || s.Length < 2 || !s.EndsWith("s", StringComparison.Ordinal))
            {
                return false;
            }
            return double.TryParse(s.Substring(0, s.Length - 1), NumberStyles.Float,
                CultureInfo.InvariantCulture, out sec) && sec >= 0;
        }

        /// <summary>
        /// Any mention of language, in any letter case, counts as a language complaint.
        /// </summary>
        protected override bool IsLanguageComplaint(string body)
        {
            return body.IndexOf("language", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Response shapes read by MiniJson; startTime and endTime stay strings because TryDur
        /// parses their s-suffixed form.
        /// </summary>
        public sealed class GWord
        {
            public string word { get; set; }
            public string startTime { get; set; }
            public string endTime { get; set; }
            public double? confidence { get; set; }
        }
        public sealed class GAlt
        {
            public string transcript { get; set; }
            public double? confidence { get; set; }
            public List<GWord> words { get; set; }
        }
        public sealed class GResult
        {
            public List<GAlt> alternatives { get; set; }
        }
        public sealed class GResponse
        {
            public List<GResult> results { get; set; }
        }
    }

    /// <summary>
    /// Posts multipart form data authenticated with the api-key header, asking first for
    /// verbose_json with word and segment timestamps.
    /// </summary>
    public sealed class AzureOpenAiTranscriptionClient : CloudSpeechClientBase
    {
        /// <summary>
        /// Set once a rejection names the timestamp options and never cleared, so every later
        /// request from this instance asks for plain json; volatile makes the flip visible to
        /// requests built on other threads.
        /// </summary>
        private volatile bool _plain;

        public AzureOpenAiTranscriptionClient(CloudSpeechConfig cfg, HttpMessageHandler handler = null,
            Func<TimeSpan, CancellationToken, Task> delay = null, Action<string> diag = null)
            : base(cfg, handler, delay, diag)
        {
        }

        public override CloudSpeechProvider Provider => CloudSpeechProvider.AzureOpenAi;

        protected override HttpRequestMessage BuildRequest(Uri endpoint, CloudSpeechConfig cfg, byte[] wav,
            CloudSpeechRequest original)
        {
            var url = endpoint;
            // When ApiVersion is set the endpoint's whole query string is replaced by
            // api-version=..., so any query already on the endpoint is dropped.
            if (!string.IsNullOrWhiteSpace(cfg.ApiVersion))
            {
                var b = new UriBuilder(endpoint)
                {
                    Query = "api-version=" + Uri.EscapeDataString(cfg.ApiVersion.Trim()),
                };
                url = b.Uri;
            }

            var form = new MultipartFormDataContent();
            var file = new ByteArrayContent(wav);
            file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
            // The WAV bytes go out unchanged as a file part named audio.wav; language must be
            // non-null for the Trim below.
            form.Add(file, "file", "audio.wav");
            form.Add(new StringContent(cfg.Language.Trim()), "language");
            if (!string.IsNullOrWhiteSpace(cfg.Model))
            {
                form.Add(new StringContent(cfg.Model.Trim()), "model");
            }
            // Verbose mode asks for both word and segment granularities so ParseSuccess can place
            // words inside segments.
            if (!_plain)
            {
                form.Add(new StringContent("verbose_json"), "response_format");
                form.Add(new StringContent("word"), "timestamp_granularities[]");
                form.Add(new StringContent("segment"), "timestamp_granularities[]");
            }
            else
            {
                form.Add(new StringContent("json"), "response_format");
            }

            var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = form,
                Headers = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } },
            };
            AddKey(req, "api-key", cfg.ApiKey);
            return req;
        }

        /// <summary>
        /// Downgrades at most once: returns false when already plain or when the rejection names
        /// none of response_format, verbose_json or timestamp_granularities, otherwise sets _plain
        /// and returns true so the next BuildRequest asks for json.
        /// </summary>
        protected override bool RetryAfterRejection(string body)
        {
            if (_plain)
            {
                return false;
            }
            if (body.IndexOf("response_format", StringComparison.OrdinalIgnoreCase) < 0
                && body.IndexOf("verbose_json", StringComparison.OrdinalIgnoreCase) < 0
                && body.IndexOf("timestamp_granularities", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }
            _plain = true;
            return true;
        }

        protected override EngineChunkResult ParseSuccess(string body)
        {
            OResponse resp;
            try
            {
                resp = MiniJson.Deserialize<OResponse>(body ?? "");
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                return EngineChunkResult.Fail("cloud.bad-response", "unparseable");
            }
            // A reply needs text or a segments list; an empty segments list with null text still
            // passes and yields no segments.
            if (resp == null || (resp.text == null && resp.segments == null))
            {
                return EngineChunkResult.Fail("cloud.bad-response", "no-text");
            }

            var result = new EngineChunkResult { Ok = true };
            var flatWords = new List<WordTiming>();
            foreach (var w in resp.words ?? new List<OWord>())
            {
                if (string.IsNullOrWhiteSpace(w.word)) continue;
                // Words need both times, a non-negative start, and an end not before the start.
                if (!w.start.HasValue || !w.end.HasValue || w.start.Value < 0 || w.end.Value < w.start.Value) continue;
                flatWords.Add(new WordTiming { Text = w.word.Trim(), StartSec = w.start.Value, EndSec = w.end.Value });
            }

            bool anyNoTiming = false;
            // wi is a cursor into flatWords that only moves forward, so each word lands in at most
            // one segment and words are taken to be sorted by start.
            int wi = 0;
            foreach (var s in resp.segments ?? new List<OSeg>())
            {
                if (string.IsNullOrWhiteSpace(s.text)) continue;
                var seg = new TranscriptSegment { Text = s.text.Trim(), StartSec = -1, EndSec = -1 };
                if (s.start.HasValue && s.end.HasValue && s.start.Value >= 0 && s.end.Value >= s.start.Value)
                {
                    seg.StartSec = s.start.Value;
                    seg.EndSec = s.end.Value;
                    var assigned = new List<WordTiming>();
                    // A segment takes each next word that starts before its end; e.g. segments 0-2
                    // and 2-5 with words starting at 0.1, 1.9, 2.0 and 4.8 give the first 0.1 and
                    // 1.9 and the second 2.0 and 4.8, and words past the last timed segment's end
                    // are left out.
                    while (wi < flatWords.Count && flatWords[wi].StartSec < seg.EndSec)
                    {
                        assigned.Add(flatWords[wi]);
                        wi++;
                    }
                    if (assigned.Count > 0)
                    {
                        seg.Words = assigned;
                    }
                }
                else
                {
                    // An untimed segment takes no words and later forces all timing off.
                    anyNoTiming = true;
                }
                result.Segments.Add(seg);
            }

            // With no usable segments, as in plain json mode, the top-level text becomes one
            // untimed segment.
            if (result.Segments.Count == 0 && !string.IsNullOrWhiteSpace(resp.text))
            {
                result.Segments.Add(new TranscriptSegment { Text = resp.text.Trim(), StartSec = -1, EndSec = -1 });
                anyNoTiming = true;
            }

            result.HasTimestamps = !anyNoTiming;
            // Same all-or-nothing rule as the Google parser: any untimed segment clears times and
            // words on every segment.
            if (!result.HasTimestamps)
            {
                foreach (var s in result.Segments)
                {
                    s.StartSec = -1; s.EndSec = -1; s.Words = null;
                }
            }
            return result;
        }

        /// <summary>
        /// A body that names response_format is not classed as a language complaint;
        /// RetryAfterRejection looks for that same name.
        /// </summary>
        protected override bool IsLanguageComplaint(string body)
        {
            return body.IndexOf("language", StringComparison.OrdinalIgnoreCase) >= 0
                && body.IndexOf("response_format", StringComparison.OrdinalIgnoreCase) < 0;
        }

        public sealed class OWord { public string word { get; set; } public double? start { get; set; } public double? end { get; set; } }
        public sealed class OSeg { public string text { get; set; } public double? start { get; set; } public double? end { get; set; } }
        public sealed class OResponse
        {
            public string text { get; set; }
            public List<OSeg> segments { get; set; }
            public List<OWord> words { get; set; }
        }
    }

    // Offset / Duration are ticks.
    public sealed class AzureSpeechClient : CloudSpeechClientBase
    {
        public AzureSpeechClient(CloudSpeechConfig cfg, HttpMessageHandler handler = null,
            Func<TimeSpan, CancellationToken, Task> delay = null, Action<string> diag = null)
            : base(cfg, handler, delay, diag)
        {
        }

        public override CloudSpeechProvider Provider => CloudSpeechProvider.AzureSpeech;

        protected override HttpRequestMessage BuildRequest(Uri endpoint, CloudSpeechConfig cfg, byte[] wav,
            CloudSpeechRequest original)
        {
            // The query is replaced by language and format=detailed, the detailed form carrying
            // the NBest list that ParseSuccess reads first; language must be non-null for the
            // Trim.
            var b = new UriBuilder(endpoint);
            b.Query = "language=" + Uri.EscapeDataString(cfg.Language.Trim()) + "&format=detailed";

            var body = new ByteArrayContent(wav);
            // Added without validation so the value, with its codecs and samplerate parameters, is
            // sent exactly as written; the rate is fixed at 16000.
            body.Headers.TryAddWithoutValidation("Content-Type",
                "audio/wav; codecs=audio/pcm; samplerate=" +
                16000.ToString(CultureInfo.InvariantCulture));

            var req = new HttpRequestMessage(HttpMethod.Post, b.Uri)
            {
                Content = body,
                Headers = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } },
            };
            AddKey(req, "Ocp-Apim-Subscription-Key", cfg.ApiKey);
            return req;
        }

        protected override EngineChunkResult ParseSuccess(string body)
        {
            AResponse resp;
            try
            {
                resp = MiniJson.Deserialize<AResponse>(body ?? "");
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                return EngineChunkResult.Fail("cloud.bad-response", "unparseable");
            }
            if (resp == null || string.IsNullOrEmpty(resp.RecognitionStatus))
            {
                return EngineChunkResult.Fail("cloud.bad-response", "no-status");
            }
            // NoMatch and the two timeout statuses give an empty but successful chunk; Error maps
            // to cloud.service-unavailable, and any unlisted status to cloud.bad-response.
            switch (resp.RecognitionStatus)
            {
                case "NoMatch":
                case "InitialSilenceTimeout":
                case "BabbleTimeout":
                    return new EngineChunkResult { Ok = true };
                case "Error":
                    return EngineChunkResult.Fail("cloud.service-unavailable", "status-error");
                case "Success":
                    break;
                default:
                    return EngineChunkResult.Fail("cloud.bad-response", "status");
            }

            // Picks the non-blank Display with the highest Confidence, a missing confidence
            // counting as 0; OrderByDescending is stable, so ties keep the service's order, and
            // DisplayText is the fallback.
            string display = resp.NBest?
                .Where(n => !string.IsNullOrWhiteSpace(n.Display))
                .OrderByDescending(n => n.Confidence ?? 0)
                .Select(n => n.Display)
                .FirstOrDefault();
            if (string.IsNullOrWhiteSpace(display))
            {
                display = resp.DisplayText;
            }
            if (string.IsNullOrWhiteSpace(display))
            {
                return EngineChunkResult.Fail("cloud.bad-response", "no-text");
            }

            var result = new EngineChunkResult { Ok = true };
            var seg = new TranscriptSegment { Text = display.Trim(), StartSec = -1, EndSec = -1 };
            // Both Offset and Duration must convert for timing; e.g. Offset "15000000" and
            // Duration 25000000.0 give StartSec 1.5 and EndSec 4.0, and the single segment never
            // carries word timings.
            if (TryTicks(resp.Offset, out double start) && TryTicks(resp.Duration, out double dur))
            {
                seg.StartSec = start;
                seg.EndSec = start + dur;
                result.HasTimestamps = true;
            }
            else
            {
                result.HasTimestamps = false;
            }
            result.Segments.Add(seg);
            return result;
        }

        /// <summary>
        /// Accepts ticks as a numeric string or a boxed double and divides by 10,000,000 per
        /// second; any other runtime type, a boxed int included, or a negative result returns
        /// false.
        /// </summary>
        private static bool TryTicks(object v, out double sec)
        {
            sec = 0;
            if (v is string s)
            {
                if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double t))
                {
                    return false;
                }
                sec = t / 10_000_000.0;
                return sec >= 0;
            }
            if (v is double d)
            {
                sec = d / 10_000_000.0;
                return sec >= 0;
            }
            return false;
        }

        protected override bool IsLanguageComplaint(string body)
        {
            // Any mention of language, in any letter case, counts as a language complaint.
            return body.IndexOf("language", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public sealed class ANBest { public double? Confidence { get; set; } public string Display { get; set; } public string Lexical { get; set; } }
        public sealed class AResponse
        {
            public string RecognitionStatus { get; set; }
            public string DisplayText { get; set; }
            /// <summary>
            /// Typed as object so TryTicks can take the value as either a string or a double.
            /// </summary>
            public object Offset { get; set; }
            public object Duration { get; set; }
            public List<ANBest> NBest { get; set; }
        }
    }
}
