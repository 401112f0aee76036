using System;
using System.Collections.Generic;
using System.IO;
using EvleDor.Core.Ai.Config;
using EvleDor.Core.Ai.Extract;
using EvleDor.Core.Ai.Index;
using EvleDor.Core.Ai.Ingest;
using EvleDor.Core.Ai.Metering;
using EvleDor.Core.Ai.Model;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Ai.Questions;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;
using EvleDor.Core.Licensing;

namespace EvleDor.Core.Ai.Agent
{
    /// <summary>
    /// The project-extraction action, headless. The pane's Tools card runs it, and so can the agent: one job
    /// both ways, so a requirement admitted from the card and one admitted by asking the agent land in the
    /// same store, by the same path. The knowledge base must be in place (Accept) first — extraction reads
    /// what ingest admitted; this never acts to build it.
    /// </summary>
    public sealed class ProjectExtraction
    {
        private readonly string _folder;

        public ProjectExtraction(string projectFolder) { _folder = projectFolder ?? ""; }

        internal static bool IsDebugBuild
#if DEBUG
            { get { return true; } }
#else
            { get { return false; } }
#endif

        /// <summary>Testable core of the dev bypass: honoured only in a Debug build with the developer flag up.</summary>
        internal static bool DevBypass(bool isDebugBuild, bool devModeActive)
        {
            return isDebugBuild && devModeActive;
        }

        private static bool DevModeHonoured { get { return DevBypass(IsDebugBuild, VsDevMode.IsActive); } }

        /// <summary>
        /// The trial gate an extraction run passes before it spends: the shared paywall message once the trial
        /// unit is spent and nothing is licensed, null otherwise. Public so the pane can refuse the Run button
        /// before Prepare shows an estimate the unlicensed could confirm.
        /// </summary>
        public static string TrialGateError()
        {
            if (DevModeHonoured) return null;
            if (VsLicense.HasEntitlement(VsLicenseStore.Load())) return null;
            if (!VsTrialStore.Load().Exhausted) return null;
            return L.T("solrivel.cards.tools.extract.trialOver");
        }

        /// <summary>
        /// Read the folder and say what it would cost, for the doctor to confirm: the scope's documents are
        /// read and tidied (read-only, no model), then only the unprocessed chunks are priced.
        /// </summary>
        public Result<ExtractionEstimate> Prepare(string providerLabel, Action<int, int> progress = null)
        {
            var opened = Open();
            if (!opened.Ok) return Result<ExtractionEstimate>.Failure(opened.ErrorCode, opened.UserMessageHe, opened.Detail);
            AiStore store = opened.Value.Item1; AiRequirementStore req = opened.Value.Item2;

            List<string> docs = Documents();
            if (docs.Count == 0)
                return Result<ExtractionEstimate>.Failure("ai.noDocuments", L.T("solrivel.cards.tools.extract.noDocuments"));

            Result<IngestPipeline.IngestSummary> prep = new IngestPipeline(store).Ingest(docs, progress, System.Threading.CancellationToken.None);
            if (!prep.Ok) return Result<ExtractionEstimate>.Failure(prep.ErrorCode, prep.UserMessageHe, prep.Detail);

            List<AiChunk> chunks = LoadChunks(store);
            RequirementFile requirements = req.LoadRequirements();
            QuestionQueue questions = new QuestionQueue(req.LoadQuestions());
            if (ExtractionJob.Tidy(chunks, requirements, questions)) { req.SaveRequirements(requirements); req.SaveQuestions(questions.ToFile()); }

            CostEstimator.Estimate cost = CostEstimator.ForChunks(chunks, requirements.ProcessedChunkIds, ModelPrices.WithSetupPrice(req.LoadLedger()), providerLabel);
            return Result<ExtractionEstimate>.Success(new ExtractionEstimate
            {
                Documents = docs.Count, CandidateChunks = cost.CandidateChunks,
                // The preview states the rounded amount, so the cap compared against is that same number.
                EstimatedCostIls = Math.Round(cost.EstimatedCostIls, 2), HasPrice = cost.HasPrice,
            });
        }

