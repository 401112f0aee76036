/*
 * Names the text the assistant shows or sends by key, so code refers to CK constants instead of
 * writing the words inline. Nearly every key is the root P joined to a dotted path, and the
 * compiler folds each one into a single constant. The two panel keys and the Val constants do not
 * use P, and the Val constants hold the literal words rather than keys. CardOutcome, CardRoles and
 * CardTriggers tag what a card is, what each of its lines does and what raised a sales card. The
 * trigger strings equal the tails of the sales.why keys, so SalesWhyPrefix plus a trigger gives
 * the matching key.
 */
using System;

namespace EvleDor.Core.Ai.Cards
{
    /// <summary>Card text lives here, by ENGLISH KEY, never by Hebrew literal: the
    /// cross-repo rule gates on Hebrew literals outside the strings tables. English values only.</summary>
    internal static class CK
    {
        /// <summary>
        /// Shared root ending in a dot, so P + "action.licensed" yields
        /// "solrivel.cards.action.licensed". The compiler joins const strings, so each key is still
        /// a const that can serve as a switch label or attribute argument. Its value is inlined
        /// wherever it is used, so changing P renames every key built on it at once. Keys written
        /// without P keep their value.
        /// </summary>
        const string P = "solrivel.cards.";

        // Action-card action phrases, picked by the outcome's ShowKind.
        public const string ActionLicensed = P + "action.licensed";
        /// <summary>
        /// Each arith variant adds a camel-case tail instead of a new dotted segment.
        /// ActionTrialArith is therefore a text prefix of each of the six keys below it:
        /// "solrivel.cards.action.trial.arith" is the start of
        /// "solrivel.cards.action.trial.arithNoFilesMany". Any match by prefix takes in the whole
        /// family.
        /// </summary>
        public const string ActionTrialArith = P + "action.trial.arith";
        public const string ActionTrialArithNoFiles = P + "action.trial.arithNoFiles";
        public const string ActionTrialArithMany = P + "action.trial.arithMany";
        public const string ActionTrialArithNoFilesMany = P + "action.trial.arithNoFilesMany";
        public const string ActionTrialArithUnknown = P + "action.trial.arithUnknown";
        public const string ActionTrialArithOneFile = P + "action.trial.arithOneFile";
        public const string ActionTrialArithOneFileMany = P + "action.trial.arithOneFileMany";
        /// <summary>
        /// Same shape as the arith group: ActionTrialShort is a text prefix of all nine short keys
        /// that follow. Each combination of Refused, LeftOne and NoneLeft is its own literal, so a
        /// new combination needs its own constant here.
        /// </summary>
        public const string ActionTrialShort = P + "action.trial.short";
        public const string ActionTrialShortRefused = P + "action.trial.shortRefused";
        public const string ActionTrialShortLeftOne = P + "action.trial.shortLeftOne";
        public const string ActionTrialShortShortOne = P + "action.trial.shortShortOne";
        public const string ActionTrialShortBothOne = P + "action.trial.shortBothOne";
        public const string ActionTrialShortNoneLeft = P + "action.trial.shortNoneLeft";
        public const string ActionTrialShortNoneLeftOne = P + "action.trial.shortNoneLeftOne";
        public const string ActionTrialShortRefusedLeftOne = P + "action.trial.shortRefusedLeftOne";
        public const string ActionTrialShortRefusedNoneLeft = P + "action.trial.shortRefusedNoneLeft";
        public const string ActionTrialShortRefusedNoneLeftOne = P + "action.trial.shortRefusedNoneLeftOne";
        /// <summary>
        /// These three sit among the action phrases, but their paths are under approval.,
        /// tools.fixText. and suggest. The string decides the key, not the place in this list, so
        /// moving a line within CK changes nothing.
        /// </summary>
        public const string ApprovalScopeOneFile = P + "approval.scopeOneFile";
        public const string ToolsFixScopeOneFile = P + "tools.fixText.scopeOneFile";
        public const string SuggestTrialOne = P + "suggest.trialOne";

        /// <summary>
        /// One key per surface for the no-document case. Both share the path action.noDocument and
        /// differ only in the last segment, pane or desktop.
        /// </summary>
        public const string ActionNoDocumentPane = P + "action.noDocument.pane";
        public const string ActionNoDocumentDesktop = P + "action.noDocument.desktop";
        public const string ActionWaiting = P + "action.waiting";

        // Pre-approval preview card (the edit waits for one click).
        public const string ApprovalTitle = P + "approval.title";
        public const string ApprovalFixText = P + "approval.fixText";
        public const string ApprovalScopeAll = P + "approval.scopeAll";
        /// <summary>
        /// Extends ApprovalScopeAll with "Count" rather than a new dotted segment, so
        /// "approval.scopeAll" is a text prefix of "approval.scopeAllCount".
        /// </summary>
        public const string ApprovalScopeAllCount = P + "approval.scopeAllCount";
        public const string ApprovalScopeFiles = P + "approval.scopeFiles";
        public const string ApprovalMore = P + "approval.more";

