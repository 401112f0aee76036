using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Contracts;
using Solrivel.Stubs.Speech;
using Xunit;

namespace EvleDor.Core.Tests.Meetings
{
    /// <summary>A temporary folder per test.</summary>
    public sealed class TempDir : IDisposable
    {
        public TempDir() { Directory.CreateDirectory(Path); }

        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "evledor-meet-" + Guid.NewGuid().ToString("N"));

        public string Sub(string name)
        {
            string p = System.IO.Path.Combine(Path, name);
            Directory.CreateDirectory(p);
            return p;
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }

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
    /// An engine in the test that answers the meeting prompts by plain rules: term correction
    /// puts a glossary term in place of a word one letter away from it; a question is answered
    /// with the transcript line that shares a word with it, cited as a time range; a summary
    /// gives each transcript line as a key point.
    /// </summary>
    public sealed class RuleEngine : IToolChatProvider
    {
        private static readonly Regex TaggedLine = new Regex(@"^\[(\d+):(\d\d)\]\s*(.*)$");

        public EvleDor.Core.Ai.Frozen.EngineKind Engine => EvleDor.Core.Ai.Frozen.EngineKind.Azure;

        public Task<Result<ToolChatReply>> ChatWithTools(IReadOnlyList<ToolChatMessage> messages,
            IReadOnlyList<ToolDefinition> tools, CancellationToken ct = default)
        {
            string first = messages.Where(m => m.Role == "user").Select(m => m.Content).FirstOrDefault() ?? "";
            string last = messages.Last().Content ?? "";
            string text = first.StartsWith("GLOSSARY:") ? Correct(first)
                : last.StartsWith("QUESTION:") ? Answer(first, last.Substring(9))
                : Summary(first);
            return Task.FromResult(Result<ToolChatReply>.Success(new ToolChatReply { Text = text }));
        }

        private static string Correct(string prompt)
        {
            string[] lines = prompt.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            var terms = lines.SkipWhile(l => l != "GLOSSARY:").Skip(1).TakeWhile(l => l.StartsWith("- ")).Select(l => l.Substring(2)).ToList();
            var outLines = lines.Where(l => l.StartsWith("[")).Select(l =>
                Regex.Replace(l, @"\p{L}+", w => terms.FirstOrDefault(t => OneApart(w.Value.ToLowerInvariant(), t.ToLowerInvariant())) ?? w.Value));
            return string.Join("\n", outLines);
        }

        private static string Answer(string transcript, string question)
        {
            var words = Regex.Matches(question.ToLowerInvariant(), @"\p{L}{4,}").Select(m => m.Value).ToList();
            foreach (string line in transcript.Split('\n'))
            {
                Match m = TaggedLine.Match(line.TrimEnd('\r'));
                if (!m.Success || !words.Any(w => m.Groups[3].Value.ToLowerInvariant().Contains(w))) continue;
                int sec = int.Parse(m.Groups[1].Value) * 60 + int.Parse(m.Groups[2].Value);
                return string.Format(CultureInfo.InvariantCulture, "{0} [{1}:{2:00}-{3}:{4:00}]",
                    m.Groups[3].Value, sec / 60, sec % 60, (sec + 2) / 60, (sec + 2) % 60);
            }
            return "NOT_FOUND";
        }

        private static string Summary(string transcript)
        {
            var b = new StringBuilder("TOP: the meeting\n");
            foreach (string line in transcript.Split('\n'))
            {
                Match m = TaggedLine.Match(line.TrimEnd('\r'));
                if (m.Success) b.Append("- P: ").Append(m.Groups[3].Value).Append(" [").Append(m.Groups[1].Value).Append(':').Append(m.Groups[2].Value).Append("]\n");
            }
            return b.ToString();
        }

        /// <summary>Same length with one letter changed, or one letter more or less.</summary>
        private static bool OneApart(string a, string b)
        {
            if (a == b || Math.Abs(a.Length - b.Length) > 1) return false;
            int i = 0;
            while (i < a.Length && i < b.Length && a[i] == b[i]) i++;
            return a.Length == b.Length ? a.Substring(i + 1) == b.Substring(i + 1)
                : a.Length > b.Length ? a.Substring(i + 1) == b.Substring(i) : a.Substring(i) == b.Substring(i + 1);
        }
    }

    /// <summary>
    /// The engine setup's store as the wizard leaves it: an Azure OpenAI resource reached with a
    /// key, whose engine is <see cref="RuleEngine"/>.
    /// </summary>
    public sealed class WizardStore : IEngineStore
    {
        private readonly string _endpoint;

        public WizardStore(string endpoint) { _endpoint = endpoint; }

        public EngineConfig Load() => new EngineConfig
        {
            Engine = EvleDor.Core.Ai.Frozen.EngineKind.Azure, Auth = EngineAuth.ApiKey, Mode = EngineMode.Full,
            Endpoint = _endpoint, Deployment = "chat", ModelId = "chat-model", ApiVersion = "2024-06-01",
        };

        public Result<Unit> Save(EngineConfig config, string apiKey) => Result<Unit>.Failure("engine.read_only");

        public Result<IToolChatProvider> CreateProvider() => Result<IToolChatProvider>.Success(new RuleEngine());
    }
}
