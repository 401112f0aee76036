/*
 * Records a meeting end to end through the meeting room's page messages, with the real recorder
 * started by RecorderLink and a WAV file standing in for the microphone through a process-wide
 * environment variable. The test walks the record phases in order (consent, recording, a bookmark,
 * the end question, finish), then polls until the room has taken the folder in and checks the
 * title, consent, media, retention, bookmark time and transcript.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using EvleDor.Core.Ai.Meetings.Workspace;
using EvleDor.Core.Ai.MeetingsShell;
using EvleDor.Core.Infra;
using EvleDor.Core.Tests.Recorder;
using Xunit;

namespace EvleDor.Core.Tests.Meetings
{
    /// <summary>
    /// A meeting recorded through the meeting room with the real recorder under Mono behind
    /// RecorderLink; the recorder's WAV stand-in (SOLRIVEL_RECORDER_WAV, process-wide) is the
    /// microphone.
    /// </summary>
    [Collection(ProcessStateCollection.Name)]
    public class ShellRecordingTests : IClassFixture<SpeechStandIn>, IDisposable
    {
        /// <summary>
        /// Fixed so that the NewId option hands the recorder a folder name the test can open
        /// afterwards.
        /// </summary>
        private const string Id = "m20260302-100000-beef";
        private readonly SpeechStandIn _speech;
        private readonly TempDir _dir = new TempDir();

        public ShellRecordingTests(SpeechStandIn speech) { _speech = speech; }

        public void Dispose()
        {
            // The variable is process-wide, so it is cleared here to keep it from reaching later
            // tests in the same collection.
            Environment.SetEnvironmentVariable("SOLRIVEL_RECORDER_WAV", null);
            _dir.Dispose();
        }

        /// <summary>
        /// Polls the condition every 50 ms and gives up with a TimeoutException after 30 seconds.
        /// </summary>
        private static void Until(Func<bool> done)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException();
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void AMeetingIsRecordedMarkedFinishedAndTakenIn()
        {
            string wav = Path.Combine(_dir.Path, "talk.wav");
            File.WriteAllBytes(wav, Recording.Tones(3, (0.3, 1)));
            Environment.SetEnvironmentVariable("SOLRIVEL_RECORDER_WAV", wav);
            using var shell = new Shell(_dir.Path, _speech.Server.BaseUrl, o => o.NewId = () => Id, recorder: RecorderExe.ExePath);
            ShellJobsTests.ChooseWizardSpeech(shell);
            shell.Controller.Start();

            Assert.Equal("consent", shell.Call("meetings.record.begin", new { title = "Site walk" }).Data<RecordView>().Phase);
            shell.Call("meetings.record.accept");
            Until(() => shell.Controller.Record.Phase == "recording");
            // Waits so that the bookmark lands at least half a second in, the lower bound checked
            // on the bookmark below.
            Thread.Sleep(500);
            shell.Call("meetings.record.mark");
            Until(() => shell.Controller.Record.Notice == L.T("solrivel.shell.rec.marked"));
            // Keeps recording after the mark, which leaves room for the upper bound of DurationSec
            // minus 0.9 seconds on the bookmark.
            Thread.Sleep(1000);
            Assert.Equal("endQuestion", shell.Call("meetings.record.stopAsk").Data<RecordView>().Phase);
            shell.Call("meetings.record.finish", new { retention = RetentionChoices.Year });
            // The recorder stops, exports its speech part, and the room takes the folder in.
            Until(() => shell.Open(Id).Status == "ready");

            MeetingMeta m = shell.Store.Load(Id).Value;
            Assert.True(File.Exists(Path.Combine(shell.Store.Root, Id, RecorderIngest.RecorderMetaFile)));
            Assert.Equal(("Site walk", "cloud"), (m.Title, m.ConsentSentence));
            Assert.Contains("mic.opus", m.MediaFiles);
            // The Year choice sets media retention about 365 days from now; the range allows for
            // the time the test itself takes.
            Assert.InRange((m.MediaRetentionUtc.Value - DateTime.UtcNow).TotalDays, 364.9, 365.1);
            Bookmark mark = Assert.Single(new BookmarkStore(shell.Store).List(Id).Value);
            Assert.InRange(mark.Sec, 0.5, m.DurationSec - 0.9);
            Assert.True(shell.Open(Id).HasTranscript);
        }
    }
}
