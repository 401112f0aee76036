using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Agent;
using EvleDor.Core.Ai.Config;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Ingest;
using EngineChatAdapter = EvleDor.Core.Ai.Meetings.EngineChatAdapter;
using EvleDor.Core.Ai.Metering;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Ai.Providers.Engines;
using EvleDor.Core.Ai.Questions;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;
using EvleDor.Core.Licensing;
using EvleDor.Core.Tests.Engines;
using EvleDor.Core.Tests.Memory;
using Xunit;

namespace EvleDor.Core.Tests.Extraction
{
    /// <summary>A project folder read, priced and extracted through the engine stand-in, inside the trial.</summary>
    [Collection(ProcessStateCollection.Name)]
    public class ProjectExtractionTests : IDisposable
    {
        private const string Model = "claude-haiku-4-5";

        private readonly TempDir _temp = new TempDir();
        private string _dir => _temp.Path;
        private readonly EngineStandIn _standIn = new EngineStandIn();

        public ProjectExtractionTests()
        {
            VsTrialStore.PathOverride = Path.Combine(_dir, "trial.dat");
            VsLicenseStore.PathOverride = Path.Combine(_dir, "license.dat");
            AiFolderGrants.PathOverride = Path.Combine(_dir, AiFolderGrants.FileName);
            VsLog.DirOverride = _dir;
            StoragePaths.LocalRootOverride = Path.Combine(_dir, "local");
            VerifiedModelsData.PathOverride = Path.Combine(_dir, VerifiedModelsData.FileName);
        }

        public void Dispose()
        {
            _standIn.Dispose();
            VsTrialStore.PathOverride = "";
            VsLicenseStore.PathOverride = "";
            AiFolderGrants.PathOverride = "";
            VsLog.DirOverride = null;
            StoragePaths.LocalRootOverride = null;
            VerifiedModelsData.PathOverride = null;
            _temp.Dispose();
        }

        [Fact]
        public async Task AFolderIsPricedExtractedOnceForOneTrialUnitAndRefusedOnceTheTrialIsUsedUp()
        {
            string project = Path.Combine(_dir, "Tower");
            TestDocs.Docx(Path.Combine(project, "Specs", "spec.docx"),
                "חלונות הסלון: בידוד אקוסטי Rw 40 dB", "דלתות הכניסה בעמידות אש 60 דקות לפי ת\"י 1220");
            TestDocs.Docx(Path.Combine(project, "Specs", "notes.docx"), "גובה המעקה ≥ 105 ס\"מ");
            // The setup's engine, priced by the verified table at $1000 / $5000 a million tokens and 3.5 ₪ to the dollar.
            EngineConfigFile.Write(new EngineConfig { Engine = EngineKind.Anthropic, Auth = EngineAuth.Key, Mode = EngineMode.Full, ModelId = Model });
            File.WriteAllText(VerifiedModelsData.PathOverride, "{\"usdToIls\":3.5,\"rows\":[{\"engine\":\"Anthropic\",\"modelId\":\"" + Model
                + "\",\"priceInPerM\":1000,\"priceOutPerM\":5000}]}");
            var extraction = new ProjectExtraction(project);

            // The note's operator sits in Hebrew text, so only the spec's chunk is priced: 2 calls of 460 in and 120 out.
            ExtractionEstimate estimate = extraction.Prepare(Model).Value;
            Assert.Equal((2, 1, true), (estimate.Documents, estimate.CandidateChunks, estimate.HasPrice));
            Assert.Equal(7.42, estimate.EstimatedCostIls);

            var chat = ExtractionOverChat.Adapter(_standIn, Model);
            var config = new AiConfig { MonthlyCapIls = 100 };
            // The chat adapter does no structured extraction: its chunk fails and stays pending, nothing is
            // admitted and no unit is spent, but the note goes to the operator as a question.
            ExtractionOutcome plain = (await extraction.Run(chat, config)).Value;
            Assert.Equal((0, 1, 1, (int?)null), (plain.RequirementsAdmitted, plain.ChunksConsidered, plain.ProviderFailures, plain.TrialRemaining));

            ExtractionOutcome outcome = (await extraction.Run(new ExtractionOverChat(chat), config)).Value;
            Assert.Equal((2, 1, 0), (outcome.RequirementsAdmitted, outcome.ChunksConsidered, outcome.ProviderFailures));
            Assert.Equal(VsTrialStore.FreeUnits - 1, outcome.TrialRemaining);
            AiRequirementStore store = AiRequirementStore.OpenForProject(project).Value;
            Assert.Equal(new[] { ("acoustic_rw", 40.0, "dB"), ("fire_rating", 60.0, "דקות") },
                store.LoadRequirements().Requirements.Select(r => (r.Axis, r.Value ?? 0, r.Unit)));
            Assert.Equal(QuestionKind.OperatorUnsafe, Assert.Single(store.LoadQuestions().Questions).Kind);
            UsageEntry spent = Assert.Single(store.LoadLedger().Entries);
            Assert.Equal((Model, 4), (spent.ProviderLabel, spent.Calls));
            Assert.Equal(2 * 7.42, spent.CostIls, 6);

            // A second run finds every chunk done and spends nothing more; the office cap reaches the ledger,
            // and 14.84 ₪ of 15 is past the share a run may start under.
            Assert.Null((await extraction.Run(new ExtractionOverChat(chat), config)).Value.TrialRemaining);
            Assert.Equal("ai.capReached", (await extraction.Run(new ExtractionOverChat(chat), new AiConfig { MonthlyCapIls = 15 })).ErrorCode);

            while (!VsTrialStore.Load().Exhausted) VsTrialStore.Load().ConsumeUnit();
            Result<ExtractionOutcome> refused = await extraction.Run(new ExtractionOverChat(chat), config);
            Assert.Equal(("trial.exhausted", L.T("solrivel.cards.tools.extract.trialOver")), (refused.ErrorCode, refused.UserMessageHe));
        }

    }
}
