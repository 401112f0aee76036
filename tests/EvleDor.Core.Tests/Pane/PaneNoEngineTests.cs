/*
 * Covers what the pane answers by code alone. Without an engine, a project search, the why
 * question and the stop phrase get system replies, and plain chat leaves the pane in no_engine.
 * With an engine, a numbered choice after the not-found notice is still handled without asking the
 * model again.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Cards;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Infra;
using Xunit;

namespace EvleDor.Core.Tests.Pane
{
    /// <summary>What the pane answers by code alone, with no engine asked.</summary>
    [Collection(ProcessStateCollection.Name)]
    public class PaneNoEngineTests
    {
        [Fact]
        public async Task WithoutAnEngineTheIndexAndTheWhyAndStopPhrasesAnswer()
        {
            using var kit = new PaneKit(engine: false);
            File.WriteAllText(Path.Combine(kit.Project, "spec.txt"), "Facade specification\nGlazing shall be laminated safety glass 12 mm thick\n");
            await kit.Send("getState");

            await kit.Chat("What does the specification say about glazing?");
            string found = kit.Messages("system").Last();
            // The code-only heading marks a result that no model wrote.
            Assert.StartsWith(L.T("solrivel.nav.codeonly.head"), found);
            Assert.Contains("laminated safety glass", found);
            Assert.Contains(string.Format(L.T("solrivel.nav.cite"), "spec.txt", "line 1"), found);

            await kit.Chat("why did you suggest that?");
            // The why question gets the localized reply with its days slot filled with 14.
            Assert.Equal(CardText.Plain("solrivel.cards.why.reply", ("days", "14")), kit.Messages("system").Last());

            // With no tool named and none recommended, the stop holds back every paid tool.
            await kit.Chat("stop recommending tools");
            Assert.Equal(L.T("solrivel.cards.stop.replyAll"), kit.Messages("system").Last());
            // A fresh RecoBudget over the same file refuses the dwg_editor sales card, which shows
            // the stop was saved to disk.
            Assert.False(new RecoBudget(StoragePaths.RecoFile, new SystemClock()).MayShowSalesCard("dwg_editor", "later", false));

            await kit.Chat("hello");
            // Plain chat that needs a model cannot be answered here: the state becomes no_engine
            // and carries the need-engine sentence, with no assistant message.
            Assert.Equal("no_engine", kit.State());
            Assert.Equal(L.T("solrivel.cards.pane.needEngine"), kit.Events("state").Last().GetProperty("sentenceHe").GetString());
            Assert.Empty(kit.Messages("assistant"));
        }

        [Fact]
        public async Task ANumberedChoiceAfterTheNotFoundNoticeIsAnsweredByCode()
        {
            using var kit = new PaneKit();
            // The model searches and reads, and neither finds anything: the code writes the notice.
            await kit.Chat("project_search_documents {\"query\":\"fire doors\"} project_read_pages {\"file\":\"fire-doors.pdf\"}");
            string notice = kit.Messages("assistant").Single();
            Assert.StartsWith(L.T("solrivel.nav.notfound.a"), notice);
            // The notice ends with option one and the "none" form of option two.
            Assert.EndsWith(L.T("solrivel.nav.notfound.opt1") + "\n" + L.T("solrivel.nav.notfound.opt2.none"), notice);

            await kit.Chat("1.");
            Assert.Equal(L.T("solrivel.nav.choice.add"), kit.Messages("system").Single());
            // Still only one assistant message, so the choice did not start a new model answer.
            Assert.Single(kit.Messages("assistant"));
        }
    }
}
