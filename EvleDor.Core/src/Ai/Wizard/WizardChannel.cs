/*
 * Connects a page's JSON messages to a WizardMachine. Handle parses an envelope, rejects unknown
 * verbs, takes the verb's argument from the payload (storing draft fields on the machine first for
 * some verbs) and sends the verb to the machine. When that task ends, Complete posts a reply
 * carrying the same id and may then ask the host to act: finish, open a key page, copy the admin
 * message or show a picker. Separately, every ViewChanged event is posted as a "wizard.view" event
 * until Dispose. Exceptions from the post and host callbacks are swallowed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Json;
using EvleDor.Core.Infra;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Config;

namespace EvleDor.Core.Ai.Wizard
{
    public sealed class WizardChannel : IDisposable
    {
        public const string ViewEvent = "wizard.view";
        private readonly WizardMachine _machine;
        private readonly Action<string> _post;
        private readonly Action<string> _hostVerb;
        private readonly Action<string, string> _hostAction;
        /// <summary>
        /// Checked by OnView so that views raised after Dispose are not posted.
        /// </summary>
        private volatile bool _disposed;
        public WizardChannel(WizardMachine machine, Action<string> post, Action<string> hostVerb = null)
            : this(machine, post, hostVerb, null) { }

        public WizardChannel(WizardMachine machine, Action<string> post, Action<string> hostVerb, Action<string, string> hostAction)
        {
            _machine = machine;
            _post = post;
            _hostVerb = hostVerb;
            _hostAction = hostAction;
            _machine.ViewChanged += OnView;
        }
        public void Dispose()
        {
            _disposed = true;
            _machine.ViewChanged -= OnView;
        }
        private void OnView(WizardView v)
        {
            if (_disposed) return;
            SafePost(MiniJson.Serialize(new EventMsg { Event = ViewEvent, Data = v.ForPage() }));
        }
        private void SafePost(string json)
        {
            try { _post(json); }
            catch (Exception) { }
        }
        /// <summary>
        /// An unparseable envelope or empty verb returns silently with no reply. An unknown verb
        /// gets a failed reply with code "unknownVerb" and never reaches the machine.
        /// </summary>
        public void Handle(string json)
        {
            string id, verb, value, payload;
            try { MiniJson.ParseEnvelope(json, out id, out verb, out payload); }
            catch (Exception) { return; }
            if (string.IsNullOrEmpty(verb)) return;
            try
            {
                if (!WizardVerbs.All.Contains(verb))
                {
                    SafePost(Failed(id, "unknownVerb", "solrivel.wizard.error.unknownAction"));
                    return;
                }
                // Verbs absent from the switch send "". If deserializing the payload or storing
                // drafts throws, the verb is still sent, with "".
                string data = "";
                try
                {
                    Payload p = MiniJson.Deserialize<Payload>(payload) ?? new Payload();
                    switch (verb)
                    {
                        case "wizard.pasteKey": data = p.Key; break;
                        case "wizard.chooseEngine":
                        case "wizard.openKeyPage": data = p.Engine; break;
                        case "wizard.azureEndpoint":
                        case "wizard.azureDeployment": data = p.Value; break;
                        case "wizard.chooseModel":
                        case "wizard.manualModel": data = p.Id; break;
                        case "wizard.foldersLater":
                        case "wizard.saveFolders":
                        case "wizard.saveProject":
                        case "wizard.pickFolder":
                        case "wizard.back":
                            // Drafts are stored on the machine before Send runs; foldersLater
                            // passes null for the office field, and only pickFolder forwards Which
                            // as its value.
                            _machine.ProjectDrafts(p.Name, p.Project, p.Team, verb == "wizard.foldersLater" ? null : p.Office);
                            data = verb == "wizard.pickFolder" ? p.Which : "";
                            break;
                        case "wizard.editProject":
                        case "wizard.keepProject":
                        case "wizard.removeProject":
                        case "wizard.confirmRemove":
                        case "wizard.addProject":
                            _machine.ProjectDrafts(null, null, null, p.Office);
                            data = p.Id;
                            break;
                        case "wizard.linkPick":
                        case "wizard.linkExisting":
                        case "wizard.linkConfirm":
                            // linkExisting skips LinkDrafts and sends the project as its value;
                            // linkPick and linkConfirm store the drafts and send "".
                            if (verb != "wizard.linkExisting") _machine.LinkDrafts(p.Project ?? "", p.Name ?? "");
                            data = verb == "wizard.linkExisting" ? (p.Project ?? "") : "";
                            break;
                    }
                }
                catch (Exception) { data = ""; }
                value = data;
                // The continuation runs on the thread pool, so the reply and any host action may
                // run on a thread other than the caller's.
                _machine.Send(verb, data, CancellationToken.None)
                    .ContinueWith(t => Complete(id, verb, value, t), TaskScheduler.Default);
            }
            catch (Exception) { SafePost(Failed(id, "failed", "solrivel.wizard.fail.internal.body")); }
        }
        /// <summary>
        /// Attaches the machine's current view carrying the error message; if building that view
        /// throws, the reply's Data is null.
        /// </summary>
        private string Failed(string id, string code, string messageKey)
        {
            string message = L.T(messageKey);
            WizardView transition = null;
            try { transition = _machine.View.WithError(message).ForPage(); }
            catch (Exception) { }
            return MiniJson.Serialize(new Reply
            {
                Id = id, Ok = false, Data = transition, Code = code, Message = message
            });
        }

        /// <summary>
        /// A faulted or cancelled send posts the generic failure. Otherwise the reply with the new
        /// view goes out before any host action, and Host swallows that action's exceptions.
        /// </summary>
        private void Complete(string id, string verb, string value, Task<WizardView> t)
        {
            if (t.IsFaulted || t.IsCanceled)
            {
                AggregateException _fault = t.Exception;
                SafePost(Failed(id, "failed", "solrivel.wizard.fail.internal.body"));
                return;
            }
            var view = t.Result.ForPage();
            SafePost(MiniJson.Serialize(new Reply { Id = id, Ok = true, Data = view }));
            if (verb == "wizard.finish")
            {
                // finish is passed to the verb-only callback and then to the action callback with
                // an empty value.
                if (_hostVerb != null) { try { _hostVerb(verb); } catch (Exception) { } }
                Host(verb);
                return;
            }
            if (verb == "wizard.openKeyPage")
            {
                string url = EngineKeyPages.UrlFor(value);
                if (url != null) Host(verb, url);   // catalog URL from the engine, never the client
                return;
            }
            if (verb == "wizard.copyAdminMessage")
            {
                string text = _machine.AdminMessage;
                if (text.Length > 0) Host(verb, text);   // the managed message the wizard composed
                return;
            }
            // The picker is requested only for "project" or "office" and only when the resulting
            // view is the folders stage and not busy; any other case gets just the reply.
            if (verb == "wizard.pickFolder" && (value == "project" || value == "office") &&
                t.Result.Stage == "folders" && !t.Result.Busy)
            {
                Host(verb, value);
                return;
            }
            // Same rule for linkPick: the host is asked only when the new view is the link_model
            // stage and idle.
            if (verb == "wizard.linkPick" && t.Result.Stage == "link_model" && !t.Result.Busy)
            {
                Host(verb, "link");
            }
        }

        private void Host(string verb, string value = "")
        {
            if (_hostAction == null) return;
            try { _hostAction(verb, value); }
            catch (Exception) { } // the reply already went out; never mask it
        }

        /// <summary>
        /// Key, Engine, Id, Value and Which start as ""; Project, Office, Team and Name start as
        /// null.
        /// </summary>
        private sealed class Payload
        {
            public string Key { get; set; } = "";     public string Engine { get; set; } = "";
            public string Id { get; set; } = "";       public string Value { get; set; } = "";
            public string Project { get; set; }       public string Office { get; set; }
            public string Team { get; set; }          public string Name { get; set; }
            public string Which { get; set; } = "";
        }

        private sealed class Reply
        {
            public string Id { get; set; } = "";     public bool Ok { get; set; }
            public object Data { get; set; }
            public string Code { get; set; }          public string Message { get; set; }
        }

        private sealed class EventMsg
        {
            public string Event { get; set; } = "";  public object Data { get; set; }
        }
    }
}
