using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EvleDor.Core.Ai.Catalog;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Cards
{
    /// <summary>
    /// Card content. Fixed text goes through <see cref="L"/> by key, so a card reads in the app's
    /// own language. It is a rendering aid, never a security boundary.
    /// </summary>
    public static class CardBuilder
    {
        public const int MaxNamesShown = 5;

        public const string StyleFilled = "filled";
        public const string StyleOutline = "outline";
        public const string StyleLink = "link";

        public const string CheckIconId = "check";

        // ---- shared lines (no per-tool duplication) ------------------------------------

        private static (string, string) Dwg { get { return ("dwg", "DWG"); } }
        private static (string, string) App { get { return ("app", "Revit"); } }

        /// <summary>
        /// Counts are formatted with the invariant culture so the digits do not depend on the host
        /// culture.
        /// </summary>
        private static string N(int n) { return n.ToString(CultureInfo.InvariantCulture); }

        // ---- cards ---------------------------------------------------------------------

        /// <summary>A plain tool result: what it did. No catalog fetch, no sales hook data.</summary>
        public static CardDto Action(
            string id, ToolCatalogEntry tool, LicenseState lic, ActionPlan plan, string surface, bool hasDocument, string sourceFile)
        {
            var trial = lic.Kind == LicenseStateKind.Trial;

            var card = NewCard(id, "action", tool, plan.ActionId);
            card.Lines.Add(CardText.ValueLine("title", tool.NameHe));

            if (trial)
            {
                // Trial never gets the short "done" — it always shows what the run cost.
                card.Lines.Add(Arithmetic(lic, plan));
            }
            else
            {
                card.Lines.Add(CardText.Line("body", "solrivel.cards.action.licensed"));
            }

            if (!hasDocument)
            {
                // Nothing to act on.
                card.State = "no_document";
                // The surface is compared as an exact, case-sensitive string; any value but
                // "desktop" gets the pane wording.
                card.Lines.Add(string.Equals(surface, "desktop", StringComparison.Ordinal)
                    ? CardText.Line("body", "solrivel.cards.action.noDocument.desktop", App)
                    : CardText.Line("body", "solrivel.cards.action.noDocument.pane"));
            }

            AddSource(card, sourceFile);
            card.Buttons.Add(Button(trial ? "try" : "run", trial ? "solrivel.cards.btn.try" : "solrivel.cards.btn.run", StyleOutline,
                disabled: !hasDocument || ExceedsTrial(lic, plan)));
            return card;
        }

        public static bool ExceedsTrial(LicenseState lic, ActionPlan plan)
        {
            return lic.Kind == LicenseStateKind.Trial
                   && plan != null
                   && !plan.UsesUnknown
                   && plan.PlannedUses > Math.Max(0, lic.TrialUsesLeft);
        }

        /// <summary>
        /// The single short phrase the panel puts on a Run-* button and its tooltip when a run
        /// cannot cover itself on the trial. The full arithmetic stays on the card; this is only
        /// the button text and the surface, and there is exactly one of it.
        /// </summary>
        public static string ShortRefusedText(LicenseState lic, ActionPlan plan)
        {
            // Clamped the same way ExceedsTrial clamps, so the button text and the disabled state
            // agree on how many uses are left.
            var left = Math.Max(0, lic.TrialUsesLeft);
            string key;
            if (left == 0)
            {
                // With none left, "one" refers to the planned uses. In ShortKey the singular cases
                // instead look at the uses left and the shortfall.
                key = plan.PlannedUses == 1
                    ? "solrivel.cards.action.trial.shortRefusedNoneLeftOne"
                    : "solrivel.cards.action.trial.shortRefusedNoneLeft";
            }
            else if (left == 1)
            {
                key = "solrivel.cards.action.trial.shortRefusedLeftOne";
            }
            else
            {
                key = "solrivel.cards.action.trial.shortRefused";
            }

            return CardText.Plain(key,
                ("uses", N(plan.PlannedUses)), ("left", N(left)));
        }

        /// <summary>
        /// The message key for a run that needs more uses than are left, chosen by whether the
        /// uses left and the uses short are one, many or none.
        /// </summary>
        internal static string ShortKey(int uses, int have)
        {
            // have is expected already clamped at zero by the caller. Once have is at least 1,
            // uses - have is the shortfall and is at least 1, because this is only reached when
            // the plan exceeds what is left.
            if (have == 0)
            {
                return uses == 1 ? "solrivel.cards.action.trial.shortNoneLeftOne" : "solrivel.cards.action.trial.shortNoneLeft";
            }

            var leftOne = have == 1;
            var shortOne = uses - have == 1;

            if (leftOne && shortOne) return "solrivel.cards.action.trial.shortBothOne";
            if (leftOne) return "solrivel.cards.action.trial.shortLeftOne";
            if (shortOne) return "solrivel.cards.action.trial.shortShortOne";

            return "solrivel.cards.action.trial.short";
        }

        /// <summary>
        /// The whole point of the trial display: show the message that decides to spend a use.
        /// </summary>
        public static CardLine Arithmetic(LicenseState lic, ActionPlan plan)
        {
            if (plan.UsesUnknown)
            {
                return CardText.Line("arithmetic", "solrivel.cards.action.trial.arithUnknown",
                    ("left", N(Math.Max(0, lic.TrialUsesLeft))));
            }

            // Checked after UsesUnknown, because ExceedsTrial is always false when the count is
            // unknown; the order keeps the unknown text from being hidden by the over-limit text.
            if (ExceedsTrial(lic, plan))
            {
                var left = Math.Max(0, lic.TrialUsesLeft);
                // Example: 5 planned uses with 3 left gives short = 2 and the generic "short" key;
                // 2 planned with 1 left gives shortBothOne.
                return CardText.Line("arithmetic", ShortKey(plan.PlannedUses, left),
                    ("uses", N(plan.PlannedUses)), ("left", N(left)),
                    ("short", N(plan.PlannedUses - left)));
            }

            // Clamped at zero for display. ExceedsTrial has already returned false here, so with a
            // known count the subtraction is not negative unless TrialUsesLeft was already below
            // zero.
            var remaining = Math.Max(0, lic.TrialUsesLeft - plan.PlannedUses);
            var one = plan.PlannedUses == 1;

            // With FileCount absent, the file count is simply left out of the text; the uses and
            // the uses remaining are still shown.
            if (plan.FileCount == null || !plan.FileCount.HasValue)
            {
                return CardText.Line("arithmetic", one
                        ? "solrivel.cards.action.trial.arithNoFiles" : "solrivel.cards.action.trial.arithNoFilesMany",
                    ("uses", N(plan.PlannedUses)), ("left", N(remaining)));
            }

            var key = plan.FileCount.Value == 1
                ? (one ? "solrivel.cards.action.trial.arithOneFile" : "solrivel.cards.action.trial.arithOneFileMany")
                : (one ? "solrivel.cards.action.trial.arith" : "solrivel.cards.action.trial.arithMany");

            return CardText.Line("arithmetic", key,
                ("files", N(plan.FileCount.Value)), ("uses", N(plan.PlannedUses)), ("left", N(remaining)));
        }

        /// <summary>A write: the consultant must approve it before it is carried out.</summary>
        public static CardDto Approval(
            string id, ToolCatalogEntry tool, LicenseState lic, ActionPlan plan, string sourceFile)
        {
            var card = NewCard(id, "approval", tool, plan.ActionId);
            card.Lines.Add(CardText.Line("title", "solrivel.cards.approval.title"));
            card.Lines.Add(CardText.Line("body", "solrivel.cards.approval.fixText", Dwg));

            if (plan.Paths.Count == 0)
            {
                // No paths means the whole scope. The count is shown only when the plan carries
                // one.
                card.Lines.Add(plan.FileCount.HasValue
                    ? CardText.Line("body", "solrivel.cards.approval.scopeAllCount", ("count", N(plan.FileCount.Value)))
                    : CardText.Line("body", "solrivel.cards.approval.scopeAll"));
            }
            else
            {
                card.Lines.Add(plan.Paths.Count == 1
                    ? CardText.Line("body", "solrivel.cards.approval.scopeOneFile", ("count", N(1)))
                    : CardText.Line("body", "solrivel.cards.approval.scopeFiles", ("count", N(plan.Paths.Count))));

                // Prefer the display names the plan already carries; fall back to path leaves.
                var names = plan.FileNames.Count > 0 ? plan.FileNames : plan.Paths.Select(FileNameOf).ToList();

                foreach (var name in names.Take(MaxNamesShown))
                {
                    card.Lines.Add(CardText.ValueLine("body", name));
                }

                if (names.Count > MaxNamesShown)
                {
                    card.Lines.Add(CardText.Line("body", "solrivel.cards.approval.more",
                        ("count", N(names.Count - MaxNamesShown))));
                }
            }

            if (lic.Kind == LicenseStateKind.Trial)
            {
                card.Lines.Add(Arithmetic(lic, plan));
            }

            AddSource(card, sourceFile);
            card.Buttons.Add(Button("approve", "solrivel.cards.btn.approve", StyleFilled,
                disabled: ExceedsTrial(lic, plan)));
            card.Buttons.Add(Button("cancel", "solrivel.cards.btn.cancel", StyleOutline));
            return card;
        }

        /// <summary>
        /// The approval card a write always renders. There is no plan here, so the card carries
        /// only the title, the given summary and the source.
        /// </summary>
        public static CardDto AgentApproval(string id, string summaryHe, string sourceFile)
        {
            // Built without NewCard because there is no tool; ToolId, ActionId and IconId stay
            // unset.
            var card = new CardDto { CardId = id, Kind = "approval", State = "ready" };
            card.Lines.Add(CardText.Line("title", "solrivel.cards.approval.title"));

            if (!string.IsNullOrWhiteSpace(summaryHe))
            {
                card.Lines.Add(new CardLine { Role = "body", Segments = { CardSegment.T(summaryHe) } });
            }

            AddSource(card, sourceFile);
            card.Buttons.Add(Button("approve", "solrivel.cards.btn.approve", StyleFilled));
            card.Buttons.Add(Button("cancel", "solrivel.cards.btn.cancel", StyleOutline));
            return card;
        }

        /// <summary>
        /// A decision and who made it, for the board. The quote is the "why". No use count: a
        /// decision is a free write.
        /// </summary>
        public static CardDto DecisionApproval(
            string id, string subject, string quote, string sourceDisplay, string date,
            string replacesDate, string replacesSubject, string markedSource)
        {
            var card = new CardDto { CardId = id, Kind = "decision", State = "ready" };
            card.Lines.Add(CardText.Line("title", "solrivel.cards.decision.title"));
            card.Lines.Add(CardText.Line("body", "solrivel.cards.decision.subject", ("subject", subject ?? "")));
            card.Lines.Add(CardText.Line("body", "solrivel.cards.decision.quote", ("quote", quote ?? "")));
            card.Lines.Add(CardText.Line("body", "solrivel.cards.decision.source", ("source", sourceDisplay ?? "")));
            card.Lines.Add(CardText.Line("body", "solrivel.cards.decision.date", ("date", date ?? "")));

            // The "replaces" line is shown when either part is present; the missing part renders
            // as empty text.
            if (!string.IsNullOrEmpty(replacesDate) || !string.IsNullOrEmpty(replacesSubject))
            {
                card.Lines.Add(CardText.Line("body", "solrivel.cards.decision.replaces",
                    ("date", replacesDate ?? ""), ("subject", replacesSubject ?? "")));
            }

            AddSource(card, markedSource);
            card.Buttons.Add(Button("approve", "solrivel.cards.btn.approve", StyleFilled));
            card.Buttons.Add(Button("cancel", "solrivel.cards.btn.cancel", StyleOutline));
            return card;
        }

        /// <summary>
        /// A recording and the statement, for the board. The consent reminder and the statement
        /// the consultant says out loud are shown verbatim, not as translations. The title
        /// carries no date.
        /// </summary>
        public static CardDto RecordingApproval(
            string id, string meetingTitle, string consentReminder, string consentSentence, string markedSource)
        {
            var card = new CardDto { CardId = id, Kind = "approval", State = "ready" };
            card.Lines.Add(CardText.Line("title", "solrivel.cards.recording.title"));

            if (!string.IsNullOrWhiteSpace(meetingTitle))
            {
                card.Lines.Add(CardText.Line("body", "solrivel.cards.recording.meeting",
                    ("title", meetingTitle)));
            }

            if (!string.IsNullOrWhiteSpace(consentReminder))
            {
                card.Lines.Add(new CardLine
                {
                    Role = "body",
                    Segments = { CardSegment.T(consentReminder) },
                });
            }

            if (!string.IsNullOrWhiteSpace(consentSentence))
            {
                card.Lines.Add(new CardLine
                {
                    Role = "body",
                    Segments = { CardSegment.T(consentSentence) },
                });
            }

            card.Lines.Add(CardText.Line("body", "solrivel.cards.recording.legal"));

            AddSource(card, markedSource);
            card.Buttons.Add(Button("approve", "solrivel.cards.btn.startRecording", StyleFilled));
            card.Buttons.Add(Button("cancel", "solrivel.cards.btn.cancel", StyleOutline));
            return card;
        }

        public static CardDto DecisionResult(CardDto card, bool saved, string messageHe)
        {
            var done = Final(card, saved ? "done" : "failed");
            done.Lines.Add(new CardLine { Role = "body", Segments = { CardSegment.T(messageHe ?? "") } });
            return done;
        }

        public static CardDto AgentDecided(CardDto card, bool approved)
        {
            return approved ? Final(card, "done") : Superseded(card);
        }

        /// <summary>
        /// The tool's sales card. Two variants keyed on LicenseState only; NotInstalled shows no
        /// buy URL.
        /// </summary>
        public static CardDto Sales(string id, ToolCatalogEntry tool, string actionId,
            LicenseState lic, string surface, string trigger, IToolCatalog catalog)
        {
            var notInstalled = lic.Kind == LicenseStateKind.NotInstalled;

            var card = NewCard(id, "sales", tool, actionId ?? "");
            card.Lines.Add(CardText.Line("label", "solrivel.cards.sales.label", ("brand", "Vitruvius")));
            card.Lines.Add(CardText.ValueLine("title", tool.NameHe));
            card.Lines.Add(CardText.Line("body",
                notInstalled ? "solrivel.cards.sales.body.notInstalled" : "solrivel.cards.sales.body.trialExhausted",
                ("tool", tool.NameHe)));

            var needs = ToolNeeds.PurposeLine(tool);
            if (needs != null)
            {
                card.Lines.Add(needs);
            }

            var reason = "solrivel.cards.sales.why." + trigger;
            // L.T is taken to hand back the key itself when it has no text for it; an unknown
            // trigger then falls back to the generic reason instead of showing a raw key.
            if (L.T(reason) == reason)
            {
                reason = "solrivel.cards.sales.why.action_tool";
            }

            card.Lines.Add(CardText.Line("why", reason));
            card.Lines.Add(ManualLine(tool));

            if (notInstalled)
            {
                if (!string.IsNullOrEmpty(tool.ProductUrl))
                {
                    card.Buttons.Add(Button("product", "solrivel.cards.btn.product", StyleOutline));
                }
            }
            else
            {
                var buy = catalog.PurchaseUrlFor(tool.Id, "solrivel");
                if (buy.Length > 0)
                {
                    card.Buttons.Add(Button("buy", "solrivel.cards.btn.buy", StyleOutline));
                    card.CopyText = CardText.Plain("solrivel.cards.forward.text",
                        ("tool", tool.NameHe), ("url", buy));
                    card.Buttons.Add(Button("forward", "solrivel.cards.btn.forward", StyleOutline));
                }
            }

            card.Buttons.Add(Button("not_now", "solrivel.cards.btn.notNow", StyleOutline));
            return card;
        }

        /// <summary>The manual way to do what the tool does.</summary>
        public static CardLine ManualLine(ToolCatalogEntry tool)
        {
            return CardText.Line("manual", tool.ManualWayKey, Dwg, App);
        }

        /// <summary>
        /// The result of the one check that reads a file without modifying it. Three outcomes, in
        /// descending order of news: links that will not travel at all, links checked and fine,
        /// and a file with no links. See LinkStatus — "would not travel" and "would not be found"
        /// are not the same complaint.
        /// </summary>
        public static CardDto CheckLinks(string id, IReadOnlyList<LinkInfo> links)
        {
            var all = links ?? new LinkInfo[0];
            // Only the exact status "broken_hebrew" counts as broken. Whether a link counts as
            // good or unread is decided by LinkStatus.WasRead, so a status read as broken is still
            // counted among those two as well.
            var broken = all.Where(l => string.Equals(l.Status, "broken_hebrew", StringComparison.Ordinal)).ToList();
            var good = all.Where(l => LinkStatus.WasRead(l.Status)).ToList();
            // Not read at all: a reference, a pattern, an unreadable file, or an unrecognised
            // value from a newer worker — all of them "not checked", never "broken".
            var unread = all.Where(l => !LinkStatus.WasRead(l.Status)).ToList();

            var card = new CardDto { CardId = id, Kind = "check_result", State = "ready", IconId = CheckIconId };
            card.Lines.Add(CardText.Line("title", "solrivel.cards.check.title", Dwg));

            if (all.Count == 0)
            {
                card.Lines.Add(CardText.Line("body", "solrivel.cards.check.links.noLinks", Dwg));
                return card;
            }

            var names = new List<string>();

            // Broken links take priority; the "none found" line appears only when nothing is
            // broken and at least one link was read.
            if (broken.Count > 0)
            {
                card.Lines.Add(CardText.Line("body", "solrivel.cards.check.links.found", ("count", N(broken.Count))));
                // Only the broken names feed the copy text; unread names are listed on the card
                // but the list returned for them is dropped, so the Copy button appears only when
                // something is broken.
                names.AddRange(AddNames(card, broken));
            }
            else if (good.Count > 0)
            {
                card.Lines.Add(CardText.Line("body", "solrivel.cards.check.links.none", ("checked", N(good.Count))));
            }

            if (unread.Count > 0)
            {
                card.Lines.Add(CardText.Line("body", "solrivel.cards.check.links.notChecked", ("count", N(unread.Count))));
                AddNames(card, unread);
            }

            if (names.Count > 0)
            {
                card.CopyText = string.Join("\n", names);
                card.Buttons.Add(Button("copy", "solrivel.cards.btn.copy", StyleLink));
            }

            return card;
        }

        private static List<string> AddNames(CardDto card, IEnumerable<LinkInfo> links)
        {
            // A missing display name falls back to the last path segment, which may itself be
            // empty when the path is empty.
            var names = links.Select(l => string.IsNullOrEmpty(l.FileName) ? FileNameOf(l.Path) : l.FileName).ToList();
            foreach (var name in names.Take(MaxNamesShown))
            {
                card.Lines.Add(CardText.ValueLine("body", name));
            }

            // Example: 8 names show the first 5 and a "more" line with count 3. Every name is
            // still returned, so the copy text lists all 8.
            if (names.Count > MaxNamesShown)
            {
                card.Lines.Add(CardText.Line("body", "solrivel.cards.check.more", ("count", N(names.Count - MaxNamesShown))));
            }

            return names;
        }

        // ---- state transitions: content preserved, buttons and verdict changed ---------

        public static CardDto Loading(CardDto card)
        {
            var next = Clone(card);
            next.State = "loading";
            foreach (var b in next.Buttons)
            {
                b.Disabled = true;
            }

            return next;
        }

        /// <summary>Loading got no usable answer: content stays, buttons come back.</summary>
        public static CardDto Ready(CardDto card)
        {
            var next = Clone(card);
            next.State = "ready";
            foreach (var b in next.Buttons)
            {
                b.Disabled = false;
            }

            return next;
        }

        public static CardDto Running(CardDto card)
        {
            var next = Clone(card);
            next.State = "running";
            for (var i = 0; i < next.Buttons.Count; i++)
            {
                next.Buttons[i].Disabled = true;
                // Only the first button is relabelled, so the primary button must stay first in
                // every card this is used on.
                if (i == 0)
                {
                    next.Buttons[i].LabelHe = L.T("solrivel.cards.btn.running");
                }
            }

            return next;
        }

        /// <summary>Content and Cancel stay; the spinner is gone, so say what is being waited on.</summary>
        public static CardDto Waiting(CardDto card)
        {
            var next = Running(card);
            next.State = "waiting_revit";
            next.Lines.Add(CardText.Line("body", "solrivel.cards.action.waiting", App));
            var cancel = next.Buttons.FirstOrDefault(b => b.Id == "cancel");
            if (cancel == null)
            {
                next.Buttons.Add(Button("cancel", "solrivel.cards.btn.cancel", StyleOutline));
            }
            else
            {
                cancel.Disabled = false;
            }

            return next;
        }

        /// <summary>
        /// The terminal-done card. The caller hands in the fixer's actual outcome, never a
        /// synthesized "X of X". Backup-saved and never-saves are stated as such.
        /// </summary>
        public static CardDto Done(CardDto card, FixTextOutcome outcome, LicenseState licAfter, int? scopeFiles = null)
        {
            var next = Final(card, "done");
            RetitleApproval(next, "solrivel.cards.result.title.done");
            // Exactly one fixed file uses the singular text with no number; zero or many use the
            // counted text.
            next.Lines.Add(outcome.Fixed == 1
                ? CardText.Line("body", "solrivel.cards.result.doneOne")
                : CardText.Line("body", "solrivel.cards.result.done", ("fixed", N(outcome.Fixed))));
            if (outcome.Failed > 0)
            {
                next.Lines.Add(CardText.Line("body", "solrivel.cards.result.failedCount", ("failed", N(outcome.Failed))));
            }

            // More files were fixed than the preview named: a xref the preview could not show was
            // re-saved in place. It was modified, so the "saves nothing" claim does not hold for
            // it — but report honestly, never alarm.
            if (scopeFiles.HasValue && scopeFiles.Value > 0 && outcome.Fixed > scopeFiles.Value)
            {
                next.Lines.Add(CardText.Line("body", "solrivel.cards.result.doneNested"));
            }

            if (outcome.Failed > 0 && !string.IsNullOrEmpty(outcome.FirstFailedFile))
            {
                next.Lines.Add(CardText.Line("body", "solrivel.cards.result.firstFailed",
                    ("file", FileNameOf(outcome.FirstFailedFile))));
            }

            if (outcome.BackupSaved)
            {
                next.Lines.Add(CardText.Line("body", "solrivel.cards.result.backup"));
            }

            if (IsTrialCard(card))
            {
                next.Lines.Add(Consumed(outcome.TrialUsesConsumed, licAfter));
            }

            return next;
        }

        public static CardDto Failed(CardDto card, FixTextOutcome outcome, string messageHe, LicenseState licAfter)
        {
            var next = Final(card, "failed");
            RetitleApproval(next, "solrivel.cards.result.title.failed");
            next.Lines.Add(CardText.Line("body", "solrivel.cards.result.failed"));

            // A null outcome is treated as nothing consumed, so a trial card then says no use was
            // spent.
            var consumed = outcome?.TrialUsesConsumed ?? 0;
            if (IsTrialCard(card))
            {
                // On a trial card, a consumed use is reported with what is left after the run.
                // Nothing consumed gets the not-consumed line.
                next.Lines.Add(consumed > 0 ? Consumed(consumed, licAfter) : CardText.Line("body", "solrivel.cards.result.notConsumed"));
            }

            if (outcome != null && !string.IsNullOrEmpty(outcome.FirstFailedFile))
            {
                next.Lines.Add(CardText.Line("body", "solrivel.cards.result.firstFailed",
                    ("file", FileNameOf(outcome.FirstFailedFile))));
            }

            if (!string.IsNullOrWhiteSpace(messageHe))
            {
                next.Lines.Add(new CardLine { Role = "body", Segments = { CardSegment.T(messageHe) } });
            }

            return next;
        }

        public static CardDto Superseded(CardDto card)
        {
            return Superseded(card, "solrivel.cards.card.superseded");
        }

        /// <summary>
        /// An approval superseded by something the consultant asked to run BEFORE deciding — a
        /// read that states a number. Distinct from Superseded because the text says WHY: it is
        /// a refusal ("a consultant's correction comes first"), and saying so builds trust.
        /// </summary>
        public static CardDto NotRun(CardDto card, IEnumerable<string> linesHe)
        {
            var next = Final(card, "superseded");
            RetitleApproval(next, "solrivel.cards.result.title.notRun");
            foreach (var line in linesHe ?? new string[0])
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    next.Lines.Add(new CardLine { Role = "summary", Segments = { CardSegment.T(line) } });
                }
            }

            return next;
        }

        public static CardDto Superseded(CardDto card, string summaryKey)
        {
            var next = Final(card, "superseded");
            next.Lines.Add(CardText.Line("summary", summaryKey));
            return next;
        }

        /// <summary>
        /// An approval is written in the future — "will update the tag" — so once the change
        /// has actually been made that sentence is a lie the consultant reads against the
        /// dialog. Replace it with the one the saved result should carry. A no-op on any other
        /// kind of card, and on one the title of which has already been replaced.
        /// </summary>
        private static void RetitleApproval(CardDto c, string titleKey)
        {
            if (c.Kind != "approval")
            {
                return;
            }

            // A match is by flattened text against the current translation of the approval title.
            // A title already replaced, or one written in another language before a language
            // switch, does not match, and the card is left untouched.
            var i = c.Lines.FindIndex(l => l.Role == "title");
            if (i < 0 || CardText.Flatten(c.Lines[i]) != L.T("solrivel.cards.approval.title"))
            {
                return;
            }

            c.Lines[i] = CardText.Line("title", titleKey);

            // With the promise gone, the line that explained the change is explaining something
            // that did not happen. Drop the line itself, not its name.
            var future = CardText.Flatten(CardText.Line("body", "solrivel.cards.approval.fixText", Dwg));
            // The line to drop is found by rebuilding it with the same key and arguments and
            // comparing flattened text, so any change to how Approval builds that line must be
            // made here too or the line survives.
            c.Lines.RemoveAll(l => l.Role == "body" && CardText.Flatten(l) == future);
        }

        public static CardDto Collapsed(CardDto card, ToolCatalogEntry tool)
        {
            return Collapsed(card, tool, saved: true);
        }

        /// <summary>
        /// The settled state of a sales card. The text is the truth of what happened: a card the
        /// consultant dismissed says so only when the dismissal was saved; otherwise it gets the
        /// honest not-saved text.
        /// </summary>
        public static CardDto Collapsed(CardDto card, ToolCatalogEntry tool, bool saved)
        {
            var next = Final(card, "collapsed");
            // Every earlier line and the copy text are dropped, so a collapsed sales card carries
            // only the summary.
            next.Lines.Clear();
            next.CopyText = "";
            next.Lines.Add(saved
                ? CardText.Line("summary", "solrivel.cards.sales.collapsed",
                    ("tool", tool.NameHe), ("days", N(14)))
                : CardText.Line("summary", "solrivel.cards.sales.collapsedNotSaved"));
            return next;
        }

        // ---- helpers --------------------------------------------------------------------

        public static bool IsTrialCard(CardDto card)
        {
            // A card counts as a trial card only by carrying an "arithmetic" line. Action and
            // Approval add that line only under a trial licence, and the result cards keep it
            // through Clone, so Done and Failed need no licence at build time.
            return card.Lines.Any(l => l.Role == "arithmetic");
        }

        public static string FileNameOf(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "";
            }

            // Both slash kinds count as separators, and whichever comes last wins. A path ending
            // in a separator gives an empty name.
            var slash = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
            return slash < 0 ? path : path.Substring(slash + 1);
        }

        private static CardLine Consumed(int consumed, LicenseState licAfter)
        {
            bool hasLeft;
            int left;
            // Only Trial and TrialExhausted have a remaining count to show; any other licence
            // state after the run leaves the count out.
            if (licAfter.Kind == LicenseStateKind.Trial)
            {
                hasLeft = true;
                left = licAfter.TrialUsesLeft;
            }
            else if (licAfter.Kind == LicenseStateKind.TrialExhausted)
            {
                hasLeft = true;
                left = 0;
            }
            else
            {
                hasLeft = false;
                left = 0;
            }

            return hasLeft
                ? CardText.Line("body", "solrivel.cards.result.consumed", ("consumed", N(consumed)), ("left", N(left)))
                : CardText.Line("body", "solrivel.cards.result.consumedNoLeft", ("consumed", N(consumed)));
        }

        private static CardDto NewCard(string id, string kind, ToolCatalogEntry tool, string actionId)
        {
            return new CardDto
            {
                CardId = id,
                Kind = kind,
                State = "ready",
                ToolId = tool.Id,
                ActionId = actionId ?? "",
                IconId = tool.IconId,
            };
        }

        private static void AddSource(CardDto card, string sourceFile)
        {
            if (string.IsNullOrEmpty(sourceFile))
            {
                return;
            }

            card.SourceFile = sourceFile;
            card.Lines.Add(CardText.Line("source", "solrivel.cards.card.source", ("file", sourceFile)));
        }

        private static CardButton Button(string id, string labelKey, string style, bool disabled = false)
        {
            // The label is resolved when the button is built, so the button text stays in the
            // language that was active at that moment.
            return new CardButton { Id = id, LabelHe = L.T(labelKey), Style = style, Disabled = disabled };
        }

        private static CardDto Final(CardDto card, string state)
        {
            var next = Clone(card);
            next.State = state;
            // Final clears the buttons so a settled card cannot be acted on again; its content
            // lines are kept.
            next.Buttons.Clear();
            return next;
        }

        public static CardDto Clone(CardDto card)
        {
            return new CardDto
            {
                CardId = card.CardId,
                Kind = card.Kind,
                State = card.State,
                ToolId = card.ToolId,
                ActionId = card.ActionId,
                IconId = card.IconId,
                Lines = card.Lines.Select(l => new CardLine
                {
                    Role = l.Role,
                    Segments = l.Segments.Select(s => new CardSegment { Kind = s.Kind, Text = s.Text }).ToList(),
                }).ToList(),
                Buttons = card.Buttons.Select(b => new CardButton
                {
                    Id = b.Id, LabelHe = b.LabelHe, Style = b.Style, Disabled = b.Disabled,
                }).ToList(),
                SourceFile = card.SourceFile,
                CopyText = card.CopyText,
            };
        }
    }
}
