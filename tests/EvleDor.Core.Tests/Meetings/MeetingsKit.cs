using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Ai.Providers.Engines;
using EvleDor.Core.Contracts;
using EvleDor.Core.Tests.Engines;
using Solrivel.Stubs.Speech;
using Xunit;

namespace EvleDor.Core.Tests.Meetings
{
    /// <summary>The speech stand-in, started once for a test class.</summary>
    public sealed class SpeechStandIn : IAsyncLifetime
    {
        public SpeechServer Server { get; private set; }

        public async Task InitializeAsync() { Server = await SpeechServer.StartAsync(); }

        public async Task DisposeAsync() { await Server.DisposeAsync(); }
    }

    /// <summary>Test audio and meeting folders laid out as the recorder leaves them.</summary>
    public static class Recording
    {
        /// <summary>16 kHz mono 16-bit PCM: a 440 Hz tone for each (start, length), silence between.</summary>
        public static byte[] Tones(double totalSec, params (double Start, double Length)[] tones)
        {
            const int rate = 16000;
            var samples = new float[(int)(totalSec * rate)];
            foreach (var (start, length) in tones)
                for (int i = (int)(start * rate); i < (int)((start + length) * rate) && i < samples.Length; i++)
                    samples[i] = (float)(0.3 * Math.Sin(2 * Math.PI * 440 * i / rate));
            return EvleDor.Core.Ai.Meetings.WavCodec.WriteMono16(samples, rate);
        }

        /// <summary>
        /// A finished recording: the recorder's meeting.json, its audio track and the exported
        /// speech part.
        /// </summary>
        public static string LayOut(string root, string id, string consent, DateTime startedUtc, byte[] speechWav, string retention = "pending")
        {
            string dir = Path.Combine(root, id);
            Directory.CreateDirectory(dir);
            var meta = new Dictionary<string, object>
            {
                ["id"] = id, ["title"] = "Site meeting", ["startedUtc"] = startedUtc.ToString("o", CultureInfo.InvariantCulture),
                ["endedUtc"] = startedUtc.AddSeconds(10).ToString("o", CultureInfo.InvariantCulture),
                ["durationMs"] = 10000, ["retention"] = retention, ["consentSentence"] = consent,
            };
            File.WriteAllText(Path.Combine(dir, "meeting.json"), EvleDor.Core.Json.MiniJson.Serialize(meta));
            File.WriteAllBytes(Path.Combine(dir, "mic.opus"), new byte[] { 0x4F, 0x67, 0x67, 0x53 });
            if (speechWav != null) File.WriteAllBytes(Path.Combine(dir, "speech-001.wav"), speechWav);
            return dir;
        }
    }

    /// <summary>
    /// The engine setup's store as the wizard leaves it: an Azure OpenAI resource reached with a
    /// key, whose chat deployment is served by the engine stand-in (none without one).
    /// </summary>
    internal sealed class WizardStore : IEngineStore
    {
        private readonly string _endpoint;
        private readonly EngineStandIn _engine;

        public WizardStore(string endpoint, EngineStandIn engine = null)
        {
            _endpoint = endpoint;
            _engine = engine;
        }

        public EngineConfig Load() => new EngineConfig
        {
            Engine = EvleDor.Core.Ai.Frozen.EngineKind.Azure, Auth = EngineAuth.ApiKey, Mode = EngineMode.Full,
            Endpoint = _endpoint, Deployment = "solrivel-main", ModelId = "chat-model", ApiVersion = "2024-06-01",
        };

        public Result<Unit> Save(EngineConfig config, string apiKey) => Result<Unit>.Failure("engine.read_only");

        public Result<IToolChatProvider> CreateProvider() => _engine == null
            ? Result<IToolChatProvider>.Failure("engine.not_connected")
            : EngineProviders.Create(Load(), EngineStandIn.AzureKey, new HttpClientTransport(), _engine.Hooks());
    }
}
