using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;
using Xunit;

namespace EvleDor.Core.Tests.Pane
{
    /// <summary>The DWG link check and the paid text fix through the pane and the stand-in bridge.</summary>
    [Collection(ProcessStateCollection.Name)]
    public class PaneRevitTests
    {
        // "שלום עולם" as a DWG stores it when the Hebrew was written in visual order.
        private const string Reversed = "\u05DD\u05DC\u05D5\u05E2 \u05DD\u05D5\u05DC\u05E9";
        private const string Logical = "\u05E9\u05DC\u05D5\u05DD \u05E2\u05D5\u05DC\u05DD";

        [Fact]
        public async Task ScanShowsTheCheckCardTheTrialFixesThenOnlyTheSalesCardIsLeft()
        {
            using var kit = new PaneKit();
            var links = Enumerable.Range(1, 10).Select(i => ("s" + i + ".dwg", "title " + Reversed)).Append(("plan.dxf", Reversed)).Append(("clean.dwg", Logical));
            kit.Revit.OpenModel("tower", links.ToArray());
            await kit.Revit.Scheduler.TickAsync();

            await kit.Chat("vitruvius_scan_links");
            var cards = kit.Cards();
            Assert.Equal(new[] { "check_result", "action" }, cards.Select(c => c.GetProperty("kind").GetString()));
            Assert.Contains("plan.dxf", cards[0].GetProperty("copyText").GetString());
            // Eleven files in one run (the clean one is left out) cost ten uses (one per DWG file, the DXF is free): none left after.
            Assert.Equal(new[] { "11", "10", "0" }, Values(cards[1], "arithmetic"));

            await kit.Click(cards[1].GetProperty("cardId").GetString(), "try");
            Assert.Equal("done", kit.Cards()[1].GetProperty("state").GetString());
            Assert.Equal("title " + Logical, File.ReadAllText(kit.Revit.Link("s10.dwg")));
            Assert.Equal(Reversed, File.ReadAllText(kit.Revit.Link("plan.dxf") + ".bak"));
            Assert.Equal(LicenseStateKind.TrialExhausted, kit.Host.License.Read("dwg_editor").Kind);

            // A new broken link after the trial: the check card and the sales card, nothing fixed.
            File.WriteAllText(kit.Revit.Link("new.dwg"), Reversed);
            kit.Clear();
            await kit.Chat("vitruvius_scan_links");
            cards = kit.Cards();
            Assert.Equal(new[] { "check_result", "sales" }, cards.Select(c => c.GetProperty("kind").GetString()));
            Assert.Equal(new[] { "buy", "forward", "not_now" }, cards[1].GetProperty("buttons").EnumerateArray().Select(b => b.GetProperty("id").GetString()));
            await kit.Click(cards[1].GetProperty("cardId").GetString(), "buy");
            Assert.Equal("https://tools-store.example/pricing?src=solrivel&tool=dwg_editor", kit.Host.Opened.Single());
            Assert.Equal(Reversed, File.ReadAllText(kit.Revit.Link("new.dwg")));
            Assert.False(File.Exists(kit.Revit.Link("new.dwg") + ".bak"));
        }

        [Fact]
        public async Task ARunTheTrialCannotCoverIsHeldAtTheCard()
        {
            using var kit = new PaneKit();
            kit.Revit.OpenModel("tower", Enumerable.Range(1, 11).Select(i => ("s" + i + ".dwg", Reversed)).ToArray());
            await kit.Revit.Scheduler.TickAsync();

            await kit.Chat("vitruvius_scan_links");
            var action = kit.Cards().Last();
            // Eleven uses asked, ten left, one missing: the run is not offered in part.
            Assert.Equal(new[] { "11", "10", "1" }, Values(action, "arithmetic"));
            Assert.True(action.GetProperty("buttons")[0].GetProperty("disabled").GetBoolean());
            var click = await kit.Click(action.GetProperty("cardId").GetString(), "try");
            Assert.Equal("card_inactive", click.GetProperty("code").GetString());
            Assert.Empty(Directory.GetFiles(kit.Revit.RevitFolder, "*.bak"));
        }

        private static string[] Values(JsonElement card, string role) => card.GetProperty("lines").EnumerateArray()
            .Single(l => l.GetProperty("role").GetString() == role).GetProperty("segments").EnumerateArray()
            .Where(s => s.GetProperty("kind").GetString() == "value").Select(s => s.GetProperty("text").GetString()).ToArray();
    }
}
