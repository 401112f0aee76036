using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Meetings;
using EvleDor.Core.Ai.Meetings.Workspace;
using EvleDor.Core.Ai.MeetingsShell;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;
using EvleDor.Core.Tests.Engines;
using Xunit;

namespace EvleDor.Core.Tests.Meetings
{
    /// <summary>
    /// The meeting room as the desktop joins it: a MeetingStore, the recorder link, ShellEngines
    /// over the speech settings and the engine setup's store, and the page's messages through
    /// MeetingsShellController.Handle. The wizard's engine is an Azure OpenAI resource at the
    /// speech stand-in, so speech reaches the cloud without a stored (DPAPI) key; its chat
    /// deployment, when given, is at the engine stand-in.
    /// </summary>
    internal sealed class Shell : IDisposable
    {
        private readonly List<string> _posted = new List<string>();
        private int _next;

        public Shell(string root, string wizardEndpoint, Action<ShellOptions> options = null, Func<DateTime> now = null, string recorder = null, EngineStandIn engine = null)
        {
            Root = root;
            Store = new MeetingStore(Path.Combine(root, "meetings"));
            Settings = new SpeechSettingsStore(Path.Combine(root, "settings"));
            var engines = new ShellEngines(Settings, new WizardStore(wizardEndpoint, engine), wizardKey: () => wizardEndpoint == null ? null : "wizard-key");
            var opt = new ShellOptions();
            options?.Invoke(opt);
            // The recorder beside the desktop: the one built, or by default none, so the link cannot start it.
            Link = new RecorderLink(recorder ?? Path.Combine(root, "app", "Solrivel.Recorder.exe"), Store.Root);
            Controller = new MeetingsShellController(Store, Link, engines, Settings, json => { lock (_posted) _posted.Add(json); }, now, opt);
        }

        public string Root { get; }
        public MeetingStore Store { get; }
        public SpeechSettingsStore Settings { get; }
        public RecorderLink Link { get; }
        public MeetingsShellController Controller { get; }

        /// <summary>Sends one page message and waits for its reply (some verbs answer from background work).</summary>
        public Reply Call(string verb, object payload = null)
        {
            string id = "r" + Interlocked.Increment(ref _next);
            Controller.Handle(MiniJson.Serialize(new Dictionary<string, object> { ["id"] = id, ["verb"] = verb, ["payload"] = payload ?? new Dictionary<string, object>() }));
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < TimeSpan.FromSeconds(30))
            {
                lock (_posted)
                {
                    foreach (string json in _posted)
                    {
                        var msg = MiniJson.Deserialize<Dictionary<string, object>>(json);
                        if (msg.TryGetValue("id", out object got) && (got as string) == id) return new Reply(msg);
                    }
                }
                Thread.Sleep(20);
            }
            throw new TimeoutException(verb);
        }

        public MeetingView Open(string id) => Call("meetings.open", new { id }).Data<MeetingView>();

        public void Idle() => Assert.True(Controller.Idle().Wait(TimeSpan.FromSeconds(60)));

        public void Dispose()
        {
            Controller.Dispose();
            Link.Dispose();
        }

        public sealed class Reply
        {
            private readonly Dictionary<string, object> _msg;

            public Reply(Dictionary<string, object> msg) { _msg = msg; }

