/*
 * Drives the recorder exe's stdin protocol and checks the events it answers with. One test shows a
 * start is refused until a consent is granted for that session, and that each grant covers one
 * start only. The other shows that malformed lines are reported without ending the process, that
 * hello returns the protocol facts, and that closing stdin stops a running recording and lets the
 * exe exit cleanly.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace EvleDor.Core.Tests.Recorder
{
    public class RecorderProtocolTests
    {
        [Fact]
        public void StartNeedsAConsentAndUsesItUp()
        {
            using var rec = new RecorderExe(null, (3.0, 8000));
            // The same start command is sent four times, so only the consent state changes the
            // answer.
            var start = new { cmd = "start", session = "s1", pid = 0, mic = true, root = rec.Root };

            rec.Send(start);
            JsonElement refused = rec.Next("error");
            Assert.Equal("consent-required", refused.GetProperty("code").GetString());
            // Besides the code, errors carry a string key for the desktop's text lookup.
            Assert.Equal("solrivel.recorder.error.consent-required", refused.GetProperty("stringKey").GetString());

            rec.Send(new { cmd = "consent", session = "s1", shown = true, accepted = false, sentence = "local" });
            // A consent shown but declined is recorded as not granted, and the next start is still
            // refused.
            Assert.False(rec.Next("consent").GetProperty("granted").GetBoolean());
            rec.Send(start);
            Assert.Equal("consent-required", rec.Next("error").GetProperty("code").GetString());

            rec.Send(new { cmd = "consent", session = "s1", shown = true, accepted = true, sentence = "local" });
            Assert.True(rec.Next("consent").GetProperty("granted").GetBoolean());
            rec.Send(start);
            Assert.Equal("s1", rec.Next("started").GetProperty("session").GetString());
            rec.Send(new { cmd = "stop" });
            rec.Next("stopped");

            // The grant went with the start it allowed.
            rec.Send(start);
            Assert.Equal("consent-required", rec.Next("error").GetProperty("code").GetString());
        }

        [Fact]
        public void BadLinesAreReportedHelloIsAnsweredAndEndOfInputStopsTheRecording()
        {
            using var rec = new RecorderExe(null, (3.0, 8000));
            // Not JSON, JSON that is not an object, and an unknown command all get bad-command,
            // and the process keeps reading after each.
            foreach (string line in new[] { "not json", "[1,2]", "{\"cmd\":\"fly\"}" })
            {
                rec.SendLine(line);
                Assert.Equal("bad-command", rec.Next("error").GetProperty("code").GetString());
            }
            rec.Send(new { cmd = "hello" });
            JsonElement ready = rec.Next("ready");
            Assert.Equal(1, ready.GetProperty("protocol").GetInt32());
            Assert.Equal(rec.Root, ready.GetProperty("root").GetString());
            // 600000 ms is the consent's maximum age, ten minutes.
            Assert.Equal(600000, ready.GetProperty("consentMaxAgeMs").GetInt64());

            rec.Send(new { cmd = "consent", session = "s2", shown = true, accepted = true, sentence = "cloud" });
            rec.Next("consent");
            rec.Send(new { cmd = "start", session = "s2", pid = 0, mic = true, root = rec.Root });
            string dir = rec.Next("started").GetProperty("dir").GetString();
            // With stdin closed the recorder has lost its controller.
            rec.CloseInput();

            Assert.Equal("controller-lost", rec.Next("stopped").GetProperty("reason").GetString());
            // It stops the recording, exits with code 0 and removes the marker; the metadata keeps
            // the end reason and the consent sentence given before the start.
            Assert.Equal(0, rec.WaitExit());
            Assert.False(File.Exists(Path.Combine(dir, ".recording")));
            using var meta = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "meeting.json")));
            Assert.Equal("controller-lost", meta.RootElement.GetProperty("endReason").GetString());
            Assert.Equal("cloud", meta.RootElement.GetProperty("consentSentence").GetString());
        }
    }
}
