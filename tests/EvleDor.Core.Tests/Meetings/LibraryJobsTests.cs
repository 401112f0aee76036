/*
 * Tests the meeting library's jobs. A question about a meeting is answered through an
 * EngineChatAdapter backed by EngineStandIn. Deliverables are rendered from a summary, and
 * transcript files in three formats are imported. A calendar feed is fetched from a one-shot
 * loopback HTTP server, then OfferPlanner decides whether to offer recording. The temp folder and
 * the engine belong to the test instance and are disposed after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Meetings;
using EvleDor.Core.Ai.Meetings.Calendar;
using EvleDor.Core.Ai.Meetings.Import;
using EvleDor.Core.Ai.Meetings.Workspace;
using EvleDor.Core.Tests.Engines;
using EvleDor.Core.Tests.Memory;
using Xunit;

namespace EvleDor.Core.Tests.Meetings
{
    /// <summary>The meeting library's calls: a question about a meeting, deliverables, transcript import, calendar offers.</summary>
    public class LibraryJobsTests : IDisposable
    {
        private readonly EngineStandIn _engine = new EngineStandIn();
        private readonly TempDir _dir = new TempDir();

        public void Dispose()
        {
            _engine.Dispose();
            _dir.Dispose();
        }

        /// <summary>
        /// Builds an Ok transcript with timestamps from (start, text) pairs. Each segment lasts 4
        /// seconds, and segment indices follow the argument order.
        /// </summary>
        private static Transcript Timed(params (double Start, string Text)[] lines) => new Transcript
        {
            State = TranscriptState.Ok, HasTimestamps = true,
            Segments = lines.Select(l => new TranscriptSegment { StartSec = l.Start, EndSec = l.Start + 4, Text = l.Text }).ToList(),
        };

        [Fact]
        public async Task AQuestionIsAnsweredWithAVerifiedCitationFromARangeTag()
        {
            Transcript t = Timed((3, "we open the meeting"), (65, "the sprinkler pipe moves to the north wall"), (130, "next meeting on Monday"));

            // The adapter wraps the provider that a WizardStore creates over the engine; no
            // meeting context is passed.
            ChatAnswer a = await MeetingChat.AskAsync(t, "m1", null, "Where does the sprinkler pipe go?",
                new EngineChatAdapter(new WizardStore(null, _engine).CreateProvider().Value, "chat-model"));

            Assert.Equal(ChatState.Answered, a.State);
            ChatAnswerLine line = Assert.Single(a.Lines);
            Assert.Contains("north wall", line.Text);
            // The model cited [01:05-02:10]; the range is read as its start and checked against the line.
            ChatCitation c = Assert.Single(line.Citations);
            // 01:05 is 65 seconds, which matches the second line's start, so the citation resolves
            // to segment index 1.
            Assert.Equal(65, c.Seconds);
            Assert.Equal(1, c.SegmentIndex);
        }

        [Fact]
        public void DeliverablesAreWrittenFromTheSummaryInTheChosenLanguage()
        {
            var meta = new MeetingMeta { Id = "m1", Title = "Site meeting", StartUtc = new DateTime(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc), DurationSec = 600 };
            var summary = new MeetingSummary
            {
                State = SummaryState.Ok, TopLine = "The facade", AnchorsChecked = true,
                Lines =
                {
                    new SummaryLine { Kind = SummaryKind.Decision, Text = "Glass stays clear", AnchorSeconds = { 30 }, AnchorVerified = true },
                    new SummaryLine { Kind = SummaryKind.Task, Text = "Send the drawings", Owner = "Dana", Due = "Sunday", AnchorSeconds = { 75, 30, 75 }, AnchorVerified = true },
                },
            };

            // The last argument picks Hebrew; false gives English headings, as the next asserts
            // show.
            string tasks = Deliverables.TaskList(meta, summary, false);
            Assert.StartsWith("Tasks from the meeting: Site meeting", tasks);
            // The anchors {75, 30, 75} print once each in ascending order as 00:30 and 01:15, so
            // duplicates are dropped and times are sorted.
            Assert.Contains("- Send the drawings | Owner: Dana | Due: Sunday (00:30, 01:15)", tasks);
            Assert.Contains("משימות מהפגישה: Site meeting", Deliverables.TaskList(meta, summary, true));

            MailDraft mail = Deliverables.FollowUpDraft(meta, summary, new DateTime(2026, 3, 1, 11, 0, 0), false);
            Assert.Equal("Meeting summary: Site meeting", mail.Subject);
            Assert.Contains("Here are the main points of the meeting of 01/03/2026.", mail.Body);
            Assert.Contains("- Glass stays clear", mail.Body);

            string sheet = SummaryDocument.RenderHtml(new SummaryDocumentInput { Meta = meta, Summary = summary, ModelLabel = "chat-model", Hebrew = false });
            Assert.Contains("<title>Meeting summary - Site meeting</title>", sheet);
            Assert.Contains("This summary was written by a model the office chose (chat-model)", sheet);
        }

        [Theory]
        [InlineData(".vtt")]
        [InlineData(".docx")]
        [InlineData(".txt")]
        public void ATranscriptFileIsImportedWithItsSpeakersAndTimes(string ext)
        {
            // Each line is "mm:ss Speaker: text". For example, 01:10 becomes 70 seconds and 02:00
            // becomes 120.
            string[] lines = { "00:05 Dana: the beam is too low", "01:10 Avi: we raise it ten centimetres", "02:00 Dana: agreed", "02:30 Avi: done" };
            string path = Path.Combine(_dir.Path, "meeting" + ext);
            // The VTT form carries the same content as cues with hh:mm:ss.fff times and <v Name>
            // voice tags.
            if (ext == ".vtt")
                File.WriteAllText(path, "WEBVTT\n\n00:00:05.000 --> 00:00:09.000\n<v Dana>the beam is too low\n\n00:01:10.000 --> 00:01:14.000\n<v Avi>we raise it ten centimetres\n\n"
                    + "00:02:00.000 --> 00:02:02.000\n<v Dana>agreed\n\n00:02:30.000 --> 00:02:32.000\n<v Avi>done\n");
            else if (ext == ".docx")
                TestDocs.Docx(path, lines);
            else
                File.WriteAllText(path, string.Join("\n", lines));

            ImportResult r = MeetingImporter.ImportFile(path);

            Assert.Equal(ImportState.Ok, r.State);
            Assert.Equal(new[] { "the beam is too low", "we raise it ten centimetres", "agreed", "done" }, r.Transcript.Segments.Select(s => s.Text));
            Assert.Equal(new double[] { 5, 70, 120, 150 }, r.Transcript.Segments.Select(s => s.StartSec));
            // Speakers are numbered from 1 in order of first appearance, so the two names
            // alternate as 1, 2, 1, 2.
            Assert.Equal(new int?[] { 1, 2, 1, 2 }, r.Transcript.Segments.Select(s => s.Speaker));
        }

        [Fact]
        public void UntimedLinesBeforeTheFirstTimeAreAllKept()
        {
            string path = Path.Combine(_dir.Path, "meeting.txt");
            // Two untimed header lines come before the first timestamp, and both must end up in
            // the first segment's text.
            File.WriteAllText(path, "Site meeting\nTower project\n00:05 Dana: the beam is too low\n01:10 Avi: we raise it\n02:00 Dana: agreed\n");

            string first = MeetingImporter.ImportFile(path).Transcript.Segments[0].Text;

            Assert.Contains("Site meeting", first);
            Assert.Contains("Tower project", first);
        }

        [Fact]
        public async Task ACalendarFeedIsReadAndItsMeetingOfferedAtItsStart()
        {
            DateTime start = DateTime.UtcNow.AddMinutes(30);
            // One event in the shape of a Microsoft Graph event list. It starts 30 minutes from
            // now and has two attendees on different domains.
            string feed = "{\"value\":[{\"id\":\"e1\",\"subject\":\"Facade review\",\"isAllDay\":false,\"isCancelled\":false,\"sensitivity\":\"normal\"," +
                "\"start\":{\"dateTime\":\"" + start.ToString("s") + "\",\"timeZone\":\"UTC\"},\"end\":{\"dateTime\":\"" + start.AddHours(1).ToString("s") + "\",\"timeZone\":\"UTC\"}," +
                "\"onlineMeeting\":{\"joinUrl\":\"https://teams.microsoft.com/l/meetup-join/1\"}," +
                "\"attendees\":[{\"type\":\"required\",\"emailAddress\":{\"name\":\"Dana\",\"address\":\"dana@office.example\"}}," +
                "{\"type\":\"required\",\"emailAddress\":{\"name\":\"Engineer\",\"address\":\"eng@consultant.example\"}}]}]}";
            string seenAuth = null;
            // Port 0 lets the system pick a free loopback port, which is read back below.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The server accepts exactly one connection. It reads request headers up to the blank
            // line and records the Authorization value, then sends the feed with Connection:
            // close.
            Task serve = Task.Run(async () =>
            {
                using TcpClient client = await listener.AcceptTcpClientAsync();
                using NetworkStream s = client.GetStream();
                var reader = new StreamReader(s, Encoding.ASCII);
                string l;
                while (!string.IsNullOrEmpty(l = await reader.ReadLineAsync()))
                    if (l.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase)) seenAuth = l.Substring(14).Trim();
                byte[] body = Encoding.UTF8.GetBytes(feed);
                // Content-Length is the UTF-8 byte count of the body, not its character count.
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                await s.WriteAsync(head);
                await s.WriteAsync(body);
            });

            var store = new CalendarStore(_dir.Path);
            var source = new HttpCalendarSource(new CalendarSourceConfig
            {
                Provider = CalendarProvider.Microsoft, AccountId = "me", SelfAddress = "me@office.example",
                BaseUrl = "http://127.0.0.1:" + port + "/v1.0",
            }, _ => Task.FromResult("token-1"));
            List<CalendarRefreshRow> rows = await CalendarSync.RefreshAsync(store, new[] { source }, DateTime.UtcNow, CancellationToken.None);
            // Awaiting the server task makes sure seenAuth has been written before it is asserted.
            await serve;
            listener.Stop();

            Assert.Equal(CalendarFetchState.Ok, Assert.Single(rows).State);
            Assert.Equal("Bearer token-1", seenAuth);
            // One minute after the event's start, at local minute 600, which is 10:00.
            var ctx = new OfferContext { NowUtc = start.AddMinutes(1), LocalMinuteOfDay = 600 };
            OfferDecision first = OfferPlanner.Tick(store, ctx);
            Assert.Equal(OfferAction.OpenOffer, first.Action);
            OfferCard card = OfferPlanner.Card(first.Event, false);
            Assert.Equal("The meeting \"Facade review\" is starting.\nRecord it?", card.Title);
            // The feed's second attendee is on a different domain from SelfAddress, and the card
            // carries the warning about outside attendees.
            Assert.Equal("Some attendees are from outside the office. Tell them the meeting is recorded.", card.ExternalLine);
            // Offered once: the next tick stays silent.
            Assert.Equal(OfferAction.None, OfferPlanner.Tick(store, ctx).Action);
        }
    }
}
