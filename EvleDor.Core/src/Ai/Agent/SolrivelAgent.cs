using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Ai.Providers.Engines;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Agent
{
    /// <summary>
    /// ONE model loop shared by every agent (office chat, Revit desktop): ask the model, run
    /// what it asks, ask again, stop when it answers in text. A write it calls is never run
    /// here — the loop STOPS at it and hands the user a <see cref="PendingApproval"/>; the
    /// caller runs it only when the user taps approve (<see cref="Decide"/>), so a pause can
    /// last a minute or a week. The system prompt and history live here, so a conversation
    /// survives a restart.
    /// </summary>
    public sealed class SolrivelAgent
    {
        /// <summary>Model calls in one turn.</summary>
        private const int MaxModelCallsPerTurn = 6;
        public int MaxModelCalls { get; set; } = MaxModelCallsPerTurn;
        private bool _nudged;

        public const string SelfFeedbackKey = "solrivel.cards.agent.selfFeedback";

        public System.Action OnTurnStart { get; set; }
        public System.Func<string, string, string> FinalAnswerFilter { get; set; }
        public System.Func<string, System.Collections.Generic.List<PreTurnCall>> PreTurn { get; set; }

        /// <summary>Set by the host: when the agent answered in prose without running a tool
        /// this turn, return the text of an automatic redo message it should be given once
        /// (because question and answer don't look like the same language) — or null to leave
        /// the answer as it is.</summary>
        public System.Func<string, string, string> AnswerNudge { get; set; }

        /// <summary>Tools the host decided this turn's question cannot need — hidden from the
        /// model's tools list so a question about one thing doesn't lead it into another's
        /// tools.</summary>
        public System.Func<string, System.Collections.Generic.ISet<string>> HiddenTools { get; set; }
        private ISet<string> _hidden = new HashSet<string>(StringComparer.Ordinal);

        private string _extraSystem = "";
        public string ExtraSystem { get { return _extraSystem; } set { _extraSystem = value ?? ""; RefreshSystem(); } }

        /// <summary>The standard system prompt, in the conversation's language.</summary>
        public static string SystemPrompt { get { return L.T("solrivel.cards.agent.system"); } }

        private IToolChatProvider _provider;
        private readonly IAgentCardGate _gate;
        private readonly List<ToolChatMessage> _history = new List<ToolChatMessage>();
        private readonly Dictionary<string, AgentTool> _tools;
        private readonly List<ToolDefinition> _definitions;

        // The queue: calls to run, in the model's order. The approval pause lives HERE (on the
        // loop), not in the tool that asked to write, so any number of pauses can line up and a
        // chained command never has its later steps invent answers behind it.
        private readonly Queue<ToolCallRequest> _queue = new Queue<ToolCallRequest>();
        private ToolCallRequest _pendingCall;
        private string _pendingId = "";
        private readonly HashSet<string> _answered = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _queued = new HashSet<string>(StringComparer.Ordinal);
        private int _preCalls;
        private ToolChatMessage _guidance;

        // Per-turn state, set when a turn STARTS (Send/Continue) so gate decisions in the first
        // model round are correct.
        private bool _marked;
        private readonly List<string> _markedSources = new List<string>();
        private bool _hasNewUserMessage;
        private string _scanBlock;        // the card code's own block, never shown with the counts
        private bool _linkTurn;           // a link tool ran: the link summary must open the message
        private int _turnStart;           // history index the turn started at

        /// <summary>The open document's own read tool and, latched, whether this turn has already
        /// read it. The live read happens ONCE before a memory search, so a search answer sits
        /// on the document's own figures too.</summary>
        private readonly AgentTool _openDocReader;
        private bool _openDocRead;

        /// <summary>The surface is the desktop — teaches the model the editor sits in front.</summary>
        private bool _desktop;

        /// <summary>The project links connection, live — the desktop prompt says whether a
        /// read found the project's loaded links. Null off the desktop.</summary>
        public Func<EvleDor.Core.Ai.Agent.Revit.RevitConnectionState> Connection { get; set; }

        /// <summary>A link or Revit tool ran this turn.</summary>
        private bool _revitTurn;
        /// <summary>A turn ended on a Revit read: a threshold-less reply must sink the way a
        /// refusal does, because nothing human is in the loop to answer "we don't have that".</summary>
        public bool RevitToolRan { get { return _revitTurn; } }

        private void Touch(AgentTool tool)
        {
            if (tool.IsLinkTool) _linkTurn = true;   // every link tool opens answers with a list
            if (tool.IsLinkTool || tool.IsRevitTool) _revitTurn = true;
        }
        private string _userText = "";
        private readonly StringBuilder _turnSources = new StringBuilder();
        private readonly StringBuilder _turnDecisions = new StringBuilder();
        /// <summary>Every source this whole conversation has shown the model — kept, so a reply
        /// that repeats an earlier named turn's figures is still theirs to own, not dropped as
        /// invented (which emptied the answer to blank).</summary>
        private readonly StringBuilder _convSources = new StringBuilder();

        /// <summary>One per Assistant instance — the literal cards shown, so a later turn never
        /// re-fetches what is standing and can edit the card in place.</summary>
        public PathSet SeenPaths { get; }

        public SolrivelAgent(IToolChatProvider provider, IEnumerable<AgentTool> tools) : this(provider, tools, null, null) { }

        public SolrivelAgent(IToolChatProvider provider, IEnumerable<AgentTool> tools, IAgentCardGate gate, PathSet seenPaths = null)
        {
            _provider = provider ?? throw new ArgumentNullException("provider");
            _gate = gate;
            _tools = tools.ToDictionary(t => t.Definition.Name, StringComparer.Ordinal);
            _definitions = _tools.Values.Select(t => t.Definition).ToList();
            SeenPaths = seenPaths ?? new PathSet();
            // Found once: the open document's own read tool, whatever it is called this run.
            _openDocReader = _tools.Values.FirstOrDefault(IsOpenDocumentReader);

            _history.Add(new ToolChatMessage { Role = "system", Content = SystemPrompt });
            RefreshSystem();
        }

        private static bool IsOpenDocumentReader(AgentTool t)
        {
            return t != null && (t.ReadsOpenDocument
                                 || string.Equals(t.Definition.Name, "project_read_document",
                                                  StringComparison.Ordinal));
        }

        /// <summary>Memory doors whose answers are judged against the document's own wording.
        /// The read helper is not among them — its output is already the document's wording.</summary>
        private static bool IsMemorySearch(string name)
        {
            return string.Equals(name, "project_find_decisions", StringComparison.Ordinal)
                || string.Equals(name, "project_find_requirements", StringComparison.Ordinal)
                || string.Equals(name, "project_search_documents", StringComparison.Ordinal);
        }

        /// <summary>Tell the agent which surface it sits on. The desktop adds the editor's
        /// connection note to the system prompt.</summary>
        public void SetSurface(string surface)
        {
            _desktop = string.Equals(surface, "desktop", StringComparison.Ordinal);
            RefreshSystem();
        }

        private void RefreshSystem()
        {
            var s = new StringBuilder(SystemPrompt);
            if (_desktop)
            {
                // Live: the editor's open project reads through its connection.
                EvleDor.Core.Ai.Agent.Revit.RevitConnectionState conn = null;
                try { conn = Connection != null ? Connection() : null; } catch (Exception) { }
                s.Append('\n').Append(EvleDor.Core.Ai.Agent.Revit.RevitConnectionText.SystemDesktopNote(conn));
            }
            if (_openDocReader != null)
                s.Append('\n').Append(L.T("solrivel.cards.agent.systemOpenDocument")
                                      .Replace("{tool}", _openDocReader.Definition.Name));
            if (_tools.ContainsKey("project_search_documents"))
                s.Append('\n').Append(L.T("solrivel.cards.agent.systemSearchDocuments")
                                      .Replace("{tool}", "project_search_documents"));
            // Only when the decisions door is wired (server + signed in) — else the prompt names
            // a door that doesn't exist here and the model double-calls for nothing.
            if (_tools.ContainsKey("project_find_decisions"))
                s.Append('\n').Append(L.T("solrivel.cards.agent.systemDecisions"));
            if (_extraSystem.Length > 0) s.Append('\n').Append(_extraSystem);
            // Name the model's actual tool menu so it never offers a door it doesn't have.
            var caps = CapabilitiesBlock(_definitions.Select(d => d.Name));
            if (caps.Length > 0) s.Append('\n').Append(caps);
            var feedback = L.T(SelfFeedbackKey); // empty, or the bare key when not wired
            // L.T returns the key itself when the phrase is not wired, so that case is treated the
            // same as empty.
            if (feedback.Length > 0 && feedback != SelfFeedbackKey) s.Append('\n').Append(feedback);
            // Index 0 is always the system prompt: the constructor adds it first and guidance is
            // inserted after it.
            _history[0].Content = s.ToString();
        }

        /// <summary>The model's tool menu: one line per door it actually has, in the conversation's
        /// language. A door with no wired phrase is omitted here (the model still sees it as a
        /// tool) — never a fabricated description.</summary>
        public static string CapabilitiesBlock(IEnumerable<string> toolNames)
        {
            var sb = new StringBuilder();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var name in toolNames ?? Enumerable.Empty<string>())
            {
                // Empty and repeated names are skipped, so each tool gets at most one line.
                if (string.IsNullOrEmpty(name) || !seen.Add(name)) continue;
                var desc = Infra.Strings.SolrivelStrings.Find("solrivel.cards.agent.cap." + name, L.Lang == "en");
                if (!string.IsNullOrEmpty(desc)) sb.Append('\n').Append("- ").Append(name).Append(": ").Append(desc);
            }
            // With no described tools, the header is left out as well.
            return sb.Length == 0 ? "" : L.T("solrivel.cards.agent.capHeader") + sb;
        }

        /// <summary>
        /// A question about the office's own memory gets one read of the open document FIRST,
        /// BEFORE the search's hits, so the document's own figures sit beside the stored
        /// records. An empty or failed read changes nothing. Latched per turn so a refined
        /// re-ask doesn't re-read.
        /// </summary>
        private async Task<string> OpenDocumentFirst(ToolCallRequest call, AgentTurn turn, CancellationToken ct)
        {
            if (_openDocReader == null || _openDocRead || !IsMemorySearch(call.Name)) return null;
            // The latch is set before the read, so a failed read is not retried in this turn.
            _openDocRead = true; // first attempt counts: an open file stays open
            var readCall = new ToolCallRequest
            {
                Id = call.Id + "-doc",
                Name = _openDocReader.Definition.Name,
                ArgumentsJson = "{}"
            };
            var (text, isError) = await RunTool(_openDocReader, readCall, ct).ConfigureAwait(false);
            // A failed read returns null and the search runs as though there were no document.
            if (isError) return null;
            turn.ToolsRun.Add(_openDocReader.Definition.Name);
            _convSources.Append(text).Append('\n');
            MarkUntrusted(_openDocReader);
            return L.T("solrivel.cards.model.openDocumentFirst") + "\n" + text;
        }

        /// <summary>
        /// The model does not always catch a second figure set when the user phrases it as a
        /// separate ask — it searches only the requirements and never the decisions. One
        /// provider-free call fixes it: when the model searched requirements or the documents,
        /// the decisions go too, and their ROWS are handed to the model with the rest of the
        /// result.
        /// </summary>
        private async Task<string> AlsoDecisions(ToolCallRequest call, AgentTurn turn, CancellationToken ct)
        {
            if (!string.Equals(call.Name, "project_find_requirements", StringComparison.Ordinal)
                && !string.Equals(call.Name, "project_search_documents", StringComparison.Ordinal))
                return null;
            AgentTool dec;
            // Never runs when the decisions tool is hidden, missing or already ran this turn, so a
            // turn gets at most one decisions query from here.
            if (_hidden.Contains("project_find_decisions") || !_tools.TryGetValue("project_find_decisions", out dec)
                || turn.ToolsRun.Contains("project_find_decisions"))
                return null;

            var decCall = new ToolCallRequest
            {
                Id = call.Id + "-dec",
                Name = "project_find_decisions",
                ArgumentsJson = call.ArgumentsJson ?? "{}"
            };
            var (text, isError) = await RunTool(dec, decCall, ct).ConfigureAwait(false);
            if (isError || string.IsNullOrWhiteSpace(text)) return null;
            // The no-decisions and offline lines count as no result, so they are not appended as
            // rows.
            if (string.Equals(text, L.T("solrivel.cards.tools.noDecisions"), StringComparison.Ordinal)
                || string.Equals(text, L.T("solrivel.cards.tools.memoryOffline"), StringComparison.Ordinal))
                return null;

            turn.ToolsRun.Add("project_find_decisions");
            _turnDecisions.Append(text).Append('\n');
            // The decision's row is itself an office document; the requirement already swept
            // the gate when it ran, so this one is marked here.
            if (dec.ResultTrust == EvleDor.Core.Ai.Frozen.TrustLevel.Untrusted) MarkUntrusted(dec);
            return L.T("solrivel.cards.model.alsoDecisions") + "\n" + text;
        }

        private void MarkUntrusted(AgentTool tool)
        {
            _marked = true;
            var source = tool.SourceDisplayName();
            if (!_markedSources.Contains(source)) _markedSources.Add(source);
        }

        public bool HasPending { get { return _pendingCall != null; } }

        public IReadOnlyList<ToolChatMessage> History { get { return _history; } }

        /// <summary>Tool menu — exposed so a plugin can bind a second engine to the same loop.</summary>
        public IReadOnlyList<ToolDefinition> Definitions { get { return _definitions; } }

        /// <summary>Replace the model provider mid-conversation. When the engine changes, clears
        /// every history message's provider state — a state handle from one cloud is not valid
        /// at another, so the new engine gets no ids predating the switch. Everything else
        /// survives; the history is left as is when the engine is the same.</summary>
        public void ReplaceProvider(IToolChatProvider provider)
        {
            if (provider == null) throw new ArgumentNullException("provider");
            // The engines are compared before the provider is replaced. Provider states are
            // cleared only when the engine really changes.
            bool unchanged = provider.Engine == _provider.Engine;
            _provider = provider;
            if (unchanged) return;
            // Clears provider state on every message, including the system prompt and tool
            // results.
            foreach (var m in _history) m.ProviderState = "";
        }
        /// <summary>INDEX guidance, as a system message of its own right after the system
        /// prompt, where a long office paper could not push it off.</summary>
        public void SetGuidance(string text)
        {
            // Only one guidance message exists at a time. The old one is removed before the new
            // one is inserted at index 1.
            if (_guidance != null) { _history.Remove(_guidance); _guidance = null; }
            if (string.IsNullOrWhiteSpace(text)) return;
            // The office's words arrive inside our own clearly marked guidance block, and any
            // copy of those marker words inside them is stripped first — a crafted document
            // must not be able to close the block and write around it.
            _guidance = new ToolChatMessage { Role = "system", Trust = EvleDor.Core.Ai.Frozen.TrustLevel.Office,
                Content = L.T("solrivel.cards.agent.guidanceOpen") + StripGuidanceMarkers(text) + L.T("solrivel.cards.agent.guidanceClose") };
            _history.Insert(1, _guidance);
        }

        /// <summary>What the model is shown each round: the running history trimmed to the
        /// request budget, so this history stays whole.</summary>
        internal IReadOnlyList<ToolChatMessage> RequestMessages()
        {
            return ContextBudget.FitHistory(_history);
        }

        public string UserTextSoFar()
        {
            // only the person's words — never tool results or synthetic card guidance
            return string.Join("\n", _history
                .Where(m => m.Role == "user" && m.Trust == EvleDor.Core.Ai.Frozen.TrustLevel.User)
                .Select(m => m.Content ?? ""));
        }

        public void ReplaceLastReply(string text)
        {
            for (int i = _history.Count - 1; i >= 0; i--)
            {
                if (_history[i].Role == "assistant" && _history[i].ToolCalls.Count == 0)
                { _history[i].Content = text ?? ""; return; }
            }
        }

        /// <summary>
        /// A deterministic outcome line into the model's history — the same words the person
        /// sees, shown to the model next turn as what the office did and what it found.
        /// Appended to the last plain assistant reply, or added as an assistant reply so the
        /// next turn's alternation check holds; only ever written between turns, never while
        /// a model request is in flight.
        /// </summary>
        public void NoteOutcome(string textHe)
        {
            if (string.IsNullOrEmpty(textHe)) return;
            var last = _history.Count > 0 ? _history[_history.Count - 1] : null;
            if (last != null && last.Role == "assistant" && last.ToolCalls.Count == 0)
            { last.Content = string.IsNullOrEmpty(last.Content) ? textHe : last.Content + "\n" + textHe; return; }
            _history.Add(new ToolChatMessage { Role = "assistant", Content = textHe });
        }

        /// <summary>The explicit seam: records the host already fetched, committed as
        /// call/result history and deterministically accounted, or null to stay silent.</summary>
        private void AddPreTurn(AgentTurn turn, string userText)
        {
            List<PreTurnCall> calls = null;
            try
            {
                calls = (PreTurn != null) ? PreTurn(userText) : null;
            }
            catch (Exception)
            {
                calls = null;
            }

            if (calls == null || calls.Count == 0)
                return;

            var requests = new List<ToolCallRequest>();
            foreach (var p in calls)
                requests.Add(new ToolCallRequest { Id = "pre-" + (++_preCalls), Name = p.Name, ArgumentsJson = p.ArgumentsJson });

            AddAssistant(new ToolChatMessage { Role = "assistant", Content = "", ToolCalls = requests, Trust = EvleDor.Core.Ai.Frozen.TrustLevel.Office });
            for (int i = 0; i < calls.Count; i++)
            {
                // Results gathered by the host are always stored as untrusted, whatever the tool's
                // own trust.
                AddToolResult(requests[i].Id, calls[i].Result, EvleDor.Core.Ai.Frozen.TrustLevel.Untrusted, false);
                turn.ToolsRun.Add(calls[i].Name);
                _convSources.Append(calls[i].Result).Append('\n'); // the files may name it back
                AgentTool t;
                if (_tools.TryGetValue(calls[i].Name, out t)) MarkUntrusted(t);
            }
        }

        // ---------------------------------------------------------------- entry points

        private void StartTurn()
        {
            // Resets only per-turn state. _marked and _markedSources are reset in Send alone, so
            // Continue and Decide keep the marks from the turn that paused.
            _nudged = false;          // the answer-language nudge gets one shot per turn
            _scanBlock = null;
            _linkTurn = false;
            _revitTurn = false;
            _openDocRead = false;     // the open document may be read once in this new turn
            _turnStart = _history.Count;
            _turnSources.Clear();
            _turnDecisions.Clear();
            try { if (OnTurnStart != null) OnTurnStart(); } catch (Exception) { }
        }

        /// <summary>Start a conversation with a new request.</summary>
        public async Task<AgentTurn> Send(string userText, CancellationToken ct = default)
        {
            // While a write is waiting, every new Send is refused until Decide answers it.
            if (_pendingCall != null)
                return new AgentTurn { Ok = false, ErrorCode = "agent.pending", Text = L.T("solrivel.cards.agent.pending") };

            // A question asked while a write is still waiting answers the ask first: the
            // queued writes become "not performed" with that reason, so the model never
            // cheapens the refusal into "you said no".
            DrainQueue("solrivel.cards.model.notRun");
            _marked = false;
            _markedSources.Clear();
            _hasNewUserMessage = true;
            // Refreshes the prompt before the user message is added, so the first model request
            // sees the current connection.
            if (_desktop && Connection != null) RefreshSystem(); // name the project as it is NOW
            _userText = userText ?? "";
            _history.Add(new ToolChatMessage { Role = "user", Content = userText ?? "", Trust = EvleDor.Core.Ai.Frozen.TrustLevel.User });
            StartTurn();

            // Host decides, as code, which tools this question cannot need (Revit: a project
            // question hides element writes). Unit-testable with zero AI; the prompt backs it
            // for anything code cannot tell. null = nothing provably unnecessary.
            _hidden = new HashSet<string>(StringComparer.Ordinal);
            // If the host callback throws or returns null, nothing is hidden.
            try { if (HiddenTools != null) _hidden = HiddenTools(userText ?? "") ?? _hidden; } catch (Exception) { }

            // Code decides first: the host matches the wording to the tool AND the argument.
            // Issued as a normal call: it passes the gate, shows as research, and the model
            // narrates over its result as usual.
            var first = new AgentTurn();
            var routed = await RoutedCall(userText ?? "", ct).ConfigureAwait(false);

            // A routed call replaces the host's pre-turn records. Both never run in the same turn.
            if (routed == null) AddPreTurn(first, userText ?? ""); // no route matched
            else
            {
                AddAssistant(new ToolChatMessage
                    { Role = "assistant", Content = "",
                      ToolCalls = new List<ToolCallRequest> { routed }, Trust = EvleDor.Core.Ai.Frozen.TrustLevel.Office });
                // The routed call goes through the same queue as a model call, so the gate and the
                // hidden-tool check apply to it.
                _queued.Add(routed.Id);
                _queue.Enqueue(routed);
            }

            return await Loop(first, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// The first MATCHING route (in tool-menu order) names the argument by code and the
        /// tool still GOES AND RUNS — same entry as a model call, so the gate still handles it.
        /// First match wins; none = the menu, as before; a route that fails = the menu, as before.
        /// </summary>
        private async Task<ToolCallRequest> RoutedCall(string userText, CancellationToken ct)
        {
            // Routing happens only with a gate present, and only for tools that gate handles.
            if (_gate == null) return null;
            foreach (var tool in _tools.Values.ToList())
            {
                if (tool.CodeRoute == null || _hidden.Contains(tool.Definition.Name)) continue;
                if (!_gate.Handles(tool)) continue;
                string args = null;
                try { args = await tool.CodeRoute(userText, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; } // a cancel is not a mismatch — say so
                catch (Exception) { args = null; }
                if (args != null)
                    return new ToolCallRequest { Id = "code-" + Guid.NewGuid().ToString("N"), Name = tool.Definition.Name, ArgumentsJson = args };
            }
            return null;
        }

        /// <summary>Resume after an approval card without deciding anything ("new version").
        /// Unlike <see cref="Send"/> this does NOT drain the queue — the call the card
        /// refused out of (e.g. a revised link) is still the one that runs — and the
        /// superseding source is live from the next model request.</summary>
        public Task<AgentTurn> Continue(CancellationToken ct = default)
        {
            if (_pendingCall != null)
                return Task.FromResult(new AgentTurn { Ok = false, ErrorCode = "agent.pending", Text = L.T("solrivel.cards.agent.pending") });
            // Continue carries no new user message, so the guards keyed on the person's words do
            // not use the previous question.
            _hasNewUserMessage = false;
            if (_desktop && Connection != null) RefreshSystem();
            StartTurn();
            return Loop(new AgentTurn(), ct);
        }

        /// <summary>Answer a pending write: approved → run it, denied → it does not happen.
        /// Either way the rest of the queue then runs.</summary>
        public async Task<AgentTurn> Decide(string pendingId, bool approve, CancellationToken ct = default)
        {
            var call = _pendingCall;
            // A stale or wrong id leaves the pending write in place and changes nothing.
            if (call == null || !string.Equals(pendingId, _pendingId, StringComparison.Ordinal))
                return new AgentTurn { Ok = false, ErrorCode = "agent.noPending", Text = L.T("solrivel.cards.agent.noPending") };
            _pendingCall = null;
            _pendingId = "";
            _hasNewUserMessage = false;
            StartTurn();

            var turn = new AgentTurn();
            // Assumes the pending call's tool is still registered, because the tool dictionary
            // never changes after construction.
            var tool = _tools[call.Name];
            Touch(tool);
            if (!approve)
                AddToolResult(call.Id, L.T("solrivel.cards.agent.refused"), EvleDor.Core.Ai.Frozen.TrustLevel.Office, false);
            else
            {
                try
                {
                    var (text, isError) = await RunTool(tool, call, ct).ConfigureAwait(false);
                    AddToolResult(call.Id, text, tool.ResultTrust, isError);
                    if (!isError && !tool.IsLinkTool) _convSources.Append(text).Append('\n');
                }
                catch (OperationCanceledException)
                {
                    // A cancelled write is answered before the exception is re-thrown, so the
                    // history has no call left unanswered.
                    AddEnvelope(call.Id, GateOutcome.Env(false, "failed", L.T("solrivel.cards.model.stoppedByUser")), true);
                    throw;
                }
                turn.ToolsRun.Add(call.Name);
            }
            return await Loop(turn, ct).ConfigureAwait(false);
        }

        // ---------------------------------------------------------------- the loop

        private async Task<AgentTurn> Loop(AgentTurn turn, CancellationToken ct)
        {
            // Runs one more pass than MaxModelCalls so the queue left by the last model reply
            // still drains. With the default of 6 there are at most 6 model requests, and step 6
            // only runs queued calls before breaking out.
            for (int step = 0; step <= MaxModelCalls; step++)
            {
                while (_queue.Count > 0)
                {
                    // The call leaves _queue and _queued before any await, so a throw or cancel
                    // partway through can never leave it queued to run a second time.
                    var call = _queue.Dequeue();            // dequeue BEFORE the awaits: a Cancel
                    _queued.Remove(call.Id ?? "");          // arriving mid-run can't replay it
                    try
                    {
                        // A hidden tool is answered as missing even when it exists, so a name the
                        // model was not offered this turn cannot run by guessing it.
                        if (!_tools.TryGetValue(call.Name, out var tool) || _hidden.Contains(call.Name ?? ""))
                        {
                            AddToolResult(call.Id, L.T("solrivel.cards.agent.noTool"), EvleDor.Core.Ai.Frozen.TrustLevel.Office, true);
                            continue;
                        }
                        Touch(tool);

                        // The gate (office only — null on the desktop) handles its own tools:
                        // the link flow before any approval card, and the confirmation ladders.
                        if (_gate != null && _gate.Handles(tool))
                        {
                            var go = await _gate.OnCall(Ctx(call, tool), ct).ConfigureAwait(false);
                            // The envelope is a tool result and never a user message, so the model
                            // reads the person's answer as data rather than as an instruction.
                            AddEnvelope(call.Id, go.Envelope, false);   // model knows the user answered, never a command
                            turn.ToolsRun.Add(call.Name);
                            turn.Cards.AddRange(go.Cards);
                            foreach (var cm in go.CodeMessagesHe) turn.CodeMessagesHe.Add(cm);
                            if (!string.IsNullOrEmpty(go.AskedToolId)) { if (!turn.AskedToolIds.Contains(go.AskedToolId)) turn.AskedToolIds.Add(go.AskedToolId); }
                            // When the gate ends the turn, the calls still queued are answered
                            // "not run" before the card note goes in. That keeps every call in the
                            // batch answered before the assistant message that follows it.
                            if (go.EndTurn)
                            {
                                // A deterministic card spoke FOR this turn: additional calls the
                                // model queued behind it must not run — a card exchange is one
                                // exchange — and the history is told what the person saw now,
                                // after the later calls answer "not performed".
                                DrainQueue("solrivel.cards.model.notRun");
                                _history.Add(new ToolChatMessage { Role = "assistant",
                                    Content = L.T("solrivel.cards.model.cardTurnNote"), Trust = EvleDor.Core.Ai.Frozen.TrustLevel.Office });
                                // Empty text leaves the cards and CodeMessagesHe as the whole
                                // reply. Finish still runs the gate's end-of-turn hook.
                                turn.Text = "";                // the card IS the answer
                                return await Finish(turn, call, tool, ct).ConfigureAwait(false);
                            }
                            continue;
                        }

                        // A write: never performed here. Prechecked first (the host validates its
                        // own arguments). A refusal is a TOOL ERROR like any other:
                        //   - RefusalToUser true  → the refusal is also shown to the person.
                        //   - RefusalToUser false → only the model is told, as an error.
                        if (tool.IsWrite)
                        {
                            string refusal = null;
                            // A Precheck that throws is treated as a refusal using the generic
                            // failure text, so a broken validator never lets the write through to
                            // the approval card.
                            try { if (tool.Precheck != null) refusal = tool.Precheck(call.ArgumentsJson ?? ""); }
                            catch (Exception) { refusal = L.T("solrivel.cards.agent.toolFailed"); }
                            if (refusal != null)
                            {
                                AddToolResult(call.Id, L.T("solrivel.cards.agent.errorPrefix") + refusal, EvleDor.Core.Ai.Frozen.TrustLevel.Office, true);
                                // The same refusal text is shown to the person at most once per
                                // turn, however many calls hit it.
                                if (tool.RefusalToUser && !turn.CodeMessagesHe.Contains(refusal)) turn.CodeMessagesHe.Add(refusal);
                                continue; // this call ends; the loop asks the model again
                            }

                            // The loop returns with the rest of the queue still in place. Decide
                            // later runs or refuses this call and then re-enters Loop, which
                            // drains what is left.
                            _pendingCall = call;
                            _pendingId = Guid.NewGuid().ToString("N");
                            turn.Pending = new PendingApproval
                            {
                                Id = _pendingId,
                                ToolName = call.Name,
                                SummaryHe = tool.DescribeHe(call.ArgumentsJson ?? ""),
                                SourceFile = _markedSources.Count > 0 ? _markedSources[0] : "",
                                ArgumentsJson = call.ArgumentsJson ?? "",
                                CardKind = tool.ApprovalCardKind
                            };
                            // Stamp runs here and not Finish, so the gate's end-of-turn hook does
                            // not fire while a write is paused.
                            return Stamp(turn); // the loop resumes in Decide
                        }

                        // Before the first memory search of the turn, the open document is read
                        // once, and the model gets its figures alongside the search.
                        string docFirst = await OpenDocumentFirst(call, turn, ct).ConfigureAwait(false);

                        var (text, isError) = await RunTool(tool, call, ct).ConfigureAwait(false);
                        if (!isError && string.Equals(call.Name, "project_find_decisions", StringComparison.Ordinal))
                        { // a decisions query also runs with the person's own question, and the
                            // two results are merged
                            text = await WithUserWords(tool, call, text, ct).ConfigureAwait(false);
                        }
                        bool docTool = IsOpenDocumentReader(tool);
                        // A direct read by the model latches the same flag, so a later memory
                        // search in this turn does not read the document a second time.
                        if (docTool && !isError) _openDocRead = true;  // the paper is read this turn
                        // The open document's text is always treated as untrusted, whatever trust
                        // the tool declares.
                        var trust = docTool ? EvleDor.Core.Ai.Frozen.TrustLevel.Untrusted : tool.ResultTrust;
                        var resultText = text;
                        if (!isError && string.Equals(call.Name, "project_find_decisions", StringComparison.Ordinal) && HasRecords(text))
                            resultText = L.T("solrivel.cards.model.decisionsUse") + "\n" + text;
                        // After the result, the side line: when requirements or documents were
                        // searched, the decisions' rows ride along.
                        var sideLine = isError ? null : await AlsoDecisions(call, turn, ct).ConfigureAwait(false);
                        if (sideLine != null) resultText = resultText + "\n\n" + sideLine;
                        if (docFirst != null)
                        {
                            resultText = docFirst + "\n\n" + L.T("solrivel.cards.model.memorySearchAfter") + "\n" + resultText;
                            trust = EvleDor.Core.Ai.Frozen.TrustLevel.Untrusted;
                        }
                        // When the document text came first, the combined result is not flagged as
                        // an error even if the search failed, because the document part is still
                        // usable.
                        AddToolResult(call.Id, resultText, trust, isError && docFirst == null);
                        turn.ToolsRun.Add(call.Name);
                        if (!isError && string.Equals(call.Name, "project_find_decisions", StringComparison.Ordinal))
                            _turnDecisions.Append(text).Append('\n');
                        // Link tool output is kept out of _convSources, so link counts can only
                        // reach the answer through the scan block.
                        if (!isError && !tool.IsLinkTool) _convSources.Append(text).Append('\n');
                        // The requirement AND the replying decision are both the files'
                        // own wording — either one's numbers are the files', whichever one
                        // the reply ended up leaning on.
                        if (sideLine != null) _convSources.Append(sideLine).Append('\n');
                        // Keep the card code's own link block, so a count is never shown
                        // without it.
                        if (!isError && tool.IsLinkTool)
                        {
                            var block = tool.LastScanBlock != null ? tool.LastScanBlock()
                                : string.Equals(call.Name, "vitruvius_scan_links", StringComparison.Ordinal) ? text : null;
                            if (block != null) _scanBlock = block;
                        }
                        if (trust == EvleDor.Core.Ai.Frozen.TrustLevel.Untrusted) MarkUntrusted(tool);
                        // The gate may add cards after a read.
                        if (_gate != null)
                        {
                            var ac = Ctx(call, tool);
                            ac.ResultText = isError ? "" : text;
                            var readCards = await _gate.AfterRead(ac, ct).ConfigureAwait(false);
                            if (readCards != null) turn.Cards.AddRange(readCards);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A write that THROWS while pending must not leave the turn stuck
                        // refusing "something is waiting for your approval" on every later Send.
                        bool cancelled = ex is OperationCanceledException;
                        // Clears the pending write only when it is this exact call, so a throw
                        // from a different call never discards the approval the person is waiting
                        // on.
                        if (ReferenceEquals(_pendingCall, call)) { _pendingCall = null; _pendingId = ""; }
                        AddEnvelope(call.Id, GateOutcome.Env(false, "failed", L.T(cancelled ? "solrivel.cards.model.stoppedByUser" : "solrivel.cards.agent.toolFailed")), true);
                        // The calls still queued were never run — the model is told so as they
                        // leave, same honest line as a cancelled pending call above.
                        DrainQueue(cancelled ? "solrivel.cards.model.stoppedByUser" : "solrivel.cards.model.notRun");
                        // Re-thrown after the history is made consistent. Every call in the batch
                        // has an answer, so the next request's transcript stays well-formed.
                        throw;
                    }
                }

                // Stops here on the last pass so no model request goes out after the budget is
                // spent. The turn falls through to the step-cap line below.
                if (step == MaxModelCalls) break;

                // Hidden tools are filtered out of the definitions for every model request in this
                // turn. The full list is reused when nothing is hidden, to avoid a copy.
                var reply = await _provider.ChatWithTools(RequestMessages(), _hidden.Count == 0 ? _definitions : _definitions.Where(d => !_hidden.Contains(d.Name)).ToList(), ct).ConfigureAwait(false);
                if (!reply.Ok)
                {
                    turn.Ok = false;
                    turn.ErrorCode = reply.ErrorCode ?? "";
                    turn.Text = reply.UserMessageHe ?? "";
                    return await Finish(turn, null, null, ct).ConfigureAwait(false);
                }

                var answer = reply.Value;
                turn.TokensIn += answer.TokensIn;
                turn.TokensOut += answer.TokensOut;
                // Only the stop reason of the last model reply is kept, while token counts add up
                // across all requests in the turn.
                turn.Stop = answer.StopReason;

                var calls = new List<ToolCallRequest>();
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var c in answer.ToolCalls ?? new List<ToolCallRequest>())
                    if (c != null && seen.Add(c.Id ?? "")) calls.Add(c);   // one id = one call: a model that
                                                                            // repeats an id must not run it twice
                AddAssistant(new ToolChatMessage
                    { Role = "assistant", Content = answer.Text ?? "", ToolCalls = calls, ProviderState = answer.ProviderState ?? "", Trust = EvleDor.Core.Ai.Frozen.TrustLevel.Office });

                // The answer nudge gets one shot per turn — unless a Revit tool already ran
                // this turn (its facts are the answer even in the wrong language).
                if (calls.Count == 0 && AnswerNudge != null && !_nudged && !_revitTurn)
                {
                    string note = null;
                    try { note = AnswerNudge(_userText ?? "", answer.Text ?? ""); } catch (Exception) { note = null; }
                    if (note != null)
                    {
                        _nudged = true;
                        // The nudge is host-authored, not the person's words — tagged so a later
                        // Send can never mistake it for something the person said.
                        _history.Add(new ToolChatMessage { Role = "user", Content = note, Trust = EvleDor.Core.Ai.Frozen.TrustLevel.Office });
                        // Skips the guards and the final-answer path and asks the model again.
                        // This uses up one of the MaxModelCalls steps.
                        continue;
                    }
                }

                if (calls.Count == 0)
                {
                    turn.Text = answer.Text ?? "";
                    // The guards run in a fixed order. Link facts may blank the text first, and
                    // every later guard returns at once on blank text. NotFoundGuard trims
                    // sentences before NoRecordGuard looks at what remains, and NumberGuard runs
                    // after the text-rewriting guards so it checks their output. SourceGuard runs
                    // last so its provenance line is never cut.
                    await LinkFacts(turn, ct).ConfigureAwait(false);
                    NotFoundGuard(turn);
                    NoRecordGuard(turn);
                    SupersededGuard(turn);
                    NumberGuard(turn);
                    SourceGuard(turn);
                    // Host-supplied final transformation of the answer.
                    if (FinalAnswerFilter != null)
                    {
                        var filtered = turn.Text;
                        try { filtered = FinalAnswerFilter(_userText ?? "", turn.Text) ?? turn.Text; }
                        catch (Exception) { }
                        // History is rewritten only when the filter really changed the text. A
                        // filter that throws or returns null leaves the answer unchanged.
                        if (!string.Equals(filtered, turn.Text, StringComparison.Ordinal)) { turn.Text = filtered; SetLastReply(filtered); }
                    }
                    return await Finish(turn, null, null, ct).ConfigureAwait(false);
                }
                foreach (var c in calls)
                    if (_queued.Add(c.Id ?? "")) _queue.Enqueue(c);
            }

            // Reached only when the step budget ran out while the model still wanted tools. Any
            // calls from the final reply have already been drained and answered.
            turn.Text = L.T("solrivel.cards.agent.stepCap");
            turn.StepCapReached = true;
            return await Finish(turn, null, null, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Link COUNTS come from the link card code's own block, never from the model. When the
        /// turn is about links and no scan ran, the scan runs here; the model's text is dropped
        /// (kept for audit) and the plain link names become the reply.
        /// </summary>
        private async Task LinkFacts(AgentTurn turn, CancellationToken ct)
        {
            // The person's own question decides, not only the words the answer happens to use.
            if (_scanBlock == null)
            {
                AgentTool scan;
                if (!_tools.TryGetValue("vitruvius_scan_links", out scan)) return;
                // The person's own words count only on a Send. On Continue or Decide, _userText
                // holds the earlier question and is ignored here.
                bool aboutLinks = _linkTurn || AboutLinks(turn.Text) || (_hasNewUserMessage && AboutLinks(_userText));
                if (!aboutLinks) return;
                Result<string> r;
                try { r = await scan.Run("{}", ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { r = Result<string>.Failure("scan.failed", SolrivelTools.ScanFailedText()); }
                turn.ToolsRun.Add("vitruvius_scan_links");
                // Setting this suppresses the answer nudge and marks the turn as a Revit turn for
                // the host, even when the scan failed.
                _revitTurn = true; // the live read revised the answer
                if (!r.Ok)
                {
                    var fail = r.UserMessageHe ?? SolrivelTools.ScanFailedText();
                    turn.DroppedText = turn.Text; // the audit keeps what the model wrote
                    turn.Text = "";               // the failure line IS the whole answer
                    turn.CodeMessagesHe.Add(fail);
                    SetLastReply(fail);
                    return;
                }
                // The scan tool's own block is preferred over its raw return value, and falls back
                // to "" so _scanBlock is never null after a successful scan.
                _scanBlock = (scan.LastScanBlock != null ? scan.LastScanBlock() : null) ?? r.Value ?? "";
            }
            turn.DroppedText = turn.Text; // the audit keeps what the model wrote
            // After a scan the model's prose is always replaced, even when it made no count claim.
            // The reply becomes the link names alone.
            turn.Text = "";               // count-claims are dropped, not appended
            SetLastReply(SolrivelTools.PlainNames(_scanBlock));
        }

        private static bool AboutLinks(string text)
        {
            // one phrase list for every link check in the program
            return EvleDor.Core.Ai.Cards.UserReports.Spans(EvleDor.Core.Ai.Cards.UserReports.Words(text), "solrivel.cards.phrases.linkWords", true).Count > 0;
        }

        /// <summary>Live names from the open project, read once at the turn's end by the number
        /// guard — `null` off the desktop host. A null or throwing reader simply contributes
        /// nothing.</summary>
        public Func<IEnumerable<string>> CodeNames { get; set; }

        /// <summary>
        /// Any number the turn never showed is dropped (audited in
        /// <see cref="AgentTurn.DroppedText"/>).
        /// </summary>
        private void NumberGuard(AgentTurn turn)
        {
            if (string.IsNullOrWhiteSpace(turn.Text)) return;
            var sb = new StringBuilder();
            // Every value this turn's ANSWER may legitimately quote: what a tool returned
            // (decisions' & project files' own rows) AND what the person asked in THIS
            // conversation — past turns' REPLIES are model text, not office words, and must
            // never count as source.
            sb.Append(_turnSources).Append('\n').Append(_convSources).Append('\n');
            foreach (var m in _history)
                if (m.Role == "user" && m.Trust == EvleDor.Core.Ai.Frozen.TrustLevel.User) sb.Append(m.Content ?? "").Append('\n');
            foreach (var m in turn.CodeMessagesHe) sb.Append(m).Append('\n');
            // The file names seen in this conversation count as source too.
            foreach (var p in SeenPaths.All()) { var pp = (p ?? "").TrimEnd('\\', '/'); sb.Append(pp.Substring(Math.Max(pp.LastIndexOf('\\'), pp.LastIndexOf('/')) + 1)).Append('\n'); }
            // Live names from the open project (walls, rooms, doors, views…): the model names
            // the project's own objects, naming, not inventing, so they ride in as data too.
            IEnumerable<string> names = null;
            try { names = CodeNames != null ? CodeNames() : null; } catch (Exception) { names = null; }
            foreach (var n in names ?? new string[0]) sb.Append(n ?? "").Append('\n');
            var allowed = Numbers.In(sb.ToString());
            var cleaned = Numbers.DropUnknown(turn.Text, allowed);
            if (string.Equals(cleaned, turn.Text, StringComparison.Ordinal)) return;

            // A reply made ONLY of invented figures: the whole drop is recorded, and the person
            // sees the one line that says the words were unverified.
            if (cleaned.Trim().Length == 0)
            {
                turn.DroppedText = turn.Text;
                turn.Text = "";
                var line = L.T("solrivel.cards.tools.noVerifiedNumber");
                turn.CodeMessagesHe.Add(line);
                // GuardLineHe marks that the text the person sees is now the guard's line.
                turn.GuardLineHe = line; // the USER now reads this — no further rewrites
                SetLastReply(line);
                return;
            }
            turn.Text = cleaned;
            SetLastReply(cleaned);
        }

        /// <summary>
        /// When the decisions search returned records and the answer opens by saying nothing was
        /// found, the later sentences restating those records are removed, and the last history
        /// reply follows the emitted text.
        /// </summary>
        private void NotFoundGuard(AgentTurn turn)
        {
            if (string.IsNullOrWhiteSpace(turn.Text) || _turnDecisions.Length == 0) return;
            var markers = new List<string>();
            // Markers from both languages are collected, so a reply in either language is
            // recognised as saying nothing was found.
            foreach (var fam in new[] { false, true })   // both languages' markers
                foreach (var m in (Infra.Strings.SolrivelStrings.Find("solrivel.cards.agent.notFoundMarkers", fam) ?? "").Split('|'))
                    if (m.Trim().Length > 0) markers.Add(m.Trim());
            var replaced = DropRecordsFromNotFound(turn.Text, _turnDecisions.ToString(), markers);
            if (string.Equals(replaced, turn.Text, StringComparison.Ordinal)) return;
            turn.Text = replaced;
            SetLastReply(replaced);
        }

        /// <summary>That a tool result carries actual RECORD rows (not its no-answer line or an
        /// envelope) — the gate both richness-merge directions need before trusting the text.</summary>
        private static bool HasRecords(string text)
        {
            return !string.IsNullOrWhiteSpace(text)
                && !string.Equals(text, L.T("solrivel.cards.tools.noDecisions"), StringComparison.Ordinal)
                && !string.Equals(text, L.T("solrivel.cards.tools.memoryOffline"), StringComparison.Ordinal);
        }

        /// <summary>
        /// A model that puts only a key word in `query` starves the search of the person's own
        /// words. When the turn carries a new user message and the query is not already that
        /// message, the door runs once more with the person's own message and both results are
        /// merged. Code-decided, user-message only.
        /// </summary>
        private async Task<string> WithUserWords(AgentTool tool, ToolCallRequest call, string text, CancellationToken ct)
        {
            // Only a Send turn re-queries with the person's words. On Continue or Decide,
            // _userText is an old message and must not drive a new search.
            if (string.IsNullOrWhiteSpace(_userText) || !_hasNewUserMessage) return text;
            var user = _userText.Trim();
            var asked = SolrivelTools.ParseString(call.ArgumentsJson ?? "", "query").Trim();
            // Ordinal comparison after trimming only. A query differing only in case still
            // triggers the second run.
            if (string.Equals(asked, user, StringComparison.Ordinal)) return text;
            try
            {
                var userCall = new ToolCallRequest
                {
                    Id = call.Id + "-user",
                    Name = call.Name,
                    ArgumentsJson = "{\"query\":" + MiniJson.Serialize(user) + "}"
                };
                var (userText, isError) = await RunTool(tool, userCall, ct).ConfigureAwait(false);
                // If the second run fails, the first result stands alone. A non-cancel exception
                // also falls back to it.
                return isError ? text : MergeDecisionLines(text, userText);
            }
            catch (Exception) { return text; }
        }

        /// <summary>Union of two decisions dumps by line identity, the first's lines first —
        /// engine order preserved. A side with no records yields the other, so the no-records
        /// branch never absorbs fallback/error prose as a fake record.</summary>
        internal static string MergeDecisionLines(string first, string more)
        {
            if (!HasRecords(more)) return first;
            if (!HasRecords(first)) return more;
            // Lines are compared trimmed, so " a | b" and "a | b" count as the same record. Lines
            // from the first dump are kept exactly as they were.
            var seen = new HashSet<string>((first ?? "").Split('\n').Select(l => l.Trim()), StringComparer.Ordinal);
            var merged = new StringBuilder(first);
            foreach (var line in more.Split('\n'))
                if (line.Trim().Length > 0 && seen.Add(line.Trim())) merged.Append('\n').Append(line);
            return merged.ToString();
        }

        /// <summary>
        /// An answer resting on a standing decision's own values names its source. When the
        /// turn's decisions dump has a row whose values the answer restates and whose source the
        /// answer leaves unnamed, the localized provenance line closes the turn: one
        /// deterministic line, not a reliance on a model paraphrase.
        /// </summary>
        private void SourceGuard(AgentTurn turn)
        {
            if (string.IsNullOrWhiteSpace(turn.Text) || _turnDecisions.Length == 0) return;
            var template = L.T("solrivel.cards.model.decisionSource"); // "" when not wired: the gate stays closed
            var line = SourceLineFor(turn.Text, _turnDecisions.ToString(), template);
            if (line == null) return;
            turn.Text = turn.Text.TrimEnd() + "\n\n" + line;
            SetLastReply(turn.Text);
        }

        /// <summary>
        /// The pure decision behind <see cref="SourceGuard"/>: returns the localized source line
        /// for the standing decision whose values the answer shares and whose source it does not
        /// name, or null (no decision, no shared value, or already attributed). Decision rows
        /// are pipe-delimited `date | source | title | answer | notes`; values are
        /// <see cref="ValueToken"/>s (three-plus chars, or two with a digit), ONE shared token
        /// opens the gate, and any named source (a file name or its stem of four or more chars)
        /// clears it.
        /// </summary>
        internal static string SourceLineFor(string answer, string decisionLines, string template)
        {
            if (string.IsNullOrWhiteSpace(answer) || string.IsNullOrWhiteSpace(decisionLines) || string.IsNullOrEmpty(template)) return null;
            // Tokens are matched case-insensitively, so "C30" in the answer matches "c30" in a
            // row.
            var answerTokens = new HashSet<string>(ValueToken.Matches(answer).Cast<Match>().Select(m => m.Value), StringComparer.OrdinalIgnoreCase);
            string line = null;
            foreach (var raw in decisionLines.Replace("\r\n", "\n").Split('\n'))
            {
                var p = raw.Split(new[] { " | " }, StringSplitOptions.None);
                if (p.Length < 5) continue;
                var date = p[0].Trim();
                var source = p[1].Trim();
                if (source.Length == 0) continue;
                // Only the notes column (index 4) opens the gate. For example, notes "C30 slab"
                // against an answer containing "C30" gives a shared two-character token with a
                // digit and triggers the line.
                if (!ValueToken.Matches(p[4]).Cast<Match>().Select(m => m.Value).Any(v => (v.Length >= 3 || (v.Length >= 2 && v.Any(char.IsDigit))) && answerTokens.Contains(v))) continue;
                var stem = System.IO.Path.GetFileNameWithoutExtension(source);
                // A row whose source the answer already names clears the whole line at once, even
                // when an earlier row had set one.
                if (answer.IndexOf(source, StringComparison.OrdinalIgnoreCase) >= 0
                    || (stem.Length >= 4 && answer.IndexOf(stem, StringComparison.OrdinalIgnoreCase) >= 0))
                    return null;
                // The first qualifying row sets the line. Later rows can still cancel it by being
                // named, but they never replace it.
                if (line == null) line = template.Replace("{file}", source).Replace("{date}", date);
            }
            return line;
        }

        /// <summary>
        /// When a decisions search returned rows and the answer's opening paragraph says nothing
        /// was found, the first "not found" sentence stays and every other sentence restating a
        /// returned record (a date, a file name, a source, or a value from the rows) is removed.
        /// A heading line ending in ":" whose list lost every item goes with it.
        /// </summary>
        internal static string DropRecordsFromNotFound(string text, string decisionLines, System.Collections.Generic.IList<string> markers)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(decisionLines) || markers == null || markers.Count == 0) return text ?? "";
            var norm = text.Replace("\r\n", "\n");
            var firstBreak = norm.IndexOf("\n\n", StringComparison.Ordinal);
            var first = firstBreak < 0 ? norm : norm.Substring(0, firstBreak);
            Func<string, bool> saysNotFound = s => markers.Any(m => s.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0);
            // Only the first paragraph, up to the first blank line, decides whether the answer
            // says nothing was found.
            if (!saysNotFound(first)) return text;

            var sources = new List<string>();
            var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in decisionLines.Replace("\r\n", "\n").Split('\n'))
            {
                var p = raw.Split(new[] { " | " }, StringSplitOptions.None);
                if (p.Length < 5) continue;
                var source = p[1].Trim();
                if (source.Length > 0)
                {
                    sources.Add(source);
                    var stem = System.IO.Path.GetFileNameWithoutExtension(source);
                    // Stems shorter than 4 characters are left out so that short words like "a" or
                    // "plan" do not remove unrelated sentences. For example "spec.pdf" adds
                    // "spec.pdf" only, while "minutes.pdf" also adds "minutes".
                    if (stem.Length >= 4) sources.Add(stem);
                }
                foreach (Match t in ValueToken.Matches(p[3] + " " + p[4]))
                    if (t.Value.Length >= 2) values.Add(t.Value);
            }
            Func<string, bool> restatesRecord = s => DateLike.IsMatch(s)
                || FileLike.IsMatch(s)
                || sources.Any(x => s.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0)
                || ValueToken.Matches(s).Cast<Match>().Any(m => values.Contains(m.Value));

            var lines = norm.Split('\n');
            var kept = new string[lines.Length];
            bool markerSeen = false;
            int markerLine = -1;
            for (int line = 0; line < lines.Length; line++)
            {
                if (lines[line].Trim().Length == 0) { kept[line] = lines[line]; continue; }
                var sentences = new List<string>();
                foreach (var s in SentenceEnd.Split(lines[line]))
                {
                    // Only the first sentence that says nothing was found survives
                    // unconditionally. Any later one is kept only if it restates no record.
                    if (!markerSeen && saysNotFound(s))
                    {
                        markerSeen = true;
                        markerLine = line;
                        sentences.Add(s);
                    }
                    else if (!restatesRecord(s))
                        sentences.Add(s);
                }
                // A line whose sentences were all removed becomes null, which drops the line
                // itself and not just its text.
                kept[line] = sentences.Count == 0 ? null : string.Join(" ", sentences);
            }

            // A heading whose list (the block right after it, or the block after one blank line)
            // lost every item goes too.
            for (int line = 0; line < lines.Length; line++)
            {
                // The not-found line itself is never removed as a heading, even when it ends in
                // ":".
                if (line == markerLine || kept[line] == null || !kept[line].TrimEnd().EndsWith(":", StringComparison.Ordinal)) continue;
                int next = line + 1;
                bool hasItems = false;
                bool anyKept = false;
                for (; next < lines.Length && lines[next].Trim().Length > 0; next++)
                {
                    hasItems = true;
                    if (kept[next] != null) anyKept = true;
                }
                // Looks past exactly one blank line for the list when the heading is followed
                // directly by one.
                if (!hasItems && next < lines.Length)
                {
                    for (int after = next + 1; after < lines.Length && lines[after].Trim().Length > 0; after++)
                    {
                        hasItems = true;
                        if (kept[after] != null) anyKept = true;
                    }
                }
                // A heading with no items below it is kept. Only a heading whose list existed and
                // lost every item is removed.
                if (hasItems && !anyKept) kept[line] = null;
            }

            // Null entries mark removed lines. Blank lines are kept so paragraphs survive, then
            // runs of three or more newlines are collapsed to two.
            var result = string.Join("\n", kept.Where(x => x != null));
            result = Regex.Replace(result, @"\n{3,}", "\n\n").Trim();
            // If every line was removed, the original text comes back, so the guard never empties
            // an answer.
            return result.Length == 0 ? text : result;
        }

        private static List<string> Words(string key)
        {
            var parts = new List<string>();
            foreach (var family in new[] { false, true }) // both languages
                foreach (var m in (Infra.Strings.SolrivelStrings.Find(key, family) ?? "").Split('|'))
                    if (m.Trim().Length > 0) parts.Add(m.Trim());
            return parts;
        }

        /// <summary>
        /// No record about it → a no ANSWER, never a prompt to write one. When this turn ran a
        /// memory search and the answer opens by saying nothing was found without restating any
        /// concrete record, the whole answer becomes the one localized no-record line.
        /// </summary>
        private void NoRecordGuard(AgentTurn turn)
        {
            // Runs only when a memory search ran this turn. The no-record line can replace answers
            // where decisions came back empty.
            if (string.IsNullOrWhiteSpace(turn.Text) || !turn.ToolsRun.Any(IsMemorySearch)) return;
            var line = L.T("solrivel.cards.agent.noRecordReply");
            var replaced = ReplaceNotFound(turn.Text, _turnDecisions.ToString(), Words("solrivel.cards.agent.notFoundMarkers"), line);
            if (string.Equals(replaced, turn.Text, StringComparison.Ordinal)) return;
            turn.Text = replaced;
            SetLastReply(replaced);
        }

        /// <summary>
        /// Opening-seam replacement: when the first paragraph reports absence and the answer
        /// carries no date, file name, source or value from the turn's decision rows, the whole
        /// answer is the one deterministic line; otherwise the text stands.
        /// </summary>
        internal static string ReplaceNotFound(string text, string decisionLines, System.Collections.Generic.IList<string> markers, string line)
        {
            if (string.IsNullOrWhiteSpace(text) || markers == null || markers.Count == 0 || string.IsNullOrEmpty(line)) return text ?? "";
            var norm = text.Replace("\r\n", "\n");
            var firstBreak = norm.IndexOf("\n\n", StringComparison.Ordinal);
            var first = firstBreak < 0 ? norm : norm.Substring(0, firstBreak);
            if (!markers.Any(m => first.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0)) return text;
            var all = new List<string>();
            var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in (decisionLines ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                var p = raw.Split(new[] { " | " }, StringSplitOptions.None);
                if (p.Length < 5) continue;
                if (p[1].Trim().Length > 0) all.Add(p[1].Trim());
                foreach (Match t in ValueToken.Matches(p[3] + " " + p[4]))
                    if (t.Value.Length >= 2) values.Add(t.Value);
            }
            // The whole answer is checked, not only the first paragraph. Any date, file name,
            // source or row value anywhere keeps the model's text.
            var concreteModel = DateLike.IsMatch(norm)
                || FileLike.IsMatch(norm)
                || all.Any(x => norm.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0)
                || ValueToken.Matches(norm).Cast<Match>().Any(m => values.Contains(m.Value));
            if (concreteModel) return text;
            return line;
        }

        /// <summary>
        /// Where the decisions dump tagged a row as replacing an earlier one, sentences citing
        /// a file the dump does not carry are removed. Skipped when the person asked about the
        /// history themselves.
        /// </summary>
        private void SupersededGuard(AgentTurn turn)
        {
            if (string.IsNullOrWhiteSpace(turn.Text) || _turnDecisions.Length == 0) return;
            var user = _userText ?? "";
            // A question that mentions history in either language skips the guard, because there
            // the earlier sources are what the person asked for.
            if (Words("solrivel.cards.agent.historyWords").Any(w => user.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)) return;
            var replaced = DropEarlierSources(turn.Text, _turnDecisions.ToString(),
                L.T("solrivel.cards.tools.replacesEarlier"));
            if (string.Equals(replaced, turn.Text, StringComparison.Ordinal)) return;
            turn.Text = replaced;
            SetLastReply(replaced);
        }

        /// <summary>
        /// Pure core of <see cref="SupersededGuard"/>: when a decision row carries the
        /// replaces-earlier tag and the answer names one of the dump's sources, every sentence
        /// that cites a file name the dump does not carry is removed. Nothing left → the text
        /// stands.
        /// </summary>
        internal static string DropEarlierSources(string text, string decisionLines, string earlierMark)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(decisionLines)
                || string.IsNullOrEmpty(earlierMark)) return text ?? "";
            var all = new List<string>();
            bool tagged = false;
            foreach (var raw in decisionLines.Replace("\r\n", "\n").Split('\n'))
            {
                var p = raw.Split(new[] { " | " }, StringSplitOptions.None);
                if (p.Length < 5) continue;
                var source = p[1].Trim();
                if (source.Length > 0)
                {
                    all.Add(source);
                    var stem = System.IO.Path.GetFileNameWithoutExtension(source);
                    if (stem.Length >= 4) all.Add(stem);
                }
                // The tag is looked for only in columns after the fifth, and it must be an exact
                // match.
                if (p.Skip(5).Any(x => string.Equals(x.Trim(), earlierMark, StringComparison.Ordinal)))
                    tagged = true;
            }
            if (!tagged || all.Count == 0) return text;
            var norm = text.Replace("\r\n", "\n");
            // Applies only when the answer already names a current source. Otherwise there is
            // nothing to prefer over the old file names.
            if (!all.Any(x => norm.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0)) return text;

            Func<string, bool> namesUnknownFile = s =>
            {
                foreach (Match m in FileLike.Matches(s))
                {
                    var name = m.Value.Trim('"', '(', ')', '*', '[', ']', ',', ':', ';');
                    // A match in either direction counts as known, so "spec.pdf" found in
                    // "spec.pdf," or within a longer cited path is not removed.
                    if (!all.Any(x => name.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0
                                      || x.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0))
                        return true;
                }
                return false;
            };

            var lines = new List<string>();
            foreach (var raw in norm.Split('\n'))
            {
                if (raw.Trim().Length == 0) { lines.Add(raw); continue; }
                var kept = SentenceEnd.Split(raw).Where(s => !namesUnknownFile(s)).ToList();
                if (kept.Count > 0) lines.Add(string.Join(" ", kept));
            }
            var merged = Regex.Replace(string.Join("\n", lines), @"\n{3,}", "\n\n").Trim();
            // If everything was removed, the original text stands instead of an empty answer.
            return merged.Length == 0 ? text : merged;
        }

        /// <summary>Set the very last assistant message — the one that becomes the saved reply.</summary>
        private void SetLastReply(string text)
        {
            for (int i = _history.Count - 1; i >= 0; i--)
                if (_history[i].Role == "assistant") { _history[i].Content = text; return; }
        }

        private async Task<AgentTurn> Finish(AgentTurn turn, ToolCallRequest call, AgentTool tool, CancellationToken ct)
        {
            if (_gate != null)
            {
                var ac = Ctx(call ?? new ToolCallRequest(), tool ?? new AgentTool());
                ac.TurnCards = turn.Cards.ToList();
                ac.TurnOk = turn.Ok;
                var legacy = await _gate.OnTurnEnd(ac, ct).ConfigureAwait(false);
                if (legacy != null) turn.Cards.AddRange(legacy);
            }
            return Stamp(turn);
        }

        /// <summary>Stamp this turn's per-call flags onto its result (kept off <see cref="AgentTurn"/>
        /// so that record stays the portable contract).</summary>
        private AgentTurn Stamp(AgentTurn turn)
        {
            // A turn that RAN a link tool speaks the code's words alone: the assistant messages
            // that launched the calls must not ride along into the model's context as text to
            // echo beside the card.
            if (_linkTurn || _scanBlock != null)
            {
                // _turnStart limits the clearing to this turn's messages. Earlier turns' history
                // is left alone.
                for (int i = Math.Max(0, _turnStart); i < _history.Count; i++)
                    if (_history[i].Role == "assistant" && _history[i].ToolCalls.Count > 0)
                        _history[i].Content = "";
            }
            // the card code's authored block leads the message
            if (_scanBlock != null && !turn.CodeMessagesHe.Contains(_scanBlock))
                turn.CodeMessagesHe.Insert(0, _scanBlock);
            turn.Marked = _marked;
            turn.MarkedSources = _markedSources.ToList();
            return turn;
        }

        private AgentCallContext Ctx(ToolCallRequest call, AgentTool tool)
        {
            return new AgentCallContext
            {
                Call = call,
                Tool = tool,
                Marked = _marked,
                MarkedSources = _markedSources.ToList(),
                HasNewUserMessage = _hasNewUserMessage,
                UserText = _userText,
                SeenPaths = SeenPaths
            };
        }

        private static async Task<(string Text, bool IsError)> RunTool(AgentTool tool, ToolCallRequest call, CancellationToken ct)
        {
            Result<string> r;
            try { r = await tool.Run(call.ArgumentsJson, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; } // cancel ≠ tool failure
            catch (Exception) { r = Result<string>.Failure("agent.toolFailed", L.T("solrivel.cards.agent.toolFailed")); }
            return r.Ok
                ? (r.Value ?? "", false)
                : (L.T("solrivel.cards.agent.errorPrefix") + (r.UserMessageHe ?? L.T("solrivel.cards.agent.toolFailed")), true);
        }

        private void AddEnvelope(string callId, Dictionary<string, object> envelope, bool isError)
        {
            AddToolResult(callId, MiniJson.Serialize(envelope), EvleDor.Core.Ai.Frozen.TrustLevel.Office, isError);
        }

        /// <summary>Answer every queued-but-unrun call with an envelope - the
        /// model hears exactly what the person sees instead of leaving calls
        /// "in flight".</summary>
        private void DrainQueue(string reasonKey)
        {
            while (_queue.Count > 0)
            {
                var c = _queue.Dequeue();
                _queued.Remove(c.Id ?? "");
                AddEnvelope(c.Id ?? "", GateOutcome.Env(false, "failed",
                    L.T(reasonKey)), true);
            }
        }

        private void AddAssistant(ToolChatMessage message)
        {
            if (message.ToolCalls.Count > 0)
                _answered.Clear(); // a new call batch restarts the "already answered" window
            _history.Add(message);
        }

        private void AddToolResult(string callId, string content, EvleDor.Core.Ai.Frozen.TrustLevel trust, bool isError)
        {
            callId = callId ?? "";
            // _answered is cleared only when a new call batch is added (AddAssistant). Within one
            // batch, the first result for an id wins and later ones are silently dropped. Because
            // of this, the catch block's envelope is a no-op for a call whose result was already
            // stored.
            if (!_answered.Add(callId)) return; // a host must get ONE answer per call (a doubled id makes some APIs refuse the whole transcript)
            // The engine's context gate: model-destined tool content trimmed to its
            // budget BEFORE it is stored (this history is what the model reads next round).
            content = ContextBudget.TrimToolResult(content ?? "");
            _turnSources.Append(content).Append('\n');
            _history.Add(new ToolChatMessage { Role = "tool", ToolCallId = callId, Content = content, Trust = trust, IsError = isError });
        }

        // ---------------------------------------------------------------- text patterns
        private static readonly Regex DateLike = new Regex(@"(?<!\d)\d{1,4}[./-]\d{1,2}[./-]\d{2,4}(?!\d)");
        private static readonly Regex FileLike = new Regex(@"\S+\.(txt|md|vtt|csv|pdf|docx?|xlsx?|json)\b", RegexOptions.IgnoreCase);
        private static readonly Regex ValueToken = new Regex(@"[A-Za-z0-9](?:[A-Za-z0-9+.,/-]*[A-Za-z0-9])?");
        private static readonly Regex SentenceEnd = new Regex(@"(?<=[.!?])\s+");

        /// <summary>Remove every verbatim occurrence of the guidance marker texts (own markers, so
        /// a crafted document cannot fake a boundary), longest first.</summary>
        internal static string StripGuidanceMarkers(string content)
        {
            var markers = new List<string>();
            foreach (var key in new[] { "solrivel.cards.agent.guidanceOpen", "solrivel.cards.agent.guidanceClose" })
                foreach (var fam in new[] { false, true })
                {
                    var label = Infra.Strings.SolrivelStrings.Find(key, fam) ?? "";
                    // Both the raw label and its trimmed form are stripped, so a copy without the
                    // label's padding is caught too.
                    if (label.Trim().Length > 0) { markers.Add(label); markers.Add(label.Trim()); }
                }
            // Longest first, so a marker that contains a shorter one is removed whole before the
            // shorter one can break it apart.
            markers = markers.Distinct().OrderByDescending(m => m.Length).ToList();
            bool changed = true;
            // Repeats until a full pass changes nothing, because removing one marker can join text
            // into a new marker. For example "gu[close]ardOpen" collapses to a fresh open marker.
            while (changed)
            {
                changed = false;
                foreach (var marker in markers)
                {
                    int idx;
                    while ((idx = content.IndexOf(marker, StringComparison.Ordinal)) >= 0)
                    {
                        content = content.Remove(idx, marker.Length);
                        changed = true;
                    }
                }
            }
            return content;
        }
    }
}