        // Result card.
        // Card body lines and the result's plan header.
        public const string CardSource = P + "card.source";
        public const string CardSuperseded = P + "card.superseded";
        public const string SalesLabel = P + "sales.label";
        public const string SalesBodyTrialExhausted = P + "sales.body.trialExhausted";
        public const string SalesBodyNotInstalled = P + "sales.body.notInstalled";
        /// <summary>
        /// Ends in a dot, so appending a CardTriggers value builds a full key. SalesWhyPrefix +
        /// CardTriggers.Finding gives "solrivel.cards.sales.why.finding", the same string as
        /// SalesWhyFinding. The three named keys below cover each of the three CardTriggers values,
        /// so the built key and the named key agree for every trigger.
        /// </summary>
        public const string SalesWhyPrefix = P + "sales.why.";
        /// <summary>
        /// Equal to SalesWhyPrefix + CardTriggers.ActionTool. Renaming only the trigger value or
        /// only this path makes the built key and this constant different strings.
        /// </summary>
        public const string SalesWhyActionTool = P + "sales.why.action_tool";
        public const string SalesWhyFinding = P + "sales.why.finding";
        public const string SalesWhyDirectQuestion = P + "sales.why.direct_question";
        /// <summary>
        /// SalesCollapsed is a text prefix of SalesCollapsedNotSaved, which adds the tail
        /// "NotSaved" rather than a dotted segment.
        /// </summary>
        public const string SalesCollapsed = P + "sales.collapsed";
        public const string SalesCollapsedNotSaved = P + "sales.collapsedNotSaved";
        public const string ForwardText = P + "forward.text";
        public const string ForwardCopied = P + "forward.copied";
        /// <summary>
        /// The manual keys use snake_case tails. Only "schedules" equals a NeedIds value. The
        /// dwg_editor, easy_areas and dwf_to tails match no NeedIds id, so appending a NeedIds id
        /// to "manual." gives a named key for schedules alone.
        /// </summary>
        public const string ManualDwgEditor = P + "manual.dwg_editor";
        public const string ManualSchedules = P + "manual.schedules";
        public const string ManualEasyAreas = P + "manual.easy_areas";
        public const string ManualDwfTo = P + "manual.dwf_to";

        public const string CheckTitle = P + "check.title";

        /// <summary>
        /// Four sibling keys under check.links: found, none, notChecked and noLinks. CheckMore is
        /// one level up at check.more, so it is not part of that path group.
        /// </summary>
        public const string CheckLinksFound = P + "check.links.found";
        public const string CheckLinksNone = P + "check.links.none";
        public const string CheckMore = P + "check.more";
        public const string CheckLinksNotChecked = P + "check.links.notChecked";
        public const string CheckLinksNoLinks = P + "check.links.noLinks";

        /// <summary>
        /// ResultDone is a text prefix of ResultDoneOne and ResultDoneNested. ResultTitleDone uses
        /// its own result.title. path, so it shares only "result." with them.
        /// </summary>
        public const string ResultDone = P + "result.done";
        public const string ResultDoneOne = P + "result.doneOne";
        public const string ResultDoneNested = P + "result.doneNested";
        public const string ResultTitleDone = P + "result.title.done";
        public const string ResultTitleFailed = P + "result.title.failed";

        // Trace card.
        public const string CardAdvanced = P + "card.advanced";
        public const string CardCancelled = P + "card.cancelled";

        // Engine-line status pieces.
        // Pane+act 1 strings.
        public const string PaneSettings = P + "pane.act.settings";
        // The settings strip adds a member after it ships — never reword this key.
        public const string PanelSettingsLabel = "solrivel.panel.settings";
        /// <summary>
        /// Like PanelSettingsLabel, this key does not go through P. Its full value is
        /// "solrivel.panel.cardNoAnswer", and a change to P leaves it where it is.
        /// </summary>
        public const string PanelCardNoAnswer = "solrivel.panel.cardNoAnswer";

        // --- Tools card -----------------------------------------------------
        public const string ToolsLinksNone = P + "tools.links.none";
        /// <summary>
        /// None, one and many differ only in the last segment under tools.links. The scan-failed
        /// and no-model keys share the same parent path.
        /// </summary>
        public const string ToolsLinksOne = P + "tools.links.one";
        public const string ToolsLinksMany = P + "tools.links.many";
        public const string ToolsLinksScanFailed = P + "tools.links.scanFailed";
        public const string ToolsLinksNoModel = P + "tools.links.noModel";
        /// <summary>
        /// Ends in a dot, so a status key is this value followed by the status text. Only keys
        /// built that way fall under "solrivel.cards.tools.link.status.".
        /// </summary>
        public const string ToolsLinkStatusPrefix = P + "tools.link.status.";
        public const string PhrasesLinkWords = P + "phrases.linkWords";
        public const string ModelNoMatch = P + "model.noMatch";
        /// <summary>
        /// ModelAllFixed ("model.allFixed") and ToolsAllFixed ("tools.allFixed") share a tail but
        /// not a path, so they are two separate keys.
        /// </summary>
        public const string ModelAllFixed = P + "model.allFixed";

