/*
 * Turns JSON requests from a chat pane into replies and events for a host application. Handle
 * parses each request envelope, validates it and answers at once with an ok flag or an error code.
 * The real work goes onto a serial task chain, so chat turns, card clicks, setup windows and
 * memory refreshes run one after another. An agent is built lazily from the host's engine settings
 * and the project memory, and each turn runs under a token that "stop" can cancel. The turn's
 * results become messages and cards in a CardRegistry, and card clicks then pass through license
 * checks, plan refreshes and executors. A busy counter and state snapshots keep the front end in
 * step, and Dispose stops all posting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Agent;
using EvleDor.Core.Ai.Agent.Revit;
using EvleDor.Core.Ai.Cards;
using EvleDor.Core.Ai.Catalog;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Index;
using EvleDor.Core.Ai.Memory;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Ai.Wizard;
using EvleDor.Core.Contracts;
using EvleDor.Core.Json;
using EvleDor.Core.Infra;
using EvleDor.Core.Infra.Strings;

namespace EvleDor.Core.Ai.Pane
{
    /// <summary>
    /// Holds mutable conversation, engine, memory and card state that is changed mostly from queued
    /// work; only _tail and _turnCts are guarded by _lock, and the busy count uses Interlocked.
    /// </summary>
    public sealed class PaneController : IDisposable
    {
        /// <summary>
        /// Accepted values of the "agentsMd" verb's action (or decision) field; any other string is
        /// answered with bad_payload before anything is queued.
        /// </summary>
        public const string AgentsMdShow = "show";
        public const string AgentsMdAccept = "accept";
        public const string AgentsMdReject = "reject";

        /// <summary>
        /// Every string key starting with this prefix is copied into the labels of each state
        /// snapshot by PanelLabels.
        /// </summary>
        public const string PanelLabelPrefix = "solrivel.panel.";

        /// <summary>
        /// ErrorMessageHe appends the reply code to this prefix to find a message; codes with no
        /// such string fall back to the bad_payload message.
        /// </summary>
        internal const string PanelErrorPrefix = "solrivel.panel.err.";

        /// <summary>
        /// Each ScanMemory reports recorded links back here: the count of links whose Status is
        /// exactly "broken_hebrew" replaces _linkFindings and a fresh state is posted. After
        /// disposal the callback does nothing, so a late scan cannot post.
        /// </summary>
        private ScanMemory NewScans()
        {
            return new ScanMemory(null)
            {
                Recorded = links =>
                {
                    if (_disposed) return;
                    _linkFindings = links.Count(l => string.Equals(l.Status, "broken_hebrew", StringComparison.Ordinal));
                    PostState();
                }
            };
        }

        /// <summary>
        /// Uses default PaneOptions, so catalog, budget, executors and memory opener all fall back
        /// to their defaults.
        /// </summary>
        public PaneController(IPaneHost host, Action<string> post)
            : this(host, post, new PaneOptions())
        {
        }

        /// <summary>
        /// host and post are required and throw ArgumentNullException when null, while null options
        /// become defaults. _catalog and _budget must be assigned before CardGate is built, because
        /// the gate receives their values. _registry is already set by its field initializer, and
        /// the conversation id and scans are passed as lambdas so the gate sees later replacements.
        /// </summary>
        public PaneController(IPaneHost host, Action<string> post, PaneOptions options)
        {
            _host = host ?? throw new ArgumentNullException("host");
            _post = post ?? throw new ArgumentNullException("post");
            _options = options ?? new PaneOptions();
            _scans = NewScans();
            _catalog = _options.Catalog ?? ToolCatalog.Default;
            // The default budget is file-backed. Failures while creating its file are swallowed so
            // the pane still opens, and any later problem shows up as RecordStop or
            // RecordDismissed failing.
            _budget = _options.Budget ?? new RecoBudget(StoragePaths.RecoFile, host.Clock ?? new SystemClock());
            if (_budget is RecoBudget budget) { try { budget.EnsureCreated(); } catch (Exception) { } }
            _executors = _options.Executors ?? ActionExecutors.Default;
            // The same fallback clock is used for project memory; a host with no clock gets a
            // SystemClock.
            var clock = host.Clock ?? new SystemClock();
            _openMemory = _options.OpenMemory ?? DefaultMemoryOpener(host, clock);
            // Format "N" gives 32 hex digits with no dashes; the start time drives the 24-hour
            // rotation in RotateConversation.
            _conversationId = Guid.NewGuid().ToString("N");
            _conversationStart = Now();
            // The gate posts its own card changes as "cardUpdate" events, so it does not need this
            // controller's registry logic to update the pane.
            _gate = new CardGate(host, _catalog, _budget, _registry, _executors,
                () => _conversationId, () => _scans,
                _options.LicenseTimeout, dto => PostEvent("cardUpdate", dto));
            // The reporter asks IndexStatusSource for a fresh source each time, treats the pane as
            // busy while _inProgress is above zero, and posts progress lines plus a done flag as
            // "indexStatus" events.
            _indexStatus = new IndexStatusReporter(IndexStatusSource,
                (lines, done) => PostEvent("indexStatus",
                    new Dictionary<string, object> { ["lines"] = lines, ["done"] = done }),
                () => Volatile.Read(ref _inProgress) > 0,
                (t, ct) => System.Threading.Tasks.Task.Delay(t, ct),
                _options.IndexStatusInterval);
        }

        /// <summary>
        /// Captures _memory once, so a source built now keeps reading that memory even if
        /// RefreshMemory swaps it later. A custom source from options receives the captured memory
        /// and the advance flag.
        /// </summary>
        private IndexStatusReporter.StatusSource IndexStatusSource()
        {
            var current = _memory;
            var custom = _options.IndexStatus;
            return custom != null
                ? (advance => custom(current, advance))
                : IndexStatusReporter.DefaultSource(current);
        }

        /// <summary>
        /// The returned opener maps a model folder to project memory. A folder that resolves to no
        /// project (an empty string) yields null, and RefreshMemory then treats the memory as
        /// absent.
        /// </summary>
        internal static Func<string, IProjectMemory> DefaultMemoryOpener(IPaneHost host, IClock clock)
        {
            return folder =>
            {
                string project = ResolveProject(host, folder);
                return project.Length == 0 ? null : ProjectMemory.Open(project, clock, UserName());
            };
        }

        /// <summary>
        /// A null or empty folder gives "". On the "desktop" surface the folder is the project as
        /// it stands. Elsewhere PaneProjectFolder resolves it with the model key and path, which
        /// are null when the host lacks IPaneModelIdentity or its getters throw. A throwing Surface
        /// getter counts as "pane".
        /// </summary>
        internal static string ResolveProject(IPaneHost host, string modelFolder)
        {
            string folder = modelFolder ?? "";
            if (folder.Length == 0) return "";
            string surface = SafeGet(() => host.Surface, "pane");
            if (surface == "desktop") return folder;
            IPaneModelIdentity identity = host as IPaneModelIdentity;
            return PaneProjectFolder.Resolve(folder,
                SafeGet(() => identity?.ModelKey, (string)null),
                SafeGet(() => identity?.ModelPath, (string)null));
        }

        /// <summary>
        /// Reads the host folder on every call, so tools built with this method as a callback see
        /// model switches without being rebuilt.
        /// </summary>
        private string CurrentProjectFolder()
        {
            return ResolveProject(_host, SafeGet(() => _host.ModelFolder, (string)null));
        }

        /// <summary>
        /// True when the host has a model folder that does not resolve to a project; PostTurn then
        /// passes assistant text through PaneProjectFolder.WithLinkNotice.
        /// </summary>
        private bool NeedsLinkNotice()
        {
            return !string.IsNullOrEmpty(SafeGet(() => _host.ModelFolder, (string)null)) && CurrentProjectFolder().Length == 0;
        }

        internal string ConversationId { get { return _conversationId; } }
        internal CardRegistry Registry { get { return _registry; } }

        /// <summary>
        /// Public entry for raw request text. Every exception is swallowed, so a request that fails
        /// part way may get no reply at all.
        /// </summary>
        public void Handle(string json)
        {
            try { HandleCore(json); } catch (Exception) { }
        }

        /// <summary>
        /// Each verb checks its input and calls Reply before queuing work, so the client gets its
        /// answer even while a long turn holds the queue. Replies are only sent when the envelope
        /// carries an id.
        /// </summary>
        private void HandleCore(string json)
        {
            if (_disposed) return;
            string id, verb, payload;
            Dictionary<string, object> data;
            try
            {
                // When the payload trims to exactly "{}", fields are read from the whole message
                // instead. That is why openIssueReport and openTool also accept the id, verb and
                // payload keys in their checks.
                MiniJson.ParseEnvelope(json ?? "", out id, out verb, out payload);
                data = payload.Trim() == "{}" ? SafeDict(json ?? "") : SafeDict(payload);
            }
            catch (Exception) { return; }
            // A payload that fails to deserialize becomes an empty dictionary, so Str returns ""
            // for every field and the checks below reject it.
            data = data ?? new Dictionary<string, object>();
            switch (verb)
            {
                // The state is both returned in the reply and broadcast as an event. The memory
                // refresh is queued, and a second state is posted only when the memory's
                // reachability changed.
                case "getState":
                    PaneStateDto state = BuildState();
                    Reply(id, true, state);
                    PostEvent("state", state);
                    _indexStatus.Kick(advance: true);
                    Enqueue(() =>
                    {
                        if (RefreshMemory()) PostState();
                        return Task.FromResult(0);
                    });
                    return;
                case "chat":
                    // Whitespace-only text trims to empty and is refused with bad_payload; nothing
                    // is saved or queued.
                    string text = Str(data, "text").Trim();
                    if (text.Length == 0) { Reply(id, false, null, "bad_payload"); return; }
                    Reply(id, true, null);
                    Enqueue((() => DoChat(text)));
                    return;
                // Cancellation happens here and is not queued, because a queued item would wait
                // behind the very turn it should stop. The "stopped" message is posted even when
                // no turn is running.
                case "stop":
                    Reply(id, true, null);
                    CancelTurn();
                    PostMessage("system", L.T("solrivel.cards.pane.stopped"));
                    return;
                case "continue":
                    Reply(id, true, null);
                    Enqueue((DoContinue));
                    return;
                case "resetChat":
                    Reply(id, true, null);
                    Enqueue((DoReset));
                    return;
                case "cardAction":
                    HandleCardAction(id, Str(data, "cardId"), Str(data, "buttonId"));
                    return;
                // Both verbs open engine setup, passing the last setup reason when the host
                // supports one.
                case "connectEngine":
                case "openApp":
                    Reply(id, true, null);
                    Enqueue((DoOpenSetup));
                    return;
                case "openSettings":
                    // Refused with "busy" while a turn, a run or an approval is open; see
                    // IsBusyForSettings.
                    if (IsBusyForSettings()) { Reply(id, false, null, "busy"); return; }
                    Reply(id, true, null);
                    Enqueue(DoOpenSettings);
                    return;
                case "openIssueReport":
                    // This verb takes no fields of its own; any extra key makes the whole request
                    // bad_payload.
                    foreach (string key in data.Keys)
                        if (key != "id" && key != "verb" && key != "payload")
                        {
                            Reply(id, false, null, "bad_payload");
                            return;
                        }

                    if (!CanOpenHere("issue_report"))
                    {
                        Reply(id, false, null, "not_available");
                        return;
                    }

                    Reply(id, true, null);
                    Enqueue(() =>
                    {
                        OpenOffered("issue_report");
                        return Task.FromResult(0);
                    });
                    return;
                case "openTool":
                    foreach (string key in data.Keys)
                        if (key != "id" && key != "verb" && key != "payload" && key != "openId")
                        {
                            Reply(id, false, null, "bad_payload");
                            return;
                        }

                    string openId = Str(data, "openId");
                    // An openId is accepted only if it is known and equals the offer currently
                    // pending, compared ordinally. OfferToolOpen sets that offer, and the next
                    // chat or OpenOffered clears it, so a stale or forged id is refused.
                    if (!ToolOpenIds.IsKnown(openId)
                        || !string.Equals(Volatile.Read(ref _openOfferPending), openId, StringComparison.Ordinal))
                    {
                        Reply(id, false, null, "bad_payload");
                        return;
                    }

                    // Even a pending offer is refused as not_available if this host cannot open
                    // the tool at the moment of the request.
                    if (!CanOpenHere(openId))
                    {
                        Reply(id, false, null, "not_available");
                        return;
                    }

                    Reply(id, true, null);
                    Enqueue(() =>
                    {
                        OpenOffered(openId);
                        return Task.FromResult(0);
                    });
                    return;
                case "agentsMd":
                    // "action" takes precedence; "decision" is read only when action is missing or
                    // not a string.
                    string choice = Str(data, "action");
                    if (choice.Length == 0) choice = Str(data, "decision");
                    if (choice != AgentsMdShow && choice != AgentsMdAccept && choice != AgentsMdReject)
                    { Reply(id, false, null, "bad_payload"); return; }
                    Reply(id, true, null);
                    Enqueue(() => DoAgentsMd(choice));
                    return;
                default:
                    Reply(id, false, null, "unknown_verb");
                    return;
            }
        }

        /// <summary>
        /// Called by the host when its context changes. A negative linkFindings leaves the current
        /// count unchanged. The queued refresh resets errors and the one-time engine notices, so
        /// the next state is built from fresh engine and memory data.
        /// </summary>
        public void HostChanged(int linkFindings = -1)
        {
            try
            {
                if (_disposed) return;
                if (linkFindings >= 0) _linkFindings = linkFindings;
                Enqueue(() =>
                {
                    string theme = ThemeOf(_host.Theme);
                    // The first call only records the theme; a "theme" event is sent only on later
                    // calls where the normalized theme actually differs.
                    if (_lastTheme.Length > 0 && theme != _lastTheme)
                        PostEvent("theme", new Dictionary<string, object> { ["theme"] = theme });
                    _lastTheme = theme;
                    RefreshEngine();
                    RefreshMemory();
                    _providerError = "";
                    _setupReason = "";
                    _askedNeedsEngine = false;
                    _engineFailureShown = false;
                    PostState();
                    return Task.FromResult(0);
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// _disposed is set first so that Post, SafeRun, the scan callback and queued items all
        /// stop before the turn is cancelled and cards are cleared.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _indexStatus.Dispose();
            CancelTurn();
            _registry.Clear();
        }

        /// <summary>
        /// Loops because more work may be enqueued while the current tail is awaited. It returns
        /// only when the tail it awaited is still the latest one.
        /// </summary>
        internal async Task WhenIdle()
        {
            while (true)
            {
                Task t;
                lock (_lock) t = _tail;
                await t.ConfigureAwait(false);
                lock (_lock) { if (ReferenceEquals(t, _tail)) break; }
            }
        }

        /// <summary>
        /// Order matters: rotate the conversation id before saving, so the user message lands under
        /// the id that the replies will use.
        /// </summary>
        private async Task DoChat(string text)
        {
            RotateConversation();
            _hasMessages = true;
            // The return value is ignored here; memory is refreshed so saving and the agent use
            // the current model's project.
            RefreshMemory();
            SaveConversation("user", text);
            _askedNeedsEngine = false;
            _engineFailureShown = false;
            // Any chat message consumes a pending tool offer. Only a yes or no answer acts on it,
            // and any other text simply drops the offer.
            string offer = _openOfferPending;
            _openOfferPending = null;
            if (offer != null && ToolOpenOffer.IsYes(text))
            {
                OpenOffered(offer);
                return;
            }

            if (offer != null && ToolOpenOffer.IsNo(text))
            {
                PostMessage("system", L.T("solrivel.issue.declined"));
                return;
            }

            // A pending navigator choice answers the message directly, with no engine involved.
            string pickReply = _nav?.ChoiceReply(text);
            if (pickReply != null)
            {
                PostMessage("system", pickReply);
                PostState();
                return;
            }

            // Cleared so OfferToolOpen never picks a tool from a turn that belongs to an earlier
            // message.
            _lastTurn = null;
            // Stop phrases go to the agent when one can be built. If the turn is missing or
            // failed, or it did not run the reco_dismiss tool, the stop is recorded locally
            // through DoStopPhrase; with no engine it is recorded at once.
            if (RecoPhrases.IsStop(text))
            {
                string noEngine;
                if (!EnsureAgent(out noEngine))
                {
                    DoStopPhrase(text);
                    return;
                }

                ShowAgentsMdNoticeOnce();
                await RunTurn(ct => _agent.Send(text, ct), text, turn =>
                    {
                        if (turn == null || !turn.Ok || !turn.ToolsRun.Contains("reco_dismiss"))
                            DoStopPhrase(text);
                    })
                    .ConfigureAwait(false);
                return;
            }
            // The reply text receives a days value of 14.
            if (RecoPhrases.IsWhy(text))
            {
                PostMessage("system", CardText.Plain("solrivel.cards.why.reply",
                    ("days", 14.ToString(CultureInfo.InvariantCulture))));
                PostState();
                return;
            }

            string reason;
            if (!EnsureAgent(out reason))
            {
                // With no engine, a sign-in problem skips the code-only shortcut so the state can
                // show sign-in instead. Otherwise the project navigator may answer the question
                // without a model.
                string shortcut = SignInProblem(_providerError) ? null : CodeOnlyAnswer(text);
                if (shortcut != null)
                {
                    PostMessage("system", shortcut);
                    PostState();
                    return;
                }

                SayEngineNeeded(reason);
                return;
            }

            ShowAgentsMdNoticeOnce();
            // A tool offer is considered only after a normal agent turn, not after stop phrases or
            // shortcut answers.
            await RunTurn(ct => _agent.Send(text, ct), text).ConfigureAwait(false);
            OfferToolOpen(text);
        }

        /// <summary>
        /// During a sign-in problem neither the message nor the flag is set, because the state
        /// already reports the provider error. A non-empty failure is posted as a message; an empty
        /// one only marks that an engine is needed.
        /// </summary>
        private void SayEngineNeeded(string failure)
        {
            if (!SignInProblem(_providerError))
            {
                if (failure.Length > 0) { _engineFailureShown = true; PostMessage("system", failure); }
                else _askedNeedsEngine = true;
            }
            PostState();
        }

        /// <summary>
        /// Needs both memory and a memory folder. The navigator is created lazily here and cached
        /// in _nav until RefreshMemory clears it, and any exception yields null so DoChat falls
        /// back to SayEngineNeeded.
        /// </summary>
        private string CodeOnlyAnswer(string text)
        {
            try
            {
                var memory = _memory;
                if (memory == null || string.IsNullOrEmpty(_memoryFolder)) return null;
                if (_nav == null) _nav = Navigator.For(memory, _memoryFolder);
                return _nav.CodeOnlyReply(text);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Tries the catalog name first, then a capability name key, and finally the raw openId
        /// when neither exists.
        /// </summary>
        private string OpenName(string openId)
        {
            ToolCatalogEntry entry = _catalog.Find(openId);
            if (entry != null) return entry.NameHe;
            string key = PluginCapabilities.NameKey(openId);
            return key.Length <= 0 ? openId : L.T(key);
        }

        /// <summary>
        /// issue_report needs either host interface and office needs IToolOpenHost. Catalog tools
        /// need IToolOpenHost when their availability is Plugin, or a product URL when it is
        /// External; any other availability, or an unknown entry, returns false.
        /// </summary>
        private bool CanOpenHere(string openId)
        {
            if (_disposed || !ToolOpenIds.IsKnown(openId)) return false;
            switch (openId)
            {
                case "issue_report":
                    return (_host is IToolOpenHost) || (_host is IIssueReportHost);
                case "office":
                    return _host is IToolOpenHost;
            }

            ToolCatalogEntry entry = _catalog.Find(openId);
            if (entry == null) return false;
            return entry.Availability == ToolAvailability.Plugin
                ? _host is IToolOpenHost
                : entry.Availability == ToolAvailability.External && !string.IsNullOrEmpty(entry.ProductUrl);
        }

        /// <summary>
        /// ToolOpenTrigger picks at most one openable tool from the last turn and the user text.
        /// The turn is then forgotten, and the chosen id becomes the only one the openTool verb or
        /// a yes answer will accept.
        /// </summary>
        private void OfferToolOpen(string userText)
        {
            if (_disposed) return;
            string offerId = ToolOpenTrigger.Pick(_lastTurn, userText, _catalog, CanOpenHere);
            _lastTurn = null;
            if (offerId == null) return;
            string name = OpenName(offerId);
            _openOfferPending = offerId;
            PostEvent("toolOpenOffer", new Dictionary<string, object>
            {
                ["kind"] = "toolOpenOffer",
                ["openId"] = offerId,
                ["link"] = name,
                ["question"] = string.Format(CultureInfo.InvariantCulture,
                    L.T("solrivel.toolopen.question"), name),
                ["yes"] = L.T("solrivel.issue.option.yes"),
                ["no"] = L.T("solrivel.issue.option.no"),
            });
        }

        /// <summary>
        /// Clears the offer before opening, so a second click or a later yes cannot open the tool
        /// again. Any exception from the host is reported as the unavailable message.
        /// </summary>
        private void OpenOffered(string openId)
        {
            _openOfferPending = null;
            string name = OpenName(openId);
            Result<Unit> done;
            try { done = OpenById(openId); }
            catch (Exception) { done = Result<Unit>.Failure("pane.toolopen"); }
            PostMessage("system", string.Format(CultureInfo.InvariantCulture,
                L.T(done.Ok ? "solrivel.toolopen.opened" : "solrivel.toolopen.unavailable"), name));
        }

        /// <summary>
        /// CanOpenHere is checked again because host capabilities can change between the offer and
        /// the click. External tools open their product URL and count as success at once; the final
        /// cast holds because CanOpenHere only allows the remaining ids on an IToolOpenHost.
        /// </summary>
        private Result<Unit> OpenById(string openId)
        {
            if (!CanOpenHere(openId)) return Result<Unit>.Failure("pane.toolopen");
            if (openId == "issue_report")
            {
                var host = _host as IToolOpenHost;
                return host != null
                    ? host.OpenTool(openId)
                    : ((IIssueReportHost)_host).OpenIssueReport();
            }

            ToolCatalogEntry entry = _catalog.Find(openId);
            if (entry != null && entry.Availability == ToolAvailability.External)
            {
                _host.OpenUrl(entry.ProductUrl);
                return Result<Unit>.Success(Unit.Value);
            }

            return ((IToolOpenHost)_host).OpenTool(openId);
        }

        /// <summary>
        /// Resets the one-time engine notices so a failed build is reported again; the turn passes
        /// empty user text because no new message was typed.
        /// </summary>
        private async Task DoContinue()
        {
            _askedNeedsEngine = false;
            _engineFailureShown = false;
            string reason;
            if (!EnsureAgent(out reason))
            {
                SayEngineNeeded(reason);
                return;
            }

            await RunTurn(ct => _agent.Continue(ct), "").ConfigureAwait(false);
        }

        /// <summary>
        /// Runs one agent call under a fresh cancellation source that CancelTurn and Run can reach
        /// through _turnCts. The after callback runs even when the turn was cancelled or threw, and
        /// EndBusy always follows it, so the busy count stays balanced.
        /// </summary>
        private async Task RunTurn(Func<CancellationToken, System.Threading.Tasks.Task<AgentTurn>> run,
                                   string userText,
                                   Action<AgentTurn> after = null)
        {
            var cts = new CancellationTokenSource();
            lock (_lock) _turnCts = cts;
            BeginBusy();
            AgentTurn turn = null;
            try
            {
                try
                {
                    turn = await run(cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { turn = null; }
                finally
                {
                    // The source is cleared only if it is still the current one, since Run may
                    // have replaced _turnCts with a linked source.
                    lock (_lock)
                        if (ReferenceEquals(_turnCts, cts)) _turnCts = null;
                    cts.Dispose();
                }
                if (turn != null) PostTurn(turn, userText);
            }
            finally
            {
                try { after?.Invoke(turn); }
                finally { EndBusy(); }
            }
        }

        /// <summary>
        /// Posts the turn's cards and code messages first, then any pending approval card, then
        /// either the error handling or the visible reply. _lastTurn is kept for OfferToolOpen.
        /// </summary>
        private void PostTurn(AgentTurn turn, string userText)
        {
            _lastTurn = turn;
            foreach (CardDto dto in turn.Cards) PostEvent("card", dto);

            // When the reply will be replaced by a catalog list, the guard line is skipped so it
            // does not appear beside the list.
            bool intro = turn.Ok && !turn.StepCapReached && turn.Pending == null
                         && CatalogNamed(turn, userText).Count > 0;
            foreach (string line in turn.CodeMessagesHe)
                if (!(intro && turn.GuardLineHe.Length > 0 && line == turn.GuardLineHe))
                    PostMessage("system", line);

            _stepCap = turn.StepCapReached;
            if (turn.Pending != null)
            {
                // A pending approval becomes a decision card, a recording card, or a generic agent
                // approval, in that order of preference. Its PendingId routes later clicks to
                // ClickAgentApproval.
                CardRecord holder = DecisionCard(turn.Pending) ?? RecordingCard(turn.Pending);
                if (holder == null)
                {
                    CardDto dto = CardBuilder.AgentApproval(_registry.NextId(), turn.Pending.SummaryHe,
                                                            turn.Pending.SourceFile);
                    holder = new CardRecord { Dto = dto, Trigger = "action_tool", PendingId = turn.Pending.Id };
                }
                _registry.Register(holder);
                PostEvent("card", holder.Dto);
            }
            if (!turn.Ok)
            {
                string code = turn.ErrorCode ?? "";
                _setupReason = SetupReasonOf(code);
                // These provider codes are kept in _providerError so the state shows a setup
                // problem; any other failure clears it and shows the turn's own text instead.
                if (code == "provider.auth" || code == "provider.quota"
                    || code == "provider.no_balance" || code == "provider.network"
                    || code == "provider.model_gone")
                    _providerError = code;
                else
                {
                    _providerError = "";
                    if (!string.IsNullOrEmpty(turn.Text)) PostMessage("system", turn.Text);
                }
                return;
            }

            _providerError = "";
            _setupReason = "";
            // A turn that hit the step cap shows its text as a system message and skips the
            // catalog and filtering steps.
            if (turn.StepCapReached)
            {
                PostMessage("system", turn.Text);
                return;
            }

            // Tools the user mentioned or the agent asked about are allowed names, so
            // PaidNameFilter leaves them in the reply.
            var entries = new HashSet<string>(
                ToolNames.MentionedIn(userText, _catalog).Select(t => t.Id),
                StringComparer.Ordinal);
            foreach (string id in turn.AskedToolIds) entries.Add(id);
            bool voiceOk = !string.IsNullOrEmpty(turn.Text);
            var named = CatalogNamed(turn, userText);
            // A catalog answer replaces the reply, both in the pane and in the agent's history. If
            // the agent produced no text, the list is noted as an outcome instead.
            if (named.Count > 0)
            {
                string list = string.Join("\n", named.Select(ToolNeeds.CatalogLine));
                PostMessage("system", list);
                SaveConversation("assistant", list);
                if (voiceOk) _agent?.ReplaceLastReply(list);
                else _agent?.NoteOutcome(list);
                return;
            }

            var shown = PaidNameFilter.Strip(turn.Text, _catalog, entries, userText);
            // If filtering removed names and left only whitespace, a fixed "cannot do" reply takes
            // its place, so the agent's history does not keep the stripped names.
            if (shown.Removed > 0 && string.IsNullOrWhiteSpace(shown.Text))
            {
                string fallback = L.T("solrivel.cards.tools.cannotDo");
                PostMessage("system", fallback);
                SaveConversation("assistant", fallback);
                _agent?.ReplaceLastReply(fallback);
                return;
            }

            if (!string.IsNullOrWhiteSpace(shown.Text))
            {
                string posted = NeedsLinkNotice()
                    ? PaneProjectFolder.WithLinkNotice(shown.Text, "")
                    : shown.Text;
                // The limited-mode notice travels with the message as its notice field, not as
                // part of the text.
                PostMessage("assistant", posted,
                    _engine != null && _engine.Mode == EngineMode.Limited ? L.T("solrivel.cards.pane.limitedNotice") : "");
                SaveConversation("assistant", posted);
            }
        }

        /// <summary>
        /// Returns tools named in the reply (or in the dropped text when the reply is empty) that
        /// the user also named or the agent asked about. For example, if the user names A and the
        /// reply names A and B, only A is returned.
        /// </summary>
        private List<ToolCatalogEntry> CatalogNamed(AgentTurn turn, string userText)
        {
            var asked = new HashSet<string>(
                ToolNames.MentionedIn(userText, _catalog).Select(t => t.Id), StringComparer.Ordinal);
            foreach (string id in turn.AskedToolIds) asked.Add(id);
            return ToolNames.MentionedIn(!string.IsNullOrEmpty(turn.Text) ? turn.Text : turn.DroppedText, _catalog)
                .Where(t => asked.Contains(t.Id)).ToList();
        }

        /// <summary>
        /// Picks the tools to stop: those named in the text, else the last recommended tool, else
        /// every Paid tool. Each one is recorded and logged as dismissed. With exactly one tool
        /// named or remembered, the reply names it; with none or several, the general reply is
        /// used; if any record failed, a "not saved" message is shown instead.
        /// </summary>
        private void DoStopPhrase(string text)
        {
            var named = ToolNames.MentionedIn(text, _catalog).Select(t => t.Id).ToList();
            if (named.Count == 0)
            {
                string noteId = _registry.LastRecoToolId();
                if (noteId.Length > 0) named.Add(noteId);
            }
            bool broadAll = named.Count == 0;
            if (broadAll)
                named = _catalog.All.Where(t => t.Availability == ToolAvailability.Paid).Select(t => t.Id).ToList();

            bool all = true;
            foreach (string id in named)
            {
                if (!RecoBudget.RecordStop(_budget, id)) all = false;
                _gate.Telemetry(id, _gate.ReadLicense(id), "dismissed", "direct_question");
            }

            ToolCatalogEntry one = named.Count == 1 && !broadAll ? _catalog.Find(named[0]) : null;
            PostMessage("system", !all ? L.T("solrivel.cards.stop.notSaved")
                                   : one != null ? CardText.Plain("solrivel.cards.stop.reply", ("tool", one.NameHe))
                                                 : L.T("solrivel.cards.stop.replyAll"));
            _agent?.NoteOutcome(L.T("solrivel.cards.model.stopped"));
            PostState();
        }

        /// <summary>
        /// Drops the agent, cards, scans and errors and starts a new conversation id. Project
        /// memory and the engine are kept, and the next chat rebuilds the agent through
        /// EnsureAgent.
        /// </summary>
        private Task DoReset()
        {
            CancelTurn();
            _agent = null;
            _registry.Clear();
            _scans = NewScans();
            _conversationId = Guid.NewGuid().ToString("N");
            _conversationStart = Now();
            _stepCap = false;
            _providerError = "";
            _setupReason = "";
            _hasMessages = false;
            _askedNeedsEngine = false;
            _engineFailureShown = false;
            PostState();
            return Task.FromResult(0);
        }

        /// <summary>
        /// After 24 hours from the start, the next chat gets a new id. For example, a conversation
        /// started at 09:00 and continued at 09:05 the next day is saved under a new id.
        /// </summary>
        private void RotateConversation()
        {
            if (Now() - _conversationStart >= TimeSpan.FromHours(24))
            {
                _conversationId = Guid.NewGuid().ToString("N");
                _conversationStart = Now();
            }
        }

        /// <summary>
        /// A missing Engines store or a throwing Load both count as no engine.
        /// </summary>
        private EngineConfig LoadEngine()
        {
            try { return _host.Engines?.Load(); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Always reloads the settings. An existing agent is dropped when no engine is saved. It
        /// keeps its provider when engine, model, deployment, endpoint and mode all match the
        /// previous settings; otherwise it gets a new provider, and is dropped if the new one
        /// cannot be made.
        /// </summary>
        private void RefreshEngine()
        {
            EngineConfig prev = _engine;
            _engine = LoadEngine();
            _engineLoaded = true;
            if (_agent == null) return;
            if (_engine == null || _engine.Mode == EngineMode.NotSaved)
            {
                _agent = null;
                return;
            }

            if (prev != null && prev.Engine == _engine.Engine && prev.ModelId == _engine.ModelId
                && prev.Deployment == _engine.Deployment && prev.Endpoint == _engine.Endpoint
                && prev.Mode == _engine.Mode) return;
            try
            {
                Result<IToolChatProvider> made = _host.Engines.CreateProvider();
                if (made.Ok && made.Value != null) _agent.ReplaceProvider(made.Value);
                else _agent = null;
            }
            catch (Exception) { _agent = null; }
        }

        /// <summary>
        /// Loads the engine only on first use; later values come from RefreshEngine or EnsureAgent.
        /// </summary>
        private bool NoEngine()
        {
            if (!_engineLoaded) { _engine = LoadEngine(); _engineLoaded = true; }
            return _engine == null || _engine.Mode == EngineMode.NotSaved;
        }

        private static bool SignInProblem(string code)
        {
            return code == "engine.needs_signin" || code == "engine.signin_unavailable";
        }

        /// <summary>
        /// Builds the agent only when none exists. Sign-in errors set _providerError and return an
        /// empty failure, while other provider failures clear the engine and return the provider's
        /// message. On success the tool list is assembled in a fixed order and the guidance from
        /// the project's agents file is applied.
        /// </summary>
        private bool EnsureAgent(out string failure)
        {
            failure = "";
            if (_agent != null) return true;
            _engine = LoadEngine();
            _engineLoaded = true;
            if (_engine == null || _engine.Mode == EngineMode.NotSaved) return false;
            Result<IToolChatProvider> made;
            try { made = _host.Engines.CreateProvider(); }
            catch (Exception) { _engine = null; return false; }
            if (!made.Ok || made.Value == null)
            {
                string code = made.ErrorCode ?? "";
                if (code == "engine.needs_signin" || code == "engine.signin_unavailable")
                { _providerError = code; return false; }
                _engine = null;
                failure = made.UserMessageHe ?? "";
                return false;
            }

            // CurrentProjectFolder is passed both as a value and as a callback, so some tools can
            // follow model switches after this build.
            var tools = SolrivelTools.PaneTools(_host.Revit, CurrentProjectFolder(), _scans, () =>
                  SafeGet(() => _host.ModelFolder, (string)null), _catalog,
                  _host.License, CurrentProjectFolder);
            if (_host.Revit is DesktopRevitTools composite)
            {
                // Offline model tools are added only when the desktop composite reports its
                // offline part as available.
                if (composite.Composite.Offline?.Available ?? false)
                    tools.AddRange(OfflineModelTools.For(composite.Composite, CurrentProjectFolder));
            }
            IProjectMemory memory = _memory;
            if (memory != null) tools.Add(SolrivelTools.FindDecisionsTool(memory));
            Navigator nav = null;
            if (memory != null)
            {
                // A navigator that cannot be built is treated as absent, and plain document search
                // is offered instead.
                try { nav = Navigator.For(memory, _memoryFolder); }
                catch (Exception) { nav = null; }
                if (nav != null)
                {
                    _nav = nav;
                    try
                    {
                        // A separate drawing provider is used when the engine store can make one;
                        // otherwise the page reader shares the chat provider. Any failure here
                        // leaves the navigator without a page reader.
                        IToolChatProvider drawing = null;
                        var store = _host.Engines as EngineStore;
                        if (store != null)
                        {
                            Result<IToolChatProvider> made2 = store.CreateDrawingProvider();
                            if (made2.Ok && made2.Value != null)
                            {
                                drawing = made2.Value;
                                nav.DrawingModelSet = true;
                            }
                        }
                        nav.PageReader = Index.Ocr.PageReading.Reader(drawing ?? made.Value, 90);
                    }
                    catch (Exception) { nav.PageReader = null; }
                    // Navigator.Prefer is applied to the tools gathered so far, before the
                    // navigator's own tools are appended.
                    Navigator.Prefer(tools);
                    tools.AddRange(nav.Tools());
                }
                else
                {
                    tools.Add(SolrivelTools.SearchDocumentsTool(memory));
                }
            }
            // The recorder is rebuilt for every new agent. It reads the user's text so far through
            // the current agent, so it follows agent replacements.
            _decisions = null;
            if (memory != null)
            {
                _decisions = new DecisionRecorder(memory, () => _agent?.UserTextSoFar() ?? "", _scans.Seen);
                tools.Add(_decisions.Tool);
            }
            // Meeting tools look up the recorder, meetings root and project id through lambdas
            // each time. When the host lacks these interfaces, or a getter throws, the values are
            // null, and the root falls back to the default.
            _meetings = new MeetingTools(() => SafeGet(() => (_host as IMeetingRecorderHost)?.Recorder,
                                                       (IMeetingRecorder)null));
            tools.Add(_meetings.StartTool);
            tools.Add(MeetingTools.ListTool(
                () => SafeGet(() => (_host as IMeetingRecorderHost)?.MeetingsRoot, (string)null)
                      ?? MeetingTools.DefaultMeetingsRoot(),
                () => SafeGet(() => (_host as IMeetingProjectHost)?.MeetingsProjectId, (string)null)));
            if (_options.ExtraTools != null)
                tools.AddRange(_options.ExtraTools);
            // In limited mode, write tools are kept only when they carry an ActionId; read tools
            // are always kept.
            if (_engine.Mode == EngineMode.Limited)
                tools = tools.Where(t => !t.IsWrite || !string.IsNullOrEmpty(t.ActionId)).ToList();
            _agent = new SolrivelAgent(made.Value, tools, _gate, _scans.Seen);
            _agent.SetSurface(SafeGet(() => _host.Surface, (string)null));
            _agent.Connection = () => RevitConnectionText.StateOf(SafeGet(() => _host.Revit, (IRevitTools)null));
            nav?.Attach(_agent);
            // Code names list the host app name (or "") followed by every catalog tool name.
            _agent.CodeNames = () => new[] { SafeGet(() => (_host as IHostAppNameHost)?.HostAppName, (string)null) ?? "" }
                                     .Concat(_catalog.All.Select(t => t.NameHe));
            _agent.SetGuidance(AcceptedGuidance());
            // Reset so that the first turn with this new agent shows the agents file note once.
            _agentsMdNoticeShown = false;
            return true;
        }

        /// <summary>
        /// Maps provider error codes to the setup reason passed to IEngineSetupReasonHost. Quota
        /// and no-balance share "quota", and unknown codes give "".
        /// </summary>
        public static string SetupReasonOf(string code)
        {
            switch (code)
            {
                case "provider.auth": return "key_rejected";
                case "provider.quota":
                case "provider.no_balance": return "quota";
                case "provider.model_gone": return "model_gone";
                default: return "";
            }
        }

        /// <summary>
        /// Idle only when nothing is busy and no card is running or loading. Any exception counts
        /// as not idle.
        /// </summary>
        public bool IsTurnIdle
        {
            get
            {
                try
                {
                    if (Volatile.Read(ref _inProgress) > 0) return false;
                    foreach (CardRecord r in _registry.All())
                    {
                        string st = r.Dto.State;
                        if (st == "running" || st == "loading") return false;
                    }
                    return true;
                }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// Stricter than IsTurnIdle: a pending agent approval, a card waiting for Revit, or an
        /// approval or decision card still in "ready" also blocks settings.
        /// </summary>
        private bool IsBusyForSettings()
        {
            if (Volatile.Read(ref _inProgress) > 0) return true;
            if (_agent != null && _agent.HasPending) return true;
            foreach (CardRecord r in _registry.All())
            {
                string st = r.Dto.State;
                if (st == "running" || st == "waiting_revit" || st == "loading") return true;
                if (r.Dto.Kind == "approval" || r.Dto.Kind == "decision")
                    if (st == "ready") return true;
            }
            return false;
        }

        /// <summary>
        /// A failure, including a thrown exception, is remembered in _openSetupFailed so the next
        /// state can report it.
        /// </summary>
        private Task DoOpenSettings()
        {
            Result<Unit> opened;
            try { opened = _host.OpenEngineSetup(); }
            catch (Exception) { opened = Result<Unit>.Failure("pane.openSetup"); }
            _openSetupFailed = !opened.Ok;
            PostState();
            return Task.FromResult(0);
        }

        /// <summary>
        /// The last setup reason is passed only when the host supports reasons and the reason is
        /// non-empty.
        /// </summary>
        private Task DoOpenSetup()
        {
            Result<Unit> opened;
            try
            {
                var reasoned = _host as IEngineSetupReasonHost;
                opened = reasoned != null && _setupReason.Length > 0
                    ? reasoned.OpenEngineSetup(_setupReason)
                    : _host.OpenEngineSetup();
            }
            catch (Exception) { opened = Result<Unit>.Failure("pane.openSetup"); }
            _openSetupFailed = !opened.Ok;
            PostState();
            return Task.FromResult(0);
        }

        /// <summary>
        /// Runs synchronously inside Handle. Only cancelling a card that waits for Revit happens
        /// inline; every other click must first claim the card and is then queued.
        /// </summary>
        private void HandleCardAction(string id, string cardId, string buttonId)
        {
            if (cardId.Length == 0 || buttonId.Length == 0)
            {
                Reply(id, false, null, "bad_payload");
                return;
            }

            CardRecord existing = _registry.Find(cardId);
            // Cancel on a card waiting for Revit bypasses the claim, because the card is already
            // claimed by its run; it cancels that run's token directly. It requires an enabled
            // cancel button.
            if (existing != null && existing.Dto.State == "waiting_revit" && buttonId == "cancel"
                && existing.Dto.Buttons.Any(b => b.Id == "cancel" && !b.Disabled))
            {
                Reply(id, true, null);
                try { existing.RunCts?.Cancel(); } catch (Exception) { }
                return;
            }

            // A null claim is answered card_inactive, and nothing is queued.
            CardRecord rec = _registry.TryClaim(cardId, buttonId);
            if (rec == null)
            {
                Reply(id, false, null, "card_inactive");
                return;
            }

            Reply(id, true, null);
            // For gate cards, the loading or running look is posted at once, before the queued
            // work starts, so the user sees the click register.
            if (rec.PendingId.Length == 0)
            {
                if (rec.Dto.Kind == "action" && (buttonId == "run" || buttonId == "try"))
                    PostEvent("cardUpdate", CardBuilder.Loading(rec.Dto));
                else if (rec.Dto.Kind == "approval" && buttonId == "approve")
                    PostEvent("cardUpdate", CardBuilder.Running(rec.Dto));
            }
            Enqueue(() => DoClickGuarded(rec, buttonId));
        }

        /// <summary>
        /// An exception turns the card into a failure unless the controller was disposed meanwhile.
        /// </summary>
        private async Task DoClickGuarded(CardRecord rec, string buttonId)
        {
            try { await DoClick(rec, buttonId).ConfigureAwait(false); }
            catch (Exception) when (!_disposed) { FailClick(rec); }
        }

        private static bool IsFinalState(string state)
        {
            return state == "done" || state == "failed" || state == "superseded" || state == "collapsed";
        }

        /// <summary>
        /// A card already in a final state is only released and has its busy count closed;
        /// otherwise it is rebuilt as failed, falling back to the license read at build time. Both
        /// paths end with the internal error message and a new state.
        /// </summary>
        internal void FailClick(CardRecord rec)
        {
            if (IsFinalState(rec.Dto.State))
            {
                try { _registry.Update(rec, rec.Dto); } catch (Exception) { }
                EndRunBusy(rec);
                PostMessage("system", L.T("solrivel.cards.pane.internalError"));
                PostState();
                return;
            }

            try
            {
                LicenseState license;
                try { license = _gate.ReadLicense(rec.Dto.ToolId); }
                catch (Exception) { license = rec.LicAtBuild; }
                CardDto failed = CardBuilder.Failed(rec.Dto, null, "", license);
                _registry.Update(rec, failed);
                PostEvent("cardUpdate", failed);
            }
            catch (Exception) { try { _registry.Update(rec, rec.Dto); } catch (Exception) { } }
            EndRunBusy(rec);
            PostMessage("system", L.T("solrivel.cards.pane.internalError"));
            PostState();
        }

        /// <summary>
        /// BusyOpen ensures that the BeginBusy made by Run is matched by exactly one EndBusy,
        /// whichever path ends the run.
        /// </summary>
        private void EndRunBusy(CardRecord rec)
        {
            if (!rec.BusyOpen) return;
            rec.BusyOpen = false;
            EndBusy();
        }

        /// <summary>
        /// Agent approvals go to ClickAgentApproval; the other cards route by kind and button. Any
        /// combination not matched just releases the card, after a "why" message when that button
        /// was pressed.
        /// </summary>
        private async Task DoClick(CardRecord rec, string buttonId)
        {
            if (rec.PendingId.Length > 0)
            {
                await ClickAgentApproval(rec, buttonId).ConfigureAwait(false);
                return;
            }

            ToolCatalogEntry tool = _catalog.Find(rec.Dto.ToolId);
            // Action and approval cards need their catalog tool; sales and check-result cards can
            // proceed without one.
            if (tool == null && (rec.Dto.Kind == "action" || rec.Dto.Kind == "approval"))
            {
                FailClick(rec);
                return;
            }

            switch (rec.Dto.Kind)
            {
                case "action" when buttonId == "run" || buttonId == "try":
                    await ClickRun(rec, tool, buttonId).ConfigureAwait(false);
                    return;
                case "approval" when buttonId == "approve":
                    await ClickApprove(rec, tool).ConfigureAwait(false);
                    return;
                case "approval" when buttonId == "cancel":
                    _gate.Supersede(rec, "solrivel.cards.card.cancelled");
                    _agent?.NoteOutcome(L.T("solrivel.cards.model.cancelled"));
                    return;
                // Buy and product buttons open a page only when a link exists, but the click is
                // logged and the card released either way.
                case "sales" when buttonId == "buy":
                    {
                        string link = _catalog.PurchaseUrlFor(rec.Dto.ToolId, "solrivel");
                        if (link.Length > 0) SafeHost(() => _host.OpenUrl(link));
                        _gate.Telemetry(rec.Dto.ToolId, rec.LicAtBuild, "clicked_buy", rec.Trigger);
                        Release(rec);
                        return;
                    }
                case "sales" when buttonId == "product":
                    {
                        string page = tool?.ProductUrl ?? "";
                        if (page.Length > 0) SafeHost(() => _host.OpenUrl(page));
                        _gate.Telemetry(rec.Dto.ToolId, rec.LicAtBuild, "clicked_buy", rec.Trigger);
                        Release(rec);
                        return;
                    }
                case "sales" when buttonId == "forward":
                    SafeHost(() => _host.CopyToClipboard(rec.Dto.CopyText));
                    _gate.Telemetry(rec.Dto.ToolId, rec.LicAtBuild, "clicked_forward", rec.Trigger);
                    PostMessage("system", L.T("solrivel.cards.forward.copied"));
                    Release(rec);
                    return;
                case "sales" when buttonId == "not_now":
                    // The value returned by RecordDismissed is passed into the collapsed card. The
                    // card is not released; the collapsed version replaces it.
                    bool broken = RecoBudget.RecordDismissed(_budget, rec.Dto.ToolId);
                    _gate.Telemetry(rec.Dto.ToolId, rec.LicAtBuild, "dismissed", rec.Trigger);
                    {
                        CardDto collapsed = CardBuilder.Collapsed(rec.Dto, tool, broken);
                        _registry.Update(rec, collapsed);
                        PostEvent("cardUpdate", collapsed);
                        return;
                    }
                case "check_result" when buttonId == "copy":
                    SafeHost(() => _host.CopyToClipboard(rec.Dto.CopyText));
                    Release(rec);
                    return;
            }

            if (buttonId == "why") PostMessage("system", CardText.Plain("solrivel.cards.why.reply",
                ("days", 14.ToString(CultureInfo.InvariantCulture))));
            Release(rec);
        }

        /// <summary>
        /// Shows loading, then rereads the license. Licensed and Trial refresh the plan within the
        /// scan timeout. A failed scan or nothing to fix ends in a not-run card; otherwise desktop
        /// runs in place and other surfaces get a fresh approval card.
        /// </summary>
        private async Task ClickRun(CardRecord rec, ToolCatalogEntry tool, string buttonId)
        {
            _gate.Telemetry(tool.Id, rec.LicAtBuild, buttonId == "try" ? "clicked_trial" : "clicked_run", rec.Trigger);
            CardDto loading = CardBuilder.Loading(rec.Dto);
            _registry.Update(rec, loading, busy: true);
            PostEvent("cardUpdate", loading);

            LicenseState lic = _gate.ReadLicense(tool.Id);
            bool desktop = _host.Surface == "desktop";
            switch (lic.Kind)
            {
                case LicenseStateKind.Licensed:
                case LicenseStateKind.Trial:
                    {
                        ActionPlan p = await RefreshBounded(rec.Plan, lic).ConfigureAwait(false);
                        if (p.ScanFailed || p.NothingToFix)
                        {
                            CardDto notRun = CardBuilder.NotRun(rec.Dto, p.NotesHe);
                            _registry.Update(rec, notRun);
                            PostEvent("cardUpdate", notRun);
                            return;
                        }
                        foreach (string note in p.NotesHe) PostMessage("system", note);

                        if (desktop)
                        {
                            // On desktop the card is rebuilt in place with the fresh plan and
                            // license. A plan that exceeds the trial is shown without running, so
                            // the user sees the limit.
                            CardDto approval = CardBuilder.Action(rec.Dto.CardId, tool, lic, p, "desktop",
                                _host.ModelFolder != null, rec.Dto.SourceFile);
                            rec.Plan = p;
                            rec.LicAtBuild = lic;
                            if (CardBuilder.ExceedsTrial(lic, p))
                            {
                                _registry.Update(rec, approval);
                                PostEvent("cardUpdate", approval);
                                return;
                            }

                            _registry.Update(rec, approval, busy: true);
                            await Run(rec).ConfigureAwait(false);
                            return;
                        }
                        // Other surfaces supersede the clicked card and register a new approval
                        // card with a new id, keeping the trigger and executor.
                        _gate.Supersede(rec, "solrivel.cards.card.advanced");
                        CardDto appr = CardBuilder.Approval(_registry.NextId(), tool, lic, p, rec.Dto.SourceFile);
                        _registry.Register(new CardRecord
                        {
                            Dto = appr, Trigger = rec.Trigger, Plan = p, LicAtBuild = lic, Executor = rec.Executor
                        });
                        PostEvent("card", appr);
                        return;
                    }
                case LicenseStateKind.TrialExhausted:
                // NotInstalled leads to a sales card only on desktop; elsewhere it falls through
                // to the unreadable-license default.
                case LicenseStateKind.NotInstalled when desktop:
                    {
                        _gate.Supersede(rec);
                        CardDto sales = _gate.TrySales(tool, rec.Dto.ActionId, lic, rec.Trigger, userAsked: true);
                        if (sales != null) PostEvent("card", sales);
                        return;
                    }
                default:
                    {
                        CardDto ready = CardBuilder.Ready(rec.Dto);
                        _registry.Update(rec, ready);
                        PostEvent("cardUpdate", ready);
                        PostMessage("system", L.T("solrivel.cards.license.unreadable"));
                        return;
                    }
            }
        }

        /// <summary>
        /// Runs straight away when the license kind is unchanged since the card was built, and for
        /// Trial also the uses left. Any change supersedes the card and rebuilds it against the
        /// current license.
        /// </summary>
        private async Task ClickApprove(CardRecord rec, ToolCatalogEntry tool)
        {
            LicenseState now = _gate.ReadLicense(tool.Id);
            if (now.Kind == rec.LicAtBuild.Kind &&
                (now.Kind != LicenseStateKind.Trial || now.TrialUsesLeft == rec.LicAtBuild.TrialUsesLeft))
            {
                await Run(rec).ConfigureAwait(false);
                return;
            }

            _gate.Supersede(rec);
            if (now.Kind == LicenseStateKind.Licensed || now.Kind == LicenseStateKind.Trial)
            {
                ActionPlan p = await RefreshBounded(rec.Plan, now).ConfigureAwait(false);
                if (p.ScanFailed || p.NothingToFix)
                {
                    foreach (string note in p.NotesHe) PostMessage("system", note);
                    return;
                }

                CardDto again = CardBuilder.Approval(_registry.NextId(), tool, now, p, rec.Dto.SourceFile);
                _registry.Register(new CardRecord { Dto = again, Trigger = rec.Trigger, Plan = p, LicAtBuild = now, Executor = rec.Executor });
                PostEvent("card", again);
            }
            else if (now.Kind == LicenseStateKind.TrialExhausted
                     || (now.Kind == LicenseStateKind.NotInstalled && _host.Surface == "desktop"))
            {
                CardDto sales = _gate.TrySales(tool, rec.Dto.ActionId, now, rec.Trigger, userAsked: true);
                if (sales != null) PostEvent("card", sales);
            }
            else PostMessage("system", L.T("solrivel.cards.license.unreadable"));
        }

        /// <summary>
        /// Builds a decision card only for "decision" pendings when a recorder exists; a proposal
        /// that fails or throws gives null, so another card kind is tried. Today's date is taken in
        /// local time from the controller's clock.
        /// </summary>
        private CardRecord DecisionCard(PendingApproval pending)
        {
            if (pending.CardKind != "decision" || _decisions == null) return null;
            DecisionProposal proposal;
            try { proposal = _decisions.Propose(pending.ArgumentsJson); }
            catch (Exception) { return null; }
            if (!proposal.Ok) return null;
            string today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(Now(), DateTimeKind.Utc),
                                                           TimeZoneInfo.Local).ToString("yyyy-MM-dd",
                                                           CultureInfo.InvariantCulture);
            CardDto dto = CardBuilder.DecisionApproval(_registry.NextId(), proposal.Draft.Subject,
                                                       proposal.Draft.Quote, proposal.SourceDisplay, today,
                                                       proposal.Replaces?.Date ?? "",
                                                       proposal.Replaces?.Subject ?? "", pending.SourceFile);
            return new CardRecord { Dto = dto, Trigger = "action_tool", PendingId = pending.Id,
                                    Decision = proposal.Draft };
        }

        /// <summary>
        /// Only the meeting_start_recording tool gets a recording card, which shows the consent
        /// reminder and sentence.
        /// </summary>
        private CardRecord RecordingCard(PendingApproval pending)
        {
            if (!string.Equals(pending.ToolName, "meeting_start_recording", StringComparison.Ordinal)) return null;
            CardDto dto = CardBuilder.RecordingApproval(
                _registry.NextId(),
                MeetingTools.TitleOf(pending.ArgumentsJson),
                MeetingTools.ConsentReminder(),
                MeetingTools.ConsentSentence(),
                pending.SourceFile);
            return new CardRecord { Dto = dto, Trigger = "action_tool", PendingId = pending.Id, Recording = true };
        }

        /// <summary>
        /// Buttons other than approve and cancel just release the card. The agent is captured first
        /// because the turn may replace _agent. If the agent is gone, the card is marked as not
        /// approved.
        /// </summary>
        private async Task ClickAgentApproval(CardRecord rec, string buttonId)
        {
            bool approve = buttonId == "approve";
            if (!approve && buttonId != "cancel")
            {
                Release(rec);
                return;
            }

            SolrivelAgent agent = _agent;
            if (agent == null)
            {
                CardDto lost = CardBuilder.AgentDecided(rec.Dto, false);
                _registry.Update(rec, lost);
                PostEvent("cardUpdate", lost);
                return;
            }

            if (approve)
            {
                CardDto running = CardBuilder.Running(rec.Dto);
                _registry.Update(rec, running, busy: true);
                PostEvent("cardUpdate", running);
            }
            DecisionRecorder recorder = _decisions;
            bool decision = approve && rec.Decision != null;
            MeetingTools meetings = _meetings;
            bool recording = approve && rec.Recording;
            // ClearLast runs before the turn, so Last afterwards reflects only this approval.
            if (recording) meetings?.ClearLast();
            if (decision)
            {
                recorder?.ClearLast();
                // The decision draft is approved before the agent is told the answer; a failure
                // here is ignored, and the recorder's result still decides the card text.
                try { DecisionApprovals.Approve(rec.Decision, _host.Clock ?? new SystemClock()); }
                catch (Exception) { }
            }
            // This is the default final card. Decision and recording approvals replace it with a
            // result built from the recorder or meeting tools after the turn.
            CardDto final = CardBuilder.AgentDecided(rec.Dto, approve);
            await RunTurn(ct => agent.Decide(rec.PendingId, approve, ct), "").ConfigureAwait(false);
            if (decision)
            {
                Result<DecisionRecord> rec2 = recorder?.Last;
                final = rec2 == null
                    ? CardBuilder.DecisionResult(rec.Dto, false, L.T("solrivel.cards.decision.noMemory"))
                    : CardBuilder.DecisionResult(rec.Dto, rec2.Ok, DecisionRecorder.OutcomeMessageHe(rec2));
            }
            if (recording)
            {
                Result<string> start = meetings?.Last;
                final = start != null
                    ? CardBuilder.DecisionResult(rec.Dto, start.Ok,
                        start.Ok ? L.T("solrivel.cards.recording.started")
                                 : (start.UserMessageHe ?? L.T("solrivel.cards.recording.failed")))
                    : CardBuilder.DecisionResult(rec.Dto, false, L.T("solrivel.cards.recording.failed"));
            }
            _registry.Update(rec, final);
            PostEvent("cardUpdate", final);
        }

        /// <summary>
        /// Runs an approved action. It refuses when the plan exceeds the trial, and otherwise marks
        /// the card running and opens a busy period. For the fix_text action it rescans first,
        /// racing the scan against a grace timer, cancellation and the scan timeout. Then it races
        /// the executor against the grace timer, and finally builds a done or failed card and
        /// rescans.
        /// </summary>
        private async Task Run(CardRecord rec)
        {
            ActionExecutor exec = rec.Executor ?? _gate.ExecutorFor(rec.Dto.ActionId);
            if (rec.Plan != null && CardBuilder.ExceedsTrial(rec.LicAtBuild, rec.Plan))
            {
                CardDto refused = CardBuilder.Failed(rec.Dto, null,
                    CardBuilder.ShortRefusedText(rec.LicAtBuild, rec.Plan), rec.LicAtBuild);
                _registry.Update(rec, refused);
                PostEvent("cardUpdate", refused);
                return;
            }

            CardDto running = CardBuilder.Running(rec.Dto);
            _registry.Update(rec, running, busy: true);
            PostEvent("cardUpdate", running);
            BeginBusy();
            rec.BusyOpen = true;
            CancellationTokenSource cts;
            // The run's source is linked to any current turn token and becomes _turnCts, so both
            // "stop" and card cancel reach the executor.
            lock (_lock)
            {
                cts = _turnCts == null
                    ? new CancellationTokenSource()
                    : CancellationTokenSource.CreateLinkedTokenSource(_turnCts.Token);
                _turnCts = cts;
            }
            rec.RunCts = cts;

            List<string> paths = rec.Plan?.Paths ?? new List<string>();
            Result<FixTextOutcome> outcome = null;
            string fail = "";
            try
            {
                using (var runDone = new CancellationTokenSource())
                {
                    // When the grace period ends before the work does, the card switches to
                    // "waiting for Revit" and Revit is brought to the front.
                    Task grace = Delay(_options.WaitingRevitAfter, runDone.Token);
                    bool cancelled = false;
                    bool scanTimedOut = false;
                    bool freshWaiting = false;
                    if (string.Equals(rec.Dto.ActionId, "dwg_editor.fix_text", StringComparison.Ordinal))
                    {
                        using (var scanLink = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
                        {
                        var freshTask = _gate.RefreshPlan(rec.Plan, rec.LicAtBuild, scanLink.Token);
                        var cancelledWait = new TaskCompletionSource<bool>();
                        Task scanDelay = Delay(_options.ScanTimeout, runDone.Token);
                        using (cts.Token.Register(() => cancelledWait.TrySetResult(true)))
                        {
                            while (true)
                            {
                                // The grace timer is raced only until the waiting card has been
                                // shown once. Later laps wait only for the scan, cancellation or
                                // the scan timeout.
                                var raced = new List<Task> { freshTask, cancelledWait.Task, scanDelay };
                                if (!freshWaiting) raced.Add(grace);
                                Task fired = await Task.WhenAny(raced).ConfigureAwait(false);
                                if (ReferenceEquals(fired, freshTask)) break;
                                if (ReferenceEquals(fired, cancelledWait.Task)) { cancelled = true; break; }
                                if (ReferenceEquals(fired, scanDelay)) { scanTimedOut = true; break; }
                                if (!freshTask.IsCompleted) { ShowWaiting(rec, running); freshWaiting = true; }
                            }
                        }
                        // An abandoned scan is cancelled, and any fault it later raises is
                        // observed so it does not go unnoticed.
                        if (cancelled || scanTimedOut)
                        {
                            try { scanLink.Cancel(); }
                            catch (Exception) { }
                            freshTask.ContinueWith(t => { _ = t.Exception; },
                                TaskContinuationOptions.OnlyOnFaulted);
                        }
                        if (scanTimedOut)
                        {
                            // A scan timeout ends the run as not-run with the scan-failed text and
                            // closes the busy period here, not at the end of Run.
                            CardDto unknown = CardBuilder.NotRun(running,
                                new List<string> { SolrivelTools.ScanFailedText() });
                            _registry.Update(rec, unknown);
                            PostEvent("cardUpdate", unknown);
                            runDone.Cancel();
                            EndRunBusy(rec);
                            return;
                        }
                        if (!cancelled)
                        {
                            ActionPlan fresh = null;
                            // A scan that throws counts as a cancellation, so the executor does
                            // not run.
                            try { fresh = await freshTask.ConfigureAwait(false); }
                            catch (Exception) { cancelled = true; }
                            if (fresh != null)
                            {
                                if (fresh.ScanFailed || fresh.NothingToFix)
                                {
                                    CardDto notRun = CardBuilder.NotRun(running, fresh.NotesHe);
                                    _registry.Update(rec, notRun);
                                    PostEvent("cardUpdate", notRun);
                                    runDone.Cancel();
                                    EndRunBusy(rec);
                                    return;
                                }

                                foreach (string n in fresh.NotesHe) PostMessage("system", n);
                                // Paths from the fresh scan replace the planned paths and also
                                // feed the file count on the done card.
                                paths = fresh.Paths.ToList();
                            }
                        }
                        }
                    }
                    if (cancelled || cts.IsCancellationRequested) cancelled = true;
                    if (!cancelled)
                    {
                        // A missing executor gives a failed result and not an exception, so the
                        // normal failed card follows.
                        Task<Result<FixTextOutcome>> runTask = exec == null
                            ? Task.FromResult(Result<FixTextOutcome>.Failure("pane.noExecutor"))
                            : exec.Run(_host, paths, cts.Token);
                        if (!freshWaiting)
                        {
                            Task raced = await Task.WhenAny(runTask, grace).ConfigureAwait(false);
                            if (!ReferenceEquals(raced, runTask) && !runTask.IsCompleted)
                                ShowWaiting(rec, running);
                        }
                        // The grace timer is stopped before waiting for the executor so it cannot
                        // fire afterwards.
                        runDone.Cancel();
                        Result<FixTextOutcome> done = await runTask.ConfigureAwait(false);
                        outcome = done;
                        if (!done.Ok) fail = done.UserMessageHe ?? "";
                    }
                    runDone.Cancel();
                }
            }
            catch (OperationCanceledException) { outcome = null; }
            catch (Exception) { outcome = null; }
            finally
            {
                // The run token is cleared from the card and from _turnCts before disposal, so a
                // late cancel click finds nothing to cancel.
                rec.RunCts = null;
                lock (_lock)
                    if (ReferenceEquals(_turnCts, cts)) _turnCts = null;
                cts.Dispose();
            }

            LicenseState after = _gate.ReadLicense(rec.Dto.ToolId);
            FixTextOutcome value = outcome != null && outcome.Ok ? outcome.Value : null;
            // Done only when at least one item was fixed; otherwise the card shows as failed with
            // any counts and message. The file count is the path count, or the plan's FileCount
            // when no paths were used; for example 3 paths give 3.
            CardDto result = value != null && value.Fixed > 0
                ? CardBuilder.Done(running, value, after, paths.Count > 0 ? paths.Count : rec.Plan?.FileCount)
                : CardBuilder.Failed(running, value, fail, after);
            _registry.Update(rec, result);
            PostEvent("cardUpdate", result);

            // After a cancelled run no rescan is made; the outcome is still noted to the agent.
            if (!cts.IsCancellationRequested) await RescanAfterRun(rec).ConfigureAwait(false);
            try
            {
                _agent?.NoteOutcome(CardText.Plain("solrivel.cards.model.outcome",
                    ("fixed", (value?.Fixed ?? 0).ToString(CultureInfo.InvariantCulture)),
                    ("failed", (value?.Failed ?? 0).ToString(CultureInfo.InvariantCulture)),
                    ("consumed", (value?.TrialUsesConsumed ?? 0).ToString(CultureInfo.InvariantCulture))));
            }
            catch (Exception) { }
            EndRunBusy(rec);
        }

        /// <summary>
        /// Only fix_text triggers a rescan, bounded by ScanTimeout. Its result is not used here,
        /// and a scan that is still running is cancelled and its faults observed.
        /// </summary>
        private async Task RescanAfterRun(CardRecord rec)
        {
            if (!string.Equals(rec.Dto.ActionId, "dwg_editor.fix_text", StringComparison.Ordinal)) return;
            try
            {
                using (var scanCts = new CancellationTokenSource())
                using (var delayCts = new CancellationTokenSource())
                {
                    Task<Result<IReadOnlyList<LinkInfo>>> task = _gate.FreshScan(scanCts.Token);
                    Task done = await Task.WhenAny(task, Delay(_options.ScanTimeout, delayCts.Token)).ConfigureAwait(false);
                    delayCts.Cancel();
                    if (!ReferenceEquals(done, task) && !task.IsCompleted)
                    {
                        try { scanCts.Cancel(); } catch (Exception) { }
                        task.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                    }
                }
            }
            catch (Exception) { /* rescan failure must not mask the card result */ }
        }

        /// <summary>
        /// A failure to bring Revit to the front is ignored, so the waiting card still shows.
        /// </summary>
        private void ShowWaiting(CardRecord rec, CardDto running)
        {
            CardDto waiting = CardBuilder.Waiting(running);
            _registry.Update(rec, waiting, busy: true);
            PostEvent("cardUpdate", waiting);
            try { (_host.Revit as IRevitWindowFront)?.BringRevitToFront(); }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the refreshed plan when it finishes first. A scan that finishes at the same
        /// moment as the timer still wins through the IsCompleted check. On timeout it returns a
        /// ScanFailed plan with the scan-failed note, which callers show as not run.
        /// </summary>
        private async Task<ActionPlan> RefreshBounded(ActionPlan old, LicenseState lic)
        {
            using (var scanCts = new CancellationTokenSource())
            using (var delayCts = new CancellationTokenSource())
            {
                Task<ActionPlan> task = _gate.RefreshPlan(old, lic, scanCts.Token);
                Task timer = Delay(_options.ScanTimeout, delayCts.Token);
                Task done = await Task.WhenAny(task, timer).ConfigureAwait(false);
                if (ReferenceEquals(done, task) || task.IsCompleted)
                {
                    delayCts.Cancel();
                    return await task.ConfigureAwait(false);
                }

                try { scanCts.Cancel(); }
                catch (Exception) { }
                task.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                return new ActionPlan
                {
                    ActionId = old?.ActionId ?? "", ScanFailed = true, FileCount = 0,
                    NotesHe = { SolrivelTools.ScanFailedText() }
                };
            }
        }

        /// <summary>
        /// Writes the card back unchanged, which lets another click be claimed.
        /// </summary>
        private void Release(CardRecord rec)
        {
            _registry.Update(rec, rec.Dto);
        }

        /// <summary>
        /// Options may supply a delay function; if it throws, the real Task.Delay is used instead.
        /// </summary>
        private Task Delay(TimeSpan t, CancellationToken ct)
        {
            Func<TimeSpan, CancellationToken, Task> custom = _options.Delay;
            try { return custom != null ? custom(t, ct) : Task.Delay(t, ct); }
            catch (Exception) { return Task.Delay(t, ct); }
        }

        /// <summary>
        /// Only the 0 to 1 step sends "busy" true, so nested turns and runs send it once.
        /// </summary>
        private void BeginBusy()
        {
            if (Interlocked.Increment(ref _inProgress) == 1)
                PostEvent("busy", new Dictionary<string, object> { ["busy"] = true });
            PostState();
        }

        /// <summary>
        /// The count is clamped back to 0 if it goes negative. "busy" false is sent whenever the
        /// count reaches zero or less.
        /// </summary>
        private void EndBusy()
        {
            if (Interlocked.Decrement(ref _inProgress) <= 0)
            {
                Interlocked.Exchange(ref _inProgress, 0);
                PostEvent("busy", new Dictionary<string, object> { ["busy"] = false });
            }
            PostState();
        }

        /// <summary>
        /// Gathers host and controller state, reading each host property with a fallback, and lets
        /// PaneStateResolver decide what the pane shows. NoEngine may load the engine settings as a
        /// side effect.
        /// </summary>
        internal PaneStateDto BuildState()
        {
            string folder = SafeGet(() => _host.ModelFolder, (string)null);
            var input = new PaneStateInput
            {
                InProgress = Volatile.Read(ref _inProgress) > 0,
                StepCap = _stepCap,
                ProviderError = _providerError,
                ModelId = _engine != null ? _engine.ModelId ?? "" : "",
                NoEngine = NoEngine(),
                AskedNeedsEngine = _askedNeedsEngine,
                EngineFailureShown = _engineFailureShown,
                PrivateProject = SafeGet(() => { var i = _host as ITeamProjectHost; return i != null && !i.SharedProject; }, false),
                OpenSetupFailed = _openSetupFailed,
                DesktopAppRunning = SafeGet(() => _host.DesktopAppRunning, false),
                Surface = SafeGet(() => _host.Surface, "pane") ?? "pane",
                ModelFolder = folder,
                MemoryReachable = MemoryReachable(folder),
                HasMessages = _hasMessages,
                Engine = _engine?.Engine ?? EngineKind.None,
                LimitedMode = _engine != null && _engine.Mode == EngineMode.Limited,
                Theme = ThemeOf(SafeGet(() => _host.Theme, "dark")),
                LinkFindings = _linkFindings,
                DocumentTitle = SafeGet(() => (_host as IDocumentTitleHost)?.DocumentTitle, (string)null)
            };
            PaneStateDto state = PaneStateResolver.Resolve(input);
            state.LabelsHe = PanelLabels();
            return state;
        }

        /// <summary>
        /// Reachability is reported only for the folder memory was opened for, compared
        /// case-insensitively; any other folder gives null, meaning unknown.
        /// </summary>
        private bool? MemoryReachable(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return null;
            if (!string.Equals(folder, _memoryFolder, StringComparison.OrdinalIgnoreCase)) return null;
            return _memoryReachable;
        }

        /// <summary>
        /// Returns true when reachability changed, so callers post a new state. For example, going
        /// from a reachable memory to no folder turns true to null and returns true. Opening a
        /// different project drops the agent and the navigator so they are rebuilt against the new
        /// memory.
        /// </summary>
        private bool RefreshMemory()
        {
            string folder = SafeGet(() => _host.ModelFolder, (string)null) ?? "";
            bool? wasConnected = _memoryReachable;
            if (folder.Length == 0)
            {
                _memory = null;
                _memoryFolder = "";
                _memoryChangeKey = "";
                _nav = null;
                _memoryReachable = null;
                return wasConnected.HasValue;
            }

            IPaneModelIdentity identity = _host as IPaneModelIdentity;
            // The change key includes the model key and path, so the same folder with a different
            // model still counts as a change.
            string key = PaneProjectFolder.ChangeKey(folder,
                SafeGet(() => identity?.ModelKey, (string)null),
                SafeGet(() => identity?.ModelPath, (string)null));
            bool same = string.Equals(folder, _memoryFolder, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(key, _memoryChangeKey, StringComparison.Ordinal);
            if (_memory != null && same) return false;

            IProjectMemory memory;
            try { memory = _openMemory(folder); }
            catch (Exception) { memory = null; }

            // If reopening the same folder fails, the previous state is kept and nothing changes.
            if (memory == null && same) return false;

            bool? reachable;
            try { reachable = memory?.Reachable; }
            catch (Exception) { reachable = null; }

            _memory = memory;
            _memoryFolder = folder;
            _memoryChangeKey = key;
            _nav = null;
            _memoryReachable = reachable;
            if (_agent != null) _agent = null;
            return wasConnected != reachable;
        }

        /// <summary>
        /// Silently does nothing when there is no memory or the text is blank; write failures are
        /// ignored so chat continues.
        /// </summary>
        private void SaveConversation(string role, string text)
        {
            IProjectMemory memory = _memory;
            if (memory == null || string.IsNullOrWhiteSpace(text)) return;
            try
            {
                memory.AppendConversation(_conversationId, new ConversationEntry
                {
                    Role = role,
                    Text = text,
                    Utc = Now().ToString("o", CultureInfo.InvariantCulture)
                });
            }
            catch (Exception) { }
        }

        private AgentsMdBlock LoadAgentsMd()
        {
            IProjectMemory memory = _memory;
            if (memory == null) return null;
            try { return memory.LoadAgentsMd(); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Guidance is used only when the block is present and not changed outside; otherwise the
        /// agent gets "".
        /// </summary>
        private string AcceptedGuidance()
        {
            AgentsMdBlock block = LoadAgentsMd();
            return block != null && block.Present && !block.ChangedOutside ? block.Text ?? "" : "";
        }

        /// <summary>
        /// Shown at most once per agent; EnsureAgent resets the flag when it builds a new agent.
        /// </summary>
        private void ShowAgentsMdNoticeOnce()
        {
            if (_agentsMdNoticeShown) return;
            _agentsMdNoticeShown = true;
            AgentsMdBlock block = LoadAgentsMd();
            if (block != null && block.Present && !string.IsNullOrWhiteSpace(block.NoteHe))
                PostMessage("system", block.NoteHe);
        }

        /// <summary>
        /// Refreshes memory first so the choice applies to the current model's project. A reject
        /// does not write to memory; it reapplies whatever guidance memory still reports as
        /// accepted.
        /// </summary>
        private Task DoAgentsMd(string choice)
        {
            RefreshMemory();
            AgentsMdBlock block = LoadAgentsMd();
            if (block == null || !block.Present)
            {
                PostMessage("system", L.T("solrivel.cards.pane.agentsMdNone"));
                return Task.FromResult(0);
            }

            if (choice == AgentsMdShow)
            {
                if (!string.IsNullOrWhiteSpace(block.Text)) PostMessage("system", block.Text);
                return Task.FromResult(0);
            }

            if (choice == AgentsMdAccept)
            {
                try { _memory?.AcceptAgentsMd(); }
                catch (Exception) { }
                _agent?.SetGuidance(AcceptedGuidance());
                PostMessage("system", L.T("solrivel.cards.pane.agentsMdAccepted"));
                return Task.FromResult(0);
            }

            _agent?.SetGuidance(AcceptedGuidance());
            PostMessage("system", L.T("solrivel.cards.pane.agentsMdRejected"));
            return Task.FromResult(0);
        }

        private static string UserName()
        {
            try { return Environment.UserName ?? ""; }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Copies every panel-prefixed string, then overrides three labels with shared strings from
        /// other keys.
        /// </summary>
        internal static Dictionary<string, string> PanelLabels()
        {
            var labels = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string key in SolrivelStrings.Keys)
                if (key.StartsWith(PanelLabelPrefix, StringComparison.Ordinal))
                    labels[key] = SolrivelStrings.Find(key) ?? "";
            labels["solrivel.panel.settings"] = L.T("solrivel.cards.pane.act.settings");
            labels["solrivel.panel.agentsMdAccept"] = L.T("solrivel.shell.terms.accept");
            labels["solrivel.panel.agentsMdReject"] = L.T("solrivel.shell.terms.dismiss");
            return labels;
        }

        /// <summary>
        /// Every state post also nudges the index status reporter without advancing it, unless
        /// disposed.
        /// </summary>
        private void PostState()
        {
            try { PostEvent("state", BuildState()); } catch (Exception) { }
            if (!_disposed) _indexStatus.Kick(advance: false);
        }

        /// <summary>
        /// Chains work after the current tail whatever way the previous item ended, so one failure
        /// cannot stall the queue. Unwrap makes the tail complete only when the async work does.
        /// </summary>
        private void Enqueue(Func<Task> work)
        {
            lock (_lock)
                _tail = _tail.ContinueWith(_ => SafeRun(work), CancellationToken.None,
                                           TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
        }

        /// <summary>
        /// A failing item posts the internal error message and a fresh state; after disposal items
        /// are skipped.
        /// </summary>
        private async Task SafeRun(Func<Task> work)
        {
            if (_disposed) return;
            try { await work().ConfigureAwait(false); }
            catch (Exception)
            {
                PostMessage("system", L.T("solrivel.cards.pane.internalError"));
                PostState();
            }
        }

        /// <summary>
        /// Takes the current source under the lock and cancels it outside; a source already
        /// disposed by RunTurn or Run is caught and ignored.
        /// </summary>
        private void CancelTurn()
        {
            CancellationTokenSource cts;
            lock (_lock) cts = _turnCts;
            try { cts?.Cancel(); } catch (Exception) { }
        }

        /// <summary>
        /// Requests without an id get no reply. Failed replies carry a message looked up from the
        /// code.
        /// </summary>
        private void Reply(string id, bool ok, object data, string code = "")
        {
            if (string.IsNullOrEmpty(id)) return;
            Post(new Dictionary<string, object>
            {
                ["id"] = id, ["ok"] = ok, ["data"] = data, ["code"] = code,
                ["message"] = ok ? "" : ErrorMessageHe(code)
            });
        }

        internal static string ErrorMessageHe(string code)
        {
            string specific = string.IsNullOrEmpty(code) ? null : SolrivelStrings.Find(PanelErrorPrefix + code);
            return !string.IsNullOrEmpty(specific) ? specific
                : SolrivelStrings.Find(PanelErrorPrefix + "bad_payload") ?? "";
        }

        private void PostMessage(string role, string text, string notice = "")
        {
            PostEvent("message", new Dictionary<string, object> { ["role"] = role, ["text"] = text ?? "", ["notice"] = notice ?? "" });
        }

        private void PostEvent(string ev, object data)
        {
            Post(new Dictionary<string, object> { ["event"] = ev, ["data"] = data });
        }

        /// <summary>
        /// Nothing is posted after disposal, and serialization or callback errors are dropped.
        /// </summary>
        private void Post(Dictionary<string, object> message)
        {
            if (_disposed) return;
            try { _post(MiniJson.Serialize(message)); }
            catch (Exception) { }
        }

        /// <summary>
        /// Falls back to the system UTC time if the host clock throws.
        /// </summary>
        private DateTime Now()
        {
            try { return (_host.Clock ?? new SystemClock()).UtcNow; }
            catch (Exception) { return DateTime.UtcNow; }
        }

        /// <summary>
        /// Anything other than exactly "light", null included, is treated as "dark".
        /// </summary>
        private static string ThemeOf(string theme)
        {
            return theme == "light" ? "light" : "dark";
        }

        private void SafeHost(Action a)
        {
            try { a(); }
            catch (Exception) { }
        }

        private static T SafeGet<T>(Func<T> f, T fallback)
        {
            try { return f(); }
            catch (Exception) { return fallback; }
        }

        private static Dictionary<string, object> SafeDict(string json)
        {
            try { return MiniJson.Deserialize<Dictionary<string, object>>(json); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Missing keys and non-string values both read as "".
        /// </summary>
        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v is string s ? s : "";
        }

        private readonly IPaneHost _host;
        private readonly Action<string> _post;
        private readonly PaneOptions _options;
        private readonly IToolCatalog _catalog;
        private readonly IRecoBudget _budget;
        private readonly IReadOnlyDictionary<string, ActionExecutor> _executors;
        private readonly CardRegistry _registry = new CardRegistry();
        private readonly CardGate _gate;
        /// <summary>
        /// Guards _tail and _turnCts, which are touched both from Handle's thread and from queued
        /// work.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Tail of the serial work queue; it starts completed so the first Enqueue runs at once.
        /// </summary>
        private Task _tail = Task.FromResult(0);
        private ScanMemory _scans;
        private SolrivelAgent _agent;
        private DecisionRecorder _decisions;
        private MeetingTools _meetings;
        private string _conversationId;
        private DateTime _conversationStart;
        /// <summary>
        /// Token source of the running turn or run; null when idle. CancelTurn cancels through it.
        /// </summary>
        private CancellationTokenSource _turnCts;
        /// <summary>
        /// Count of open busy periods from RunTurn and Run; read with Volatile and changed with
        /// Interlocked.
        /// </summary>
        private int _inProgress;
        private bool _stepCap;
        private string _providerError = "";
        private string _setupReason = "";
        private bool _openSetupFailed;
        private bool _hasMessages;
        private string _lastTheme = "";
        /// <summary>
        /// Number of broken links last reported by the scan callback or by HostChanged.
        /// </summary>
        private int _linkFindings;
        private EngineConfig _engine;
        private bool _engineLoaded;
        private string _memoryFolder = "";
        private string _memoryChangeKey = "";
        private bool? _memoryReachable;
        private IProjectMemory _memory;
        private readonly Func<string, IProjectMemory> _openMemory;
        private bool _agentsMdNoticeShown;
        /// <summary>
        /// Tool id offered to the user and not yet answered; the openTool verb and yes/no chat
        /// replies act only on this id.
        /// </summary>
        private string _openOfferPending;
        /// <summary>
        /// Last turn kept for OfferToolOpen; cleared after it is read and at the start of each
        /// chat.
        /// </summary>
        private AgentTurn _lastTurn;
        private volatile bool _disposed;
        private readonly IndexStatusReporter _indexStatus;
        private Navigator _nav;
        private bool _askedNeedsEngine;
        private bool _engineFailureShown;
    }
}
