using System.Linq;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Catalog;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Infra;
using Xunit;

namespace EvleDor.Core.Tests.Pane
{
    /// <summary>Tool recommendations and their budget, offers to open a tool, the issue report, settings while busy.</summary>
    [Collection(ProcessStateCollection.Name)]
    public class PaneRecoTests
    {
        /// <summary>
        /// The same request text is reused so that repeated asks are identical.
        /// </summary>
        private const string AskForTheFix = "suggest_tool {\"need\":\"reversed_hebrew_dwg\"}";

        [Fact]
        public async Task ANotNowHoldsTheRecommendationBackUnlessTheToolIsAskedForByName()
        {
            // Revit is closed: the bridge reports the trial used up, so the fix is offered for sale.
            using var kit = new PaneKit();
            await kit.Chat(AskForTheFix);
            var sales = kit.Cards().Single();
            Assert.Equal("sales", sales.GetProperty("kind").GetString());

            await kit.Click(sales.GetProperty("cardId").GetString(), "not_now");
            // Not now collapses the card in place, and telemetry records the show and then the
            // dismissal.
            Assert.Equal("collapsed", kit.Cards().Single().GetProperty("state").GetString());
            Assert.Equal(new[] { "shown", "dismissed" }, ((RecordingTelemetry)kit.Host.Telemetry).Recos.Select(r => r.Action));

            // The same ask after a dismissal adds no new card and replies with the catalog line
            // instead.
            await kit.Chat(AskForTheFix);
            Assert.Single(kit.Cards());
            Assert.Equal(ToolNeeds.CatalogLine(ToolCatalog.Default.Find("dwg_editor")), kit.Messages("system").Last());

            // Naming the tool in the request gets past the hold, so a second card arrives ready
            // next to the collapsed one.
            await kit.Chat(AskForTheFix + " with CALVARA DWG Editor");
            Assert.Equal(new[] { "collapsed", "ready" }, kit.Cards().Select(c => c.GetProperty("state").GetString()));
        }

        [Fact]
        public async Task AToolOpenOfferTheIssueReportAndSettingsThatWaitForTheTurn()
        {
            using var kit = new PaneKit();
            await kit.Chat("Can CALVARA DWF To convert my drawings?");
            // The offer event names the tool by its open id.
            Assert.Equal("dwf_to", kit.Events("toolOpenOffer").Single().GetProperty("openId").GetString());
            await kit.Chat("yes");
            // Answering yes accepts the offer, and the host is asked to open exactly one URL.
            Assert.Equal("https://tools-store.example/dwf", kit.Host.Opened.Single());

            await kit.Send("openIssueReport");
            // The issue report opens on the host once, and the pane confirms it with a system
            // message.
            Assert.Equal(1, kit.Host.IssueReportsOpened);
            Assert.Equal(string.Format(L.T("solrivel.toolopen.opened"), L.T("solrivel.issue.link")), kit.Messages("system").Last());

            // While a turn runs the settings stay closed; engine setup opens once the turn is over.
            Task waiting = kit.HoldNextWait();
            // Post, not Send, because this turn stays held until the stop.
            kit.Post("chat", PaneKit.Text("Which glazing? [busy]"));
            await waiting;
            // openSettings is refused with the busy code while the turn runs.
            Assert.Equal("busy", kit.Post("openSettings").GetProperty("code").GetString());
            // connectEngine is accepted but deferred, so setup has not opened yet.
            Assert.True(kit.Post("connectEngine").GetProperty("ok").GetBoolean());
            Assert.Equal(0, kit.Host.SetupOpened);
            await kit.Send("stop");
            // Ending the turn runs the deferred engine setup once.
            Assert.Equal(1, kit.Host.SetupOpened);
            Assert.True((await kit.Send("openSettings")).GetProperty("ok").GetBoolean());
            // With the pane idle, openSettings opens setup at once, bringing the count to two.
            Assert.Equal(2, kit.Host.SetupOpened);
        }
    }
}