        // Plan lines: a tool that cannot run, and the two ways a text fix ends.
        public const string ToolsCannotDo = P + "tools.cannotDo";
        public const string ToolsAllFixed = P + "tools.allFixed";
        public const string ToolsNothingToFix = P + "tools.nothingToFix";

        // The automation plan: one consistent line per confirmed link, a Hebrew sentence
        // either way, counted in bold. Never dwg/dwf or an English status in the sentence.
        public const string ToolsPlanRequestedFixedOne = P + "tools.plan.requestedFixedOne";

        /// <summary>
        /// The plan keys come in One/Many pairs for requested-fixed, skipped-fixed, clean and
        /// not-read, and each pair differs only in that tail. ToolsPlanNotLinked has no pair.
        /// </summary>
        public const string ToolsPlanRequestedFixedMany = P + "tools.plan.requestedFixedMany";
        public const string ToolsPlanSkippedFixedOne = P + "tools.plan.skippedFixedOne";
        public const string ToolsPlanSkippedFixedMany = P + "tools.plan.skippedFixedMany";
        public const string ToolsPlanNotLinked = P + "tools.plan.notLinked";
        public const string ToolsPlanCleanOne = P + "tools.plan.cleanOne";

        public const string ToolsPlanCleanMany = P + "tools.plan.cleanMany";
        public const string ToolsPlanNotReadOne = P + "tools.plan.notReadOne";

        public const string ToolsPlanNotReadMany = P + "tools.plan.notReadMany";
        /// <summary>
        /// Not under ToolsLinkStatusPrefix: the path is tools.statusOk, with no dot after "status".
        /// Appending to that prefix can never produce this key or ToolsStatusNotConnected.
        /// </summary>
        public const string ToolsStatusOk = P + "tools.statusOk";
        public const string ToolsStatusNotConnected = P + "tools.statusNotConnected";

        // When CTB verification can't run (no AutoCAD install found), we say so plainly
        // instead of implying the file doesn't contain a number at all.
        public const string ToolsNoVerifiedNumber = P + "tools.noVerifiedNumber";

        // The final sentence's heavier-bit closer (broken / unchecked / unreadable).
        public const string ToolsPlanOthersBroken = P + "tools.plan.othersBroken";
        // The sentence's "checked" wording, distinct from the row's "clean".
        public const string ToolsPlanOthersUnchecked = P + "tools.plan.othersUnchecked";

        /// <summary>
        /// Third closer beside broken and unchecked. All three share tools.plan.others and differ
        /// only in the tail.
        /// </summary>
        public const string ToolsPlanOthersNotRead = P + "tools.plan.othersNotRead";

        // The plan sentence's count verb forms (one / many), joined by a comma.
        public const string ToolsPlanCountFixed = P + "tools.plan.countFixed";

        /// <summary>
        /// countFixed, countClean and countNotRead line up with the fixed, clean and not-read plan
        /// rows, but unlike those rows they have no One/Many split.
        /// </summary>
        public const string ToolsPlanCountClean = P + "tools.plan.countClean";
        public const string ToolsPlanCountNotRead = P + "tools.plan.countNotRead";

        // Model-size scan outcome.
        public const string ModelScanFailed = P + "model.scanFailed";

        // --- Catalog teaching -----------------------------------------------
        public const string CatalogPurposeLine = P + "catalog.purposeLine";

        public const string CatalogLine = P + "catalog.line";

        // --- Suggestion card --------------------------------------------------
        public const string SuggestAskMe = P + "suggest.askMe";

        public const string SuggestInRevit = P + "suggest.inRevit";

        // --- Result card --------------------------------------------------------
        public const string ResultFailedCount = P + "result.failedCount";

        /// <summary>
        /// Joins ResultTitleDone and ResultTitleFailed under result.title., giving three title
        /// keys.
        /// </summary>
        public const string ResultTitleNotRun = P + "result.title.notRun";

        /// <summary>
        /// "result.failed" is a text prefix of "result.failedCount". ResultFirstFailed does not
        /// share that prefix, because its tail starts "firstFailed".
        /// </summary>
        public const string ResultFailed = P + "result.failed";

        public const string ResultFirstFailed = P + "result.firstFailed";

        public const string ResultBackup = P + "result.backup";

        /// <summary>
        /// ResultConsumed is a text prefix of ResultConsumedNoLeft, while ResultNotConsumed is not.
        /// </summary>
        public const string ResultConsumed = P + "result.consumed";
        public const string ResultConsumedNoLeft = P + "result.consumedNoLeft";
        public const string ResultNotConsumed = P + "result.notConsumed";

