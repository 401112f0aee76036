using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.MeetingsShell;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Ai.Wizard;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;
using EvleDor.Core.Infra.Strings;
using EvleDor.Core.Json;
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

        /// <summary>Hands an envelope to the channel and returns the view its reply carries, as JSON.</summary>
        static string Send(WizardChannel channel, BlockingCollection<string> posted, string envelope)
        {
            MiniJson.ParseEnvelope(envelope, out string id, out _, out _);
            channel.Handle(envelope);
            while (posted.TryTake(out string json, TimeSpan.FromSeconds(10)))
            {
                var reply = MiniJson.Deserialize<Dictionary<string, object>>(json);
                if (reply.TryGetValue("id", out object rid) && (string)rid == id) return MiniJson.Serialize(reply["data"]);
            }
            throw new TimeoutException("No reply to " + envelope);
        }

        [Fact]
        public void WizardPageDrawsTheMachinesViewAndItsButtonsDriveTheMachine()
        {
            StoragePaths.LocalRootOverride = Path.Combine(Path.GetTempPath(), "wizard-page-" + Guid.NewGuid().ToString("N"));
            try
            {
                var posted = new BlockingCollection<string>();
                using var machine = new WizardMachine(null, new NoEngineStore(), new WizardStateFile(), new SystemClock(), new NullWizardLog());
                using var channel = new WizardChannel(machine, posted.Add);
                string intro = Send(channel, posted, "{\"id\":\"t1\",\"verb\":\"wizard.getView\",\"payload\":{}}");

                var first = new PageRun { Replies = { ["wizard.getView"] = intro }, Click = { "button[data-verb=\"wizard.start\"]" } }
                    .Open("wizard.html");
                Assert.Contains(L.T("solrivel.wizard.about.title"), first.Dom);
                Assert.Contains(L.T("solrivel.wizard.btn.letsStart"), first.Dom);

                // The page's own envelope moves the machine on to the key screen.
                string keyView = Send(channel, posted, first.Post("wizard.start"));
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
            finally
            {
                try { Directory.Delete(StoragePaths.LocalRootOverride, true); } catch (IOException) { }
                StoragePaths.LocalRootOverride = null;
            }
        }

        [Fact]
        public void ShellPageDrawsHomeAndChipAndPostsRecordAndChipVerbs()
        {
            // What meetings.boot sends: the shell's texts, the home view and the record view.
            var strings = SolrivelStrings.Keys.Where(k => k.StartsWith(ShellKeys.Prefix, StringComparison.Ordinal))
                .Concat(ShellKeys.PageKeysFromRecorder).ToDictionary(k => k, L.T);
            var home = new HomeView
            {
                SpeechReady = true, Project = "p1", CanAddProject = true,
                Projects = { new ProjectChoice { Id = "p1", Name = "Tower A", Folder = "/projects/tower" } },
                Recent = { new MeetingRow { Id = "m20250101-100000-abcd", Title = "Site meeting", Date = "01.01.2025", Time = "10:00", StatusText = L.T(ShellKeys.StatusReady) } },
            };
            RevitChip chip = RevitChip.From(null);
            var run = new PageRun
            {
                Replies =
                {
                    ["meetings.boot"] = MiniJson.Serialize(new { strings, home, record = new RecordView() }),
                    ["revit.chip"] = MiniJson.Serialize(chip),
                    ["wizard.labels"] = MiniJson.Serialize(new { dir = L.T("solrivel.wizard.open") }),
                },
                Click = { "button[data-verb=\"meetings.record.begin\"]", "button[data-verb=\"revit.act\"]" },
            }.Open("shell.html");

            Assert.Contains("Site meeting", run.Dom);
            Assert.Contains("Tower A", run.Dom);
            Assert.Contains(strings["solrivel.shell.home.record"], run.Dom);
            Assert.Contains(chip.Text, run.Dom);
            Assert.Contains(L.T("solrivel.wizard.open"), run.Dom);
            Assert.Contains("<iframe id=\"panel\" src=\"panel/index.html\"", run.Dom);
            Assert.Equal("", run.Payload("meetings.record.begin")["title"]);
            Assert.Equal(chip.ActionId, run.Payload("revit.act")["id"]);
            Assert.NotNull(run.Post("meetings.project.scan"));
        }

        [Fact]
        public void PanelPageDrawsStateAndCardsAndPostsStringsWithTheirVerbs()
        {
            // The pane's state as it is sent: its labels are the panel's own texts.
            var labels = SolrivelStrings.Keys.Where(k => k.StartsWith("solrivel.panel.", StringComparison.Ordinal)).ToDictionary(k => k, L.T);
            labels["solrivel.panel.settings"] = L.T("solrivel.cards.pane.act.settings");
            var state = new PaneStateDto
            {
                State = PaneStates.NoEngine, Surface = "desktop", LabelsHe = labels,
                SentenceHe = L.T("solrivel.cards.pane.noEngine"),
                ActionLabelHe = L.T("solrivel.cards.pane.act.connectAi"), ActionVerb = "connectEngine",
            };
            var card = new CardDto
            {
                CardId = "card-1", Kind = "action",
                Lines = { new CardLine { Role = "title", Segments = { CardSegment.T("Fix the links"), CardSegment.V("3") } } },
                Buttons = { new CardButton { Id = CardButtonIds.Run, LabelHe = L.T("solrivel.cards.pane.act.retry"), Style = "primary" } },
            };
            var run = new PageRun
            {
                Strings = true,
                Replies = { ["getState"] = MiniJson.Serialize(state) },
                Events =
                {
                    MiniJson.Serialize(new { @event = "card", data = card }),
                    MiniJson.Serialize(new { @event = "message", data = new { role = "assistant", text = "Two links are broken", notice = "" } }),
                },
                Fill = { ["#text"] = "מה המצב?" },
                Click = { "button[data-verb=\"connectEngine\"]", "button[data-button=\"run\"]", "#send" },
            }.Open("panel/index.html");

            Assert.Contains(state.SentenceHe, run.Dom);
            Assert.Contains("Fix the links", run.Dom);
            Assert.Contains("Two links are broken", run.Dom);
            Assert.Contains(labels["solrivel.panel.send"], run.Dom);
            Assert.NotNull(run.Post("connectEngine"));
            Assert.Equal("card-1", run.Payload("cardAction")["cardId"]);
            Assert.Equal("run", run.Payload("cardAction")["buttonId"]);
            Assert.Equal("מה המצב?", run.Payload("chat")["text"]);
        }
    }
}
