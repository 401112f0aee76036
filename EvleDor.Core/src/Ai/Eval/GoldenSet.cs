using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Extract;
using EvleDor.Core.Ai.Ingest;
using EvleDor.Core.Ai.Model;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Ai.Resolve;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Eval
{
    public sealed class GoldenCase
    {
        public double? ExpectedValue { get; set; }
        public GoldenTrap Trap { get; set; }
        public GoldenRouting ExpectRouting { get; set; }
        public double? SecondValue { get; set; }
        public string Snippet { get; set; } = "";
        public string Axis { get; set; } = "";
        public string Unit { get; set; } = "";
        public bool Mandatory { get; set; } = true;
        public string ScopeText { get; set; } = "";
        public string ExpectedRawSnippet { get; set; } = "";
        public List<string> ExpectedDisjuncts { get; set; } = new List<string>();
        public string SecondRawSnippet { get; set; } = "";
    }

    public sealed class GoldenSet
    {
        public List<GoldenCase> Cases { get; set; } = new List<GoldenCase>();
    }

    /// <summary>One golden case per line; blank lines and // comments are ignored,
    /// unparsable or snippet-less lines are counted as skipped.</summary>
    public static class GoldenJsonl
    {
        public static GoldenSet Parse(string jsonl, out int skippedLines)
        {
            skippedLines = 0;
            var set = new GoldenSet();
            if (string.IsNullOrEmpty(jsonl)) return set;
            // Split on '\n' only. Trim removes a trailing '\r' from CRLF input.
            foreach (var raw in jsonl.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("//")) continue;
                try
                {
                    var gc = MiniJson.Deserialize<GoldenCase>(line);
                    // A case without a snippet has no document to extract from, so it is counted
                    // as skipped rather than loaded.
                    if (gc != null && !string.IsNullOrWhiteSpace(gc.Snippet)) set.Cases.Add(gc);
                    else skippedLines++;
                }
                catch
                {
                    skippedLines++;
                }
            }
            return set;
        }
    }

    /// <summary>
    /// The pre-user evaluation harness. Each fixture snippet is fed through the SAME
    /// extraction path the live app uses (Chunker → Extraction → gate → resolver), so
    /// the metric measures the real pipeline, not a simplification of it.
    ///
    /// `Recall` is the anchor: a missed mandatory requirement is the failure this
    /// harness exists to catch.
    ///
    /// `Precision` is the anti-hallucination score: phantom requirements are the
    /// failure mode that destroys operator trust in an impression-shaped tool.
    /// </summary>
    public sealed class GoldenRunner
    {
        readonly IInferenceProvider _provider;
        readonly AxisTable _axes;

        public GoldenRunner(IInferenceProvider provider, AxisTable axisTable = null)
        {
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            _axes = axisTable ?? AxisTable.Default();
        }

        public async Task<RunReport> Run(GoldenSet set, CancellationToken ct = default)
        {
            var report = new RunReport { TotalCases = set.Cases.Count };
            foreach (var gc in set.Cases)
            {
                ct.ThrowIfCancellationRequested();
                var result = await RunOne(gc, ct).ConfigureAwait(false);
                report.Cases.Add(result);

                // Routing cases skip every recall and precision counter below.
                if (gc.ExpectRouting == GoldenRouting.OperatorUnsafeQuestion)
                {
                    // Routing case: the requirement is the OPERATOR's question and must
                    // never be asserted as document fact. Hitting it = no requirement
                    // was produced AND the separate operator-unsafe question fired.
                    // Counted apart from recall/precision so a correct route scores as
                    // routing, not as a "hit" on the document-fact axis.
                    report.OperatorUnsafeCases++;
                    if (result.RoutingSatisfied) report.OperatorUnsafeRouted++;
                    continue;
                }

                // A case with an empty axis is a decoy. It can only lower precision and never
                // counts toward recall.
                bool measurable = !string.IsNullOrEmpty(gc.Axis);

                if (gc.Mandatory && measurable)
                {
                    report.MandatoryCases++;
                    if (result.Hit) report.MandatoryHits++;
                }

                // Precision divides by TotalProduced, so this total also includes decoy output.
                report.TotalProduced += result.Produced.Count;

                if (measurable)
                {
                    // Everything produced for a case is scored: a correct hit that
                    // also emits a phantom still counts against precision.
                    foreach (var r in result.Produced)
                    {
                        if (string.Equals(r.Axis, gc.Axis, StringComparison.OrdinalIgnoreCase))
                            report.TruePositives++;
                        else
                            report.FalsePositives++;
                    }
                }
                else
                {
                    // Decoy: everything emitted for a non-requirement is a phantom.
                    report.FalsePositives += result.Produced.Count;
                }
            }
            return report;
        }

        async Task<CaseResult> RunOne(GoldenCase gc, CancellationToken ct)
        {
            var result = new CaseResult { Case = gc };

            // The snippet is the whole "document": chunk it exactly like a real PDF
            // so the anchor verifier and chunk-keyed cache behave identically.
            var lines = gc.Snippet.Split('\n');
            // The page number 0, starting line 1 and the "GOLD" document id are fixed, so every
            // case chunks under the same document key.
            var chunks = Chunker.ChunkPage("GOLD", 0, lines, 1, false);

            var output = new RequirementFile();
            var queue = new Questions.QuestionQueue();
            var job = new ExtractionJob(_provider, queue, null);
            // A failed extraction is a miss with no produced list, so it adds nothing to precision
            // counts.
            var outcome = await job.Run(chunks, output, true, null, ct).ConfigureAwait(false);
            if (!outcome.Ok)
            {
                result.Missed = true;
                result.Reason = "extraction-failed";
                return result;
            }

            result.Produced = output.Requirements;

            // Operator safety net: written instructions to the assistant are the
            // operator's answer, never document fact. A routing case passes only when
            // (a) nothing was produced as a requirement AND (b) the separate
            // operator-unsafe question fired.
            result.OperatorUnsafeQuestionFired =
                queue.Items.Any(q => q.Kind == Questions.QuestionKind.OperatorUnsafe);
            if (gc.ExpectRouting == GoldenRouting.OperatorUnsafeQuestion)
            {
                result.RoutingSatisfied = result.Produced.Count == 0
                                          && result.OperatorUnsafeQuestionFired;
                if (!result.RoutingSatisfied)
                {
                    result.Missed = true;
                    result.Reason = result.Produced.Count > 0
                        ? "op-unsafe-not-blocked"
                        : "op-unsafe-no-question";
                }
                return result;
            }

            if (string.IsNullOrEmpty(gc.Axis))
            {
                // Decoy — anything produced is a phantom.
                result.FalsePositive = result.Produced.Count > 0;
                return result;
            }

            // Only the requirements on the expected axis are judged. Output on other axes turns a
            // case into "wrong-axis" only when nothing landed on-axis.
            var onAxis = result.Produced.Where(r => string.Equals(
                r.Axis, gc.Axis, StringComparison.OrdinalIgnoreCase)).ToList();
            if (onAxis.Count == 0)
            {
                result.Missed = true;
                result.Reason = result.Produced.Count == 0 ? "no-extraction" : "wrong-axis";
                return result;
            }

            // Value check (when the case states one): run the resolver over the
            // produced requirements and compare the chosen value.
            if (gc.ExpectedValue != null && _axes.IsMeasurable(gc.Axis))
            {
                var resolver = new StringencyEngine(_axes, null);
                var resolved = resolver.Resolve("GOLD_ITEM", gc.Axis, onAxis);
                var expect = _axes.ToCanonical(gc.Axis, gc.ExpectedValue.Value, gc.Unit);
                if (expect != null && resolved.ChosenValue != null
                    && Math.Abs(resolved.ChosenValue.Value - expect.Value) > 1e-6)
                {
                    result.Missed = true;
                    result.Reason = "wrong-value";
                    return result;
                }
            }

            result.Hit = true;
            return result;
        }

        /// <summary>Compact text for the operator when a metric can't be scored from
        /// UI alone: which cases missed, and why.</summary>
        public static string FailureDetail(RunReport report)
        {
            var sb = new StringBuilder();
            // Lists every non-hit case, including routing successes and decoys with no output.
            // Those appear tagged "OK".
            var fails = report.Cases.Where(c => !c.Hit);
            foreach (var f in fails)
            {
                var tag = f.Missed ? "MISS" : (f.FalsePositive ? "FALSE-POS" : "OK");
                sb.AppendLine(string.Format("[{0}] trap={1} axis={2} reason={3}",
                    tag, f.Case.Trap, f.Case.Axis, f.Reason ?? "-"));
            }
            return sb.ToString();
        }

        public sealed class CaseResult
        {
            public GoldenCase Case { get; set; } = new GoldenCase();
            public bool Hit { get; set; }
            public bool Missed { get; set; }
            public bool FalsePositive { get; set; }
            public string Reason { get; set; }
            public List<Requirement> Produced { get; set; } = new List<Requirement>();
            /// <summary>The separate operator-unsafe question fired during this case.</summary>
            public bool OperatorUnsafeQuestionFired { get; set; }
            /// <summary>OperatorUnsafe routing case satisfied: nothing produced AND the
            /// separate operator-unsafe question fired — the instruction blocked on the
            /// OPERATOR's desk and never turned into a document-fact requirement.</summary>
            public bool RoutingSatisfied { get; set; }
        }

        public sealed class RunReport
        {
            public int TotalCases { get; set; }
            public int MandatoryCases { get; set; }
            public int MandatoryHits { get; set; }
            public int TotalProduced { get; set; }
            public int TruePositives { get; set; }
            public int FalsePositives { get; set; }
            /// <summary>OperatorUnsafe routing cases in the set (instruction phrasing
            /// the engine must withhold on without blocking).</summary>
            public int OperatorUnsafeCases { get; set; }
            /// <summary>OperatorUnsafe routing cases the engine correctly withheld on
            /// (nothing produced + separate operator-unsafe question fired).</summary>
            public int OperatorUnsafeRouted { get; set; }

            /// <summary>The headline number: the share of mandatory cases that were hit.</summary>
            public double Recall => MandatoryCases == 0 ? 1.0 : (double)MandatoryHits / MandatoryCases;

            /// <summary>
            /// With nothing produced, precision is 1.0. For example, 8 true out of 10 produced
            /// gives 0.800.
            /// </summary>
            public double Precision => TotalProduced == 0 ? 1.0 : (double)TruePositives / TotalProduced;

            public string Summary()
            {
                return string.Format(
                    "cases={0} mandatory={1} recall={2:0.000} precision={3:0.000} " +
                    "produced={4} truePos={5} falsePos={6} opUnsafe={7}/{8}",
                    TotalCases, MandatoryCases, Recall, Precision,
                    TotalProduced, TruePositives, FalsePositives,
                    OperatorUnsafeRouted, OperatorUnsafeCases);
            }

            public List<CaseResult> Cases { get; set; } = new List<CaseResult>();
        }
    }
}