        /// <summary>
        /// Button captions sit under btn. BtnStartRecording, further down, shares that path, so
        /// grouping by path and grouping by position in this class do not match.
        /// </summary>
        public const string BtnRun = P + "btn.run";

        public const string BtnTry = P + "btn.try";

        public const string BtnBuy = P + "btn.buy";

        public const string BtnProduct = P + "btn.product";

        public const string BtnForward = P + "btn.forward";

        public const string BtnNotNow = P + "btn.notNow";
        public const string BtnApprove = P + "btn.approve";
        public const string BtnCancel = P + "btn.cancel";
        public const string BtnRunning = P + "btn.running";
        public const string BtnCopy = P + "btn.copy";

        // --- Outcome replies -------------------------------------------------------
        public const string ComingReply = P + "coming.reply";
        /// <summary>
        /// CardOutcome has members with the same names as ComingReply, ExternalReply and
        /// LicenseUnreadable. Nothing in this code maps an enum value to a key, so the link is by
        /// name only.
        /// </summary>
        public const string ExternalReply = P + "external.reply";

        public const string LicenseUnreadable = P + "license.unreadable";

        /// <summary>
        /// "suggest.trial" is a text prefix of SuggestTrialOne ("suggest.trialOne").
        /// </summary>
        public const string SuggestIncluded = P + "suggest.included";

        public const string SuggestTrial = P + "suggest.trial";

        // --- Outcome replies -------------------------------------------------------
        public const string StopReply = P + "stop.reply";
        /// <summary>
        /// StopReply is a text prefix of StopReplyAll. StopNotSaved shares only "stop.".
        /// </summary>
        public const string StopReplyAll = P + "stop.replyAll";
        public const string StopNotSaved = P + "stop.notSaved";

        public const string WhyReply = P + "why.reply";

        // --- Pane ------------------------------------------------------------------
        public const string PaneHeader = P + "pane.header";
        public const string PaneDwgNotice = P + "pane.dwgNotice";
        /// <summary>
        /// Here the variant is a dotted segment, "pane.header.private", rather than a camel-case
        /// tail. PaneHeader is still its text prefix.
        /// </summary>
        public const string PaneHeaderPrivate = P + "pane.header.private";

        public const string PaneNoEngine = P + "pane.noEngine";

        /// <summary>
        /// Also a dotted variant: "pane.noEngine" is a text prefix of "pane.noEngine.project".
        /// </summary>
        public const string PaneNoEngineProject = P + "pane.noEngine.project";

        /// <summary>
        /// The pane.act keys cover connectAi, connect, checkEngine, openApp, recheck, stop,
        /// continue, retry and newChat, plus PaneSettings above. "pane.act.connect" is a text
        /// prefix of "pane.act.connectAi".
        /// </summary>
        public const string PaneActConnectAi = P + "pane.act.connectAi";

        public const string PaneAppNotRunning = P + "pane.appNotRunning";

        public const string PaneNoDocument = P + "pane.noDocument";

        public const string PaneEmpty = P + "pane.empty";

        public const string PaneAnswering = P + "pane.answering";

        public const string PaneKeyRejected = P + "pane.keyRejected";

        public const string PaneQuota = P + "pane.quota";

        public const string PaneNoNetwork = P + "pane.noNetwork";
        public const string PaneFolderUnreachable = P + "pane.folderUnreachable";

        public const string PaneStepCap = P + "pane.stepCap";

        public const string PaneActConnect = P + "pane.act.connect";

        public const string PaneActCheckEngine = P + "pane.act.checkEngine";

        public const string PaneActOpenApp = P + "pane.act.openApp";

        public const string PaneActRecheck = P + "pane.act.recheck";

        public const string PaneActStop = P + "pane.act.stop";
        public const string PaneActContinue = P + "pane.act.continue";
        public const string PaneActRetry = P + "pane.act.retry";
        public const string PaneActNewChat = P + "pane.act.newChat";
        /// <summary>
        /// The example number is a literal segment of each key. A third pane example, or a fourth
        /// desktop one, needs its own constant.
        /// </summary>
        public const string PaneExample1 = P + "pane.example.1";
        public const string PaneExample2 = P + "pane.example.2";
        /// <summary>
        /// "pane.empty" is a text prefix of "pane.empty.desktop".
        /// </summary>
        public const string PaneEmptyDesktop = P + "pane.empty.desktop";
        public const string PaneExampleDesktop1 = P + "pane.example.desktop.1";
        public const string PaneExampleDesktop2 = P + "pane.example.desktop.2";
        public const string PaneExampleDesktop3 = P + "pane.example.desktop.3";

        public const string PaneNeedEngine = P + "pane.needEngine";
        public const string PaneStopped = P + "pane.stopped";
        public const string PaneInternalError = P + "pane.internalError";
        public const string PaneLimitedNotice = P + "pane.limitedNotice";

        // --- Engine label ----------------------------------------------------------
        public const string EngineAzure = P + "engine.azure";
        public const string EngineAnthropic = P + "engine.anthropic";
        public const string EngineOpenAi = P + "engine.openai";
        public const string EngineGemini = P + "engine.gemini";

