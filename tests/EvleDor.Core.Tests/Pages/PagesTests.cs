using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.MeetingsShell;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Ai.Wizard;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;
using EvleDor.Core.Tests.Meetings;
using EvleDor.Core.Tests.Pane;
using EvleDor.Core.Tests.Wizard;
using Xunit;

namespace EvleDor.Core.Tests.Pages
{
    /// <summary>
    /// Each page, opened in a browser where a few lines stand in for chrome.webview, draws a view
    /// the core produced and posts the verb of a clicked button.
    /// </summary>
    [Collection(ProcessStateCollection.Name)]
    public class PagesTests
    {
        sealed class NoEngineStore : IEngineStore
        {
            public EngineConfig Load() { return null; }
            public Result<Unit> Save(EngineConfig config, string apiKey) { return Result<Unit>.Failure("test.noSave"); }
            public Result<IToolChatProvider> CreateProvider() { return Result<IToolChatProvider>.Failure("test.noEngine"); }
        }

        [Fact]
        public void WizardPageDrawsTheMachinesViewAndItsButtonsDriveTheMachine()
        {
            using var data = new TempDataRoot();
            using var page = new WizardPage(new WizardMachine(null, new NoEngineStore(), new WizardStateFile(), new SystemClock(), new NullWizardLog()));
            string intro = page.Send("wizard.getView").GetRawText();

            var first = new PageRun { Replies = { ["wizard.getView"] = intro }, Click = { "button[data-verb=\"wizard.start\"]" } }
                .Open("wizard.html");
            Assert.Contains(L.T("solrivel.wizard.about.title"), first.Dom);
            Assert.Contains(L.T("solrivel.wizard.btn.letsStart"), first.Dom);

            // The page's own envelope moves the machine on to the key screen.
            string keyView = page.SendEnvelope(first.Post("wizard.start")).GetRawText();
            var second = new PageRun
            {
                Replies = { ["wizard.getView"] = keyView },
                Fill = { ["#field"] = "sk-ant-page" },
                Click = { "button[data-verb=\"wizard.pasteKey\"]" },
            }.Open("wizard.html");
            Assert.Contains(L.T("solrivel.wizard.paste.title"), second.Dom);
            Assert.Contains("type=\"password\"", second.Dom);
            Assert.Equal("sk-ant-page", second.Payload("wizard.pasteKey")["key"]);
        }

        [Fact]
        public void ShellPageDrawsHomeAndChipAndPostsRecordAndChipVerbs()
        {
            using var data = new TempDataRoot();
            using var shell = new Shell(data.Root, null, o =>
            {
                o.Projects = () => new[] { new ProjectChoice { Id = "p1", Name = "Tower A", Folder = data.Root } };
                o.SelectedProject = () => "p1";
            });
            Recording.LayOut(shell.Store.Root, "m20250101-100000-abcd", "local", DateTime.UtcNow.AddHours(-1), null);
            shell.Controller.Start();
            var boot = shell.Call("meetings.boot").Raw;
            RevitChip chip = RevitChip.From(null);
            var run = new PageRun
            {
                Replies =
                {
                    ["meetings.boot"] = MiniJson.Serialize(boot),
                    ["revit.chip"] = MiniJson.Serialize(chip),
                    ["wizard.labels"] = MiniJson.Serialize(new { dir = L.T("solrivel.wizard.open") }),
                },
                Click = { "button[data-verb=\"meetings.record.begin\"]", "button[data-verb=\"revit.act\"]" },
            }.Open("shell.html");

            Assert.Contains("Site meeting", run.Dom);
            Assert.Contains("Tower A", run.Dom);
            Assert.Contains(L.T("solrivel.shell.home.record"), run.Dom);
            Assert.Contains(chip.Text, run.Dom);
            Assert.Contains(L.T("solrivel.wizard.open"), run.Dom);
            Assert.Contains("<iframe id=\"panel\" src=\"panel/index.html\"", run.Dom);
            Assert.Equal(chip.ActionId, run.Payload("revit.act")["id"]);
            Assert.NotNull(run.Post("meetings.project.scan"));
            // The page's own envelope starts a recording: with no speech service set, the room asks for one.
            shell.Controller.Handle(run.Post("meetings.record.begin"));
            Assert.Equal("needsSpeech", shell.Controller.Record.Phase);
        }

