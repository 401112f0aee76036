/*
 * Checks the recorder's meeting housekeeping through its exe. Meeting lays down a meeting folder
 * with meeting.json and a media file, and optionally a .recording marker left by a process that is
 * gone. One test starts the exe over such folders and reads the startup swept event; the other
 * waits for that sweep, then drives the retention and move commands and checks the event fields
 * and the files on disk after each.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace EvleDor.Core.Tests.Recorder
{
    public class RecorderHousekeepingTests
    {
        /// <summary>
        /// Writes the metadata exactly as given, so each test controls the retention fields and
        /// times.
        /// </summary>
        private static string Meeting(string root, string id, string meta, bool marker = false)
        {
            string dir = Path.Combine(root, id);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "meeting.json"), meta);
            File.WriteAllText(Path.Combine(dir, "mic.opus"), "media");
            // A marker of a process that is gone: no process has this start key.
            if (marker) File.WriteAllText(Path.Combine(dir, ".recording"), "999999 1");
            return dir;
        }

        private static JsonElement Meta(string dir) =>
            JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "meeting.json"))).RootElement;

        [Fact]
        public void StartupRecoversAKilledRecordingAndSweepsExpiredMedia()
        {
            string root = RecorderExe.NewFolder();
            // A pending meeting with a dead process's marker: startup must close it as killed, add
            // endedUtc and keep the media.
            string killed = Meeting(root, "k1", "{\"id\":\"k1\",\"startedUtc\":\"2026-01-05T10:00:00Z\",\"retention\":\"pending\"}", marker: true);
            // Its deleteAfterUtc is already past, so the sweep removes the whole folder.
            string expired = Meeting(root, "x1", "{\"id\":\"x1\",\"startedUtc\":\"2026-01-05T10:00:00Z\",\"retention\":\"keep10d\",\"deleteAfterUtc\":\"2026-01-15T10:00:00Z\"}");
            // Same retention but the delete time is far ahead, so it stays.
            string kept = Meeting(root, "f1", "{\"id\":\"f1\",\"startedUtc\":\"2026-01-05T10:00:00Z\",\"retention\":\"keep10d\",\"deleteAfterUtc\":\"2999-01-15T10:00:00Z\"}");
            // Retention is delete, yet the recorder-meta.json beside it keeps the sweep away from
            // this folder, as the asserts below show.
            string takenIn = Meeting(root, "t1", "{\"id\":\"t1\",\"startedUtc\":\"2026-01-05T10:00:00Z\",\"retention\":\"delete\"}");
            File.WriteAllText(Path.Combine(takenIn, "recorder-meta.json"), "{}");

            using var rec = new RecorderExe(root);
            // The sweep reports killed recordings under recovered and removed folders under
            // meetings.
            JsonElement swept = rec.Next("swept");

            Assert.Equal(new[] { "k1" }, swept.GetProperty("recovered").EnumerateArray().Select(e => e.GetString()));
            Assert.Equal(new[] { "x1" }, swept.GetProperty("meetings").EnumerateArray().Select(e => e.GetString()));
            Assert.False(File.Exists(Path.Combine(killed, ".recording")));
            Assert.Equal("killed", Meta(killed).GetProperty("endReason").GetString());
            Assert.True(Meta(killed).TryGetProperty("endedUtc", out _));
            Assert.True(File.Exists(Path.Combine(killed, "mic.opus")));
            Assert.False(Directory.Exists(expired));
            Assert.True(File.Exists(Path.Combine(kept, "mic.opus")));
            Assert.True(File.Exists(Path.Combine(takenIn, "mic.opus")));
        }

        [Fact]
        public void RetentionAndMoveOfAFinishedMeeting()
        {
            using var rec = new RecorderExe();
            rec.Next("swept");   // the startup sweep is over: the marker below stays
            string dir = Meeting(rec.Root, "r1", "{\"id\":\"r1\",\"startedUtc\":\"2026-01-05T10:00:00Z\",\"endedUtc\":\"2026-01-05T11:00:00Z\",\"retention\":\"pending\"}");
            // Its marker names a gone process, but the sweep has already run, so the meeting still
            // counts as recording.
            Meeting(rec.Root, "busy", "{\"id\":\"busy\",\"startedUtc\":\"2026-01-05T10:00:00Z\"}", marker: true);
            string project = Path.Combine(rec.Root, "projects", "p1");

            rec.Send(new { cmd = "retention", meeting = "r1", mode = "keep10d" });
            JsonElement kept = rec.Next("retention");
            Assert.True(kept.GetProperty("dirExists").GetBoolean());
            DateTime after = Meta(dir).GetProperty("deleteAfterUtc").GetDateTime().ToUniversalTime();
            // keep10d sets deleteAfterUtc ten days from now; the 0.1-day margin allows for the
            // time between command and check.
            Assert.InRange((after - DateTime.UtcNow).TotalDays, 9.9, 10.1);

            rec.Send(new { cmd = "retention", meeting = "r1", mode = "keep1y" });
            // keep1y is not a retention mode the recorder takes.
            Assert.Equal("bad-argument", rec.Next("error").GetProperty("code").GetString());
            rec.Send(new { cmd = "retention", meeting = "nobody", mode = "delete" });
            Assert.Equal("no-such-meeting", rec.Next("error").GetProperty("code").GetString());

            rec.Send(new { cmd = "move", meeting = "r1", projectRoot = project, project = "p1" });
            string moved = rec.Next("moved").GetProperty("dir").GetString();
            // The folder moves to projectRoot/meetingId and its metadata gains the project while
            // keeping the retention set earlier.
            Assert.Equal(Path.Combine(project, "r1"), moved);
            Assert.False(Directory.Exists(dir));
            Assert.Equal("p1", Meta(moved).GetProperty("project").GetString());
            Assert.Equal("keep10d", Meta(moved).GetProperty("retention").GetString());

            // The project root is searched from now on; delete takes the media and the folder.
            rec.Send(new { cmd = "retention", meeting = "r1", mode = "delete" });
            JsonElement deleted = rec.Next("retention");
            // mediaDeleted and dirExists report what the delete did on disk.
            Assert.True(deleted.GetProperty("mediaDeleted").GetBoolean());
            Assert.False(deleted.GetProperty("dirExists").GetBoolean());
            Assert.False(Directory.Exists(moved));

            rec.Send(new { cmd = "move", meeting = "busy", projectRoot = project, project = "p1" });
            // A meeting whose marker is still present cannot be moved.
            Assert.Equal("still-recording", rec.Next("error").GetProperty("code").GetString());
        }
    }
}