        // --- Assistant sources -----------------------------------------------------
        public const string SourceProjectDocs = P + "source.projectDocs";

        /// <summary>
        /// "agent.system" is a text prefix of every agent.system* key: Desktop, DesktopConnected,
        /// DesktopOffline, OpenDocument, SearchDocuments and Decisions. AgentSystemDesktop is in
        /// turn a prefix of the Connected and Offline variants.
        /// </summary>
        public const string AgentSystem = P + "agent.system";

        public const string AgentSystemDesktop = P + "agent.systemDesktop";

        public const string AgentSystemDesktopConnected = P + "agent.systemDesktopConnected";

        public const string AgentSystemDesktopOffline = P + "agent.systemDesktopOffline";

        public const string AgentSystemOpenDocument = P + "agent.systemOpenDocument";

        public const string ModelOpenDocumentFirst = P + "model.openDocumentFirst";

        public const string ModelMemorySearchAfter = P + "model.memorySearchAfter";

        public const string ModelAlsoDecisions = P + "model.alsoDecisions";

        public const string AgentNoTool = P + "agent.noTool";
        public const string AgentToolUnavailable = P + "agent.toolUnavailable";

        public const string AgentPending = P + "agent.pending";

        public const string AgentNoPending = P + "agent.noPending";

        public const string AgentRefused = P + "agent.refused";

        public const string AgentStepCap = P + "agent.stepCap";

        public const string AgentToolFailed = P + "agent.toolFailed";

        public const string AgentTruncated = P + "agent.truncated";

        /// <summary>
        /// Despite the name, this value has no trailing dot, so it is a complete key, unlike
        /// SalesWhyPrefix, ToolsLinkStatusPrefix, PhrasesAliasPrefix and AgentCapPrefix.
        /// </summary>
        public const string AgentErrorPrefix = P + "agent.errorPrefix";

        // --- Model-facing text -----------------------------------------------------
        public const string ModelCardShown = P + "model.cardShown";
        public const string ModelCardTurnNote = P + "model.cardTurnNote";

        public const string ModelRecoSuppressed = P + "model.recoSuppressed";

        public const string ModelComing = P + "model.coming";

        public const string ModelUnmetReported = P + "model.unmetReported";

        public const string ModelReportUnmetDescription = P + "model.reportUnmetDescription";

        /// <summary>
        /// Shares the easy_areas tail with ManualEasyAreas, but under unmet. instead of manual., so
        /// the two are distinct keys.
        /// </summary>
        public const string UnmetEasyAreas = P + "unmet.easy_areas";

        public const string ModelUnknownTool = P + "model.unknownTool";

        public const string ModelPathNotSeen = P + "model.pathNotSeen";

        public const string ModelRejectedMarked = P + "model.rejectedMarked";

        public const string ModelRejectedNoUser = P + "model.rejectedNoUser";

        public const string ModelSuggestIncluded = P + "model.suggestIncluded";

        // Operator stop: the provider call ended by our own CancellationToken. Never
        // phrased as "the model refused": the tool was fine, the reply time was not.
        public const string ModelNotRun = P + "model.notRun";

        public const string ModelCancelled = P + "model.cancelled";

        public const string ModelOutcome = P + "model.outcome";

        /// <summary>
        /// "model.stopped" is a text prefix of ModelStoppedByUser ("model.stoppedByUser").
        /// </summary>
        public const string ModelStopped = P + "model.stopped";

        public const string ModelBadArguments = P + "model.badArguments";

        public const string ModelSuggestToolDescription = P + "model.suggestToolDescription";

        public const string ModelRecoDismissDescription = P + "model.recoDismissDescription";

        public const string ModelLicenseStatusDescription = P + "model.licenseStatusDescription";

        // --- Model-facing text -----------------------------------------------------
        public const string LicenseLineLicensed = P + "license.line.licensed";
        /// <summary>
        /// The license.line. keys cover licensed, trial, trialOne, trialExhausted, notInstalled and
        /// unknown. "license.line.trial" is a text prefix of the trialOne and trialExhausted keys.
        /// LicenseUnreadable is outside this path.
        /// </summary>
        public const string LicenseLineTrial = P + "license.line.trial";
        public const string LicenseLineTrialOne = P + "license.line.trialOne";
        public const string LicenseLineTrialExhausted = P + "license.line.trialExhausted";
        public const string LicenseLineNotInstalled = P + "license.line.notInstalled";
        public const string LicenseLineUnknown = P + "license.line.unknown";

        // --- Artifact panel --------------------------------------------------------------
        public const string ArtifactSystem = P + "artifact.system";

        public const string ArtifactRetry = P + "artifact.retry";

        public const string ArtifactRemovedNotice = P + "artifact.removedNotice";

        public const string ArtifactProducedBy = P + "artifact.producedBy";

