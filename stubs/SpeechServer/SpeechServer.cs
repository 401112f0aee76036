// Stand-in for the cloud speech-to-text services the meeting pipeline's speech clients call:
// Azure OpenAI transcription, Azure AI Speech (short audio) and Google Cloud Speech-to-Text.
// An https server on 127.0.0.1 that answers each service in its own wire format by plain rules
// over the audio it receives: one text segment per stretch of sound, naming its time span and
// level (see Sound.cs). It checks what the services check first: a key header, the api-version
// and deployment for Azure OpenAI, the language for Azure Speech.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Solrivel.Stubs.Speech
{
    /// <summary>
    /// Serves Azure OpenAI, Azure Speech and Google speech requests over https on loopback, using a
    /// certificate read from fixed files. Answer routes each request by path to one handler per
    /// service. Each handler checks the key header and required parameters, turns the audio into
    /// stretches of sound through Sound, and writes JSON through Reply. The text describes each
    /// stretch rather than words. StartAsync must finish before BaseUrl or the endpoints are used.
    /// </summary>
    public sealed class SpeechServer : IAsyncDisposable
    {
        /// <summary>Where trust-cert.sh puts the certificate the machine trusts, and its key.</summary>
        private const string CertFile = "/usr/local/share/ca-certificates/solrivel-stubs.crt";
        private const string KeyFile = "/etc/ssl/private/solrivel-stubs.key";
        private const string AccessDenied = "Access denied due to invalid subscription key or wrong API endpoint.";

        private readonly WebApplication _app;

        private SpeechServer(WebApplication app, string baseUrl)
        {
            _app = app;
            BaseUrl = baseUrl;
        }

        /// <summary>https://127.0.0.1:port, with no trailing slash.</summary>
        public string BaseUrl { get; }

        /// <summary>The Azure OpenAI endpoint for one deployment, as a user pastes it.</summary>
        public string AzureOpenAiEndpoint(string deployment) => BaseUrl + "/openai/deployments/" + deployment + "/audio/transcriptions";

        public string AzureSpeechEndpoint => BaseUrl + "/speech/recognition/conversation/cognitiveservices/v1";

        public string GoogleEndpoint => BaseUrl + "/v1/speech:recognize";

        /// <summary>Starts on 127.0.0.1; port 0 takes a free one.</summary>
        public static async Task<SpeechServer> StartAsync(int port = 0)
        {
            var cert = X509Certificate2.CreateFromPemFile(CertFile, KeyFile);
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
            var app = builder.Build();
            app.Run(Answer);
            await app.StartAsync();
            var address = app.Services.GetService(typeof(IServer)) is IServer server
                ? server.Features.Get<IServerAddressesFeature>()?.Addresses.First() : null;
            return new SpeechServer(app, new Uri(address).GetLeftPart(UriPartial.Authority));
        }

        /// <summary>Completes when the host is told to stop (Ctrl+C or SIGTERM).</summary>
        public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }

        private static Task Answer(HttpContext ctx)
        {
            string path = ctx.Request.Path.Value ?? "";
            if (ctx.Request.Method != "POST") return Reply(ctx, 405, new { error = "method" });
            if (path.StartsWith("/openai/deployments/", StringComparison.Ordinal) && path.EndsWith("/audio/transcriptions", StringComparison.Ordinal))
                return AzureOpenAi(ctx, path.Substring(20, path.Length - 20 - 21));
            if (path.StartsWith("/speech/recognition/", StringComparison.Ordinal) && path.EndsWith("/cognitiveservices/v1", StringComparison.Ordinal))
                return AzureSpeech(ctx);
            if (path == "/v1/speech:recognize") return Google(ctx);
            return NotFound(ctx);
        }

        private static Task NotFound(HttpContext ctx) => Reply(ctx, 404, new { error = new { code = "404", message = "Resource not found" } });

        /// <summary>True when the call carries the service's key header; otherwise refuses it.</summary>
        private static async Task<bool> Keyed(HttpContext ctx, string header)
        {
            if (!string.IsNullOrWhiteSpace(ctx.Request.Headers[header])) return true;
            await Reply(ctx, 401, new { error = new { code = "401", message = AccessDenied } });
            return false;
        }

        /// <summary>The stretches of sound in a WAV upload, or null when it is not 16-bit PCM WAV.</summary>
        private static async Task<List<Stretch>> HeardIn(Stream upload)
        {
            using (var ms = new MemoryStream())
            {
                await upload.CopyToAsync(ms);
                try { return Sound.FromWav(ms.ToArray()); }
                catch (Exception) { return null; }
            }
        }

        // ---------------------------------------------------------------- Azure OpenAI

        private static async Task AzureOpenAi(HttpContext ctx, string deployment)
        {
            if (!await Keyed(ctx, "api-key")) return;
            if (string.IsNullOrEmpty(ctx.Request.Query["api-version"]))
            {
                await NotFound(ctx);
                return;
            }
            // Deployments are named after their model; only speech models transcribe.
            if (deployment.IndexOf("transcribe", StringComparison.OrdinalIgnoreCase) < 0
                && deployment.IndexOf("whisper", StringComparison.OrdinalIgnoreCase) < 0)
            {
                // The real service looks a deployment up by whatever name the user gave it, while
                // this stub refuses any name without "transcribe" or "whisper".
                await Reply(ctx, 404, new { error = new { code = "DeploymentNotFound", message = "The API deployment for this resource does not exist." } });
                return;
            }
            var form = await ctx.Request.ReadFormAsync();
            var file = form.Files["file"];
            List<Stretch> heard = file == null ? null : await HeardIn(file.OpenReadStream());
            if (heard == null)
            {
                await Reply(ctx, 400, new { error = new { code = "invalid_value", message = "The audio file could not be decoded." } });
                return;
            }
            string text = string.Join(" ", heard.Select(s => s.Text));
            // The real service answers the text, srt and vtt formats as plain text, while this
            // stub sends the JSON object for every format other than verbose_json.
            if (form["response_format"] != "verbose_json")
            {
                await Reply(ctx, 200, new { text });
                return;
            }
            await Reply(ctx, 200, new
            {
                text,
                segments = heard.Select(s => new { start = s.Start, end = s.End, text = s.Text }),
                words = heard.SelectMany(Words).Select(w => new { word = w.Word, start = w.Start, end = w.End }),
            });
        }

        /// <summary>A stretch's words spread evenly over its span.</summary>
        private static IEnumerable<(string Word, double Start, double End)> Words(Stretch s)
        {
            string[] words = s.Text.Split(' ');
            double step = (s.End - s.Start) / words.Length;
            return words.Select((w, i) => (w, Math.Round(s.Start + i * step, 3), Math.Round(s.Start + (i + 1) * step, 3)));
        }

        // ---------------------------------------------------------------- Azure AI Speech

        private static async Task AzureSpeech(HttpContext ctx)
        {
            if (!await Keyed(ctx, "Ocp-Apim-Subscription-Key")) return;
            if (string.IsNullOrEmpty(ctx.Request.Query["language"]))
            {
                await Reply(ctx, 400, new { error = new { code = "BadArgument", message = "The language parameter is missing." } });
                return;
            }
            List<Stretch> heard = await HeardIn(ctx.Request.Body);
            if (heard == null)
            {
                await Reply(ctx, 400, new { error = new { code = "BadArgument", message = "Invalid audio." } });
                return;
            }
            // The short-audio service hears one utterance: every stretch of the request in one.
            if (heard.Count == 0)
            {
                await Reply(ctx, 200, new { RecognitionStatus = "InitialSilenceTimeout", Offset = 0L, Duration = 0L });
                return;
            }
            string text = string.Join(" ", heard.Select(s => s.Text));
            long offset = Ticks(heard[0].Start), duration = Ticks(heard[heard.Count - 1].End) - offset;
            await Reply(ctx, 200, new { RecognitionStatus = "Success", Offset = offset, Duration = duration, DisplayText = text });
        }

        private static long Ticks(double sec) => (long)Math.Round(sec * 10_000_000);

        // ---------------------------------------------------------------- Google

        private static async Task Google(HttpContext ctx)
        {
            if (string.IsNullOrWhiteSpace(ctx.Request.Headers["X-Goog-Api-Key"]))
            {
                await Reply(ctx, 403, new { error = new { code = 403, message = "The request is missing a valid API key.", status = "PERMISSION_DENIED" } });
                return;
            }
            JsonElement body;
            try { body = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body); }
            catch (JsonException) { await Reply(ctx, 400, new { error = new { code = 400, message = "Invalid JSON payload.", status = "INVALID_ARGUMENT" } }); return; }
            if (!body.TryGetProperty("config", out var config) || !config.TryGetProperty("languageCode", out _)
                || !body.TryGetProperty("audio", out var audio) || !audio.TryGetProperty("content", out var content))
            {
                await Reply(ctx, 400, new { error = new { code = 400, message = "Invalid recognition 'config'.", status = "INVALID_ARGUMENT" } });
                return;
            }
            int rate = config.TryGetProperty("sampleRateHertz", out var r) ? r.GetInt32() : 16000;
            // The config's encoding is ignored here and content is always read as LINEAR16 mono,
            // while the real service decodes the encoding it is told.
            List<Stretch> heard = Sound.FromPcm16(Convert.FromBase64String(content.GetString() ?? ""), rate);
            // Google answers silence with an empty object.
            if (heard.Count == 0)
            {
                await Reply(ctx, 200, new { });
                return;
            }
            await Reply(ctx, 200, new
            {
                results = heard.Select(s => new
                {
                    alternatives = new[]
                    {
                        new
                        {
                            transcript = s.Text,
                            words = Words(s).Select(w => new { startTime = Duration(w.Start), endTime = Duration(w.End), word = w.Word }),
                        },
                    },
                }),
            });
        }

        /// <summary>
        /// This gives "1.5s" for 1.5 seconds, while the protobuf JSON that Google writes pads
        /// fractions to 0, 3, 6 or 9 digits, as "1.500s".
        /// </summary>
        private static string Duration(double sec) => sec.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "s";

        private static Task Reply(HttpContext ctx, int status, object body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            return ctx.Response.WriteAsync(JsonSerializer.Serialize(body));
        }
    }
}
