/*
 * Runs the meetings screen and keeps the recording state behind it. Handle parses each JSON
 * command whose type starts with "meetings.", sends it to one verb, and answers through the post
 * callback with a Reply that carries the same id; changes the UI did not ask for go out as
 * EventMsg events. Recording is a state machine held in _phase and its companion fields under
 * _gate. UI verbs and recorder events from OnLine and OnExited move it forward, and each change is
 * published as a RecordView. A stopped recording or an imported file becomes a Job that
 * ProcessAsync ingests, applies retention to, transcribes and summarizes, leaving its results in
 * _terms, _summaryNote and _fail for HomeOf and MeetingOf to read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Agent;
using EvleDor.Core.Ai.Meetings;
using EvleDor.Core.Ai.Meetings.Workspace;
using EvleDor.Core.Infra;
using EvleDor.Core.Infra.Strings;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.MeetingsShell
{
    /// <summary>
    /// פקודות מסך "ישיבות" והקלטה.
    ///
    /// מסלול ההקלטה: consent -> start -> (הודעות) -> stop ושאלת סיום
    /// -> export -> ingest -> מנוע דיבור -> זרימת הישיבה, ואז החלת
    /// מדיניות השמירה שבחר המשתמש. מצב ההקלטה חי בזיכרון בלבד; בהפעלה
    /// <c>Adopt</c> קולט תיקיות ישיבה שיש בהן meeting.json ואין בהן
    /// recorder-meta.json או .recording.
    ///
    /// <para>יבוא מדיה: <see cref="ImportFile"/> מוסיף ישיבה מקובץ מדיה
    /// שבחר המשתמש. הקובץ מומר (<see cref="IMediaConverter"/>,
    /// <see cref="MediaConvertResult"/>) ועובר את אותו עיבוד כמו הקלטה
    /// שהסתיימה. מנוע ענן דורש קודם הסכמה; בלי מנוע דיבור ובלי מודל
    /// מקומי מותקן מוצעת הורדת המודל.</para>
    /// </summary>
    public sealed class MeetingsShellController : IDisposable
    {
        /// <summary>
        /// Result of ImportFile. Meeting holds the new meeting id when processing began at once,
        /// and Error holds user text when the import was refused. Both stay null when the import
        /// now waits for cloud consent or for the local model download.
        /// </summary>
        public sealed class ImportStart
        {
            public string Meeting;
            public string Error;
        }

        /// <summary>
        /// In-flight work for one meeting, keyed by meeting id in _jobs. While an entry exists the
        /// meeting shows as processing, and Retry, term edits and TermApply refuse it. A new Job
        /// starts at the export stage, and OnEvent and OnExited look for that stage to find
        /// meetings still waiting for the recorder.
        /// </summary>
        private sealed class Job
        {
            public string Stage = "solrivel.shell.status.export";
            /// <summary>
            /// -1 means no known percentage. MeetingOf shows the value only while the stage is
            /// transcribe.
            /// </summary>
            public int Percent = -1;
            /// <summary>
            /// Part is the 1-based part number and PartCount the total, both copied from flow
            /// progress. MeetingOf shows the part line only when PartCount is above 1.
            /// </summary>
            public int Part, PartCount;
        }

        /// <summary>
        /// The user's choices for a meeting, captured before processing: retention, title and
        /// project. ProcessAsync reads them, drops them after a successful run and keeps them after
        /// a failure, so Retry runs again with the same choices.
        /// </summary>
        private sealed class Pending
        {
            public string Retention = "keep10d";   // ברירת המחדל: keep10d
            public string Title = "";
            public string Project;                 // null = בלי פרויקט
        }

        /// <summary>
        /// Holds the fields of every command in one shape. Each verb reads only the properties it
        /// needs, and the rest keep their defaults. When the data part cannot be parsed, Handle
        /// uses a fresh Payload, so verbs still receive a usable object.
        /// </summary>
        private sealed class Payload
        {
            public string Id { get; set; } = "";
            public string Title { get; set; } = "";
            public string Retention { get; set; } = "";
            public string Action { get; set; } = "";
            /// <summary>
            /// Index of the term suggestion that meetings.terms.set acts on.
            /// </summary>
            public int Suggestion { get; set; }
            public string Provider { get; set; } = "";
            public string Endpoint { get; set; } = "";
            /// <summary>
            /// Secret for the speech service. SaveSettings treats a blank value as "keep the stored
            /// key", which is allowed only when one is stored and the service did not change.
            /// </summary>
            public string Key { get; set; } = "";
            public string Language { get; set; } = "";
            public string Model { get; set; } = "";
            public string ApiVersion { get; set; } = "";
            public string Glossary { get; set; } = "";
        }

        /// <summary>
        /// Answer to one command; the UI matches it to its request by Id. A failed reply carries a
        /// Code (unknownVerb, failed, invalid or tooBroad) and a message, and may still carry Data,
        /// for example the stored settings after a rejected save.
        /// </summary>
        private sealed class Reply
        {
            public string Id { get; set; } = "";
            public bool Ok { get; set; }
            public object Data { get; set; }
            public string Code { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Update pushed without a request: meetings.record, meetings.home, meetings.meeting or
        /// meetings.level. Event names the kind and Data carries the view or value.
        /// </summary>
        private sealed class EventMsg
        {
            public string Event { get; set; } = "";
            public object Data { get; set; }
        }

        /// <summary>
        /// What the screen needs on first load: the home list, the current recording view and the
        /// string table the UI renders with.
        /// </summary>
        private sealed class BootData
        {
            public Dictionary<string, string> Strings { get; set; } = new Dictionary<string, string>();
            public HomeView Home { get; set; } = new HomeView();
            public RecordView Record { get; set; } = new RecordView();
        }

        /// <summary>
        /// Adapts a lambda to IProgress&lt;int&gt; by calling it directly on the reporting thread.
        /// Progress&lt;T&gt; would instead post through a captured context. The callback therefore
        /// takes _gate itself.
        /// </summary>
        private sealed class IntReport : IProgress<int>
        {
            private readonly Action<int> _to;

            public IntReport(Action<int> to)
            {
                _to = to;
            }

            public void Report(int value)
            {
                _to(value);
            }
        }

        /// <summary>
        /// The same direct adapter for FlowProgress. ProcessAsync uses it to turn part and chunk
        /// progress into SetStage calls.
        /// </summary>
        private sealed class FlowReport : IProgress<FlowProgress>
        {
            private readonly Action<FlowProgress> _to;

            public FlowReport(Action<FlowProgress> to)
            {
                _to = to;
            }

            public void Report(FlowProgress value)
            {
                _to(value);
            }
        }

        private readonly MeetingStore _store;
        private readonly IRecorderLink _link;
        private readonly IShellEngines _engines;
        private readonly SpeechSettingsStore _settings;
        /// <summary>
        /// Receives every outgoing JSON text, both replies and events. It is only called through
        /// SafePost, which swallows its exceptions.
        /// </summary>
        private readonly Action<string> _post;
        /// <summary>
        /// Source of every timestamp used here. Tests can inject a fixed clock; otherwise
        /// DateTime.UtcNow is used.
        /// </summary>
        private readonly Func<DateTime> _now;
        /// <summary>
        /// Host hooks: id factory, media picker, converter, project callbacks and recorder
        /// targeting (RecordPid, Mic). The hooks may be null, and each call site checks them or
        /// uses ?. before calling.
        /// </summary>
        private readonly ShellOptions _opt;

        /// <summary>
        /// One lock guards the recording fields and every per-meeting dictionary below; methods
        /// whose names end in Locked expect it to be held. Replies, events and recorder commands
        /// are prepared under the lock and sent after it is released, so handlers that call back in
        /// can take it again.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Meetings that are exporting, importing, transcribing, summarizing or applying
        /// corrections right now.
        /// </summary>
        private readonly Dictionary<string, Job> _jobs = new Dictionary<string, Job>(StringComparer.Ordinal);
        /// <summary>
        /// Choices for meetings that have not yet been processed successfully. Finish,
        /// HandOverLocked and BeginImportLocked fill it.
        /// </summary>
        private readonly Dictionary<string, Pending> _pending = new Dictionary<string, Pending>(StringComparer.Ordinal);
        /// <summary>
        /// Term suggestions waiting for the user's review, per meeting. An entry is stored only
        /// when the flow suggested at least one term.
        /// </summary>
        private readonly Dictionary<string, TermCorrectionResult> _terms = new Dictionary<string, TermCorrectionResult>(StringComparer.Ordinal);
        /// <summary>
        /// Last failure text per meeting. An entry turns a meeting without a transcript from
        /// waiting into failed in both views, and its text becomes the note.
        /// </summary>
        private readonly Dictionary<string, string> _fail = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Per-meeting note on a missing or partial summary, or the failure text from applying
        /// corrections.
        /// </summary>
        private readonly Dictionary<string, string> _summaryNote = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Tasks started through Run. Finished ones are pruned on each new Run, and Idle waits on a
        /// snapshot of the list.
        /// </summary>
        private readonly List<Task> _work = new List<Task>();

        // מצב ההקלטה (gate).
        private string _phase = "idle";          // idle/starting/recording/endQuestion/stopping/failed/downloading/needsModel/needsSpeech/consent
        /// <summary>
        /// Session id during consent and live phases. Recorder events that name another session do
        /// not move the recording state.
        /// </summary>
        private string _session = "";
        private string _title = "";
        /// <summary>
        /// "local" or "cloud". It picks the consent sentence the user sees and is sent to the
        /// recorder with the consent command.
        /// </summary>
        private string _sentence = "local";
        private string _notice = "";
        private string _error = "";
        /// <summary>
        /// Set when the recorder confirms it started; elapsed time counts from here.
        /// </summary>
        private DateTime _startedUtc;
        /// <summary>
        /// Freezes elapsed time once stop was requested or the recorder stopped on its own.
        /// </summary>
        private DateTime _stoppedUtc;
        private int _percent = -1;
        /// <summary>
        /// True once the recorder has stopped while the end question may still be open. Finish then
        /// hands over to export without sending stop.
        /// </summary>
        private bool _stopped;
        /// <summary>
        /// Title typed while no speech engine was available. ToConsentOrAskLocked reuses it after
        /// the model download succeeds.
        /// </summary>
        private string _pendingTitle;
        private string _pendingImport;            // נתיב מדיה שנבחר (לפני ההסכמה/ההורדה)
        private string _flowProject;              // פרויקט הפתיחה הפעיל (gate)

        /// <summary>
        /// Marks the download that is current. A completion whose token source differs from this
        /// one, or finds it cleared, does nothing.
        /// </summary>
        private CancellationTokenSource _download;

        private readonly ProjectScan _scan = new ProjectScan(null);

        /// <summary>
        /// Each ViewLocked call increments it, so later views always carry a larger Seq.
        /// </summary>
        private long _seq;                         // מונה גרסת המצב
        /// <summary>
        /// Set once by Start; later calls to Start return at once.
        /// </summary>
        private bool _started;
        private bool _disposed;

        /// <summary>
        /// Store, link, engines, settings and post are required and checked below. The clock and
        /// options fall back to defaults. Nothing is subscribed until Start runs.
        /// </summary>
        public MeetingsShellController(
            MeetingStore store, IRecorderLink link, IShellEngines engines,
            SpeechSettingsStore settings, Action<string> post, Func<DateTime> utcNow = null,
            ShellOptions options = null)
        {
            if (store == null) throw new ArgumentNullException(nameof(store));
            if (link == null) throw new ArgumentNullException(nameof(link));
            if (engines == null) throw new ArgumentNullException(nameof(engines));
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            if (post == null) throw new ArgumentNullException(nameof(post));
            _store = store;
            _link = link;
            _engines = engines;
            _settings = settings;
            _post = post;
            _now = utcNow ?? (() => DateTime.UtcNow);
            _opt = options ?? new ShellOptions();
        }

        /// <summary>
        /// חיבור לאירועי המקליט, ניקוי מדיה שפג תוקפה וקליטת ישיבות
        /// שנשארו מהפעלה קודמת. קריאה שנייה לא עושה דבר.
        /// </summary>
        public void Start()
        {
            lock (_gate)
            {
                if (_started) return;
                _started = true;
            }
            // Because of the flag above, only the first caller reaches these subscriptions.
            _link.Line += OnLine;
            _link.Exited += OnExited;
            // A purge failure is ignored so startup always goes on to Adopt.
            try { _store.PurgeExpiredMedia(_now()); }
            catch (Exception) { }
            Adopt();
        }

        /// <summary>מצב ההקלטה הנוכחי.</summary>
        public RecordView Record { get { lock (_gate) return ViewLocked(""); } }

        /// <summary>הודעה על כל שינוי במצב ההקלטה.</summary>
        public event Action<RecordView> RecordChanged;

        /// <summary>מתי כל העבודה שרצה נגמרת — לבדיקות ולגמר התהליך.</summary>
        public Task Idle()
        {
            // Work added after this snapshot is not awaited. Task.WhenAll on an empty array
            // completes at once, and Run's tasks never fault, so Idle never throws.
            Task[] all;
            lock (_gate) all = _work.ToArray();
            return Task.WhenAll(all);
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
            }
            // Unsubscribing stops recorder input. Because _disposed is now set, SafePost drops any
            // later output from background work that is still running.
            _link.Line -= OnLine;
            _link.Exited -= OnExited;
        }

        // ======================================================================
        // פקודות
        // ======================================================================

        public void Handle(string json)
        {
            // If the envelope cannot be parsed there is no reliable id to answer, so the message
            // is dropped without a reply.
            string id, type, data;
            try { MiniJson.ParseEnvelope(json, out id, out type, out data); }
            catch (Exception) { return; }
            // Types outside the "meetings." prefix are ignored and get no reply.
            if (string.IsNullOrEmpty(type) || !type.StartsWith("meetings.", StringComparison.Ordinal))
                return;
            Payload p;
            // A missing or malformed data part becomes an empty Payload, so verbs run with
            // defaults instead of failing.
            try { p = MiniJson.Deserialize<Payload>(data) ?? new Payload(); }
            catch (Exception) { p = new Payload(); }
            // An exception from any verb becomes a "failed" reply with the same id, so the UI is
            // never left waiting.
            try
            {
                // Most verbs reply at once through Ok. settings.save, import.pick, project.add and
                // project.scan send their own replies, and the wizard save, project.add and
                // project.scan send them from background work.
                switch (type)
                {
                    case "meetings.boot": Ok(id, Boot()); break;
                    case "meetings.home": Ok(id, HomeOf()); break;
                    case "meetings.open": Ok(id, MeetingOf(p.Id)); break;
                    case "meetings.record.begin": Ok(id, Begin(p.Title)); break;
                    case "meetings.record.accept": Ok(id, Accept()); break;
                    case "meetings.record.cancel": Ok(id, Cancel()); break;
                    case "meetings.record.dismiss": Ok(id, Dismiss()); break;
                    case "meetings.record.mark": Ok(id, Mark()); break;
                    case "meetings.record.stopAsk": Ok(id, StopAsk()); break;
                    case "meetings.record.resume": Ok(id, Resume()); break;
                    case "meetings.record.finish": Ok(id, Finish(p.Retention, p.Title)); break;
                    case "meetings.terms.set": Ok(id, TermSet(p.Id, p.Suggestion, p.Action)); break;
                    case "meetings.terms.acceptAll": Ok(id, TermAcceptAll(p.Id)); break;
                    case "meetings.terms.apply": Ok(id, TermApply(p.Id)); break;
                    case "meetings.retry": Ok(id, Retry(p.Id)); break;
                    case "meetings.settings.get": Ok(id, SettingsOf("")); break;
                    case "meetings.settings.save": SaveSettings(id, p); break;
                    case "meetings.model.download": Ok(id, DownloadModel()); break;
                    case "meetings.import.pick": ImportVerb(id); break;
                    case "meetings.project.select": Ok(id, SelectProject(p.Id)); break;
                    case "meetings.project.add":
                        // בחירת התיקייה פותחת חלונית — לא בתוך הטיפול בפקודה.
                        Run(() => { AddProjectVerb(id); return Task.CompletedTask; });
                        break;
                    case "meetings.project.scan": ScanVerb(id); break;
                    // Unknown verbs inside the meetings namespace answer with code unknownVerb.
                    default: Fail(id, "unknownVerb", L.T("solrivel.shell.error.unknown"), null); break;
                }
            }
            catch (Exception) { Fail(id, "failed", L.T("solrivel.shell.error.unknown"), null); }
        }

        private void Ok(string id, object data)
        {
            SafePost(MiniJson.Serialize(new Reply { Id = id, Ok = true, Data = data }));
        }

        private void Fail(string id, string code, string message, object data)
        {
            SafePost(MiniJson.Serialize(new Reply { Id = id, Ok = false, Data = data, Code = code, Message = message }));
        }

        private void PostEvent(string name, object data)
        {
            SafePost(MiniJson.Serialize(new EventMsg { Event = name, Data = data }));
        }

        private void SafePost(string json)
        {
            // After Dispose nothing more is posted, and exceptions from the host callback are
            // swallowed.
            if (_disposed) return;
            try { _post(json); }
            catch (Exception) { }
        }

        // ======================================================================

        private MeetingsShellController.BootData Boot()
        {
            // Record goes through the property, which takes _gate and increments the sequence like
            // any other view.
            var d = new MeetingsShellController.BootData { Home = HomeOf(), Record = Record };
            // Fills the string table with every key under the shell prefix, plus the page keys
            // ShellKeys lists, each run through L.T.
            foreach (string key in SolrivelStrings.Keys)
            {
                if (key.StartsWith("solrivel.shell.", StringComparison.Ordinal))
                    d.Strings[key] = L.T(key);
            }
            foreach (string key in ShellKeys.PageKeysFromRecorder)
                d.Strings[key] = L.T(key);
            return d;
        }

        // ======================================================================
        // ההקלטה
        // ======================================================================

        /// <summary>בונה את מצב ההקלטה. נקרא תחת <see cref="_gate"/>.</summary>
        private RecordView ViewLocked(string openMeeting)
        {
            // Seq is incremented on every build, including the views returned by verbs that
            // changed nothing.
            var v = new RecordView
            {
                Seq = ++_seq,
                Phase = _phase, Session = _session, Title = _title, Notice = _notice,
                Error = _error, Stopped = _stopped, OpenMeeting = openMeeting,
            };
            // needsModel names the download size in whole megabytes, with a minimum of 1 (see
            // Megabytes).
            if (_phase == "needsModel")
            {
                v.Notice = string.Format(CultureInfo.CurrentCulture,
                    L.T("solrivel.shell.model.body"), Megabytes(_engines.LocalModelBytes));
            }
            if (_phase == "downloading")
            {
                // The percent is clamped to 0..100 before it is formatted, so a stray report of -1
                // or 101 still reads sensibly.
                v.Percent = Math.Max(0, Math.Min(100, _percent));
                v.Notice = string.Format(CultureInfo.CurrentCulture,
                    L.T("solrivel.shell.model.progress"), v.Percent);
            }
            // Import consent replaces the title and sentence with the import texts. Recording
            // consent shows the reminder, the local or cloud sentence, and an optional source
            // line.
            if (_phase == "consent" && _pendingImport != null)
            {
                // הסכמה לשליחת קובץ מיובא למנוע ענן.
                v.Import = true;
                v.Title = L.T("solrivel.shell.import.cloud.title");
                v.Sentence = L.T("solrivel.shell.import.cloud.body");
            }
            else if (_phase == "consent")
            {
                v.Reminder = L.T("solrivel.recorder.consent.reminder");
                v.Sentence = L.T(_sentence == "cloud"
                    ? "solrivel.recorder.consent.sentence-cloud" : "solrivel.recorder.consent.sentence");
                // שורת מקור רק כשמקליטים מיקרופון בלי תהליך יעד.
                v.Source = _opt.RecordPid == 0 && _opt.Mic ? L.T("solrivel.shell.consent.source") : "";
            }
            else if (_phase == "needsSpeech")
            {
                v.Notice = L.T("solrivel.shell.needsSpeech.body");
            }
            // Elapsed time runs from _startedUtc to now, or to _stoppedUtc once stopped. Example:
            // started 10:00:00 and stopped 10:05:30 gives 330 seconds, however long the end
            // question stays open. It is clamped at 0, and the starting phase shows none.
            if (_phase == "recording" || _phase == "endQuestion" || _phase == "stopping")
            {
                v.ElapsedSec = Math.Max(0, ((_stopped ? _stoppedUtc : _now()) - _startedUtc).TotalSeconds);
            }
            return v;
        }

        /// <summary>
        /// Posts the view to the UI first, then raises RecordChanged, and swallows subscriber
        /// exceptions. Callers invoke it after releasing _gate.
        /// </summary>
        private void Announce(RecordView v)
        {
            PostEvent("meetings.record", v);
            try { RecordChanged?.Invoke(v); }
            catch (Exception) { }
        }

        /// <summary>
        /// Phases in which the recorder session is in use. Begin, StartFromAgent and OnExited treat
        /// them as busy.
        /// </summary>
        private bool IsLive => _phase == "starting" || _phase == "recording" || _phase == "endQuestion" || _phase == "stopping";

        private RecordView Begin(string title)
        {
            RecordView v;
            lock (_gate)
            {
                // A repeat Begin during consent, live phases or a download returns the current
                // view without announcing anything.
                if (IsLive || _phase == "consent") return ViewLocked("");
                if (_phase == "downloading") return ViewLocked("");
                _error = ""; _notice = "";
                _stopped = false;
                // The project is captured now. Later steps read _flowProject, so changing the
                // selection mid-recording does not move this meeting.
                _flowProject = SelectedNow();
                ToConsentOrAskLocked(title);
                v = ViewLocked("");
            }
            Announce(v);
            return v;
        }

        /// <summary>
        /// עובר לשאלת ההסכמה כשיש מנוע דיבור. בלי מנוע: הצעת הורדה
        /// כשהמודל המקומי חסר, ואחרת הודעה שצריך להגדיר מנוע דיבור.
        /// נקרא תחת <see cref="_gate"/>.
        /// </summary>
        private void ToConsentOrAskLocked(string title)
        {
            // CreateSpeech is called here only to check availability and read Cloud; ProcessAsync
            // asks again when it transcribes.
            var speech = _engines.CreateSpeech();
            if (speech == null)
            {
                _pendingTitle = title;
                // A missing local model leads to the download offer. Any other model state without
                // an engine means the user must configure a speech service.
                _phase = _engines.LocalModel == LocalModelState.Missing ? "needsModel" : "needsSpeech";
                return;
            }
            // The host's id factory is preferred, and NewId is used when there is none.
            _session = (_opt.NewId ?? new Func<string>(NewId))();
            // מזהה לא תקין, או כזה שכבר יש לו תיקייה, מוחלף במזהה חדש.
            if (!MeetingStore.IsValidId(_session) || Directory.Exists(_store.FolderOf(_session) ?? ""))
                _session = NewId();
            // Removes control characters and caps the title at 120 characters; an empty result is
            // allowed.
            _title = CleanTitle(title);
            _sentence = speech.Cloud ? "cloud" : "local";
            _phase = "consent";
        }

        /// <summary>התחלת הקלטה מבקשת הסוכן: אותה זרימה, עם תשובה מילולית.</summary>
        public AgentStart StartFromAgent(string title)
        {
            RecordView v;
            var to = new AgentStart();
            lock (_gate)
            {
                // Refusals here answer with text instead of a view. Unlike Begin, an open consent
                // question does not block: the flow is entered again.
                if (IsLive) return new AgentStart { MessageHe = L.T("solrivel.recorder.error.already-recording") };
                if (_phase == "downloading") return new AgentStart { MessageHe = L.T("solrivel.shell.agent.busy") };
                _error = ""; _notice = "";
                _stopped = false;
                _flowProject = SelectedNow();
                ToConsentOrAskLocked(title);
                // The reply text follows the phase ToConsentOrAskLocked chose: local consent,
                // cloud consent, model needed, or no speech service configured.
                if (_phase == "consent" && _sentence == "local") to.MessageHe = L.T("solrivel.shell.agent.localConsent");
                else if (_phase == "consent") to.MessageHe = L.T("solrivel.shell.agent.cloudConsent");
                else if (_phase == "needsModel") to.MessageHe = L.T("solrivel.shell.agent.needsModel");
                else to.MessageHe = L.T("solrivel.shell.needsSpeech.body");   // needsSpeech
                v = ViewLocked("");
            }
            Announce(v);
            return to;
        }

        // ======================================================================
        // יבוא מדיה
        // ======================================================================

        /// <summary>
        /// בחירת קובץ מדיה ויבואו. התשובה: <c>{cancelled}</c> כשלא נבחר
        /// קובץ, אחרת <c>{meeting}</c>.
        /// </summary>
        private void ImportVerb(string id)
        {
            string path = null;
            // Picker exceptions are treated as cancellation.
            try { path = _opt.PickMedia?.Invoke(); } catch (Exception) { path = null; }
            if (string.IsNullOrEmpty(path))
            {
                Ok(id, new Dictionary<string, object> { ["cancelled"] = true });
                return;
            }
            // ImportFile does the checks and the state change; this verb only turns the result
            // into a reply.
            ImportStart start = ImportFile(path);
            if (start.Error != null) { Fail(id, "invalid", start.Error, null); return; }
            Ok(id, new Dictionary<string, object> { ["meeting"] = start.Meeting });
        }

        /// <summary>
        /// הוספת ישיבה מקובץ מדיה. קובץ לא נתמך, או ממיר חסר, נדחים מיד;
        /// הקלטה, יבוא או הורדה פעילים חוסמים.
        /// </summary>
        public ImportStart ImportFile(string path)
        {
            // Format and existence are checked before the lock, so a bad file is refused in any
            // phase.
            if (!MediaImportFormats.IsSupported(path) || !File.Exists(path))
                return new ImportStart { Error = L.T("solrivel.shell.import.unsupported") };
            if (_opt.Converter == null)
                return new ImportStart { Error = L.T("solrivel.shell.import.unavailable") };
            RecordView v = null;
            var start = new ImportStart();
            lock (_gate)
            {
                // Without an engine, an import is accepted only from idle and only when the local
                // model is missing. The path then waits in _pendingImport, and DownloadModel picks
                // it up after a successful download.
                var speech = _engines.CreateSpeech();
                if (speech == null)
                {
                    if (_phase != "idle")
                        return new ImportStart { Error = L.T("solrivel.shell.error.unknown") };
                    if (_engines.LocalModel != LocalModelState.Missing)
                        return new ImportStart { Error = L.T("solrivel.shell.needsSpeech.body") };
                    // הקובץ ממתין להורדת המודל המקומי.
                    _flowProject = SelectedNow();
                    _pendingImport = path;
                    _phase = "needsModel";
                    _error = "";
                    v = ViewLocked("");
                }
                else
                {
                    // With an engine available, any phase other than idle refuses the import with
                    // the generic error text.
                    if (_phase != "idle") return new ImportStart { Error = L.T("solrivel.shell.error.unknown") };
                    _flowProject = SelectedNow();
                    start.Meeting = StartImportLocked(path, speech.Cloud);
                    // A null id means cloud consent is now pending, so the changed recording state
                    // must be announced.
                    if (start.Meeting == null) v = ViewLocked("");
                }
            }
            if (v != null) Announce(v);
            // Home is posted on every path past the checks, whether the import started or now
            // waits for consent or the download.
            PostEvent("meetings.home", HomeOf());
            return start;
        }

        /// <summary>
        /// מנוע מקומי: היבוא מתחיל מיד. מנוע ענן: קודם שאלת הסכמה.
        /// נקרא תחת <see cref="_gate"/>.
        /// </summary>
        private string StartImportLocked(string path, bool cloud)
        {
            // A local engine needs no consent question, and "import" is recorded as the consent
            // value.
            if (!cloud)
                return BeginImportLocked(path, "import");
            // For cloud, session and title are cleared because an import has no recording session.
            // Accept recognises the import case by _pendingImport.
            _pendingImport = path;
            _sentence = "cloud";
            _session = "";
            _title = "";
            _error = "";
            _notice = "";
            _phase = "consent";
            return null;
        }

        /// <summary>
        /// יוצר את תיקיית הישיבה עם meeting.json, ממיר את הקובץ ברקע
        /// ומעביר לעיבוד. נקרא תחת <see cref="_gate"/>.
        /// </summary>
        private string BeginImportLocked(string path, string consent)
        {
            // The same id rule as recordings: an invalid id, or one whose folder already exists,
            // is replaced by NewId.
            string mid = (_opt.NewId ?? new Func<string>(NewId))();
            if (!MeetingStore.IsValidId(mid) || Directory.Exists(_store.FolderOf(mid) ?? ""))
                mid = NewId();
            string dir = _store.FolderOf(mid);
            // The title comes from the file name without its extension, cleaned by CleanTitle.
            string title = CleanTitle(Path.GetFileNameWithoutExtension(path));
            DateTime fileTime;
            // If the file time cannot be read, the current time is used.
            try { fileTime = File.GetLastWriteTimeUtc(path); }
            catch (Exception) { fileTime = _now(); }
            var meta = new RecorderIngest.RecorderMeta
            {
                Id = mid, Title = title, Project = _flowProject,
                // זמן הישיבה נלקח מתאריך הקובץ המקורי, לא מזמן היבוא.
                StartedUtc = fileTime.ToString("o", CultureInfo.InvariantCulture),
                Retention = "keep10d", ConsentSentence = consent,
            };
            // Write failures are ignored; the job is still registered and processing runs with the
            // same id.
            try
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "meeting.json"),
                    MiniJson.Serialize(meta), new UTF8Encoding(false));
            }
            catch (Exception) { }
            // Pending and Job are registered before the background task starts, so HomeOf lists
            // the meeting as importing at once.
            _pending[mid] = new Pending { Retention = "keep10d", Title = title, Project = _flowProject };
            _jobs[mid] = new Job { Stage = "solrivel.shell.status.import" };
            _fail.Remove(mid);
            // The converter is read once and then used by the background task.
            var convert = _opt.Converter;
            Run(async () =>
            {
                MediaConvertResult conv;
                // The conversion gets CancellationToken.None, so once started it is not
                // cancellable from here.
                try { conv = await convert.ConvertAsync(path, dir, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception)
                {
                    // A conversion that throws yields an empty result, which is then checked like
                    // any other.
                    conv = new MediaConvertResult();
                }
                if (conv.Ok && conv.DurationMs > 0)
                {
                    // Example: a file last written at 12:40:00 UTC with 1,800,000 ms of audio gets
                    // a start of 12:10:00 UTC. The file is written a second time with the
                    // corrected start and duration.
                    meta.DurationMs = conv.DurationMs;
                    // זמן שמירת הקובץ פחות אורך השמע הוא זמן תחילת ההקלטה.
                    meta.StartedUtc = fileTime.AddMilliseconds(-conv.DurationMs)
                        .ToString("o", CultureInfo.InvariantCulture);
                    try
                    {
                        File.WriteAllText(Path.Combine(dir, "meeting.json"),
                            MiniJson.Serialize(meta), new UTF8Encoding(false));
                    }
                    catch (Exception) { }
                }
                // A failed conversion still goes through ProcessAsync. It ingests whatever exists
                // and records the import-failed text instead of transcribing.
                await ProcessAsync(mid, conv.Ok ? null : L.T("solrivel.shell.import.failed"))
                    .ConfigureAwait(false);
            });
            return mid;
        }

        private static string Megabytes(long bytes)
        {
            // Decimal megabytes, rounded. 75,400,000 bytes gives 75, and anything under 1.5 MB
            // shows as 1.
            long mb = (long)Math.Round(bytes / 1e6);
            return Math.Max(1, mb).ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// הורדת המודל המקומי, עם דיווח התקדמות. בסיום ממשיכים ליבוא
        /// שהמתין או לשאלת ההסכמה להקלטה.
        /// </summary>
        private RecordView DownloadModel()
        {
            CancellationTokenSource cts;
            RecordView v;
            lock (_gate)
            {
                // Only valid from needsModel; any other phase gets the current view back
                // unchanged.
                if (_phase != "needsModel") return ViewLocked("");
                _phase = "downloading";
                _percent = 0;
                _error = "";
                // Each download gets its own token source. Cancel and the completion check below
                // both compare against it.
                cts = _download = new CancellationTokenSource();
                v = ViewLocked("");
            }
            Announce(v);
            Run(async () =>
            {
                // last lives only inside the progress callback and drops repeated percentages, so
                // an announce goes out only when the value changes.
                int last = -1;
                var progress = new IntReport(pc =>
                {
                    RecordView b = null;
                    lock (_gate)
                    {
                        // Reports that arrive after cancellation or completion are dropped by the
                        // phase check.
                        if (_phase == "downloading" && pc != last)
                        {
                            last = pc; _percent = pc;
                            b = ViewLocked("");
                        }
                    }
                    if (b != null) Announce(b);
                });
                LocalDownloadResult r;
                try { r = await _engines.DownloadLocalModelAsync(progress, cts.Token).ConfigureAwait(false); }
                catch (Exception)
                {
                    // Any exception from the download counts as a network error.
                    r = LocalDownloadResult.NetworkError;
                }
                RecordView out2;
                lock (_gate)
                {
                    // If Cancel ran meanwhile, _download is null and the phase is idle, so this
                    // late result changes nothing.
                    if (!ReferenceEquals(_download, cts) || _phase != "downloading") return;
                    _download = null;
                    _percent = -1;
                    // After success a waiting import resumes. The state is reset, then the import
                    // starts locally or asks for cloud consent, depending on the engine now
                    // available.
                    if (r == LocalDownloadResult.Succeeded && _pendingImport != null)
                    {
                        string pending = _pendingImport;
                        ResetLocked();
                        var speech2 = _engines.CreateSpeech();
                        if (speech2 != null) StartImportLocked(pending, speech2.Cloud);
                        else _phase = "needsSpeech";
                    }
                    else if (r == LocalDownloadResult.Succeeded) ToConsentOrAskLocked(_pendingTitle);
                    else if (r == LocalDownloadResult.Cancelled) ResetLocked();
                    else { _phase = "needsModel"; _error = L.T("solrivel.shell.model.error"); }
                    out2 = ViewLocked("");
                }
                Announce(out2);
            });
            return v;
        }

        private string NewId()
        {
            // Format: "m", the local time as yyyyMMdd-HHmmss, "-", then the first four hex digits
            // of a new Guid. Two ids made in the same second still differ unless those digits
            // match.
            return "m" + _now().ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                + "-" + Guid.NewGuid().ToString("N").Substring(0, 4);
        }

        private static string CleanTitle(string t)
        {
            // Null becomes empty. Control characters are removed, then the result is trimmed and
            // cut to 120 characters.
            string s = new string((t ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
            return s.Length > 120 ? s.Substring(0, 120) : s;
        }

        private RecordView Accept()
        {
            RecordView v;
            string send = null;
            bool handOver = false;
            lock (_gate)
            {
                // Accept acts only on an open consent question; otherwise the current view is
                // returned.
                if (_phase != "consent") return ViewLocked("");
                if (_pendingImport != null)
                {
                    // הסכמה ליבוא: הקובץ נשלח לעיבוד במנוע הענן.
                    string pending = _pendingImport;
                    // Reset clears _pendingImport and returns recording to idle, so the import
                    // runs as a job and a new recording can start meanwhile.
                    ResetLocked();
                    BeginImportLocked(pending, "cloud");
                    handOver = true;
                    v = ViewLocked("");
                }
                else
                {
                    bool started;
                    // The recorder process is started on demand. If it cannot be started, the
                    // phase becomes failed with the recorder-missing text.
                    try { started = _link.EnsureStarted(); }
                    catch (Exception) { started = false; }
                    if (!started)
                    {
                        _phase = "failed"; _error = L.T("solrivel.shell.error.recorder-missing");
                    }
                    else
                    {
                        // Only consent is sent now. The start command follows when the recorder
                        // answers with a granted consent event (see OnEvent).
                        _phase = "starting";
                        send = Cmd("consent", new Dictionary<string, object>
                        {
                            ["session"] = _session, ["shown"] = true, ["accepted"] = true, ["sentence"] = _sentence,
                        });
                    }
                    v = ViewLocked("");
                }
            }
            // Sent after releasing _gate, so a fast answer handled by OnEvent can take the lock.
            if (send != null) SafeSend(send);
            Announce(v);
            if (handOver) PostEvent("meetings.home", HomeOf());
            return v;
        }

        private RecordView Cancel()
        {
            RecordView v;
            lock (_gate)
            {
                // Cancelling a download resets state at once. The download task's completion then
                // finds _download cleared and does nothing.
                if (_phase == "downloading")
                {
                    try { _download?.Cancel(); } catch (Exception) { }
                    _download = null;
                    ResetLocked();
                }
                // Live phases are not cancelled here; a recording ends through StopAsk and Finish.
                if (_phase == "consent" || _phase == "needsSpeech" || _phase == "needsModel" || _phase == "failed")
                    ResetLocked();
                v = ViewLocked("");
            }
            Announce(v);
            return v;
        }

        private RecordView Dismiss()
        {
            RecordView v;
            // Clears only the notice text, such as the marker confirmation, and leaves the phase
            // unchanged.
            lock (_gate) { _notice = ""; v = ViewLocked(""); }
            Announce(v);
            return v;
        }

        private void ResetLocked()
        {
            // Returns to idle. _flowProject, _sentence and the timestamps are left as they are;
            // the next flow sets them before using them.
            _phase = "idle"; _session = ""; _title = ""; _notice = ""; _error = "";
            _stopped = false; _percent = -1;
            _pendingTitle = null; _pendingImport = null;
        }

        private RecordView Mark()
        {
            string send = null;
            RecordView v;
            lock (_gate)
            {
                // Works only while actively recording. The recorder's marker event sets the notice
                // later, so no announce is needed here.
                if (_phase == "recording" && !_stopped)
                    send = Cmd("mark", new Dictionary<string, object> { ["label"] = "" });
                v = ViewLocked("");
            }
            if (send != null) SafeSend(send);
            return v;
        }

        private RecordView StopAsk()
        {
            RecordView v;
            lock (_gate)
            {
                // Asks the end question without stopping the recorder; Resume returns to
                // recording.
                if (_phase == "recording") { _phase = "endQuestion"; _notice = ""; }
                v = ViewLocked("");
            }
            Announce(v);
            return v;
        }

        private RecordView Resume()
        {
            RecordView v;
            lock (_gate)
            {
                // Not possible once the recorder has stopped on its own; the user must then
                // finish.
                if (_phase == "endQuestion" && !_stopped) _phase = "recording";
                v = ViewLocked("");
            }
            Announce(v);
            return v;
        }

        private RecordView Finish(string retention, string title)
        {
            RecordView v;
            string send = null;
            bool handOver = false;
            lock (_gate)
            {
                // Finish is valid only from the end question; any other phase returns the current
                // view.
                if (_phase != "endQuestion") return ViewLocked("");
                // Choices are stored under the session before stopping, so HandOverLocked and
                // ProcessAsync find them later.
                _pending[_session] = new Pending
                {
                    Retention = RetentionChoices.IsChoice(retention) ? retention : "keep10d",
                    Title = CleanTitle(title) is string t && t.Length > 0 ? t : _title,
                    Project = _flowProject,
                };
                if (_stopped)
                {
                    // ההקלטה כבר נעצרה: עוברים ישר לייצוא.
                    v = HandOverLocked(out send);
                    handOver = true;
                }
                else
                {
                    // Stop is requested and the phase waits in stopping. The recorder's stopped
                    // event, or a not-recording error, then hands the meeting over.
                    _phase = "stopping"; _stoppedUtc = _now(); _stopped = true;
                    send = Cmd("stop", new Dictionary<string, object>());
                    v = ViewLocked("");
                }
            }
            if (send != null) SafeSend(send);
            Announce(v);
            if (handOver) PostEvent("meetings.home", HomeOf());
            return v;
        }

        /// <summary>מעביר את ההקלטה שנעצרה לייצוא ולעיבוד. נקרא תחת <see cref="_gate"/>.</summary>
        private RecordView HandOverLocked(out string send)
        {
            string id = _session;
            // A default Pending with the recording title and project is created when Finish stored
            // none.
            _pending.TryGetValue(id, out var pend);
            if (pend == null) { pend = new Pending { Title = _title, Project = _flowProject }; _pending[id] = pend; }
            // A new Job starts at the export stage, which is how OnEvent later accepts the
            // exported event for this meeting.
            _jobs[id] = new Job();
            _fail.Remove(id);
            // The recording state is reset before returning, so a new recording can begin while
            // export and processing run.
            ResetLocked();
            send = Cmd("export", new Dictionary<string, object> { ["meeting"] = id });
            // The returned view names the handed-over meeting in OpenMeeting.
            return ViewLocked(id);
        }

        private static string Cmd(string name, Dictionary<string, object> fields)
        {
            // Builds one flat JSON object. Example: Cmd("mark", {label: ""}) gives an object with
            // cmd "mark" and label "". A field named cmd would overwrite the command name.
            var ps = new Dictionary<string, object> { ["cmd"] = name };
            foreach (var kv in fields) ps[kv.Key] = kv.Value;
            return MiniJson.Serialize(ps);
        }

        private void SafeSend(string line)
        {
            // Exceptions from the link are swallowed; a lost command shows up only as a missing
            // answer.
            try { _link.Send(line); }
            catch (Exception) { }
        }

        private void OnLine(string line)
        {
            RecorderEventDto ev;
            try { ev = MiniJson.Deserialize<RecorderEventDto>(line); }
            catch (Exception) { return; }   // שורה פגומה מתעלמים ממנה
            // Events without a kind are ignored.
            if (ev == null || ev.Evt.Length == 0) return;
            // Exceptions from handling are swallowed so they do not reach the recorder link's
            // event.
            try { OnEvent(ev); }
            catch (Exception) { }
        }

        private void OnEvent(RecorderEventDto e)
        {
            // Effects are collected into locals under _gate and performed after release, in order:
            // level event, recorder command, announce, home refresh, background processing.
            RecordView v = null;
            string send = null;
            string process = null;
            string processError = null;
            bool handOver = false;
            double? level = null;
            lock (_gate)
            {
                // An event counts as mine only when it names the current session; events without a
                // session never do.
                bool mine = e.Session.Length > 0 && e.Session == _session;
                switch (e.Evt)
                {
                    case "consent":
                        // Consent answer from the recorder. Granted sends start with the session,
                        // target pid, mic flag, store root, title and optional project; refused
                        // fails with the consent-required text.
                        if (!mine || _phase != "starting") break;
                        if (e.Granted)
                        {
                            var p = new Dictionary<string, object>
                            {
                                ["session"] = _session,
                                ["pid"] = _opt.RecordPid,
                                ["mic"] = _opt.Mic,
                                ["root"] = _store.Root,
                                ["title"] = _title,
                            };
                            if (!string.IsNullOrEmpty(_flowProject))
                                p["project"] = _flowProject;
                            send = Cmd("start", p);
                        }
                        else
                        {
                            _phase = "failed"; _error = L.T("solrivel.recorder.consent.required"); v = ViewLocked("");
                        }
                        break;
                    case "started":
                        if (!mine || _phase != "starting") break;
                        // Elapsed time starts when the recorder confirms, not when the user
                        // accepted.
                        _phase = "recording"; _startedUtc = _now(); _stopped = false;
                        v = ViewLocked("");
                        break;
                    case "named-state":
                        // named-state is not tied to a session, and any live phase shows its text.
                        // A key with no text clears the notice without announcing.
                        if (!IsLive || string.IsNullOrEmpty(e.StringKey)) break;
                        _notice = Text(e.StringKey, "");
                        if (_notice.Length > 0) v = ViewLocked("");
                        break;
                    case "level":
                        if (!mine || _phase != "recording") break;
                        // The mic level is clamped to 0..1 and sent as its own event, rounded to
                        // three decimals, without building a RecordView.
                        level = Math.Max(0, Math.Min(1, e.Mic));
                        break;
                    case "marker":
                        if (!mine || _phase != "recording") break;
                        _notice = L.T("solrivel.shell.rec.marked"); v = ViewLocked("");
                        break;
                    case "stopped":
                        if (!mine) break;
                        // stopped while stopping means Finish already ran, so the meeting is
                        // handed over to export. In recording or endQuestion the recorder stopped
                        // on its own: the clock freezes and the end question is shown.
                        if (_phase == "stopping") { v = HandOverLocked(out send); handOver = true; break; }
                        if (_phase != "recording" && _phase != "endQuestion") break;
                        _stopped = true; _stoppedUtc = _now(); _phase = "endQuestion";
                        v = ViewLocked("");
                        break;
                    case "exported":
                        // exported is matched by meeting id against a job still at the export
                        // stage; anything else is ignored.
                        if (!_jobs.TryGetValue(e.Meeting, out var job) || job.Stage != "solrivel.shell.status.export") break;
                        process = e.Meeting;
                        break;
                    case "error":
                        // The text comes from the event's StringKey, otherwise from an error key
                        // built from Code; if that has no text, the generic error is used.
                        string code = Text(e.StringKey ?? "solrivel.recorder.error." + e.Code,
                            L.T("solrivel.shell.error.unknown"));
                        // While starting, an error for this session or for no session fails the
                        // start.
                        if (_phase == "starting" && (mine || e.Session.Length == 0))
                        {
                            _phase = "failed"; _error = code; v = ViewLocked(""); break;
                        }
                        if (_phase == "stopping" && e.Code == "not-recording")
                        {
                            // המקליט כבר לא מקליט: ממשיכים לייצוא.
                            v = HandOverLocked(out send); handOver = true;
                            break;
                        }
                        // An error that names a meeting still at the export stage sends it to
                        // ProcessAsync with that text, and it ends as failed.
                        if (e.Session.Length > 0 && _jobs.TryGetValue(e.Session, out var j)
                            && j.Stage == "solrivel.shell.status.export")
                        {   // הייצוא נכשל: העיבוד ירשום את הכישלון.
                            process = e.Session; processError = code;
                            break;
                        }
                        // Any other error is shown as a notice, and only during live phases.
                        if (IsLive)
                        {
                            _notice = code;
                            v = ViewLocked("");
                        }
                        break;
                }
            }
            if (level != null) PostEvent("meetings.level", Math.Round(level.Value, 3));
            if (send != null) SafeSend(send);
            if (v != null) Announce(v);
            if (handOver) PostEvent("meetings.home", HomeOf());
            if (process != null)
            {
                // Processing runs through Run so that Idle tracks it.
                Run(() => ProcessAsync(process, processError));
            }
        }

        /// <summary>טקסט לפי מפתח, או <paramref name="fallback"/> כשאין למפתח תרגום.</summary>
        private static string Text(string key, string fallback)
        {
            string v = L.T(key);
            return v == key ? fallback : v;
        }

        private void OnExited()
        {
            // המקליט נפל: הקלטה חיה נכשלת, וייצואים שהמתינו מעובדים ככישלון.
            RecordView v = null;
            List<string> orphaned;
            lock (_gate)
            {
                // Only a live phase turns into failed; idle, consent and other waiting phases are
                // left alone.
                if (IsLive)
                {
                    _phase = "failed";
                    _error = L.T("solrivel.shell.error.recorder-exited");
                    _stopped = false;
                    v = ViewLocked("");
                }
                // Ids are copied under the lock; the Run calls below take _gate themselves.
                orphaned = _jobs.Where(kv => kv.Value.Stage == "solrivel.shell.status.export").Select(kv => kv.Key).ToList();
            }
            if (v != null) Announce(v);
            foreach (string m in orphaned)
            {
                string meeting = m;
                Run(() => ProcessAsync(meeting, L.T("solrivel.shell.error.recorder-exited")));
            }
        }

        // ======================================================================
        // עיבוד ישיבות
        // ======================================================================

        private void Run(Func<Task> work)
        {
            // Task.Run moves the work off the caller's thread. Exceptions are swallowed so no
            // tracked task ever faults.
            Task t = Task.Run(async () =>
            {
                try { await work().ConfigureAwait(false); }
                catch (Exception) { }
            });
            lock (_gate)
            {
                // Finished tasks are pruned on each call, so the list stays short without a
                // separate cleanup.
                _work.RemoveAll(x => x.IsCompleted);
                _work.Add(t);
            }
        }

        /// <summary>
        /// Builds the flow options: chunk size from the speech engine when it sets one, summarizing
        /// only when a summary engine exists, and the current glossary. hasSummaryEngine lets
        /// callers tell a missing engine from a failed summary.
        /// </summary>
        private FlowOptions Options(SpeechEngineChoice speech, out bool hasSummaryEngine)
        {
            FlowOptions o = new FlowOptions();
            // TermApply passes null because applying corrections needs no speech engine.
            if (speech != null && speech.MaxChunkSec.HasValue)
            {
                o.Pipeline.Chunking.MaxChunkSec = speech.MaxChunkSec.Value;
            }
            var summaryChoice = _engines.CreateSummary();
            hasSummaryEngine = summaryChoice != null;
            o.Provider = summaryChoice?.Provider;
            o.Summarize = hasSummaryEngine;
            o.Glossary = _engines.Glossary();
            return o;
        }

        /// <summary>
        /// קליטת ישיבות בהפעלה: כל תיקיית ישיבה עם meeting.json, שאין
        /// בה recorder-meta.json או .recording, עוברת ingest.
        /// </summary>
        private void Adopt()
        {
            // A missing or unreadable store root skips adoption entirely.
            string[] folders;
            try { folders = Directory.GetDirectories(_store.Root); }
            catch (Exception) { return; }
            foreach (string folder in folders)
            {
                string id = Path.GetFileName(folder);
                // Folder names that are not valid meeting ids are skipped.
                if (!MeetingStore.IsValidId(id)) continue;
                // Each folder is guarded on its own, so one failure does not stop the rest.
                try
                {
                    if (File.Exists(Path.Combine(folder, "recorder-meta.json"))
                        || File.Exists(Path.Combine(folder, ".recording"))) continue;
                    if (!File.Exists(Path.Combine(folder, "meeting.json"))) continue;
                    RecorderIngest.Ingest(_store, id, _now());
                }
                catch (Exception) { }
            }
        }

        private async Task ProcessAsync(string id, string exportError)
        {
            // A non-null exportError means there is nothing to transcribe. Ingest still runs, so
            // the meeting gets its metadata and retention, and processing then stops with that
            // failure.
            string failure = exportError;
            try
            {
                Pending pend;
                lock (_gate) { _pending.TryGetValue(id, out pend); }
                // Without stored choices the defaults apply: keep10d, no title change, no project.
                pend = pend ?? new Pending();

                // 1. קליטת ההקלטה
                var ing = RecorderIngest.Ingest(_store, id, _now());
                if (!ing.Ok)
                {
                    // Ingest failure text is used only when no export error was recorded.
                    failure = failure ?? L.T(ing.UiKey);
                    return;
                }
                // Title and retention are applied only when ingest does not report AlreadyDone, so
                // a retry does not apply them twice.
                if (pend.Title.Length > 0 && !ing.AlreadyDone)
                {
                    var meeting = _store.Load(id);
                    if (meeting.Ok && meeting.Value.Title != pend.Title)
                    {
                        meeting.Value.Title = pend.Title;
                        _store.SaveMeta(meeting.Value);
                    }
                }
                // ApplyKeep holds back delete until the flow completes.
                if (!ing.AlreadyDone) ApplyKeep(id, pend.Retention);

                // Refreshing home here shows the indexed meeting before transcription begins.
                PostEvent("meetings.home", HomeOf());
                if (failure != null) return;

                // 2. תמלול וסיכום
                var speech = _engines.CreateSpeech();
                if (speech == null) { failure = L.T("solrivel.shell.needsSpeech.body"); return; }
                bool hasSummaryEngine;
                var options = Options(speech, out hasSummaryEngine);
                // Moving the job to transcribe lets MeetingOf show a percentage from now on.
                SetStage(id, "solrivel.shell.status.transcribe", 0, 0, 0);
                FlowResult flow = await MeetingFlow.RunAsync(_store, id, speech.Engine, options,
                    new FlowReport(p =>
                    {
                        // Overall percent across parts. Example: with 3 parts and part 2 half
                        // done, round(100 * (1 + 0.5) / 3) = 50. A PartCount of 0 or less gives
                        // -1.
                        int pc = p.PartCount <= 0
                            ? -1
                            : (int)Math.Round(100.0 * (p.Part - 1 + p.InPart.Fraction) / p.PartCount);
                        // Once the last part reaches its final chunk, the stage reads as summary
                        // when a summary engine exists.
                        bool final = p.Part == p.PartCount
                            && p.InPart.ChunkCount > 0 && p.InPart.ChunkIndex >= p.InPart.ChunkCount;
                        SetStage(id,
                            final && hasSummaryEngine ? "solrivel.shell.status.summary" : "solrivel.shell.status.transcribe",
                            pc, p.Part, p.PartCount);
                    })).ConfigureAwait(false);
                if (flow.State != FlowState.Completed)
                {
                    // A transcript failure uses the transcript state's key; any other flow failure
                    // uses the flow's own key.
                    failure = flow.State == FlowState.TranscriptFailed && flow.Transcript != null
                        ? L.T(TranscriptStateKeys.UiKey(flow.Transcript.State))
                        : L.T(flow.UiKey);
                    return;
                }
                lock (_gate)
                {
                    // Suggestions are stored only when there is at least one; otherwise any older
                    // ones are removed.
                    if (flow.Terms != null && flow.Terms.SuggestedCount > 0)
                        _terms[id] = flow.Terms;
                    else
                        _terms.Remove(id);
                    // Summary note: no engine, a summary state other than written, or no note when
                    // the summary was written.
                    if (!hasSummaryEngine)
                        _summaryNote[id] = L.T("solrivel.shell.meeting.summary.noEngine");
                    else if (flow.Summary != null && flow.Summary.State != SummaryState.Written)
                        _summaryNote[id] = L.T(SummaryKey(flow.Summary.State));
                    else
                        _summaryNote.Remove(id);
                }
                // Delete runs only after a completed flow; on failure the finally block turns it
                // into keep10d instead.
                if (pend.Retention == "delete")
                    RecorderIngest.ApplyRetention(_store, id, "delete", _now());
            }
            catch (Exception)
            {
                // An unexpected exception keeps any earlier failure text.
                failure = failure ?? L.T("solrivel.shell.error.unknown");
            }
            finally
            {
                bool demote = false;   // מחיקה שנבחרה נדחית כשהעיבוד נכשל
                lock (_gate)
                {
                    // The job is removed on every path, which ends the processing state in both
                    // views.
                    _jobs.Remove(id);
                    if (failure != null)
                    {
                        // The stored delete choice becomes keep10d, so a retry keeps the media
                        // too.
                        if (_pending.TryGetValue(id, out var dp) && dp.Retention == "delete")
                        { dp.Retention = "keep10d"; demote = true; }
                        _fail[id] = failure;
                    }
                    else
                    {
                        // Success clears the failure text and drops the pending choices.
                        _fail.Remove(id);
                        _pending.Remove(id);
                    }
                }
                if (demote)
                {
                    try
                    {
                        // The kept-for-retry suffix is added only when keep10d was actually
                        // applied.
                        if (RecorderIngest.ApplyRetention(_store, id, "keep10d", _now()) == WorkspaceState.Ok)
                        {
                            lock (_gate) _fail[id] = failure + " " + L.T("solrivel.shell.meeting.keptForRetry");
                        }
                    }
                    catch (Exception) { }
                }
                // Both views are posted even after a failure, so the UI leaves the processing
                // state.
                PostEvent("meetings.meeting", MeetingOf(id));
                PostEvent("meetings.home", HomeOf());
            }
        }

        private void ApplyKeep(string id, string retention)
        {
            if (retention == "delete") return;   // המחיקה מתבצעת אחרי העיבוד
            DateTime now = _now();
            // keep10d is applied as is.
            if (retention == "keep10d")
            {
                RecorderIngest.ApplyRetention(_store, id, "keep10d", now);
                return;
            }
            // Any other value, including keepForever, is applied as keepForever, then the media
            // expiry is set 365 days after now.
            if (RecorderIngest.ApplyRetention(_store, id, "keepForever", now) != WorkspaceState.Ok)
                return;
            var meta = _store.Load(id);
            if (meta.Ok)
            {
                meta.Value.MediaRetentionUtc = now.AddDays(365);
                _store.SaveMeta(meta.Value);
            }
        }

        private static string SummaryKey(SummaryState s)
        {
            // Maps summary states to note keys. Any state not listed gives the unknown key.
            switch (s)
            {
                case SummaryState.EmptyTranscript: return "meetings.summary.state.empty-transcript";
                case SummaryState.TranscriptTooLong: return "meetings.summary.state.transcript-too-long";
                case SummaryState.ProviderFailed: return "meetings.summary.state.provider-failed";
                case SummaryState.ProviderTrainsOnData: return "meetings.summary.state.provider-trains-on-data";
                default: return "meetings.summary.state.unknown";
            }
        }

        private void SetStage(string id, string stage, int percent, int part, int partCount)
        {
            bool changed;
            lock (_gate)
            {
                // With no job, processing already ended or never started here, and the report is
                // dropped.
                if (!_jobs.TryGetValue(id, out Job job)) return;
                // A change in PartCount alone posts nothing; the meeting view goes out only when
                // stage, percent or part changed.
                changed = job.Stage != stage || job.Percent != percent || job.Part != part;
                job.Stage = stage; job.Percent = percent; job.Part = part; job.PartCount = partCount;
            }
            if (changed) PostEvent("meetings.meeting", MeetingOf(id));
        }

        private MeetingView Retry(string id)
        {
            // An invalid id only gets the not-found view.
            if (!MeetingStore.IsValidId(id)) return MeetingOf(id);
            string dir = _store.FolderOf(id);
            string send = null;
            bool fresh = false;
            lock (_gate)
            {
                // Refused while a job is running or when the meeting folder is gone.
                if (_jobs.ContainsKey(id) || dir == null || !Directory.Exists(dir))
                    return MeetingOf(id);
                _fail.Remove(id);
                var job = new Job();
                _jobs[id] = job;
                // יש כבר קטעי שמע: מתמללים מיד; אחרת מבקשים ייצוא מהמקליט.
                if (RecorderIngest.SpeechParts(dir).Count > 0)
                {
                    // Export is skipped, so the job starts directly at the transcribe stage.
                    job.Stage = "solrivel.shell.status.transcribe";
                    fresh = true;
                }
                else
                {
                    bool started;
                    try { started = _link.EnsureStarted(); }
                    catch (Exception) { started = false; }
                    if (started)
                    {
                        send = Cmd("export", new Dictionary<string, object> { ["meeting"] = id });
                    }
                    else
                    {
                        // Without a recorder the job is dropped and the meeting shows as failed
                        // again.
                        _jobs.Remove(id);
                        _fail[id] = L.T("solrivel.shell.error.recorder-missing");
                    }
                }
            }
            if (send != null) SafeSend(send);
            if (fresh)
            {
                string meeting = id;
                Run(() => ProcessAsync(meeting, null));
            }
            // Home is posted so the row shows its new processing or failed state.
            PostEvent("meetings.home", HomeOf());
            return MeetingOf(id);
        }

        private MeetingView TermSet(string id, int suggestion, string action)
        {
            lock (_gate)
            {
                // Edits need stored suggestions and are refused while the meeting has a job, so
                // TermApply works on a set that does not change under it.
                if (id != null && _terms.TryGetValue(id, out TermCorrectionResult r) && !_jobs.ContainsKey(id))
                {
                    switch (action)
                    {
                        case "accept": r.Accept(suggestion); break;
                        case "dismiss": r.Dismiss(suggestion); break;
                        case "undo":
                            // When Undo returns false, Accept is tried, and if it succeeds Undo
                            // runs once more.
                            if (!r.Undo(suggestion) && r.Accept(suggestion)) r.Undo(suggestion);
                            break;
                    }
                }
            }
            return MeetingOf(id);
        }

        private MeetingView TermAcceptAll(string id)
        {
            lock (_gate)
            {
                // Same guard as TermSet: stored suggestions and no running job.
                if (id != null && _terms.TryGetValue(id, out TermCorrectionResult r) && !_jobs.ContainsKey(id))
                    r.AcceptAll(false);
            }
            return MeetingOf(id);
        }

        private MeetingView TermApply(string id)
        {
            TermCorrectionResult resolved = null;
            lock (_gate)
            {
                // Nothing runs unless at least one suggestion is accepted. The apply job blocks
                // further edits and retries until it ends.
                if (id != null && !_jobs.ContainsKey(id)
                    && _terms.TryGetValue(id, out resolved) && resolved.AcceptedCount > 0)
                    _jobs[id] = new Job { Stage = "solrivel.shell.status.apply" };
                else
                    resolved = null;
            }
            if (resolved != null)
            {
                string meeting = id;
                // The background task works on this same result object.
                TermCorrectionResult chunk = resolved;
                Run(async () =>
                {
                    string failure = null;
                    try
                    {
                        // Options come without a speech engine; only the summary setting and
                        // glossary matter here.
                        FlowOptions options = Options(null, out bool hasSummaryEngine);
                        FlowResult done = await MeetingFlow.ApplyCorrectionsAsync(
                            _store, meeting, chunk, options).ConfigureAwait(false);
                        if (done.State != FlowState.Completed)
                        {
                            failure = L.T(done.UiKey);
                        }
                        else
                        {
                            lock (_gate)
                            {
                                // Suggestions are dropped after a successful apply; after a
                                // failure they stay for another try.
                                _terms.Remove(meeting);
                                if (hasSummaryEngine && done.Summary != null && done.Summary.State != SummaryState.Written)
                                    _summaryNote[meeting] = L.T(SummaryKey(done.Summary.State));
                            }
                        }
                    }
                    catch (Exception)
                    {
                        failure = L.T("solrivel.shell.error.unknown");
                    }
                    lock (_gate)
                    {
                        _jobs.Remove(meeting);
                        // Failure text goes to the summary note, not to _fail.
                        if (failure != null) _summaryNote[meeting] = failure;
                    }
                    PostEvent("meetings.meeting", MeetingOf(meeting));
                });
            }
            return MeetingOf(id);
        }

        // ======================================================================
        // תצוגות
        // ======================================================================

        private static string DateOf(DateTime utc) { return utc.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Like DateOf, converts to local time and formats with the invariant culture, so the
        /// output does not depend on the UI culture.
        /// </summary>
        private static string TimeOf(DateTime utc) { return utc.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture); }

        private static string TitleOf(string t)
        {
            // Blank titles show the untitled text; others are trimmed.
            return string.IsNullOrWhiteSpace(t) ? L.T("meetings.doc.untitled") : t.Trim();
        }

        private bool HasTranscriptFile(string id)
        {
            // Checks the transcript file directly. An indexed meeting without it reads as waiting
            // or failed in HomeOf.
            string folder = _store.FolderOf(id);
            try { return folder != null && File.Exists(Path.Combine(folder, "transcript.json")); }
            catch (Exception) { return false; }
        }

        /// <summary>הפרויקט הנבחר כעת, או null.</summary>
        private string SelectedNow()
        {
            try
            {
                // A blank value and a throwing host callback both mean no project.
                string id = _opt.SelectedProject?.Invoke();
                return string.IsNullOrWhiteSpace(id) ? null : id.Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private HomeView SelectProject(string projectId)
        {
            // Blank ids do nothing. The returned home view shows whatever the host now reports as
            // selected.
            if (!string.IsNullOrWhiteSpace(projectId))
            {
                try { _opt.SelectProject?.Invoke(projectId); }
                catch (Exception ex) { VsLog.Exception("MeetingsShell.SelectProject", ex); }
            }
            return HomeOf();
        }

        /// <summary>בחירת תיקיית פרויקט ופתיחתה.</summary>
        private void AddProjectVerb(string id)
        {
            try
            {
                // Both host hooks are needed; HomeOf's CanAddProject uses the same test.
                if (_opt.PickProjectFolder == null || _opt.OpenProject == null)
                {
                    Fail(id, "failed", L.T("solrivel.shell.project.add.failed"), null);
                    return;
                }

                // A null or blank pick means the user cancelled.
                string picked = (_opt.PickProjectFolder() ?? "").Trim();
                if (picked.Length == 0)
                {
                    Ok(id, new Dictionary<string, object> { ["cancelled"] = true });
                    return;
                }
                // Folders that IsTooBroad rejects are refused before the host is asked to open
                // them.
                if (Pane.PaneProjectFolder.IsTooBroad(picked))
                {
                    Fail(id, "tooBroad", L.T("solrivel.shell.project.add.tooBroad"), null);
                    return;
                }

                if (_opt.OpenProject(picked))
                {
                    Ok(id, HomeOf());
                    return;
                }
                Fail(id, "failed", L.T("solrivel.shell.project.add.failed"), null);
            }
            catch (Exception ex)
            {
                VsLog.Exception("MeetingsShell.AddProject", ex);
                Fail(id, "failed", L.T("solrivel.shell.project.add.failed"), null);
            }
        }

        /// <summary>סריקת תיקיית הפרויקט הנבחר, ברקע.</summary>
        private void ScanVerb(string id)
        {
            // The folder is looked up on the calling thread. An unknown project or a failed lookup
            // gives an empty folder, which is passed to the scan as is.
            string project = SelectedNow() ?? "";
            string folder = "";
            try
            {
                var all = _opt.Projects?.Invoke();
                folder = all?.FirstOrDefault(x => x.Id == project)?.Folder ?? "";
            }
            catch (Exception ex)
            {
                VsLog.Exception("MeetingsShell.Projects", ex);
            }
            // The scan runs in the background, and the reply is sent when it finishes.
            Run(() =>
            {
                var result = _scan.Read(folder);
                Ok(id, ScanViewOf(project, result));
                return Task.CompletedTask;
            });
        }

        private static ProjectScanView ScanViewOf(string project, ProjectScanResult r)
        {
            // Reading is reported only for a reachable folder, and Searchable needs at least one
            // read file.
            var view = new ProjectScanView
            {
                Project = project,
                Reachable = r.Reachable,
                Reading = r.Reachable && r.Reading > 0,
                Searchable = r.Read > 0,
            };
            // An unreachable folder gets only the status text; counts and lists stay empty.
            if (!r.Reachable)
            {
                view.Status = L.T("solrivel.shell.project.scan.unreachable");
                return view;
            }

            // Status lines: the file count always, then read, reading and unread counts only when
            // above zero, joined by newlines.
            var lines = new List<string> { r.Files == 0 ? L.T("solrivel.shell.project.scan.files.none")
                : CountLine(r.Files, "solrivel.shell.project.scan.files.one", "solrivel.shell.project.scan.files.many") };
            if (r.Read > 0) lines.Add(CountLine(r.Read, "solrivel.shell.project.scan.read.one", "solrivel.shell.project.scan.read.many"));
            if (r.Reading > 0) lines.Add(CountLine(r.Reading, "solrivel.shell.project.scan.reading.one", "solrivel.shell.project.scan.reading.many"));
            if (r.Unread > 0) lines.Add(CountLine(r.Unread, "solrivel.shell.project.scan.unread.one", "solrivel.shell.project.scan.unread.many"));
            view.Status = string.Join("\n", lines);
            // Consultants and types are copied one to one into view rows.
            view.Consultants = r.Consultants.Select(c => new ScanCountView { Name = c.Name, Count = c.Count }).ToList();
            view.Types = r.Types.Select(c => new ScanCountView { Name = c.Name, Count = c.Count }).ToList();
            view.Current = r.Current.Select(ScanFileOf).ToList();
            // החדשים ביותר, בלי אלה שכבר מופיעים ברשימה הנוכחית
            view.Newest = r.Newest.Where(n => !r.Current.Any(c => c.Name == n.Name && c.Folder == n.Folder))
                .Select(ScanFileOf).ToList();
            return view;
        }

        private static string CountLine(int n, string one, string many)
        {
            // Exactly one uses the singular text; any other count, zero included, replaces {0} in
            // the plural text.
            if (n == 1) return L.T(one);
            return L.T(many).Replace("{0}", n.ToString(CultureInfo.InvariantCulture));
        }

        private static ScanFileView ScanFileOf(ScanFile f)
        {
            // Dates must be yyyy-MM-dd and are shown as dd.MM.yyyy; anything else gives an empty
            // date. Version text appears only for more than one version.
            return new ScanFileView
            {
                Name = f.Name,
                Folder = f.Folder,
                Date = DateTime.TryParseExact(f.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime d) ? d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : "",
                Versions = f.Versions > 1
                    ? L.T("solrivel.shell.project.scan.versions").Replace("{0}", f.Versions.ToString(CultureInfo.InvariantCulture))
                    : "",
            };
        }

        /// <summary>המארח מודיע שהפרויקט הנבחר השתנה.</summary>
        public void ProjectChanged() { PostEvent("meetings.home", HomeOf()); }

        public HomeView HomeOf()
        {
            // Speech counts as ready when an engine exists or the local model is in any state but
            // Unavailable; a Missing model can still be downloaded.
            var v = new HomeView
            {
                SpeechReady = _engines.CreateSpeech() != null
                    || _engines.LocalModel != LocalModelState.Unavailable,
            };
            string project = SelectedNow();
            v.Project = project ?? "";

            // Same condition AddProjectVerb checks before opening the folder picker.
            v.CanAddProject = _opt.PickProjectFolder != null && _opt.OpenProject != null;

            // Errors from the project list are logged and leave it empty.
            try { v.Projects.AddRange(_opt.Projects?.Invoke() ?? new List<ProjectChoice>()); }
            catch (Exception ex) { VsLog.Exception("MeetingsShell.Projects", ex); }

            List<IndexEntry> all;
            try { all = _store.List(); }
            catch (Exception) { all = new List<IndexEntry>(); }
            // Index entries of the selected project, newest first, at most 30.
            var shown = all.Where(e => MeetingTools.OfProject(e, project))
                .OrderByDescending(e => e.StartUtc).Take(30).ToList();

            Dictionary<string, Job> jobs;
            Dictionary<string, Pending> pend;
            HashSet<string> failedIds;
            // The dictionaries are copied so store reads below run without the lock. The Job
            // objects are shared, not copied.
            lock (_gate)
            {
                jobs = _jobs.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
                pend = _pending.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
                failedIds = new HashSet<string>(_fail.Keys, StringComparer.Ordinal);
            }

            // עבודות שעדיין אינן באינדקס
            foreach (var kv in jobs)
            {
                // Jobs already in the shown list are skipped, and so are jobs for meetings indexed
                // under another project.
                if (shown.Any(e => e.Id == kv.Key)) continue;
                var indexed = all.FirstOrDefault(e => e.Id == kv.Key);
                if (indexed != null && !MeetingTools.OfProject(indexed, project)) continue;
                pend.TryGetValue(kv.Key, out Pending pd);
                // A job missing from the index is hidden only when its pending project differs
                // from the selected one. With no project selected, or no pending project, it is
                // listed.
                if (indexed == null && project != null && !string.IsNullOrEmpty(pd?.Project) && pd.Project != project) continue;
                // Rows for meetings not yet indexed show the current date and time.
                v.Recent.Add(new MeetingRow
                {
                    Id = kv.Key,
                    Title = TitleOf(pd?.Title),
                    Date = DateOf(_now()), Time = TimeOf(_now()),
                    Status = "processing",
                    StatusText = L.T(kv.Value.Stage),
                });
            }
            foreach (IndexEntry e in shown)
            {
                var row = new MeetingRow
                {
                    Id = e.Id, Title = TitleOf(e.Title),
                    Date = DateOf(e.StartUtc), Time = TimeOf(e.StartUtc),
                    Duration = e.DurationSec > 0 ? SummaryDocument.Clock(e.DurationSec) : "",
                };
                // A running job wins. Without a transcript file the row is failed if a failure is
                // recorded, otherwise waiting; with a transcript it has no status.
                if (jobs.TryGetValue(e.Id, out Job j))
                {
                    row.Status = "processing"; row.StatusText = L.T(j.Stage);
                }
                else if (!HasTranscriptFile(e.Id))
                {
                    bool failed = failedIds.Contains(e.Id);
                    row.Status = failed ? "failed" : "waiting";
                    row.StatusText = L.T(failed ? "solrivel.shell.status.failed" : "solrivel.shell.status.waiting");
                }
                v.Recent.Add(row);
            }

            // משימות מהסיכומים של הישיבות האחרונות
            foreach (IndexEntry e in shown.Take(8))
            {
                // Collects up to 12 tasks from the 8 newest shown meetings, in meeting order.
                if (v.Tasks.Count >= 12) break;
                WorkspaceResult<MeetingSummary> summary;
                // Summaries that throw or fail to load are skipped.
                try { summary = _store.LoadSummary(e.Id); }
                catch (Exception) { continue; }
                if (!summary.Ok) continue;
                foreach (SummaryLine line in summary.Value.Lines.Where(x => x.Kind == SummaryKind.Task))
                {
                    if (v.Tasks.Count >= 12) break;
                    v.Tasks.Add(new TaskRow
                    {
                        MeetingId = e.Id, MeetingTitle = TitleOf(e.Title),
                        Text = line.Text, Owner = line.Owner, Due = line.Due,
                    });
                }
            }
            return v;
        }

        public MeetingView MeetingOf(string id)
        {
            var v = new MeetingView { Id = id ?? "" };
            // Invalid ids return at once with the not-found note and Found false.
            if (!MeetingStore.IsValidId(id)) { v.Note = L.T("solrivel.shell.meeting.notFound"); return v; }

            Job job; Pending pend; TermCorrectionResult terms; string fail; string sumNote;
            lock (_gate)
            {
                _jobs.TryGetValue(id, out job);
                // The job is copied so its fields cannot change while the view is built.
                if (job != null) job = new Job { Stage = job.Stage, Percent = job.Percent, Part = job.Part, PartCount = job.PartCount };
                _pending.TryGetValue(id, out pend);
                _terms.TryGetValue(id, out terms);
                _fail.TryGetValue(id, out fail);
                _summaryNote.TryGetValue(id, out sumNote);
            }

            WorkspaceResult<MeetingMeta> meta = _store.Load(id);
            // A meeting that is importing or exporting may lack metadata yet still be shown from
            // its job and pending title.
            if (!meta.Ok && job == null) { v.Note = L.T("solrivel.shell.meeting.notFound"); return v; }

            v.Found = true;
            if (meta.Ok)
            {
                MeetingMeta m = meta.Value;
                v.Title = TitleOf(m.Title);
                v.Date = DateOf(m.StartUtc); v.Time = TimeOf(m.StartUtc);
                v.Duration = m.DurationSec > 0 ? SummaryDocument.Clock(m.DurationSec) : "";
            }
            else
            {
                v.Title = TitleOf(pend?.Title);
                v.Date = DateOf(_now()); v.Time = TimeOf(_now());
            }
            // Transcript and summary are loaded only when metadata exists.
            WorkspaceResult<Transcript> transcript = meta.Ok ? _store.LoadTranscript(id)
                : WorkspaceResult<Transcript>.Fail(WorkspaceState.NotFound);
            if (transcript.Ok)
            {
                Transcript t = transcript.Value;
                v.HasTranscript = true;
                v.Draft = t.IsDraft;
                int? last = null;
                bool first = true;
                var candidates = terms == null ? new List<TermSuggestion>() : terms.Suggestions.ToList();
                for (int i = 0; i < t.Segments.Count; i++)
                {
                    TranscriptSegment seg = t.Segments[i];
                    var line = new TranscriptLineView
                    {
                        Index = i, Text = seg.Text,
                        Time = t.HasTimestamps && seg.HasTime ? SummaryDocument.Clock(seg.StartSec) : "",
                    };
                    // שם הדובר רק כשהוא מתחלף
                    if (seg.Speaker != null && (first || seg.Speaker != last))
                        line.Speaker = string.Format(CultureInfo.InvariantCulture,
                            L.T("meetings.speaker.default"), seg.Speaker.Value);
                    last = seg.Speaker; first = false;
                    // Each suggestion attaches to the segment its SegmentIndex names.
                    foreach (TermSuggestion s in candidates.Where(x => x.SegmentIndex == i))
                    {
                        line.Suggestions.Add(new SuggestionView
                        {
                            Id = s.Id, Original = s.Original, Proposed = s.Proposed, Caution = s.Caution,
                            State = s.State == SuggestionState.Accepted ? "accepted"
                                  : s.State == SuggestionState.Dismissed ? "dismissed" : "pending",
                        });
                    }
                    v.Lines.Add(line);
                }
                if (terms != null)
                {
                    // AcceptAllCount counts pending suggestions that carry no caution flag.
                    int clean = candidates.Count(x => x.State == SuggestionState.Pending && !x.Caution);
                    v.Terms = new TermsView
                    {
                        Has = true, Pending = terms.PendingCount, Accepted = terms.AcceptedCount, AcceptAllCount = clean,
                        Count = string.Format(CultureInfo.InvariantCulture, L.T("solrivel.shell.terms.count"),
                            terms.PendingCount, terms.AcceptedCount),
                    };
                }
            }

            WorkspaceResult<MeetingSummary> summary = meta.Ok ? _store.LoadSummary(id)
                : WorkspaceResult<MeetingSummary>.Fail(WorkspaceState.NotFound);
            // Only a written summary is shown in full. Otherwise only the note appears, and a
            // meeting with a transcript, no job and no note says there is no summary.
            if (summary.Ok && summary.Value.State == SummaryState.Written)
            {
                MeetingSummary s = summary.Value;
                SummaryView sv = new SummaryView { Has = true, TopLine = s.TopLine, Note = sumNote ?? "" };
                foreach (SummaryLine line in s.Lines)
                {
                    var lv = new SummaryLineView
                    {
                        Text = line.Text, Owner = line.Owner, Due = line.Due,
                        Times = line.AnchorSeconds.Select(a => SummaryDocument.Clock(a)).ToList(),
                    };
                    // Lines that are neither decisions nor tasks are shown as points.
                    switch (line.Kind)
                    {
                        case SummaryKind.Decision: sv.Decisions.Add(lv); break;
                        case SummaryKind.Task: sv.Tasks.Add(lv); break;
                        default: sv.Points.Add(lv); break;
                    }
                }
                if (s.Dropped.Count > 0)
                    sv.Dropped = string.Format(CultureInfo.InvariantCulture, L.T("meetings.doc.footer.dropped"), s.Dropped.Count);
                if (!s.AnchorsChecked) sv.Unchecked = L.T("meetings.summary.state.anchors-not-checked");
                sv.Provenance = L.T("meetings.doc.footer.written-no-label");
                sv.Check = L.T("meetings.doc.footer.check");
                v.Summary = sv;
            }
            else
            {
                v.Summary = new SummaryView { Note = sumNote ?? (v.HasTranscript && job == null ? L.T("solrivel.shell.meeting.summary.none") : "") };
            }

            if (job != null)
            {
                v.Status = "processing"; v.StatusText = L.T(job.Stage);
                // A percentage is shown only while transcribing; import, export, summary and apply
                // stages show none.
                v.Percent = job.Stage == "solrivel.shell.status.transcribe" ? job.Percent : -1;
                if (job.PartCount > 1)
                    v.Part = string.Format(CultureInfo.InvariantCulture, L.T("solrivel.shell.meeting.part"), job.Part, job.PartCount);
            }
            else if (!v.HasTranscript)
            {
                // Retry is offered only while the media is still present.
                bool canRetry = meta.Ok && meta.Value.MediaState == MediaState.Present;
                bool mediaPurged = meta.Ok && meta.Value.MediaState == MediaState.Purged;
                v.Status = fail != null ? "failed" : "waiting";
                v.StatusText = L.T(fail != null ? "solrivel.shell.status.failed" : "solrivel.shell.status.waiting");
                v.Note = fail ?? (mediaPurged ? L.T("meetings.workspace.media.purged") : L.T("solrivel.shell.meeting.waiting"));
                v.CanRetry = canRetry;
                v.RetryLabel = L.T(fail != null ? "solrivel.shell.meeting.retry" : "solrivel.shell.meeting.transcribe");
            }
            return v;
        }

        // ======================================================================
        // הגדרות מנוע הדיבור
        // ======================================================================

        private SettingsView SettingsOf(string message)
        {
            SpeechSettings s = _settings.Load();
            var v = new SettingsView
            {
                Provider = s.Provider, Endpoint = s.Endpoint, Language = s.Language,
                Model = s.Model, ApiVersion = s.ApiVersion,
                HasKey = _settings.HasKey, Glossary = _settings.GlossaryText(),
                Message = message,
                WizardName = SafeWizardName(),
                LocalCredit = SafeLocalCredit(),
            };
            // The first option is "none" with an empty id; SaveSettings treats an empty or unknown
            // provider as clearing the service.
            v.Providers.Add(new ProviderOption { Id = "", Label = L.T("solrivel.shell.settings.provider.none") });
            foreach (string id in SpeechSettings.ProviderIds)
                v.Providers.Add(new ProviderOption { Id = id, Label = SpeechSettings.NameOf(id) });
            return v;
        }

        /// <summary>שורת הקרדיט של המודל המקומי, או ריק.</summary>
        private string SafeLocalCredit()
        {
            try
            {
                // An empty credit name gives an empty line, and exceptions do too.
                string name = _engines.LocalModelCredit ?? "";
                return name.Length == 0 ? "" : string.Format(CultureInfo.CurrentCulture, L.T("solrivel.shell.settings.local.credit"), name);
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// האם השירות השתנה — ספק אחר, או מארח/פורט אחר בכתובת. שינוי
        /// כזה מחייב להזין מפתח מחדש.
        /// </summary>
        private static bool ServiceChanged(SpeechSettings old, SpeechSettings now)
        {
            // A different provider always counts as a new service.
            if (!string.Equals(old.Provider, now.Provider, StringComparison.Ordinal)) return true;
            // An endpoint that differs only in path keeps the stored key; a different host or port
            // needs a new one.
            return !string.Equals(HostOf(old.Endpoint), HostOf(now.Endpoint), StringComparison.OrdinalIgnoreCase);
        }

        private static string HostOf(string url)
        {
            // Absolute URLs reduce to host:port, with the scheme's default port when none is
            // given; other text is compared trimmed.
            return Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out Uri u)
                ? u.Host + ":" + u.Port : (url ?? "").Trim();
        }

        private string SafeWizardName()
        {
            try { return _engines.WizardServiceName ?? ""; }
            catch (Exception) { return ""; }
        }

        private void SaveSettings(string id, Payload p)
        {
            // The wizard provider is checked in the background and answered separately.
            if (p.Provider == "wizard")
            {
                SaveWizard(id, p);
                return;
            }
            var s = new SpeechSettings
            {
                Provider = SpeechSettings.IsProvider(p.Provider) ? p.Provider : "",
                Endpoint = (p.Endpoint ?? "").Trim(),
                Language = (p.Language ?? "").Trim(),
                Model = (p.Model ?? "").Trim(),
                ApiVersion = (p.ApiVersion ?? "").Trim(),
            };
            string error = null;
            // An empty provider skips the endpoint and key checks and is simply saved.
            bool clearLast = s.Provider.Length == 0;
            if (!clearLast)
            {
                // Checks in order: an HTTPS endpoint, a key either new or already stored, and no
                // stored key reused after a service change.
                if (!SpeechSettings.IsHttpsUrl(s.Endpoint)) error = "solrivel.shell.settings.error.endpoint";
                else if (string.IsNullOrWhiteSpace(p.Key) && !_settings.HasKey) error = "solrivel.shell.settings.error.key";
                // מפתח שמור לא עובר לשירות אחר
                else if (string.IsNullOrWhiteSpace(p.Key) && ServiceChanged(_settings.Load(), s))
                    error = "solrivel.shell.settings.error.newKey";
                // A blank language defaults to the provider's Hebrew tag.
                if (s.Language.Length == 0) s.Language = SpeechSettings.HebrewTagOf(s.Provider);
            }
            if (error == null)
            {
                // Settings are saved first; if that fails, the glossary is not saved.
                if (!_settings.Save(s, p.Key) || !_settings.SaveGlossary(p.Glossary))
                    error = "solrivel.shell.settings.error.save";
            }
            if (error != null)
            {
                // Errors carry the current stored settings view as data.
                Fail(id, "invalid", L.T(error), SettingsOf(""));
                return;
            }
            Ok(id, SettingsOf(L.T("solrivel.shell.settings.saved")));
            // Home is refreshed because speech readiness may have changed.
            PostEvent("meetings.home", HomeOf());
        }

        /// <summary>
        /// שמירת שירות הדיבור של האשף: בודקים ברקע שהוא זמין ושומרים
        /// את שם הפריסה שהחזיר כמודל.
        /// </summary>
        private void SaveWizard(string id, Payload p)
        {
            // The glossary text is read before the background task starts.
            string glossary = p.Glossary ?? "";
            Run(async () =>
            {
                string deployment = null;
                // The probe returns a deployment name, or null when the service is unavailable; an
                // exception is treated the same as null.
                try { deployment = await _engines.ProbeWizardSpeechAsync(CancellationToken.None).ConfigureAwait(false); }
                catch (Exception) { deployment = null; }
                if (deployment == null) { Fail(id, "invalid", L.T("solrivel.shell.settings.error.wizard"), SettingsOf("")); return; }
                // No endpoint or key is stored for the wizard, and the probed deployment name is
                // stored as the model.
                var s = new SpeechSettings
                {
                    Provider = "wizard",
                    Language = SpeechSettings.HebrewTagOf("azure-openai"),
                    Model = deployment,
                };
                if (!_settings.Save(s, null) || !_settings.SaveGlossary(glossary)) { Fail(id, "invalid", L.T("solrivel.shell.settings.error.save"), SettingsOf("")); return; }
                // Success replies with settings that carry the saved message, then refreshes home.
                Ok(id, SettingsOf(L.T("solrivel.shell.settings.saved")));
                PostEvent("meetings.home", HomeOf());
            });
        }
    }
}