        // --- Fix text -------------------------------------------------------------
        public const string ToolsFixDescribe = P + "tools.fixText.describe";

        /// <summary>
        /// tools.fixText. mirrors approval. for scopeAll, scopeFiles, scopeOneFile and more. Only
        /// the approval path also has scopeAllCount.
        /// </summary>
        public const string ToolsFixScopeAll = P + "tools.fixText.scopeAll";

        public const string ToolsFixScopeFiles = P + "tools.fixText.scopeFiles";

        public const string ToolsFixMore = P + "tools.fixText.more";

        /// <summary>
        /// tools.fixed. is a different segment from tools.fixText.: the two paths part after
        /// "tools.fix", so neither is a prefix of the other.
        /// </summary>
        public const string ToolsFixedNone = P + "tools.fixed.none";

        public const string ToolsFixedOne = P + "tools.fixed.one";

        public const string ToolsFixedMany = P + "tools.fixed.many";

        public const string ToolsNoFolder = P + "tools.noFolder";

        public const string ToolsMoreDocs = P + "tools.moreDocs";

        public const string ToolsNoDocs = P + "tools.noDocs";

        public const string ToolsReadFailed = P + "tools.readFailed";

        public const string ToolsNoRequirements = P + "tools.noRequirements";

        public const string ToolsNoMatches = P + "tools.noMatches";

        public const string PhrasesStop = P + "phrases.stop";

        public const string PhrasesWhy = P + "phrases.why";

        // Brand words, the money shapes, and the currency lines the sales screen reads
        // from the user's own message.
        public const string PhrasesCommerce = P + "phrases.commerce";

        public const string PhrasesBrand = P + "phrases.brand";

        public const string PhrasesCurrency = P + "phrases.currency";

        public const string PhrasesPricePeriod = P + "phrases.pricePeriod";

        public const string PhrasesAxisWords = P + "phrases.axisWords";

        /// <summary>
        /// No trailing dot, unlike PhrasesAliasPrefix. This is a whole key, not a root for appended
        /// tails.
        /// </summary>
        public const string PhrasesHebrewPrefixes = P + "phrases.hebrewPrefixes";

        /// <summary>
        /// Six keys under phrases.report.: problem, subject, carrier, negator, fine and fixRequest.
        /// </summary>
        public const string PhrasesReportProblem = P + "phrases.report.problem";

        public const string PhrasesReportSubject = P + "phrases.report.subject";

        public const string PhrasesReportCarrier = P + "phrases.report.carrier";

        public const string PhrasesReportNegator = P + "phrases.report.negator";

        public const string PhrasesReportFine = P + "phrases.report.fine";

        public const string PhrasesReportFixRequest = P + "phrases.report.fixRequest";

        public const string PhrasesFixCommand = P + "phrases.fix.command";

        public const string PhrasesFixHold = P + "phrases.fix.hold";

        public const string PhrasesFindReqExamples = P + "phrases.findReqExamples";

        public const string ToolsFindReqLine = P + "tools.findReq.line";

        public const string ModelRecordDecisionDescription = P + "model.recordDecisionDescription";

        public const string DecisionTitle = P + "decision.title";

        public const string DecisionSubject = P + "decision.subject";

        public const string DecisionQuote = P + "decision.quote";

        /// <summary>
        /// DecisionSource is a text prefix of DecisionSourceConversation
        /// ("decision.sourceConversation").
        /// </summary>
        public const string DecisionSource = P + "decision.source";

        public const string DecisionDate = P + "decision.date";

        public const string DecisionReplaces = P + "decision.replaces";

        public const string DecisionSourceConversation = P + "decision.sourceConversation";

        public const string DecisionSaved = P + "decision.saved";

        /// <summary>
        /// Four error keys under decision.err.: missing, notSeen, unreadable and notAnchored.
        /// </summary>
        public const string DecisionErrMissing = P + "decision.err.missing";

        public const string DecisionErrNotSeen = P + "decision.err.notSeen";

        public const string DecisionErrUnreadable = P + "decision.err.unreadable";
        public const string DecisionErrNotAnchored = P + "decision.err.notAnchored";

        public const string DecisionNoMemory = P + "decision.noMemory";

        // --- Tool result text -----------------------------------------------------
        public const string ToolsMcpToolError = P + "tools.mcp.toolError";

        /// <summary>
        /// Six keys under tools.mcp.: toolError, timeout, closed, serverError, notInstalled and
        /// startFailed.
        /// </summary>
        public const string ToolsMcpTimeout = P + "tools.mcp.timeout";

        public const string ToolsMcpClosed = P + "tools.mcp.closed";

        public const string ToolsMcpServerError = P + "tools.mcp.serverError";

        public const string ToolsMcpNotInstalled = P + "tools.mcp.notInstalled";

        public const string ToolsMcpStartFailed = P + "tools.mcp.startFailed";

        public const string ToolsRevitNotReachable = P + "tools.revit.notReachable";
        public const string ToolsRevitBusy = P + "tools.revit.busy";

