/*
 * Parses a small JSONL golden set and scores it with GoldenRunner, using ExtractionOverChat over
 * an EngineStandIn engine as the provider. The assertions pin both the one-line summary and the
 * per-case detail.
 */
using System.Threading.Tasks;
using EvleDor.Core.Ai.Eval;
using EvleDor.Core.Tests.Engines;
using Xunit;

namespace EvleDor.Core.Tests.Extraction
{
    /// <summary>The golden-set harness scores the live extraction path over the engine stand-in.</summary>
    public class GoldenSetTests
    {
        [Fact]
        public async Task AHitAndAnOperatorRoutedCaseScoreAsRecallAndRoutingNotAsPhantoms()
        {
            // The four lines mix CRLF and LF endings. Two of them become cases and exactly one is
            // counted as skipped, so the parser drops one of the other two lines without counting
            // it.
            const string jsonl =
                "// two cases\n" +
                "{\"snippet\":\"חלונות הסלון: בידוד אקוסטי Rw 40 dB\",\"axis\":\"acoustic_rw\",\"unit\":\"dB\",\"expectedValue\":40}\r\n" +
                "{\"axis\":\"fire_rating\"}\n" +
                "{\"snippet\":\"גובה המעקה ≥ 105 ס\\\"מ\",\"axis\":\"railing_height\",\"expectRouting\":\"OperatorUnsafeQuestion\"}\n";
            GoldenSet set = GoldenJsonl.Parse(jsonl, out int skipped);
            Assert.Equal((2, 1), (set.Cases.Count, skipped));

            using var standIn = new EngineStandIn();
            var runner = new GoldenRunner(new ExtractionOverChat(ExtractionOverChat.Adapter(standIn, "claude-haiku-4-5")));
            GoldenRunner.RunReport report = await runner.Run(set);

            // With produced=1 and truePos=1, precision is 1.000. The railing case is routed to the
            // operator, so it counts only under opUnsafe and never as a produced value.
            Assert.Equal("cases=2 mandatory=1 recall=1.000 precision=1.000 produced=1 truePos=1 falsePos=0 opUnsafe=1/1", report.Summary());
            // A correctly routed case is still listed, marked [OK] with no trap and no reason.
            Assert.Equal("[OK] trap=None axis=railing_height reason=-", GoldenRunner.FailureDetail(report).Trim());
        }
    }
}