        [Fact]
        public async Task PanelPageDrawsStateAndCardsAndPostsStringsWithTheirVerbs()
        {
            using var kit = new PaneKit();
            JsonElement state = kit.Post("getState").GetProperty("data");
            await kit.Chat("suggest_tool {\"need\":\"reversed_hebrew_dwg\"}");
            JsonElement card = kit.Cards().Single();
            var run = new PageRun
            {
                Strings = true,
                Replies = { ["getState"] = state.GetRawText() },
                Click = { "#state button[data-verb=\"chat\"]", "button[data-button=\"not_now\"]" },
            };
            // What the pane posted for the chat, without its later states (the example questions stay drawn).
            run.Events.AddRange(kit.Posted().Where(p => p.TryGetProperty("event", out var e) && e.GetString() != "state").Select(p => p.GetRawText()));
            run.Open("panel/index.html");

            string example = state.GetProperty("exampleQuestionsHe")[0].GetString();
            Assert.Contains(example, run.Dom);
            Assert.Contains(card.GetProperty("lines")[0].GetProperty("segments")[0].GetProperty("text").GetString(), run.Dom);
            Assert.Contains(state.GetProperty("labelsHe").GetProperty("solrivel.panel.send").GetString(), run.Dom);
            Assert.Equal(example, run.Payload("chat")["text"]);
            // The page's own string answers the card: not now folds it away.
            kit.Pane.Handle(run.Post("cardAction"));
            await kit.Pane.WhenIdle();
            Assert.Equal("collapsed", kit.Cards().Single().GetProperty("state").GetString());
        }

        [Fact]
        public async Task PanelPageSendsEachGuidanceActionAndDrawsThePanesReplies()
        {
            using var kit = new PaneKit(engine: false);
            JsonElement state = kit.Post("getState").GetProperty("data");
            var run = new PageRun
            {
                Strings = true,
                Replies = { ["getState"] = state.GetRawText() },
                Click = { "#agentsMd", "#agentsMdAccept", "#agentsMdReject" },
            }.Open("panel/index.html");
            Assert.Contains(">" + L.T("solrivel.panel.agentsMd") + "</button>", run.Dom);
            Assert.Contains(">" + L.T("solrivel.shell.terms.accept") + "</button>", run.Dom);
            var posts = new List<string>();
            var actions = new List<object>();
            foreach (string p in run.Posts)
            {
                MiniJson.ParseEnvelope(p, out _, out string verb, out string payload);
                if (verb != "agentsMd") continue;
                posts.Add(p);
                actions.Add(MiniJson.Deserialize<Dictionary<string, object>>(payload)["action"]);
            }
            Assert.Equal(new object[] { "show", "accept", "reject" }, actions);

            // Shown before the project has guidance, then accepted and rejected once it has.
            kit.Pane.Handle(posts[0]);
            await kit.Pane.WhenIdle();
            string agents = StoragePaths.AgentsMd(kit.Project);
            Directory.CreateDirectory(Path.GetDirectoryName(agents));
            File.WriteAllText(agents, "# Guidance\nQuote the drawing number.");
            kit.Pane.Handle(posts[1]);
            await kit.Pane.WhenIdle();
            kit.Pane.Handle(posts[2]);
            await kit.Pane.WhenIdle();

            var drawn = new PageRun { Strings = true, Replies = { ["getState"] = state.GetRawText() } };
            drawn.Events.AddRange(kit.Posted().Where(p => p.TryGetProperty("event", out var e) && e.GetString() == "message").Select(p => p.GetRawText()));
            drawn.Open("panel/index.html");
            Assert.Contains(L.T("solrivel.cards.pane.agentsMdNone"), drawn.Dom);
            Assert.Contains(L.T("solrivel.cards.pane.agentsMdAccepted"), drawn.Dom);
            Assert.Contains(L.T("solrivel.cards.pane.agentsMdRejected"), drawn.Dom);
        }
    }
}