        public const string ToolsRevitNoDocument = P + "tools.revit.noDocument";

        public const string ToolsRevitApprovalPending = P + "tools.revit.approvalPending";

        public const string ToolsRevitDeclined = P + "tools.revit.declined";

        public const string ToolsRevitRateLimited = P + "tools.revit.rateLimited";

        public const string ToolsRevitLicense = P + "tools.revit.license";

        public const string ToolsRevitFailed = P + "tools.revit.failed";

        public const string ToolsRevitNotConnected = P + "tools.revit.notConnected";

        public const string ToolsRevitOfflineReadonly = P + "tools.revit.offlineReadonly";
        public const string ToolsRevitConnected = P + "tools.revit.connected";
        /// <summary>
        /// ToolsRevitStatusOffline is a text prefix of ToolsRevitStatusOfflineNoModel.
        /// ToolsRevitNotConnected and ToolsStatusNotConnected sit on different paths.
        /// </summary>
        public const string ToolsRevitStatusOffline = P + "tools.revit.statusOffline";
        public const string ToolsRevitFixTimeout = P + "tools.revit.fixTimeout";
        public const string ToolsRevitStatusOfflineNoModel = P + "tools.revit.statusOfflineNoModel";
        public const string ToolsRevitNoOfflineData = P + "tools.revit.noOfflineData";
        /// <summary>
        /// The five column keys (rooms, areas, levels, sheets, schedules) match the five
        /// ModelOffline*Description keys one-for-one. ModelOfflineScheduleTableDescription pairs
        /// with the noSchedule and scheduleCut keys instead.
        /// </summary>
        public const string ToolsSnapshotColsRooms = P + "tools.snapshot.cols.rooms";
        public const string ToolsSnapshotColsAreas = P + "tools.snapshot.cols.areas";
        public const string ToolsSnapshotColsLevels = P + "tools.snapshot.cols.levels";
        public const string ToolsSnapshotColsSheets = P + "tools.snapshot.cols.sheets";
        public const string ToolsSnapshotColsSchedules = P + "tools.snapshot.cols.schedules";
        public const string ToolsSnapshotFrom = P + "tools.snapshot.from";
        public const string ToolsSnapshotNone = P + "tools.snapshot.none";
        public const string ToolsSnapshotEmpty = P + "tools.snapshot.empty";
        public const string ToolsSnapshotPartial = P + "tools.snapshot.partial";
        public const string ToolsSnapshotMore = P + "tools.snapshot.more";

        // The open schedule read offline.
        public const string ToolsSnapshotNoSchedule = P + "tools.snapshot.noSchedule";
        public const string ToolsSnapshotScheduleCut = P + "tools.snapshot.scheduleCut";
        /// <summary>
        /// Six keys under tools.fileInfo.: line, central, none and the workshare triple wsOn, wsOff
        /// and wsUnknown.
        /// </summary>
        public const string ToolsFileInfoLine = P + "tools.fileInfo.line";
        public const string ToolsFileInfoCentral = P + "tools.fileInfo.central";
        public const string ToolsFileInfoNone = P + "tools.fileInfo.none";
        public const string ToolsFileInfoWsOn = P + "tools.fileInfo.wsOn";
        public const string ToolsFileInfoWsOff = P + "tools.fileInfo.wsOff";
        public const string ToolsFileInfoWsUnknown = P + "tools.fileInfo.wsUnknown";
        public const string ModelOfflineRoomsDescription = P + "model.offlineRoomsDescription";
        public const string ModelOfflineAreasDescription = P + "model.offlineAreasDescription";
        public const string ModelOfflineLevelsDescription = P + "model.offlineLevelsDescription";
        public const string ModelOfflineSheetsDescription = P + "model.offlineSheetsDescription";
        public const string ModelOfflineSchedulesDescription = P + "model.offlineSchedulesDescription";
        public const string ModelOfflineScheduleTableDescription = P + "model.offlineScheduleTableDescription";
        public const string ModelFileInfoDescription = P + "model.fileInfoDescription";
        public const string SourceModelSnapshot = P + "source.modelSnapshot";

        // --- Summary tool result ---------------------------------------------------
        public const string ToolsExtractTrialOver = P + "tools.extract.trialOver";

        public const string ToolsExtractNoDocuments = P + "tools.extract.noDocuments";

        public const string ToolsExtractCapReached = P + "tools.extract.capReached";

        public const string ToolsExtractNoChunks = P + "tools.extract.noChunks";

        // --- Catalog aliases are data; their prefix is ours ------------------------
        public const string PhrasesAliasPrefix = P + "phrases.alias.";

        public const string ModelStoppedByUser = P + "model.stoppedByUser";

        // --- Guidance card ---------------------------------------------------------
        public const string AgentGuidanceOpen = P + "agent.guidanceOpen";

        public const string AgentGuidanceClose = P + "agent.guidanceClose";

        public const string PaneAgentsMdAccepted = P + "pane.agentsMdAccepted";

