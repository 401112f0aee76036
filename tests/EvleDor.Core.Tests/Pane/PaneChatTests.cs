using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvleDor.Core.Infra;
using Xunit;

namespace EvleDor.Core.Tests.Pane
{
    /// <summary>Chat with the project assistant through PaneController.Handle.</summary>
    [Collection(ProcessStateCollection.Name)]
    public class PaneChatTests
    {
        [Fact]
        public async Task ChatReadsTheProjectFolderAndCitesItThenStopsContinuesAndResets()
        {
            using var kit = new PaneKit();
            File.WriteAllText(Path.Combine(kit.Project, "spec.txt"), "Facade specification\nGlazing shall be laminated safety glass 12 mm thick\n");
            var state = await kit.Send("getState");
            // The project folder exists but no conversation has started yet.
            Assert.Equal("empty_with_project", state.GetProperty("data").GetProperty("state").GetString());

            // The navigator searches the folder before the model answers; the ids the model quotes become citations.
            await kit.Chat("What does the facade specification say about glazing?");
            string answer = kit.Messages("assistant").Single();
            Assert.Contains("laminated safety glass 12 mm", answer);
            Assert.Contains(string.Format(L.T("solrivel.nav.cite"), "spec.txt", "line 1"), answer);
            // The id markers the model quotes must be turned into citations and never left raw in
            // the answer.
            Assert.DoesNotContain("[#", answer);
            Assert.Equal("conversation", kit.State());

            // Stop while the engine is still waiting to be asked again: nothing is answered.
            kit.Clear();
            // The hold must be armed before posting. Awaiting it ensures the turn is parked in the
            // engine's backoff when stop arrives.
            Task waiting = kit.HoldNextWait();
            // Post, not Send: Send waits for the pane to go idle, and this turn only ends when it
            // is stopped.
            kit.Post("chat", PaneKit.Text("Is the glass tempered? [busy]"));
            await waiting;
            await kit.Send("stop");
            Assert.Equal(new[] { L.T("solrivel.cards.pane.stopped") }, kit.Messages("system"));
            Assert.Empty(kit.Messages("assistant"));
            // After a stop, the last busy event clears the busy flag.
            Assert.False(kit.Events("busy").Last().GetProperty("busy").GetBoolean());

            await kit.Send("continue");
            Assert.Contains("laminated safety glass", kit.Messages("assistant").Single());

            // A reset returns the pane to the empty state, both in the pushed events and in a
            // fresh getState reply.
            await kit.Send("resetChat");
            Assert.Equal("empty_with_project", kit.State());
            state = await kit.Send("getState");
            Assert.Equal("empty_with_project", state.GetProperty("data").GetProperty("state").GetString());
        }

        [Fact]
        public void TheNumberGuardKeepsADateTheUserWroteInAnotherForm()
        {
            // The user wrote day.month.year. DropUnknown still keeps the ISO date in the reply,
            // because it is the same date.
            var known = EvleDor.Core.Ai.Agent.Numbers.In("The site visit moved to 15.3.2026, when is it?");
            Assert.Equal("The site visit is on 2026-03-15.", EvleDor.Core.Ai.Agent.Numbers.DropUnknown("The site visit is on 2026-03-15.", known));
        }
    }
}
