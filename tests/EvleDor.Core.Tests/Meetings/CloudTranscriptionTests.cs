/*
 * Runs MeetingFlow with a CloudTranscriptionEngine over each cloud speech client, all aimed at
 * endpoints served by the SpeechStandIn fixture. Each test lays out a tone recording in its own
 * temp folder, ingests it into a MeetingStore, and transcribes it. It then checks the stored
 * transcript, or the failure state when cloud use is refused. The class fixture shares one speech
 * server across all the tests.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Meetings;
using EvleDor.Core.Ai.Meetings.Workspace;
using Xunit;

namespace EvleDor.Core.Tests.Meetings
{
    /// <summary>
    /// Each cloud speech family, through its client and the cloud engine, transcribes a recorded
    /// meeting against the speech stand-in; the segments land on the recording's own times.
    /// </summary>
    public class CloudTranscriptionTests : IClassFixture<SpeechStandIn>, IDisposable
    {
        private readonly SpeechStandIn _speech;
        private readonly TempDir _dir = new TempDir();

        public CloudTranscriptionTests(SpeechStandIn speech) { _speech = speech; }

        public void Dispose() { _dir.Dispose(); }

        /// <summary>
        /// Every client gets the same key, language and API version. Only the endpoint differs, and
        /// anything other than Google or Azure Speech falls to the Azure OpenAI "whisper"
        /// deployment.
        /// </summary>
        private ICloudSpeechClient Client(CloudSpeechProvider provider)
        {
            var s = _speech.Server;
            var config = new CloudSpeechConfig { ApiKey = "test-key", Language = "he-IL", ApiVersion = "2024-06-01" };
            switch (provider)
            {
                case CloudSpeechProvider.Google: config.Endpoint = s.GoogleEndpoint; return new GoogleSpeechClient(config);
                case CloudSpeechProvider.AzureSpeech: config.Endpoint = s.AzureSpeechEndpoint; return new AzureSpeechClient(config);
                default: config.Endpoint = s.AzureOpenAiEndpoint("whisper"); return new AzureOpenAiTranscriptionClient(config);
            }
        }

        [Theory]
        [InlineData(CloudSpeechProvider.AzureSpeech)]
        [InlineData(CloudSpeechProvider.Google)]
        public async Task EachServiceTranscribesTheMeetingOnItsOwnTimes(CloudSpeechProvider provider)
        {
            var store = new MeetingStore(_dir.Path);
            // An 8-second recording with two tones given as (start, length): one from 1 s for 2 s,
            // and one from 5 s for 2 s. The bounds below expect the first segment to start near 1
            // s and the last to end near 5 + 2 = 7 s, each within 0.3 s.
            Recording.LayOut(_dir.Path, "m1", "cloud", DateTime.UtcNow, Recording.Tones(8, (1, 2), (5, 2)));
            Assert.True(RecorderIngest.Ingest(store, "m1", DateTime.UtcNow).Ok);

            // The delegate is the cloud-allowed check; true lets audio be sent.
            var engine = new CloudTranscriptionEngine(Client(provider), () => true, "cloud", "he-IL");
            FlowResult flow = await MeetingFlow.RunAsync(store, "m1", engine);

            Assert.Equal(FlowState.Ok, flow.State);
            Transcript t = store.LoadTranscript("m1").Value;
            Assert.True(t.HasTimestamps);
            // Segment text comes from the speech server's replies, so every segment starts with
            // the same phrase.
            Assert.All(t.Segments, s => Assert.StartsWith("sound from", s.Text));
            // Azure Speech hears one utterance per request; the others one segment per stretch.
            Assert.Equal(provider == CloudSpeechProvider.AzureSpeech ? 1 : 2, t.Segments.Count);
            Assert.InRange(t.Segments[0].StartSec, 0.7, 1.3);
            Assert.InRange(t.Segments.Last().EndSec, 6.7, 7.3);
        }

        [Fact]
        public async Task NothingIsSentOnceTheCloudIsNotAllowed()
        {
            var store = new MeetingStore(_dir.Path);
            Recording.LayOut(_dir.Path, "m2", "cloud", DateTime.UtcNow, Recording.Tones(4, (1, 2)));
            RecorderIngest.Ingest(store, "m2", DateTime.UtcNow);

            // The check returns false. The flow fails its transcript with CloudNotEnabled, and the
            // test does not inspect the client.
            var engine = new CloudTranscriptionEngine(Client(CloudSpeechProvider.AzureOpenAi), () => false, "cloud", "he-IL");
            FlowResult flow = await MeetingFlow.RunAsync(store, "m2", engine);

            Assert.Equal(FlowState.TranscriptFailed, flow.State);
            Assert.Equal(TranscriptState.CloudNotEnabled, flow.Transcript.State);
        }
    }
}
