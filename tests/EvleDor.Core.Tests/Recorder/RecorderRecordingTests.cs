/*
 * Records in real time from a generated WAV that the exe plays in place of its devices, then
 * checks events, files and audio levels. The tests share a collection that runs alone, so the
 * timings hold. StartSession grants consent and starts a session; the first test drives mark,
 * pause, resume, status and stop, the second exports speech from the recorded tracks, and the
 * bleed test counts sound present on both tracks.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace EvleDor.Core.Tests.Recorder
{
    /// <summary>
    /// Sleeps set the recorded length here, so another test's load on the machine would change what
    /// gets recorded.
    /// </summary>
    [Collection(RealTimeCollection.Name)]
    public class RecorderRecordingTests
    {
        /// <summary>Consent and start for a session recording the test process and the mic.</summary>
        internal static string StartSession(RecorderExe rec, string id, string title = "")
        {
            rec.Send(new { cmd = "consent", session = id, shown = true, accepted = true, sentence = "local" });
            rec.Next("consent");
            // The pid is this process's own, so loopback capture follows the process running the
            // tests.
            rec.Send(new { cmd = "start", session = id, pid = Environment.ProcessId, mic = true, root = rec.Root, title });
            return rec.Next("started").GetProperty("dir").GetString();
        }

        [Fact]
        public void RecordsAMeetingWithMarkPauseResumeAndStatus()
        {
            // The WAV plays a one-second tone, one second of silence, then another one-second
            // tone.
            using var rec = new RecorderExe(null, (1.0, 8000), (1.0, 0), (1.0, 8000));
            var wall = System.Diagnostics.Stopwatch.StartNew();
            string dir = StartSession(rec, "m20261214-053501-abcd", "פגישת תכנון");
            // The meeting folder is named by the session id, under the root.
            Assert.Equal(Path.Combine(rec.Root, "m20261214-053501-abcd"), dir);
            Assert.True(File.Exists(Path.Combine(dir, ".recording")));

            Thread.Sleep(600);
            rec.Send(new { cmd = "mark", label = "door" });
            rec.Next("marker");
            rec.Send(new { cmd = "pause" });
            long pausedAt = rec.Next("paused").GetProperty("mediaMs").GetInt64();
            Thread.Sleep(400);
            rec.Send(new { cmd = "resume" });
            JsonElement resumed = rec.Next("resumed");
            long gap = resumed.GetProperty("gapMs").GetInt64();
            // The media clock stands still while paused: resume reports the same mediaMs as pause.
            Assert.Equal(pausedAt, resumed.GetProperty("mediaMs").GetInt64());
            Assert.True(gap >= 400);
            rec.Send(new { cmd = "status" });
            JsonElement status = rec.Next("status");
            Assert.Equal("recording", status.GetProperty("state").GetString());
            Assert.Equal(new[] { "loopback", "mic" }, status.GetProperty("tracks").EnumerateArray().Select(t => t.GetProperty("name").GetString()));
            Thread.Sleep(1500);
            rec.Send(new { cmd = "stop" });
            JsonElement stopped = rec.Next("stopped");

            long duration = stopped.GetProperty("durationMs").GetInt64();
            // Wall time is 600 + 400 + 1500 ms of sleeps plus command round trips; the pause gap
            // of at least 400 ms is taken off the upper bound.
            Assert.InRange(duration, 2000, wall.ElapsedMilliseconds - gap);   // the pause is not counted
            var files = stopped.GetProperty("files").EnumerateArray().ToList();
            Assert.Equal(new[] { "loopback.opus", "mic.opus" }, files.Select(f => f.GetProperty("name").GetString()));
            Assert.All(files, f => Assert.True(f.GetProperty("bytes").GetInt64() > 1000));
            // The level meter saw the WAV's tone: 8000 of 32768.
            double loudest = rec.Seen.Where(e => e.GetProperty("evt").GetString() == "level").Max(e => e.GetProperty("mic").GetDouble());
            // 8000 / 32768 is about 0.244.
            Assert.InRange(loudest, 0.23, 0.26);

            Assert.False(File.Exists(Path.Combine(dir, ".recording")));
            using var meta = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "meeting.json")));
            Assert.Equal("פגישת תכנון", meta.RootElement.GetProperty("title").GetString());
            Assert.Equal("local", meta.RootElement.GetProperty("consentSentence").GetString());
            Assert.Equal("pending", meta.RootElement.GetProperty("retention").GetString());
            Assert.Equal("user", meta.RootElement.GetProperty("endReason").GetString());
            // The metadata's duration is the same value the stopped event reported.
            Assert.Equal(duration, meta.RootElement.GetProperty("durationMs").GetInt64());
            var timeline = File.ReadAllLines(Path.Combine(dir, "timeline.jsonl"))
                .Select(l => JsonDocument.Parse(l).RootElement).ToList();
            // Each command writes one timeline line, in the order sent, and the mark keeps its
            // label.
            Assert.Equal(new[] { "start", "marker", "pause", "resume", "stop" }, timeline.Select(t => t.GetProperty("t").GetString()));
            Assert.Equal("door", timeline[1].GetProperty("label").GetString());
        }

        [Fact]
        public void ExportTurnsTheRecordedSoundIntoSpeechAndSumsTheTracks()
        {
            // One second of tone then two of silence, with about 2.3 s recorded before stop.
            using var rec = new RecorderExe(null, (1.0, 8000), (2.0, 0));
            rec.Send(new { cmd = "consent", session = "e1", shown = true, accepted = true, sentence = "local" });
            rec.Next("consent");
            rec.Send(new { cmd = "start", session = "e1", pid = 0, mic = true, root = rec.Root });
            string dir = rec.Next("started").GetProperty("dir").GetString();
            Thread.Sleep(2300);
            rec.Send(new { cmd = "stop" });
            long duration = rec.Next("stopped").GetProperty("durationMs").GetInt64();
            JsonElement exported = Export(rec, "e1");

            Assert.Equal(new[] { "speech-001.wav" }, exported.GetProperty("files").EnumerateArray().Select(f => f.GetString()));
            Assert.Equal(new[] { "mic.opus" }, exported.GetProperty("tracks").EnumerateArray().Select(f => f.GetString()));
            Assert.Equal(0, exported.GetProperty("damaged").GetInt32());
            short[] speech = RecorderExe.ReadWav(Path.Combine(dir, "speech-001.wav"));
            // The Opus track decodes to the recording's length at 16 kHz, tone then silence as the
            // WAV played it (8000 / sqrt 2 for the tone).
            Assert.InRange(speech.Length / 16, duration - 25, duration + 25);
            // The window 0.15–0.85 s stays inside the tone; a sine of peak 8000 has RMS about
            // 5657.
            double tone = Rms(speech, 0.15, 0.85);
            Assert.InRange(tone, 4500, 7000);
            // The window from 1.25 to 2.0 s lies in the silence.
            Assert.InRange(Rms(speech, 1.25, 2.0), 0, 150);

            // The same track a second time, as the loopback: the new export replaces the old one
            // and sums the two.
            File.Copy(Path.Combine(dir, "mic.opus"), Path.Combine(dir, "loopback.opus"));
            exported = Export(rec, "e1");
            Assert.Equal(new[] { "loopback.opus", "mic.opus" }, exported.GetProperty("tracks").EnumerateArray().Select(f => f.GetString()));
            // Only speech-001.wav is present: the second export overwrote it rather than adding
            // another.
            Assert.Equal(new[] { "speech-001.wav" }, Directory.GetFiles(dir, "speech-*").Select(Path.GetFileName));
            Assert.InRange(Rms(RecorderExe.ReadWav(Path.Combine(dir, "speech-001.wav")), 0.15, 0.85) / tone, 1.98, 2.02);
        }

        /// <summary>Export, again while the last export's job is still winding up (export-busy).</summary>
        private static JsonElement Export(RecorderExe rec, string id)
        {
            // Retries every 50 ms while the previous export still answers export-busy; any other
            // error fails the assert.
            while (true)
            {
                rec.Send(new { cmd = "export", meeting = id });
                JsonElement e = rec.Next("exported", "error");
                if (e.GetProperty("evt").GetString() == "exported") return e;
                Assert.Equal("export-busy", e.GetProperty("code").GetString());
                Thread.Sleep(50);
            }
        }

        private static double Rms(short[] s, double fromSec, double toSec)
        {
            // Seconds become sample indexes at 16 kHz, with the end clamped to the array length.
            int a = (int)(fromSec * 16000), b = Math.Min(s.Length, (int)(toSec * 16000));
            double sum = 0;
            for (int i = a; i < b; i++) sum += (double)s[i] * s[i];
            // Max(1, b - a) keeps an empty or reversed window from dividing by zero; it then
            // yields 0.
            return Math.Sqrt(sum / Math.Max(1, b - a));
        }
    }

    /// <summary>
    /// Measures sound in real time, so it shares the collection that runs alone.
    /// </summary>
    [Collection(RealTimeCollection.Name)]
    public class RecorderBleedTests
    {
        [Fact]
        public void OneSoundOnBothTracksCountsEachActiveSecondAsBleed()
        {
            // Seconds 1 and 2 hold sound (second 0 is never analysed); second 3, analysed too, is silent.
            using var rec = new RecorderExe(null, (2.5, 8000), (2.5, 0));
            RecorderRecordingTests.StartSession(rec, "b1");
            Thread.Sleep(4500);
            rec.Send(new { cmd = "stop" });
            JsonElement stopped = rec.Next("stopped");

            // The WAV feeds both tracks, so each active mic second also shows on the loopback and
            // counts as bleed: 2 and 2.
            Assert.Equal(2, stopped.GetProperty("activeMicSegments").GetInt32());
            Assert.Equal(2, stopped.GetProperty("bleedSegments").GetInt32());
        }
    }
}
