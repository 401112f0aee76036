using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Cards;
using EvleDor.Core.Ai.Meetings.Workspace;
using EvleDor.Core.Ai.MeetingsShell;
using EvleDor.Core.Infra;
using EvleDor.Core.Tests.Meetings;
using Xunit;

namespace EvleDor.Core.Tests.Pane
{
    /// <summary>Meetings from chat, through the meetings shell as the desktop joins its recorder to the pane.</summary>
    [Collection(ProcessStateCollection.Name)]
    public class PaneMeetingTests
    {
        [Fact]
        public async Task ChatListsTheMeetingsAndAnApprovedStartReachesTheMeetingsShell()
        {
            using var kit = new PaneKit();
            using var shell = new Shell(Path.Combine(kit.Revit.Root, "meetings-app"), null);
            RecordView seen = null;
            shell.Controller.RecordChanged += v => seen = v;
            kit.Host.Recorder = new ShellMeetingRecorder(() => shell.Controller);
            kit.Host.MeetingsRoot = shell.Store.Root;
            shell.Store.Create(new MeetingMeta { Id = "m1", Title = "Site meeting", StartUtc = new DateTime(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc), DurationSec = 600 });

            await kit.Chat("meeting_list");
            Assert.Contains("| Site meeting | " + CardText.Plain("solrivel.cards.meetings.minutes", ("min", "10")), kit.Messages("assistant").Single());

            // Starting is a write: it waits on the approval card.
            await kit.Chat("meeting_start_recording {\"title\":\"Facade review\"}");
            var card = kit.Cards().Single();
            Assert.Equal("approval", card.GetProperty("kind").GetString());
            Assert.Contains("Facade review", PaneKit.TextOf(card));
            Assert.Null(seen);

            // The shell asks for a speech service before it records, and the card says so.
            await kit.Click(card.GetProperty("cardId").GetString(), "approve");
            Assert.Equal("needsSpeech", seen.Phase);
            card = kit.Cards().Single();
            Assert.Equal("failed", card.GetProperty("state").GetString());
            Assert.EndsWith(L.T("solrivel.shell.needsSpeech.body"), PaneKit.TextOf(card));
        }
    }
}
