/*
 * Routes the agent's tool calls and reads into cards and reply envelopes. Handles claims any call
 * with an action id plus four named tools, and OnCall sends each to the license, suggest, dismiss,
 * unmet-intent or action handler. The action and suggest routes ask CardPlanner.Decide for a
 * verdict, then Apply turns it into a GateOutcome; for dwg_editor.fix_text the bound plan comes
 * from a fresh link scan. AfterRead records a broken-link finding in a pending list shared under a
 * lock, and OnTurnEnd drains that list into finding cards. Each card is registered in the
 * CardRegistry after open cards of its kind for the same tool are superseded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Agent;
using EvleDor.Core.Ai.Catalog;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Pane;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Cards
{
    /// The agent's hook: every call goes through OnCall (catalog tools route to
    /// the board; actions get a freshly-built, bound card), every link read is
    /// checked for broken links, and every finished turn flushes the broken-link
    /// findings into at most one card per tool. The model only ever holds card ids.
    public sealed class CardGate : IAgentCardGate
    {
        /// <summary>
        /// Every dependency except executors and onUpdate must be non-null. A null executor map
        /// falls back to ActionExecutors.Default and a null onUpdate becomes a no-op, so later
        /// calls never check them. conversationId and scans are functions, so each use reads the
        /// current conversation id and scan memory at call time.
        /// </summary>
        public CardGate(IPaneHost host, IToolCatalog catalog, IRecoBudget budget, CardRegistry registry,
            IReadOnlyDictionary<string, ActionExecutor> executors, Func<string> conversationId,
            Func<ScanMemory> scans, TimeSpan licenseTimeout, Action<CardDto> onUpdate)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            _budget = budget ?? throw new ArgumentNullException(nameof(budget));
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _executors = executors ?? ActionExecutors.Default;
            _conversationId = conversationId ?? throw new ArgumentNullException(nameof(conversationId));
            _scans = scans ?? throw new ArgumentNullException(nameof(scans));
            _licenseTimeout = licenseTimeout;
            _onUpdate = onUpdate ?? (_ => { });
        }

        /// <summary>
        /// Falls back to "pane" when the host reports no surface. The value feeds planner
        /// decisions, license reads, card builds and telemetry.
        /// </summary>
        private string Surface => _host.Surface ?? "pane";

        // ---- the IAgentDispatch surface ----

        public bool Handles(AgentTool tool)
        {
            // A tool is claimed when it carries any action id or is one of the four names OnCall
            // dispatches on. A null tool is never claimed.
            return tool != null && (!string.IsNullOrEmpty(tool.ActionId)
                || tool.Definition.Name == "suggest_tool"
                || tool.Definition.Name == "reco_dismiss"
                || tool.Definition.Name == "report_unmet_intent"
                || tool.Definition.Name == "license_status");
        }

        /// <summary>
        /// Names are checked before the action id, so a named tool reaches its own handler even if
        /// it also carries an action id. Everything else falls to OnAction. Only suggest_tool and
        /// action calls do asynchronous work.
        /// </summary>
        public Task<GateOutcome> OnCall(AgentCallContext ctx, CancellationToken ct)
        {
            if (ctx.Tool.Definition.Name == "suggest_tool") return OnSuggest(ctx, ct);
            if (ctx.Tool.Definition.Name == "reco_dismiss") return Task.FromResult(OnDismiss(ctx));
            if (ctx.Tool.Definition.Name == "report_unmet_intent") return Task.FromResult(OnReportUnmet(ctx));
            if (ctx.Tool.Definition.Name == "license_status") return Task.FromResult(OnLicenseStatus(ctx));
            return OnAction(ctx, ct);
        }

        private GateOutcome OnLicenseStatus(AgentCallContext ctx)
        {
            // A null arguments string is parsed as empty.
            var asked = SolrivelTools.ParseString(ctx.Call.ArgumentsJson ?? "", "tool_id");
            // An asked id found in ToolIds.All narrows the answer to that one tool. Any other
            // value, including a missing tool_id, lists every id in ToolIds.All.
            var ids = EvleDor.Core.Ai.Frozen.ToolIds.All.Contains(asked)
                ? new[] { asked } : EvleDor.Core.Ai.Frozen.ToolIds.All.ToArray();
            var env = Env(true, "ok", "solrivel.cards.model.suggestIncluded");
            foreach (var id in ids)
            {
                var known = _catalog.Find(id);
                // Only buyable tools (or unknown ids) read a licence; the rest report unknown.
                var lic = known != null && known.Availability != ToolAvailability.Buyable
                    ? LicenseState.Of(LicenseStateKind.Unknown, 0) : ReadLicense(id);
                env.CodeMessagesHe.Add(SolrivelTools.LicenseLine(known, id, lic));
                // AskedToolId is set only when a single id was answered, so a full listing names
                // no asked tool.
                if (ids.Length == 1) env.AskedToolId = id;
            }
            env.EndTurn = true;
            return env;
        }

        /// <summary>
        /// Handles a model call to an action tool. It parses the paths, resolves the owning tool,
        /// reads its license and asks the planner. The verdict then goes to Apply with trigger
        /// "action_tool".
        /// </summary>
        private async Task<GateOutcome> OnAction(AgentCallContext ctx, CancellationToken ct)
        {
            var paths = SolrivelTools.ParseFixPaths(ctx.Call.ArgumentsJson);
            // Only a null parse result is rejected here; any list that parses continues.
            if (paths == null) return Env(false, "bad_arguments", "solrivel.cards.model.badArguments");

            var actionId = ctx.Tool.ActionId;
            // The catalog maps the action to its tool. Failing that, an action whose prefix names
            // a catalog tool that is not buyable is attributed to that tool.
            var tool = _catalog.ForAction(actionId) ?? NotBuyableOwnerOf(actionId);
            if (tool == null) return Env(false, "unknown_tool", "solrivel.cards.model.unknownTool");

            var lic = ReadLicense(tool.Id);
            // The last argument is false on this route, while OnSuggest passes whether the stated
            // need maps to an action.
            var outcome = CardPlanner.Decide(tool, lic, Surface, "action_tool", ctx.Marked, ctx.HasNewUserMessage, false);
            // A sales verdict acts on no files, so its paths are dropped unchecked. Every other
            // verdict needs each path checked.
            if (outcome != CardOutcome.SalesCandidate)
            {
                // The allow-list is tools_seen: only paths a tool returned get
                // acted on.
                var resolved = new List<string>();
                foreach (var p in paths)
                {
                    // One unresolved path rejects the whole call with path_not_seen. The resolved
                    // forms replace the model's spelling of the paths.
                    var real = ctx.SeenPaths.Resolve(p);
                    if (real == null) return Env(false, "path_not_seen", "solrivel.cards.model.pathNotSeen");
                    resolved.Add(real);
                }
                paths = resolved;
            }
            else paths = new List<string>();
            // need is empty on this route, so NeedLines adds nothing to replies built from here.
            return await Apply(outcome, tool, actionId, lic, "action_tool", ctx, paths, ct, "").ConfigureAwait(false);
        }

        /// Runs a planner verdict into a gate outcome. Shared by the model's own
        /// calls (OnCall) and the direct-question route (OnSuggest).
        private async Task<GateOutcome> Apply(CardOutcome outcome, ToolCatalogEntry tool, string actionId,
            LicenseState lic, string trigger, AgentCallContext ctx, List<string> paths, CancellationToken ct,
            string need = "")
        {
            // Each verdict ends in its own envelope, and any unlisted verdict reads as a
            // suppressed recommendation that is still ok. The three rejection branches return
            // without setting EndTurn. OnSuggest sets EndTurn on whatever Apply returns, but
            // OnAction does not.
            switch (outcome)
            {
                case CardOutcome.ActionCard:
                    // The card is bound to what is on the page NOW, not to the last read.
                    var plan = await BuildPlan(actionId, paths, lic, ct).ConfigureAwait(false);
                    // A failed scan ends the turn with the scan's note and no card.
                    if (plan.ScanFailed)
                    {
                        var env = Env(false, "scan_failed", "solrivel.cards.model.scanFailed");
                        env.CodeMessagesHe.AddRange(plan.NotesHe);
                        env.EndTurn = true;
                        return env;
                    }
                    // When the fresh read leaves nothing to act on, the reply carries the plan's
                    // notes instead of a card. These notes say, for example, which requested files
                    // were already fixed.
                    if (plan.NothingToFix)
                    {
                        var env = Env(true, "ok", "solrivel.cards.model.allFixed");
                        env.CodeMessagesHe.AddRange(plan.NotesHe);
                        env.EndTurn = true;
                        return env;
                    }
                    // Only a marked turn gives the card a source file, which is the first marked
                    // source or empty.
                    var sourceFile = ctx.Marked ? FirstSource(ctx.MarkedSources) : "";
                    // NewActionCard supersedes any open action or approval card for the same tool
                    // and action before it registers this one.
                    var card = NewActionCard(tool, lic, plan, trigger, sourceFile);
                    var shown = Env(true, "card_shown", "solrivel.cards.model.cardShown");
                    shown.Cards.Add(card);
                    shown.CodeMessagesHe.AddRange(plan.NotesHe);
                    shown.EndTurn = true; // one card per turn
                    return shown;

                case CardOutcome.SalesCandidate:
                    // Nothing is ever sold on a marked turn.
                    if (ctx.Marked)
                    {
                        var rejected = Env(false, "rejected_marked_turn", "solrivel.cards.model.rejectedMarked");
                        rejected.EndTurn = true;
                        return rejected;
                    }
                    // asked tells the budget whether the user's own words raised this tool,
                    // counting either a name mention or a commerce phrasing. AskedId names the
                    // tool only on a literal name mention, so a commerce phrasing alone can widen
                    // the budget without setting AskedToolId.
                    var asked = UserAsked(ctx.UserText, tool);
                    var sales = TrySales(tool, actionId, lic, trigger, asked);
                    // A null from TrySales means the budget refused or failed. The reply then
                    // reports a suppressed recommendation with ok set.
                    if (sales == null) return Env(true, "ok", "solrivel.cards.model.recoSuppressed");
                    var env2 = Env(true, "card_shown", "solrivel.cards.model.cardShown");
                    env2.Cards.Add(sales);
                    env2.EndTurn = true;
                    env2.AskedToolId = AskedId(ctx.UserText, tool);
                    return env2;

                case CardOutcome.ComingReply:
                    var coming = Env(true, "tool_coming", "solrivel.cards.model.coming");
                    // The reply holds the coming text, then the need lines without a next-step
                    // line, then the manual line. After that, an unmet-intent note is filed for
                    // the tool. The external branch below builds the same text without the manual
                    // line or the note.
                    coming.CodeMessagesHe.Add(CardText.Plain("solrivel.cards.coming.reply",
                        ("tool", tool.NameHe)) + NeedLines(tool, need, false) + "\n" + ManualText(tool));
                    SafeUnmet(tool.Id);
                    coming.EndTurn = true;
                    coming.AskedToolId = AskedId(ctx.UserText, tool);
                    return coming;

                case CardOutcome.ExternalReply:
                    var external = Env(true, "tool_coming", "solrivel.cards.model.coming");
                    external.CodeMessagesHe.Add(CardText.Plain("solrivel.cards.external.reply",
                        ("tool", tool.NameHe)) + NeedLines(tool, need, false));
                    external.EndTurn = true;
                    external.AskedToolId = AskedId(ctx.UserText, tool);
                    return external;

                case CardOutcome.LicenseUnreadable:
                    // An unreadable license is reported as a failure. The same localized text goes
                    // into both the envelope message and the code messages.
                    var unreadable = Env(false, "license_unreadable", "solrivel.cards.license.unreadable");
                    unreadable.CodeMessagesHe.Add(L.T("solrivel.cards.license.unreadable"));
                    unreadable.EndTurn = true;
                    return unreadable;

                case CardOutcome.IncludedReply:
                    var inc = Env(true, "ok", "solrivel.cards.model.suggestIncluded");
                    inc.CodeMessagesHe.Add(CardText.Plain("solrivel.cards.suggest.included",
                        ("tool", tool.NameHe)) + NeedLines(tool, need, true));
                    inc.AskedToolId = AskedId(ctx.UserText, tool);
                    inc.EndTurn = true;
                    return inc;

                case CardOutcome.TrialReply:
                    var trial = Env(true, "ok", "solrivel.cards.model.suggestIncluded"); // the same calm shape
                    // Exactly one use left picks the trialOne text, and any other count, zero
                    // included, picks the general trial text. The count is formatted with the
                    // invariant culture, so its digits do not follow the user's locale.
                    trial.CodeMessagesHe.Add(CardText.Plain(
                        lic.TrialUsesLeft == 1 ? "solrivel.cards.suggest.trialOne" : "solrivel.cards.suggest.trial",
                        ("tool", tool.NameHe), ("left", lic.TrialUsesLeft.ToString(
                            System.Globalization.CultureInfo.InvariantCulture))) + NeedLines(tool, need, true));
                    trial.AskedToolId = AskedId(ctx.UserText, tool);
                    trial.EndTurn = true;
                    return trial;

                case CardOutcome.RejectedMarked:
                    // This and the next two replies leave EndTurn unset.
                    return Env(false, "rejected_marked_turn", "solrivel.cards.model.rejectedMarked");

                case CardOutcome.RejectedNoUserMessage:
                    return Env(false, "rejected_no_user_message", "solrivel.cards.model.rejectedNoUser");

                case CardOutcome.UnknownTool:
                    return Env(false, "unknown_tool", "solrivel.cards.model.unknownTool");

                default:
                    return Env(true, "ok", "solrivel.cards.model.recoSuppressed");
            }
        }

        /// The user stated an intent the catalog cannot meet. The tool is
        /// resolved from the catalog; no card and no licence state are involved,
        /// only the unmet-intent note.
        private GateOutcome OnReportUnmet(AgentCallContext ctx)
        {
            // The intent code must match an entry of SolrivelTools.UnmetIntents exactly, with case
            // counting. Anything else gets the cannot-do reply and files nothing.
            var code = SolrivelTools.ParseUnmetIntent(ctx.Call.ArgumentsJson);
            if (!SolrivelTools.UnmetIntents.Contains(code, StringComparer.Ordinal))
            {
                // Unknown intent: nothing to file, nothing to show.
                var noMatch = Env(true, "no_match", "solrivel.cards.model.noMatch");
                noMatch.CodeMessagesHe.Add(L.T("solrivel.cards.tools.cannotDo"));
                noMatch.EndTurn = true;
                return noMatch;
            }

            // A marked turn never files.
            if (ctx.Marked)
            {
                var rejected = Env(false, "rejected_marked_turn", "solrivel.cards.model.rejectedMarked");
                rejected.EndTurn = true;
                return rejected;
            }
            // Only a fresh user message can file.
            if (!ctx.HasNewUserMessage)
            {
                var rejected = Env(false, "rejected_no_user_message", "solrivel.cards.model.rejectedNoUser");
                rejected.EndTurn = true;
                return rejected;
            }

            // The intent code doubles as a catalog id here. When no tool is found, the reply uses
            // a fixed tool name and the note is still filed under the code.
            var tool = _catalog.Find(code);
            var reported = Env(true, "ok", "solrivel.cards.model.unmetReported");
            reported.CodeMessagesHe.Add(CardText.Plain(
                "solrivel.cards.unmet.easy_areas", ("tool", tool?.NameHe ?? "CALVARA Easy Areas")));
            // The note is filed after the reply text is built, and a telemetry fault cannot fail
            // the call.
            SafeUnmet(code);
            reported.EndTurn = true;
            return reported;
        }

        /// <summary>
        /// Answers a direct question about a need. It maps the need to a catalog tool and rejects
        /// marked or stale turns before any license is read. It then decides again with the real
        /// license and hands that verdict to Apply.
        /// </summary>
        private async Task<GateOutcome> OnSuggest(AgentCallContext ctx, CancellationToken ct)
        {
            var need = SolrivelTools.ParseNeed(ctx.Call.ArgumentsJson);
            var tool = Catalog.ToolNeeds.ToolFor(need, _catalog);
            if (tool == null)
            {
                var empty = Env(true, "no_match", "solrivel.cards.model.noMatch");
                empty.CodeMessagesHe.Add(L.T("solrivel.cards.tools.cannotDo"));
                empty.EndTurn = true;
                return empty;
            }
            // A marked turn or one without a fresh user message is rejected
            // before any licence is read.
            GateOutcome rejectedOut;
            // This first decision uses an Unknown license only to catch the two rejections. Any
            // other verdict from it is discarded.
            var pre = CardPlanner.Decide(tool, LicenseState.Of(LicenseStateKind.Unknown, 0), Surface,
                "direct_question", ctx.Marked, ctx.HasNewUserMessage, false);
            if (pre == CardOutcome.RejectedMarked || pre == CardOutcome.RejectedNoUserMessage)
            {
                rejectedOut = await Apply(pre, tool, "", LicenseState.Of(LicenseStateKind.Unknown, 0),
                    "direct_question", ctx, new List<string>(), ct, "").ConfigureAwait(false);
                rejectedOut.EndTurn = true;
                return rejectedOut;
            }

            // The catalog row's first action is the default; an action card
            // takes the action that matches the stated need, and the budget
            // checks are skipped when such an action exists.
            var actionId = tool.ActionIds.FirstOrDefault() ?? "";
            // Only buyable tools read a license; every other tool keeps Unknown.
            var lic = tool.Availability == ToolAvailability.Buyable
                ? ReadLicense(tool.Id) : LicenseState.Of(LicenseStateKind.Unknown, 0);
            // buyability holds the action that matches the need, or is empty. A non-empty value
            // lets the planner choose an action card, and only then does it replace the first
            // catalog action.
            var buyability = Catalog.ToolNeeds.ActionFor(need, tool);
            var outcome = CardPlanner.Decide(tool, lic, Surface, "direct_question",
                ctx.Marked, ctx.HasNewUserMessage, buyability.Length > 0);
            if (outcome == CardOutcome.ActionCard) actionId = buyability;
            // Paths are empty, so for dwg_editor.fix_text BuildPlan targets the default batch from
            // a fresh scan.
            var applied = await Apply(outcome, tool, actionId, lic,
                "direct_question", ctx, new List<string>(), ct, need).ConfigureAwait(false);
            // When Apply yields neither a card nor a message, the tool's catalog line is added so
            // the user still gets an answer. A suppressed sales card is one such case.
            if (applied.Cards.Count == 0 && applied.CodeMessagesHe.Count == 0)
                applied.CodeMessagesHe.Add(Catalog.ToolNeeds.CatalogLine(tool));
            applied.EndTurn = true;
            return applied;
        }

        /// What the asker said they want to do: the tool's own purpose line,
        /// then, for a usable tool, what they do next.
        private static string NeedLines(ToolCatalogEntry tool, string need, bool usable)
        {
            // With no stated need nothing is added. Otherwise the tool's purpose line, when it has
            // one, goes on a new line. For a usable tool a next-step line follows: askMe for need
            // reversed_hebrew_dwg, and inRevit for any other need.
            if (string.IsNullOrEmpty(need)) return "";
            var lines = "";
            var purpose = Catalog.ToolNeeds.PurposeLine(tool);
            if (purpose != null) lines += "\n" + CardText.Flatten(purpose);
            if (!usable) return lines;
            lines += "\n" + (string.Equals(need, "reversed_hebrew_dwg", StringComparison.Ordinal)
                ? CardText.Plain("solrivel.cards.suggest.askMe", ("dwg", "DWG"))
                : CardText.Plain("solrivel.cards.suggest.inRevit", ("tool", tool.NameHe), ("app", "Revit")));
            return lines;
        }

        /// The user said "stop": the suppression is persisted BEFORE the
        /// textual acknowledgement, so the words never claim a state the file
        /// did not reach. The tool must resolve from the catalog; the telemetry
        /// is tracked as "dismissed".
        private GateOutcome OnDismiss(AgentCallContext ctx)
        {
            // The tool id must resolve from the catalog, and the turn must carry a new user
            // message, before anything is recorded.
            var tool = _catalog.Find(SolrivelTools.ParseToolId(ctx.Call.ArgumentsJson));
            if (tool == null) return Env(false, "unknown_tool", "solrivel.cards.model.unknownTool");
            // Like every other state-changing call, only an explicit user turn.
            if (!ctx.HasNewUserMessage) return Env(false, "rejected_no_user_message", "solrivel.cards.model.rejectedNoUser");
            // RecordStop reports whether the stop was saved, and the reply claims the stop only
            // when it was.
            var saved = RecoBudget.RecordStop(_budget, tool.Id);
            var env = Env(true, "ok", "solrivel.cards.model.stopped");
            env.CodeMessagesHe.Add(saved
                ? CardText.Plain("solrivel.cards.stop.reply", ("tool", tool.NameHe))
                : L.T("solrivel.cards.stop.notSaved"));
            env.EndTurn = true;
            env.AskedToolId = AskedId(ctx.UserText, tool);
            // The license is read here only to tag the dismissed event.
            Telemetry(tool.Id, ReadLicense(tool.Id), "dismissed", "direct_question");
            return env;
        }

        // ---- the IAgentCardGate extension points ----

        public Task<IReadOnlyList<CardDto>> AfterRead(AgentCallContext ctx, CancellationToken ct)
        {
            // Any read other than vitruvius_scan_links returns this empty list.
            IReadOnlyList<CardDto> none = new CardDto[0];
            // The link scan is the only finding read here.
            if (ctx.Tool.Definition.Name != "vitruvius_scan_links") return Task.FromResult(none);
            // The card is built from the scan memory's last recorded result, not from the call's
            // arguments. It is built only when that result holds at least one link with status
            // broken_hebrew.
            var scan = _scans();
            var links = scan.Last;
            if (links == null || !links.Any(IsBroken)) return Task.FromResult(none);

            var card = NewCheckCard(links);
            // The finding code is kept once in the pending list, and is also tagged as marked when
            // the read came on a marked turn. Both collections share the _pendingFindings lock
            // because OnTurnEnd drains them.
            lock (_pendingFindings)
            {
                if (!_pendingFindings.Contains("links.broken_hebrew"))
                    _pendingFindings.Add("links.broken_hebrew");
                if (ctx.Marked) _findingsFromMarkedTurn.Add("links.broken_hebrew");
            }
            // The check card is returned at once, while any action or sales card for the finding
            // waits for OnTurnEnd.
            return Task.FromResult<IReadOnlyList<CardDto>>(new[] { card });
        }

        public async Task<IReadOnlyList<CardDto>> OnTurnEnd(AgentCallContext ctx, CancellationToken ct)
        {
            var cards = new List<CardDto>();
            HashSet<string> markedAtFind;
            List<string> findings;
            // Both collections are copied and cleared under the lock. A finding recorded after
            // this point waits for the next turn, and none is flushed twice.
            lock (_pendingFindings)
            {
                findings = _pendingFindings.ToList();
                _pendingFindings.Clear();
                markedAtFind = new HashSet<string>(_findingsFromMarkedTurn, StringComparer.Ordinal);
                _findingsFromMarkedTurn.Clear();
            }
            // A plain "it doesn't bother me" reads like acceptance: the broken
            // links finding drops. Only on a fresh, clean user turn.
            if (ctx.HasNewUserMessage && ctx.TurnOk && UserReports.SaysTextIsFine(ctx.UserText))
                findings.Remove("links.broken_hebrew");
            // handled keeps one card set per owning tool, even when several findings map to the
            // same tool.
            var handled = new HashSet<string>(StringComparer.Ordinal);
            foreach (var fc in findings)
            {
                var tool = _catalog.ForFinding(fc);
                if (tool == null || !handled.Add(tool.Id)) continue;
                // A single card per turn: when this turn's reply opened an
                // action or sales card for the same tool, a finding flush must
                // not pile a second one on top of it.
                if (ctx.TurnCards.Any(c => c.ToolId == tool.Id
                    && (c.Kind == "action" || c.Kind == "sales"))) continue;
                // A finding counts as marked if any read that recorded it was on a marked turn.
                // That keeps FindingCards from offering a sales card for it.
                cards.AddRange(await FindingCards(fc, markedAtFind.Contains(fc),
                    ctx.MarkedSources, ctx.UserText, ct).ConfigureAwait(false));
            }
            return cards;
        }

        // ---- turn-end cards, user clicks, shared with the consent scan ----

        /// The finding's card(s) for its owning tool, exactly as the turn-end
        /// flush builds them.
        public async Task<List<CardDto>> FindingCards(string findingCode, bool marked,
            IReadOnlyList<string> markedSources, string userText, CancellationToken ct)
        {
            // Only a tool that lists an action for this finding code produces cards.
            var cards = new List<CardDto>();
            var tool = _catalog.ForFinding(findingCode);
            if (tool == null || !tool.FindingActions.TryGetValue(findingCode, out var actionId)) return cards;
            var lic = ReadLicense(tool.Id);
            // The planner runs with trigger "finding", no new user message and no need action. An
            // action card is added only when the fresh plan has work and the scan did not fail. A
            // sales card is added only for an unmarked finding that the budget allows.
            var outcome = CardPlanner.Decide(tool, lic, Surface, "finding", marked, false, false);
            if (outcome == CardOutcome.ActionCard)
            {
                var plan = await BuildPlan(actionId, new List<string>(), lic, ct).ConfigureAwait(false);
                if (!plan.NothingToFix && !plan.ScanFailed)
                    cards.Add(NewActionCard(tool, lic, plan, "finding", marked ? FirstSource(markedSources) : ""));
            }
            else if (outcome == CardOutcome.SalesCandidate && !marked)
            {
                var sales = TrySales(tool, actionId, lic, "finding", UserAsked(userText, tool));
                if (sales != null) cards.Add(sales);
            }
            return cards;
        }

        /// The "check links" card shown after a link read that found broken links.
        /// No sales line, no telemetry.
        public CardDto NewCheckCard(IReadOnlyList<LinkInfo> links)
        {
            // The card takes the next registry id and is registered with trigger "finding", no
            // license and no plan. No supersession runs before it.
            var card = CardBuilder.CheckLinks(_registry.NextId(), links);
            _registry.Register(new CardRecord { Dto = card, Trigger = "finding" });
            return card;
        }

        /// A suggestion card, unless the budget says no.
        public CardDto TrySales(ToolCatalogEntry tool, string actionId, LicenseState lic,
            string trigger, bool userAsked)
        {
            bool allowed;
            // Any exception from the budget counts as a refusal.
            try { allowed = _budget.MayShowSalesCard(tool.Id, _conversationId(), userAsked); }
            catch (Exception) { allowed = false; } // a budget fault never shows a card
            if (!allowed) return null;
            // Every open sales card the registry lists for this tool is superseded before the new
            // card takes the next id.
            foreach (var old in _registry.ActiveOf(new[] { "sales" }, tool.Id, ""))
                Supersede(old);
            var card = CardBuilder.Sales(_registry.NextId(), tool, actionId, lic, Surface, trigger, _catalog);
            _registry.Register(new CardRecord { Dto = card, Trigger = trigger, LicAtBuild = lic });
            // NoteShown runs after registration and any fault in it is swallowed, so the card is
            // still returned and its shown event still sent.
            Safe(() => _budget.NoteShown(tool.Id, _conversationId()));
            Telemetry(tool.Id, lic, "shown", trigger);
            return card;
        }

        public CardDto NewActionCard(ToolCatalogEntry tool, LicenseState lic, ActionPlan plan,
            string trigger, string sourceFile)
        {
            // One card per tool+action at a time: a newer card supersedes an
            // open one.
            foreach (var old in _registry.ActiveOf(new[] { "action", "approval" }, tool.Id, plan.ActionId))
                Supersede(old);
            // Writability is judged only by whether the host reports a model folder. The record
            // keeps the plan, license and executor so later handling of the card can reach them.
            var folderWritable = _host.ModelFolder != null;
            var card = CardBuilder.Action(_registry.NextId(), tool, lic, plan, Surface, folderWritable, sourceFile);
            _registry.Register(new CardRecord
            {
                Dto = card, Trigger = trigger, Plan = plan, LicAtBuild = lic,
                Executor = ExecutorFor(plan.ActionId),
            });
            Telemetry(tool.Id, lic, "shown", trigger);
            return card;
        }

        public ActionExecutor ExecutorFor(string actionId)
        {
            // A null action id is looked up as empty. An unknown id yields null, which PlannedUses
            // treats as zero uses.
            return _executors.TryGetValue(actionId ?? "", out var executor) ? executor : null;
        }

        public Task<ActionPlan> BuildPlan(string actionId, List<string> paths, LicenseState lic, CancellationToken ct)
        {
            // A null path list becomes empty. Passing no old plan keeps Plan out of refresh mode.
            return Plan(actionId, paths ?? new List<string>(), null, lic, ct);
        }

        public Task<ActionPlan> RefreshPlan(ActionPlan old, LicenseState lic, CancellationToken ct)
        {
            // Passing the old plan, or a new empty one when old is null, puts Plan into refresh
            // mode. For other actions, refresh keeps the old file count and names. For the scan
            // action, it buckets the old paths even when there are none.
            return Plan(old?.ActionId ?? "", old?.Paths?.ToList() ?? new List<string>(), old ?? new ActionPlan(), lic, ct);
        }

        // ---- planning: what the card is bound to, decided fresh ----

        private async Task<ActionPlan> Plan(string actionId, List<string> paths, ActionPlan refreshOf,
            LicenseState lic, CancellationToken ct)
        {
            // Refresh mode depends only on whether refreshOf was given, not on its contents.
            var refresh = refreshOf != null;
            // Dedupe drops empty paths and repeats that normalize to the same key.
            paths = Dedupe(paths);
            var plan = new ActionPlan
            {
                ActionId = actionId ?? "",
                Paths = paths.ToList(),
                FileNames = paths.Select(CardBuilder.FileNameOf).ToList(),
            };
            // Only dwg_editor.fix_text is planned from a fresh scan. Any other action keeps the
            // given paths, and its count is the old plan's on refresh, the path count when paths
            // were given, or null when none were.
            if (!string.Equals(actionId, "dwg_editor.fix_text", StringComparison.Ordinal))
            {
                plan.FileCount = refresh ? refreshOf.FileCount : (paths.Count > 0 ? (int?)paths.Count : null);
                if (refresh && refreshOf.FileNames.Count > 0) plan.FileNames = refreshOf.FileNames.ToList();
                plan.PlannedUses = PlannedUses(plan, lic);
                return plan;
            }

            var scanned = await FreshScan(ct).ConfigureAwait(false);
            if (!scanned.Ok)
            {
                // A scan failure empties the plan's targets. It carries the scan's own message, or
                // the generic scan-failed text when the scan gave none.
                plan.ScanFailed = true;
                plan.Paths = new List<string>();
                plan.FileNames = new List<string>();
                plan.FileCount = 0;
                plan.NotesHe.Add(scanned.UserMessageHe ?? SolrivelTools.ScanFailedText());
                return plan;
            }
            // Null links are dropped before indexing.
            var links = (scanned.Value ?? System.Array.Empty<LinkInfo>()).Where(l => l != null).ToList();
            var byPath = new Dictionary<string, LinkInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in links)
            {
                // Links are indexed by normalized path with case ignored. Empty keys are skipped,
                // and the first link wins on a duplicate key.
                var key = PathSet.Normalize(l.Path);
                if (key.Length > 0 && !byPath.ContainsKey(key)) byPath[key] = l;
            }

            // Named paths, or any refresh even with no paths, are bucketed one by one. Otherwise
            // the default batch is taken from all scanned links.
            if (paths.Count > 0 || refresh)
            {
                // The model's amount idea (file_count / the asked names) is a
                // suggestion, never the basis: buckets come from a fresh read.
                var wasFixed = new List<string>();
                var gone = new List<string>();
                var wasClean = new List<string>();
                var notRead = new List<string>();
                var ready = new List<string>();
                foreach (var p in paths)
                {
                    // A path lands in the first bucket that matches: missing from the scan, status
                    // fixed, status clean, a status InDefaultFix rejects, or ready. Example: paths
                    // a with status fixed, b absent from the scan, and c with a status
                    // InDefaultFix accepts give wasFixed=[a], gone=[b], ready=[c].
                    if (!byPath.TryGetValue(PathSet.Normalize(p), out var info)) gone.Add(p);
                    else if (string.Equals(info.Status, "fixed", StringComparison.Ordinal)) wasFixed.Add(p);
                    else if (string.Equals(info.Status, "clean", StringComparison.Ordinal)) wasClean.Add(p);
                    else if (!LinkStatus.InDefaultFix(info.Status)) notRead.Add(p);
                    else ready.Add(p);
                }
                // With nothing ready, the plan becomes a list of notes with no targets. A refresh
                // reports fixed files as skipped, while a first request reports them as already
                // fixed and also lists what else the scan still holds.
                if (ready.Count == 0)
                {
                    plan.NothingToFix = true;
                    plan.AlreadyFixed = wasFixed.Count > 0;
                    plan.Paths = new List<string>();
                    plan.FileNames = new List<string>();
                    plan.FileCount = 0;
                    if (wasFixed.Count > 0)
                        plan.NotesHe.Add(NamesLine(refresh ? "solrivel.cards.tools.plan.skippedFixedOne" : "solrivel.cards.tools.plan.requestedFixedOne",
                            refresh ? "solrivel.cards.tools.plan.skippedFixedMany" : "solrivel.cards.tools.plan.requestedFixedMany", wasFixed));
                    if (gone.Count > 0) plan.NotesHe.Add(NamesLine("solrivel.cards.tools.plan.notLinked", "solrivel.cards.tools.plan.notLinked", gone));
                    if (wasClean.Count > 0) plan.NotesHe.Add(NamesLine("solrivel.cards.tools.plan.cleanOne", "solrivel.cards.tools.plan.cleanMany", wasClean));
                    if (notRead.Count > 0) plan.NotesHe.Add(NamesLine("solrivel.cards.tools.plan.notReadOne", "solrivel.cards.tools.plan.notReadMany", notRead));
                    if (!refresh)
                    {
                        var asked = new HashSet<string>(paths.Select(PathSet.Normalize), StringComparer.OrdinalIgnoreCase);
                        plan.NotesHe.AddRange(OthersLines(links.Where(l => !asked.Contains(PathSet.Normalize(l.Path))).ToList()));
                    }
                    // paths is empty here only on a refresh with no old paths, which also gets the
                    // general nothing-to-fix line.
                    if (paths.Count == 0) plan.NotesHe.Add(CardText.Plain("solrivel.cards.tools.nothingToFix", ("dwg", "DWG")));
                    return plan;
                }
                // When some paths are ready, the rest are still named in notes. The card carries
                // only the ready ones, with file names taken from the scan where it has them.
                if (wasFixed.Count > 0) plan.NotesHe.Add(NamesLine("solrivel.cards.tools.plan.skippedFixedOne", "solrivel.cards.tools.plan.skippedFixedMany", wasFixed));
                if (gone.Count > 0) plan.NotesHe.Add(NamesLine("solrivel.cards.tools.plan.notLinked", "solrivel.cards.tools.plan.notLinked", gone));
                if (wasClean.Count > 0) plan.NotesHe.Add(NamesLine("solrivel.cards.tools.plan.cleanOne", "solrivel.cards.tools.plan.cleanMany", wasClean));
                if (notRead.Count > 0) plan.NotesHe.Add(NamesLine("solrivel.cards.tools.plan.notReadOne", "solrivel.cards.tools.plan.notReadMany", notRead));
                plan.Paths = ready;
                plan.FileNames = ready.Select(p => NameOf(byPath, p)).ToList();
                plan.FileCount = ready.Count;
            }
            else
            {
                // With no links at all, the notes say none were found. With links but an empty
                // default batch, NothingLeftLines explains why.
                if (links.Count == 0)
                {
                    plan.NothingToFix = true;
                    plan.NotesHe.Add(CardText.Plain("solrivel.cards.tools.links.none", ("dwg", "DWG")));
                    return plan;
                }
                var batch = LinkStatus.DefaultFixList(links);
                if (batch.Count == 0)
                {
                    plan.NothingToFix = true;
                    // AlreadyFixed is true when any scanned link has status fixed.
                    plan.AlreadyFixed = links.Any(l => string.Equals(l.Status, "fixed", StringComparison.Ordinal));
                    plan.NotesHe.AddRange(NothingLeftLines(links));
                    return plan;
                }
                plan.Paths = batch.Select(l => l.Path).ToList();
                plan.FileNames = batch.Select(l => !string.IsNullOrEmpty(l.FileName) ? l.FileName : CardBuilder.FileNameOf(l.Path)).ToList();
                plan.FileCount = batch.Count;
            }

            // Trial uses are computed only after the final paths and count are set.
            plan.PlannedUses = PlannedUses(plan, lic);
            return plan;
        }

        /// A fresh look at the host's links, the same way a read tool gets one.
        public async Task<Result<IReadOnlyList<LinkInfo>>> FreshScan(CancellationToken ct)
        {
            Result<IReadOnlyList<LinkInfo>> scanned;
            try
            {
                // Cancellation propagates to the caller; any other exception becomes a scan.failed
                // result.
                scanned = await SolrivelTools.ScanLinksChecked(_host.Revit, () => _host.ModelFolder, ct)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            // A failed scan is not remembered; the inventory stays from before.
            catch (Exception) { scanned = Result<IReadOnlyList<LinkInfo>>.Failure("scan.failed", SolrivelTools.ScanFailedText(), null); }
            // A successful result is recorded in the scan memory only while the token is not
            // cancelled, and the result is returned either way. AfterRead later reads that memory
            // through scans().Last.
            if (scanned.Ok && !ct.IsCancellationRequested)
                _scans().RecordScan(scanned.Value ?? System.Array.Empty<LinkInfo>());
            return scanned;
        }

        internal static List<string> NothingLeftLines(IReadOnlyList<LinkInfo> links)
        {
            var lines = new List<string>();
            // If every link is fixed, a single all-fixed line is the whole answer. Otherwise the
            // nothing-to-fix line comes first, then counts of fixed, clean and not-read links,
            // each only when positive. For example, 2 fixed and 1 clean give three lines.
            if (links.Count > 0 && links.All(l => string.Equals(l.Status, "fixed", StringComparison.Ordinal)))
            {
                lines.Add(CardText.Plain("solrivel.cards.tools.allFixed", ("dwg", "DWG")));
                return lines;
            }
            lines.Add(CardText.Plain("solrivel.cards.tools.nothingToFix", ("dwg", "DWG")));
            var wasFixed = links.Count(l => string.Equals(l.Status, "fixed", StringComparison.Ordinal));
            var clean = links.Count(l => string.Equals(l.Status, "clean", StringComparison.Ordinal));
            // Not read means a status that LinkStatus counts neither as read nor as part of the
            // default batch.
            var notRead = links.Count(l => !LinkStatus.WasRead(l.Status) && !LinkStatus.InDefaultFix(l.Status));
            if (wasFixed > 0) lines.Add(Count("solrivel.cards.tools.plan.countFixed", wasFixed));
            if (clean > 0) lines.Add(Count("solrivel.cards.tools.plan.countClean", clean));
            if (notRead > 0) lines.Add(Count("solrivel.cards.tools.plan.countNotRead", notRead));
            return lines;
        }

        /// What is left out of a partial request, in words the user knows: the
        /// still-broken, the unchecked, the not-readable.
        internal static List<string> OthersLines(IReadOnlyList<LinkInfo> others)
        {
            var lines = new List<string>();
            // Each count becomes a line only when positive. For example, 3 broken_hebrew and 1
            // unchecked among the unrequested links give two lines, with counts 3 and 1.
            var broken = others.Count(l => string.Equals(l.Status, "broken_hebrew", StringComparison.Ordinal));
            var @unchecked = others.Count(l => string.Equals(l.Status, "unchecked", StringComparison.Ordinal));
            var notRead = others.Count(l => !LinkStatus.WasRead(l.Status) && !LinkStatus.InDefaultFix(l.Status));
            if (broken > 0) lines.Add(Count("solrivel.cards.tools.plan.othersBroken", broken));
            if (@unchecked > 0) lines.Add(Count("solrivel.cards.tools.plan.othersUnchecked", @unchecked));
            if (notRead > 0) lines.Add(Count("solrivel.cards.tools.plan.othersNotRead", notRead));
            return lines;
        }

        internal static List<string> Dedupe(IEnumerable<string> paths)
        {
            // Paths are compared by normalized form with case ignored, falling back to the raw
            // string when normalization yields empty. The first spelling is kept and order is
            // preserved, so two entries whose normalized forms differ only in case keep just the
            // first.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<string>();
            foreach (var p in paths ?? Array.Empty<string>())
            {
                if (string.IsNullOrEmpty(p)) continue;
                var key = PathSet.Normalize(p);
                if (seen.Add(key.Length > 0 ? key : p)) list.Add(p);
            }
            return list;
        }

        private static string Count(string key, int n)
        {
            // The count is formatted with the invariant culture.
            return CardText.Plain(key, ("count", n.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        private static string NamesLine(string oneKey, string manyKey, List<string> paths)
        {
            // Exactly one path picks oneKey and any other count picks manyKey. Each file name is
            // cleaned and passed through Isolate before the names are joined with commas.
            return CardText.Plain(paths.Count == 1 ? oneKey : manyKey,
                ("dwg", "DWG"),
                ("names", string.Join(", ", paths.Select(p => SolrivelTools.Isolate(CardText.CleanValue(CardBuilder.FileNameOf(p)))))));
        }

        private static string NameOf(Dictionary<string, LinkInfo> byPath, string path)
        {
            // Prefers the scan's file name and falls back to one derived from the path.
            return byPath.TryGetValue(PathSet.Normalize(path), out var info) && !string.IsNullOrEmpty(info.FileName)
                ? info.FileName : CardBuilder.FileNameOf(path);
        }

        public int PlannedUses(ActionPlan plan, LicenseState lic)
        {
            // UsesUnknown is reset first, so a plan re-costed under a non-trial license drops any
            // old flag. Only a trial license with a known executor asks for a count. A null answer
            // from the executor marks the uses unknown and counts as zero.
            plan.UsesUnknown = false;
            if (lic.Kind != LicenseStateKind.Trial) return 0;
            var executor = ExecutorFor(plan.ActionId);
            if (executor == null) return 0;
            var uses = executor.PlannedUses(_host, plan.FileCount, plan.Paths);
            plan.UsesUnknown = uses == null;
            return uses ?? 0;
        }

        // ---- supersession, links, telemetry ----

        public void Supersede(CardRecord rec) { Supersede(rec, "solrivel.cards.card.superseded"); }

        public void Supersede(CardRecord rec, string summaryKey)
        {
            // The registry is updated before the pane is told, so a pane fault leaves the registry
            // change in place.
            var updated = CardBuilder.Superseded(rec.Dto, summaryKey);
            _registry.Update(rec, updated, false);
            try { _onUpdate(updated); } catch (Exception) { /* the pane is gone */ }
        }

        public LicenseState ReadLicense(string toolId)
        {
            // Each license read goes through LicenseReader with the host's license source, the
            // current surface and the constructor's timeout.
            return LicenseReader.Read(_host.License, toolId, Surface, _licenseTimeout);
        }

        public void Telemetry(string toolId, LicenseState lic, string action, string trigger)
        {
            try
            {
                // A host without telemetry sends nothing. The event carries the license's wire
                // form.
                _host.Telemetry?.Reco(new SolrivelRecoEvent
                {
                    Tool = toolId, LicenseState = lic.Wire, Action = action,
                    Surface = Surface, Trigger = trigger,
                });
            }
            catch (Exception) { /* telemetry never breaks the card path */ }
        }

        /// <summary>
        /// Flattens the tool's manual line into plain reply text.
        /// </summary>
        public string ManualText(ToolCatalogEntry tool) { return CardText.Flatten(CardBuilder.ManualLine(tool)); }

        /// An action id whose prefix (before the first dot) names a catalog
        /// tool that is not buyable resolves to that tool.
        private ToolCatalogEntry NotBuyableOwnerOf(string actionId)
        {
            // No dot, or a dot in the first position, gives no prefix and so no tool. Example:
            // "dwg_editor.fix_text" looks up "dwg_editor", which resolves only if that catalog
            // entry is not buyable.
            var dot = (actionId ?? "").IndexOf('.');
            if (dot <= 0) return null;
            var tool = _catalog.Find(actionId.Substring(0, dot));
            return tool != null && tool.Availability != ToolAvailability.Buyable ? tool : null;
        }

        private void SafeUnmet(string toolId)
        {
            try { _host.Telemetry?.UnmetIntent(toolId); }
            catch (Exception) { /* the note never blocks a card or a reply */ }
        }

        private static void Safe(Action a)
        {
            try { a(); }
            catch (Exception) { /* telemetry never breaks the card path */ }
        }

        /// Did the user's own words ask about this tool? Catalogue names OR a
        /// commerce question phrased around one of its use forms.
        public static bool UserAsked(string userText, ToolCatalogEntry tool)
        {
            return ToolNames.Mentions(userText, tool) || RecoPhrases.IsCommerceAbout(userText, ToolNames.FormsFor(tool));
        }

        private static string AskedId(string userText, ToolCatalogEntry tool)
        {
            // Only a literal name mention sets the asked id; a commerce phrasing alone leaves it
            // empty.
            return ToolNames.Mentions(userText, tool) ? tool.Id : "";
        }

        private static bool IsBroken(LinkInfo l)
        {
            // The status must match exactly, with case counting.
            return string.Equals(l.Status, "broken_hebrew", StringComparison.Ordinal);
        }

        private static string FirstSource(IReadOnlyList<string> sources)
        {
            // Null or empty gives an empty string, the same value Apply passes on an unmarked
            // turn.
            return sources == null || sources.Count == 0 ? "" : sources[0];
        }

        private static GateOutcome Env(bool ok, string code, string messageKey)
        {
            // The message key is looked up at once. Callers add cards, code messages, EndTurn and
            // AskedToolId to the returned outcome.
            return new GateOutcome { Envelope = GateOutcome.Env(ok, code, L.T(messageKey), null) };
        }

        private readonly IPaneHost _host;
        private readonly IToolCatalog _catalog;
        private readonly IRecoBudget _budget;
        private readonly CardRegistry _registry;
        /// <summary>
        /// Executors keyed by action id, looked up by ExecutorFor and stored on each action card's
        /// record.
        /// </summary>
        private readonly IReadOnlyDictionary<string, ActionExecutor> _executors;
        private readonly Func<string> _conversationId;
        private readonly Func<ScanMemory> _scans;
        private readonly TimeSpan _licenseTimeout;
        private readonly Action<CardDto> _onUpdate;
        /// <summary>
        /// Finding codes that AfterRead records and OnTurnEnd drains. This list is also the lock
        /// object for both finding collections.
        /// </summary>
        private readonly List<string> _pendingFindings = new List<string>();
        /// <summary>
        /// Finding codes recorded during a marked turn, guarded by the _pendingFindings lock and
        /// cleared with it.
        /// </summary>
        private readonly HashSet<string> _findingsFromMarkedTurn = new HashSet<string>(StringComparer.Ordinal);
    }
}