        /// <summary>
        /// Extract for real through <paramref name="provider"/>. A failed chunk is refused and retried next
        /// run, never recorded as nothing-to-find; the record stays local.
        /// </summary>
        public async System.Threading.Tasks.Task<Result<ExtractionOutcome>> Run(IInferenceProvider provider, AiConfig config, Action<int, int> progress = null, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            // Re-checked here, not only by the pane: the agent calls Run directly, the same as the doctor's
            // button. Each runs a paid job, so the gate belongs on the action itself, before any read or any
            // token is spent.
            string gateError = TrialGateError();
            if (gateError != null) return Result<ExtractionOutcome>.Failure("trial.exhausted", gateError);
            var opened = Open();
            if (!opened.Ok) return Result<ExtractionOutcome>.Failure(opened.ErrorCode, opened.UserMessageHe, opened.Detail);
            AiStore store = opened.Value.Item1; AiRequirementStore req = opened.Value.Item2;

            UsageLedgerFile ledgerFile = ModelPrices.WithSetupPrice(req.LoadLedger());
            AiConfigResolver.ApplyCap(ledgerFile, config);
            UsageLedger ledger = new UsageLedger(ledgerFile);
            if (!ledger.CanStartNew()) return Result<ExtractionOutcome>.Failure("ai.capReached", L.T("solrivel.cards.tools.extract.capReached"));

            List<AiChunk> chunks = LoadChunks(store);
            if (chunks.Count == 0) return Result<ExtractionOutcome>.Failure("ai.noChunks", L.T("solrivel.cards.tools.extract.noChunks"));

            RequirementFile requirements = req.LoadRequirements();
            QuestionQueue questions = new QuestionQueue(req.LoadQuestions());
            ExtractionJob job = new ExtractionJob(provider, questions);
            Result<ExtractionJob.ExtractionSummary> ran = await job.Run(chunks, requirements, false, progress, ct).ConfigureAwait(false);
            if (!ran.Ok) return Result<ExtractionOutcome>.Failure(ran.ErrorCode, ran.UserMessageHe, ran.Detail);

            ExtractionJob.ExtractionSummary summary = ran.Value;
            int asked = summary.ChunksConsidered * 2;
            if (asked > 0) ledger.Record(provider.Label, asked * 460, asked * 120, asked);

            req.SaveRequirements(requirements); req.SaveQuestions(questions.ToFile()); req.SaveLedger(ledger.ToFile());

            // Last, after the results are persisted: a trial unit is spent only when a requirement was
            // admitted, and never under the dev flag or an existing licence.
            int? trialRemaining = null;
            if (summary.RequirementsAdmitted > 0 && !DevModeHonoured && !VsLicense.HasEntitlement(VsLicenseStore.Load())) trialRemaining = VsTrialStore.Load().ConsumeUnit();

            return Result<ExtractionOutcome>.Success(new ExtractionOutcome
            {
                RequirementsAdmitted = summary.RequirementsAdmitted,
                ChunksConsidered = summary.ChunksConsidered,
                ProviderFailures = summary.ProviderFailures,
                TrialRemaining = trialRemaining,
            });
        }

        private Result<(AiStore, AiRequirementStore)> Open()
        {
            if (!Directory.Exists(_folder)) return Result<(AiStore, AiRequirementStore)>.Failure("project.noFolder", L.T("solrivel.cards.tools.noFolder"));
            Result<AiStore> store = AiStore.Open(_folder);
            if (!store.Ok) return Result<(AiStore, AiRequirementStore)>.Failure(store.ErrorCode, store.UserMessageHe, store.Detail);
            Result<AiRequirementStore> req = AiRequirementStore.Open(store.Value);
            if (!req.Ok) return Result<(AiStore, AiRequirementStore)>.Failure(req.ErrorCode, req.UserMessageHe, req.Detail);
            return Result<(AiStore, AiRequirementStore)>.Success((store.Value, req.Value));
        }

        /// <summary>Every document the project scope covers.</summary>
        private List<string> Documents()
        {
            return ProjectScope.Documents(ProjectScope.FoldersFor(_folder));
        }

        /// <summary>Every live document's chunks — the exact units the read step left tidied.</summary>
        private static List<AiChunk> LoadChunks(AiStore store)
        {
            List<AiChunk> all = new List<AiChunk>();
            foreach (AiDocEntry doc in store.LoadRegistry().Documents)
                if (!doc.Superseded) all.AddRange(store.LoadChunks(doc.ContentHash).Chunks);
            return all;
        }

    }
}