            public bool Ok => _msg["ok"] is true;
            public string Code => _msg.TryGetValue("code", out object c) ? c as string : null;
            public string Message => _msg.TryGetValue("message", out object m) ? m as string : null;
            public T Data<T>() => MiniJson.Deserialize<T>(MiniJson.Serialize(_msg["data"]));
            public Dictionary<string, object> Raw => _msg["data"] as Dictionary<string, object>;
        }
    }

    public class ShellJobsTests : IClassFixture<SpeechStandIn>, IDisposable
    {
        private const string Id = "m20260301-090000-abcd";
        private readonly SpeechStandIn _speech;
        private readonly EngineStandIn _engine = new EngineStandIn();
        private readonly TempDir _dir = new TempDir();

        public ShellJobsTests(SpeechStandIn speech) { _speech = speech; }

        public void Dispose()
        {
            _engine.Dispose();
            _dir.Dispose();
        }

        private Shell WizardShell(Action<ShellOptions> options = null) => new Shell(_dir.Path, _speech.Server.BaseUrl, options, engine: _engine);

        /// <summary>The wizard's engine chosen for speech, with an office term, as the settings page saves it.</summary>
        internal static void ChooseWizardSpeech(Shell shell)
        {
            SettingsView saved = shell.Call("meetings.settings.save", new { provider = "wizard", glossary = "Secondes\nSounds\n" }).Data<SettingsView>();
            Assert.Equal(("gpt-4o-transcribe", "Azure OpenAI"), (saved.Model, saved.WizardName));
        }

        /// <summary>A recorded meeting with cloud consent, transcribed on the page's "transcribe".</summary>
        private static MeetingView Transcribe(Shell shell)
        {
            ChooseWizardSpeech(shell);
            Recording.LayOut(shell.Store.Root, Id, "cloud", DateTime.UtcNow.AddMinutes(-20), Recording.Tones(8, (1, 2), (5, 2)));
            shell.Controller.Start();
            shell.Call("meetings.retry", new { id = Id });
            shell.Idle();
            return shell.Open(Id);
        }

        [Fact]
        public void ARecordedMeetingIsTranscribedInTheCloudWithTermSuggestionsAndSummarised()
        {
            using var shell = WizardShell();

            MeetingView v = Transcribe(shell);

            Assert.True(v.HasTranscript);
            Assert.False(v.Draft);
            Assert.Equal(new[] { "00:01", "00:05" }, v.Lines.Select(l => l.Time));
            Assert.All(v.Lines, l => Assert.StartsWith("sound from", l.Text));
            // A sure correction from the glossary is applied at once; one that needs a look
            // ("Sounds" is short) waits for the user.
            Assert.Equal((2, 2), (v.Terms.Accepted, v.Terms.Pending));
            Assert.All(v.Lines, l => Assert.Contains(" Secondes ", l.Text));
            Assert.All(v.Lines, l =>
            {
                SuggestionView s = Suggestion(l, "Sounds");
                Assert.Equal(("sound", "pending", true), (s.Original, s.State, s.Caution));
            });
            // The engine's summary: a key point per line, each anchored at its line, the anchors checked.
            Assert.True(v.Summary.Has);
            Assert.Equal(v.Lines.Select(l => l.Time), v.Summary.Points.Select(p => Assert.Single(p.Times)));
            Assert.All(v.Summary.Points, p => Assert.StartsWith("sound from", p.Text));
            Assert.Equal(("", ""), (v.Summary.Unchecked, v.Summary.Dropped));
        }

        private static SuggestionView Suggestion(TranscriptLineView line, string proposed) => line.Suggestions.Single(x => x.Proposed == proposed);

        [Fact]
        public void TermCorrectionsAreReviewedAndAppliedAndTheSummaryRewritten()
        {
            using var shell = WizardShell();
            MeetingView v = Transcribe(shell);
            string State(MeetingView m, int line, string proposed) => Suggestion(m.Lines[line], proposed).State;
            MeetingView Set(int line, string proposed, string action) => shell.Call("meetings.terms.set",
                new { id = Id, suggestion = Suggestion(v.Lines[line], proposed).Id, action }).Data<MeetingView>();

            v = Set(0, "Sounds", "accept");
            Assert.Equal("accepted", State(v, 0, "Sounds"));
            v = Set(1, "Sounds", "dismiss");
            Assert.Equal("dismissed", State(v, 1, "Sounds"));
            v = Set(1, "Secondes", "undo");
            Assert.Equal("pending", State(v, 1, "Secondes"));
            // Accept all takes the sure ones only.
            v = shell.Call("meetings.terms.acceptAll", new { id = Id }).Data<MeetingView>();
            Assert.Equal(("accepted", "dismissed"), (State(v, 1, "Secondes"), State(v, 1, "Sounds")));

            shell.Call("meetings.terms.apply", new { id = Id });
            shell.Idle();
            v = shell.Open(Id);

            Assert.False(v.Terms.Has);
            Assert.StartsWith("Sounds from", v.Lines[0].Text);
            Assert.StartsWith("sound from", v.Lines[1].Text);
            Assert.All(v.Lines, l => Assert.Contains(" Secondes ", l.Text));
            // The summary is written again from the corrected transcript.
            Assert.True(v.Summary.Has);
            Assert.StartsWith("Sounds from", v.Summary.Points[0].Text);
        }

        [Fact]
        public void SpeechSettingsKeepTheGlossaryAndSealTheKeyOnlyWhereDpapiExists()
        {
            using var shell = new Shell(_dir.Path, null);

            SettingsView v = shell.Call("meetings.settings.get").Data<SettingsView>();
            Assert.Equal(new[] { "", "google", "azure-speech", "azure-openai" }, v.Providers.Select(p => p.Id));
            Assert.Equal(("", false, ""), (v.Provider, v.HasKey, v.WizardName));

            // A cloud service's key is sealed with Windows DPAPI; off Windows the seal fails and
            // nothing is saved.
            var keyed = shell.Call("meetings.settings.save", new { provider = "azure-openai", endpoint = "https://speech.example/openai", key = "k-1", glossary = "Beam" });
            Assert.False(keyed.Ok);
            Assert.Equal(L.T("solrivel.shell.settings.error.save"), keyed.Message);
            Assert.Equal("", shell.Call("meetings.settings.get").Data<SettingsView>().Provider);

            // Without a service the office terms are saved, one per line, blanks and repeats dropped.
            var terms = shell.Call("meetings.settings.save", new { provider = "", glossary = "Beam\n\n  Column \nBeam\n" });
            Assert.True(terms.Ok);
            Assert.Equal("Beam\nColumn", shell.Call("meetings.settings.get").Data<SettingsView>().Glossary);
        }

        [Fact]
        public void AMediaFileIsImportedAndItsConversionFailureShownOnTheMeeting()
        {
            string media = Path.Combine(_dir.Path, "Site walk.mp3");
            File.WriteAllBytes(media, new byte[] { 0xFF, 0xFB, 0x90, 0x00 });
            using var shell = WizardShell(o =>
            {
                o.PickMedia = () => media;
                // The real recorder's convert: it decodes with Windows Media Foundation, so here it fails.
                o.Converter = new RecorderMediaConverter(Recorder.RecorderExe.ExePath);
                o.NewId = () => Id;
            });
            ChooseWizardSpeech(shell);
            shell.Controller.Start();

            // The wizard's engine is a cloud one, so the file waits for consent first.
            var picked = shell.Call("meetings.import.pick");
            Assert.True(picked.Ok);
            Assert.True(shell.Controller.Record.Import);
            Assert.Equal("consent", shell.Controller.Record.Phase);
            shell.Call("meetings.record.accept");
            shell.Idle();

            MeetingView v = shell.Open(Id);
            Assert.Equal("Site walk", v.Title);
            Assert.Equal("failed", v.Status);
            Assert.Equal(L.T("solrivel.shell.import.failed"), v.Note);
            Assert.False(v.CanRetry);
        }

        [Fact]
        public void TheRoomBootsListsOpensRetriesAndWorksWithProjects()
        {
            string projectDir = _dir.Sub("Projects/Tower A");
            var selected = new List<string>();
            string picked = projectDir, opened = null;
            using var shell = new Shell(_dir.Path, null, o =>
            {
                o.Projects = () => new[] { new ProjectChoice { Id = "p1", Name = "Tower A", Folder = projectDir }, new ProjectChoice { Id = "p2", Name = "Tower B", Folder = Path.Combine(_dir.Path, "gone") } };
                o.SelectedProject = () => "p2";
                o.SelectProject = selected.Add;
                o.PickProjectFolder = () => picked;
                o.OpenProject = f => { opened = f; return true; };
            });
            Recording.LayOut(shell.Store.Root, Id, "local", DateTime.UtcNow.AddHours(-1), null);
            File.WriteAllText(Path.Combine(shell.Store.Root, Id, "meeting.json"),
                File.ReadAllText(Path.Combine(shell.Store.Root, Id, "meeting.json")).Replace("\"consentSentence\"", "\"project\":\"p2\",\"consentSentence\""));
            shell.Controller.Start();

            var boot = shell.Call("meetings.boot").Raw;
            Assert.Equal("idle", ((Dictionary<string, object>)boot["record"])["phase"]);
            Assert.Equal(L.T("solrivel.shell.settings.title"), ((Dictionary<string, object>)boot["strings"])["solrivel.shell.settings.title"]);

            HomeView home = shell.Call("meetings.home").Data<HomeView>();
            Assert.Equal("p2", home.Project);
            Assert.Equal(new[] { "p1", "p2" }, home.Projects.Select(p => p.Id));
            MeetingRow row = Assert.Single(home.Recent);
            Assert.Equal((Id, "Site meeting", "waiting"), (row.Id, row.Title, row.Status));

            MeetingView v = shell.Open(Id);
            Assert.True(v.Found);
            Assert.Equal(L.T("solrivel.shell.meeting.notFound"), shell.Open("m-none").Note);

            // No speech parts yet: the recorder is asked to export them, and it cannot be started here.
            v = shell.Call("meetings.retry", new { id = Id }).Data<MeetingView>();
            Assert.Equal("failed", v.Status);
            Assert.Equal(L.T("solrivel.shell.error.recorder-missing"), v.Note);

            shell.Call("meetings.project.select", new { id = "p1" });
            Assert.Equal(new[] { "p1" }, selected);
            Assert.True(shell.Call("meetings.project.add").Ok);
            Assert.Equal(projectDir, opened);
            picked = "";
            Assert.Equal(true, shell.Call("meetings.project.add").Raw["cancelled"]);

            // The selected project's folder is gone: the scan says it cannot be read.
            ProjectScanView scan = shell.Call("meetings.project.scan").Data<ProjectScanView>();
            Assert.Equal(("p2", false), (scan.Project, scan.Reachable));
            Assert.Equal(L.T("solrivel.shell.project.scan.unreachable"), scan.Status);
        }

        [Fact]
        public void AtStartFinishedRecordingsAreAdoptedAndExpiredMediaPurged()
        {
            DateTime now = DateTime.UtcNow;
            using (var first = new Shell(_dir.Path, null))
            {
                Recording.LayOut(first.Store.Root, Id, "local", now.AddHours(-1), Recording.Tones(2, (0.5, 1)), "keep10d");
                string live = Recording.LayOut(first.Store.Root, "m20260301-100000-live", "local", now, null);
                File.WriteAllText(Path.Combine(live, ".recording"), "");
                first.Controller.Start();

                // The finished folder is taken in; the one still recording is left to the recorder.
                Assert.True(File.Exists(Path.Combine(first.Store.Root, Id, RecorderIngest.RecorderMetaFile)));
                Assert.False(File.Exists(Path.Combine(live, RecorderIngest.RecorderMetaFile)));
                Assert.Equal(MediaState.Present, first.Store.Load(Id).Value.MediaState);
            }

            // The next start, eleven days on: the ten days are over and the media goes.
            using var later = new Shell(_dir.Path, null, now: () => now.AddDays(11));
            later.Controller.Start();

            MeetingMeta m = later.Store.Load(Id).Value;
            Assert.Equal(MediaState.Purged, m.MediaState);
            Assert.False(File.Exists(Path.Combine(later.Store.Root, Id, "speech-001.wav")));
            Assert.False(File.Exists(Path.Combine(later.Store.Root, Id, "mic.opus")));
            Assert.Equal(L.T("meetings.workspace.media.purged"), later.Open(Id).Note);
        }
    }
}