        public const string PaneAgentsMdRejected = P + "pane.agentsMdRejected";

        public const string PaneAgentsMdNone = P + "pane.agentsMdNone";

        public const string ModelFindDecisionsDescription = P + "model.findDecisionsDescription";

        public const string ModelListDocumentsDescription = P + "model.listDocumentsDescription";

        public const string ModelFindRequirementsDescription = P + "model.findRequirementsDescription";

        public const string ToolsNoDecisions = P + "tools.noDecisions";

        public const string AgentNoRecordReply = P + "agent.noRecordReply";

        public const string ToolsReplacesEarlier = P + "tools.replacesEarlier";

        public const string AgentHistoryWords = P + "agent.historyWords";
        public const string ToolsMemoryOffline = P + "tools.memoryOffline";
        public const string ToolsUnverified = P + "tools.unverified";
        public const string ModelSearchDocumentsDescription = P + "model.searchDocumentsDescription";
        public const string ModelSearchDocumentsHeader = P + "model.searchDocumentsHeader";
        public const string AgentSystemSearchDocuments = P + "agent.systemSearchDocuments";
        public const string ToolsSearchNone = P + "tools.searchNone";
        public const string ToolsSearchOffline = P + "tools.searchOffline";
        public const string ToolsNoProjectFolder = P + "tools.noProjectFolder";

        public const string AgentSystemDecisions = P + "agent.systemDecisions";

        public const string AgentNotFoundMarkers = P + "agent.notFoundMarkers";

        public const string ModelDecisionsUse = P + "model.decisionsUse";

        public const string ModelDecisionSource = P + "model.decisionSource";

        public const string ModelStartRecordingDescription = P + "model.startRecordingDescription";
        public const string ModelListMeetingsDescription = P + "model.listMeetingsDescription";

        // The start-a-recording card.
        public const string RecordingTitle = P + "recording.title";
        public const string RecordingMeeting = P + "recording.meeting";
        public const string RecordingLegal = P + "recording.legal";
        public const string BtnStartRecording = P + "btn.startRecording";
        public const string RecordingUnavailable = P + "recording.unavailable";
        public const string RecordingFailed = P + "recording.failed";
        public const string RecordingStarted = P + "recording.started";

        // The meeting list reading.
        public const string MeetingsNone = P + "meetings.none";
        public const string MeetingsHeader = P + "meetings.header";
        public const string MeetingsUntitled = P + "meetings.untitled";
        public const string MeetingsMinutes = P + "meetings.minutes";
        public const string SourceMeetings = P + "source.meetings";

        /// <summary>
        /// "agent.capHeader" does not start with AgentCapPrefix ("agent.cap."), because the
        /// character after "cap" differs. Appending to the prefix never yields this key.
        /// </summary>
        public const string AgentCapHeader = P + "agent.capHeader";

        public const string AgentCapPrefix = P + "agent.cap.";

        /// <summary>
        /// These are plain values, not keys: no P and no dotted path. The format constants hold the
        /// word as shown, e.g. ValDwg is "DWG", so callers can place them straight into text.
        /// </summary>
        public const string ValBrand = "Garvavel";
        public const string ValApp = "Revit";
        public const string ValDwg = "DWG";
        public const string ValXref = "XREF";
        public const string ValCtb = "CTB";
        public const string ValDwf = "DWF";
        public const string ValPdf = "PDF";
    }

    /// <summary>
    /// Members take implicit values in declaration order, from ActionCard = 0 up to Silent = 10.
    /// default(CardOutcome) is therefore ActionCard. Inserting a member shifts every later number,
    /// which matters wherever a value is cast or stored as an int.
    /// </summary>
    public enum CardOutcome
    {
        ActionCard,
        SalesCandidate,
        ComingReply,
        ExternalReply,
        LicenseUnreadable,
        UnknownTool,
        IncludedReply,
        TrialReply,
        RejectedMarked,
        RejectedNoUserMessage,
        Silent
    }

    /// <summary>The role each card line plays.</summary>
    public static class CardRoles
    {
        /// <summary>
        /// Plain lowercase tags, not keys, with no P root. String equality is ordinal and
        /// case-sensitive, so "Title" does not match Title.
        /// </summary>
        public const string Title = "title";
        public const string Label = "label";
        public const string Body = "body";
        public const string Arithmetic = "arithmetic";
        public const string Source = "source";
        public const string Why = "why";
        public const string Manual = "manual";
        public const string Summary = "summary";
    }

    /// <summary>What brought a sales card up.</summary>
    public static class CardTriggers
    {
        /// <summary>
        /// Each value is the tail of a sales.why key: SalesWhyPrefix + DirectQuestion gives
        /// "solrivel.cards.sales.why.direct_question", equal to SalesWhyDirectQuestion.
        /// </summary>
        public const string ActionTool = "action_tool";
        public const string Finding = "finding";
        public const string DirectQuestion = "direct_question";
    }
}
