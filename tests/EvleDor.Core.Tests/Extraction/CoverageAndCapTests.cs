using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvleDor.Core.Ai.Coverage;
using EvleDor.Core.Ai.Ingest;
using EvleDor.Core.Ai.Metering;
using EvleDor.Core.Ai.Model;
using Xunit;

namespace EvleDor.Core.Tests.Extraction
{
    public class CoverageAndCapTests : IDisposable
    {
        private readonly TempDir _dir = new TempDir();

        private string Project => _dir.Path;

        public void Dispose() => _dir.Dispose();

        [Fact]
        public void TheBannerCountsWhatTheStoredRegistrySaysWasRead()
        {
            var registry = new AiRegistry();
            // Documents a and b have paths in the project. c is superseded, so it must drop out of
            // every count, its extracted page included.
            registry.Documents.Add(new AiDocEntry { ContentHash = "a", Paths = { Path.Combine(Project, "spec.pdf") } });
            registry.Documents.Add(new AiDocEntry { ContentHash = "b", Paths = { Path.Combine(Project, "scan.pdf") } });
            registry.Documents.Add(new AiDocEntry { ContentHash = "c", Superseded = true });
            registry.Pages.Add(new AiPageRecord { DocHash = "a", PageIndex = 0, State = AiPageState.ExtractedText });
            registry.Pages.Add(new AiPageRecord { DocHash = "a", PageIndex = 1, State = AiPageState.Skipped, Reason = "image-only" });
            // b's only page still needs OCR, so b is not counted as read. a counts although one of
            // its two pages was skipped.
            registry.Pages.Add(new AiPageRecord { DocHash = "b", PageIndex = 0, State = AiPageState.NeedsOcr });
            registry.Pages.Add(new AiPageRecord { DocHash = "c", PageIndex = 0, State = AiPageState.ExtractedText });
            AiStore.Open(Project).Value.SaveRegistry(registry);

            // The registry is saved and reopened so that the report is built from what the store
            // holds, not from the object above.
            CoverageReport report = SourceCoverage.Build(AiStore.Open(Project).Value.LoadRegistry());

            Assert.Equal("נקראו 1 מתוך 2 מסמכים · 1 עמודים דולגו", report.BannerHe);
            Assert.Equal("לא נמצאה דרישה ב-1 מתוך 2 מסמכים שנקראו.", report.NoRequirementPhraseHe);
            // The first row belongs to a and carries its one skip reason.
            Assert.Equal(new[] { "image-only" }, report.Rows[0].SkipReasons);
        }

        [Fact]
        public void ARunPastTheMonthlyCapIsRefusedUntilTheNextMonth()
        {
            AiRequirementStore store = AiRequirementStore.OpenForProject(Project).Value;
            UsageLedgerFile file = store.LoadLedger();
            file.MonthlyCapIls = 10;
            file.Prices.Add(new ModelPrice { ProviderLabel = "model-a", InPer1K = 1.0, OutPer1K = 2.0 });
            // The clock is injected so the month boundary can be moved without waiting.
            var march = new DateTimeOffset(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);

            var ledger = new UsageLedger(file, () => march);
            // 5000 tokens in at 1.0 per 1K plus 1000 out at 2.0 per 1K costs 7.0. That is 70% of
            // the cap, so a run may still start.
            ledger.Record("model-a", 5000, 1000, 4);
            Assert.True(ledger.CanStartNew());
            // 1500 more tokens in adds 1.5, which brings the month to 8.5.
            ledger.Record("model-a", 1500, 0, 1);
            store.SaveLedger(ledger.ToFile());

            // 8.5 of 10 is past the 80% a new run may start under.
            Assert.False(new UsageLedger(store.LoadLedger(), () => march).CanStartNew());
            // A month later the spend counts from zero again.
            Assert.True(new UsageLedger(store.LoadLedger(), () => march.AddMonths(1)).CanStartNew());
            // Usage of a provider without a price is counted but costs nothing against the cap.
            var unpriced = new UsageLedger(new UsageLedgerFile { MonthlyCapIls = 1 }, () => march);
            unpriced.Record("model-b", 1000000, 1000000, 10);
            Assert.True(unpriced.CanStartNew());
        }

        [Fact]
        public void TheEstimatePricesOnlyPendingChunksAtTheRateARunIsRecordedAt()
        {
            var chunks = new List<AiChunk>
            {
                new AiChunk { ChunkId = "c1" },
                new AiChunk { ChunkId = "c2" },
                new AiChunk { ChunkId = "c3", OperatorUnsafe = true },
                new AiChunk { ChunkId = "c4", Disposition = ChunkDisposition.NoRequirementsPrefilter },
                new AiChunk { ChunkId = "c5" },
            };
            var prices = new UsageLedgerFile { Prices = { new ModelPrice { ProviderLabel = "m", InPer1K = 0.5, OutPer1K = 1.5 } } };

            CostEstimator.Estimate estimate = CostEstimator.ForChunks(chunks, new[] { "c2" }, prices, "m");

            // Only c1 and c5 remain: c2 is in the passed list, c3 is operator-unsafe and c4 was
            // prefiltered as holding no requirements.
            Assert.Equal(2, estimate.CandidateChunks);
            Assert.True(estimate.HasPrice);
            // The extraction run records two calls of 460 tokens in and 120 out per chunk.
            var ledger = new UsageLedger(prices);
            ledger.Record("m", 4 * 460, 4 * 120, 4);
            // 1840 in at 0.5 per 1K is 0.92 and 480 out at 1.5 per 1K is 0.72, so both paths must
            // give 1.64 to nine places.
            Assert.Equal(ledger.ToFile().Entries.Single().CostIls, estimate.EstimatedCostIls, 9);
            // A provider label with no price entry gives no price.
            Assert.False(CostEstimator.ForChunks(chunks, null, prices, "other").HasPrice);
        }
    }
}
