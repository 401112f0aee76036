/*
 * Splits a recording of totalSec seconds into overlapping chunk windows whose boundaries fall,
 * where possible, in silence between speech ranges. Plan moves a cursor forward and asks
 * BestSilenceMid for a cut in the second half of each MaxChunkSec window. When no gap qualifies,
 * it makes a forced cut at the window's end. Each chunk then reaches half the overlap past its
 * cuts, and HasSpeech records whether any speech range touches that padded span.
 */
using System;
using System.Collections.Generic;

namespace EvleDor.Core.Ai.Meetings
{
    public sealed class ChunkOptions
    {
        public double MaxChunkSec { get; set; } = 30;

        public double OverlapSec { get; set; } = 10;

        public double MinCutSilenceSec { get; set; } = 0.3;
    }

    public sealed class ChunkPlan
    {
        public int Index { get; set; }

        public double StartSec { get; set; }

        public double EndSec { get; set; }

        public double? CutBeforeSec { get; set; }

        public double? CutAfterSec { get; set; }

        public bool ForcedCutAfter { get; set; }

        public bool HasSpeech { get; set; }
    }

    public static class ChunkPlanner
    {
        public static List<ChunkPlan> Plan(double totalSec, IReadOnlyList<TimeRange> speech, ChunkOptions opt = null)
        {
            opt = opt ?? new ChunkOptions();
            var plans = new List<ChunkPlan>();
            if (totalSec <= 0) return plans;
            // Each side of a cut gets half the overlap, so two neighbours share OverlapSec seconds
            // around it; a negative overlap counts as zero.
            double half = Math.Max(0, opt.OverlapSec) / 2.0;

            double cursor = 0;
            double? cutBefore = null;
            while (true)
            {
                double hard = cursor + opt.MaxChunkSec;
                double? cutAfter = null;
                bool forced = false;
                // The tolerance stops a window that ends within float error of totalSec from
                // adding a near-empty chunk. With no speech, Max 30 and overlap 10, a 70 s
                // recording is cut at 22.5 and 45, giving chunks 0–27.5, 17.5–50 and 40–70.
                if (hard < totalSec - 1e-6)
                {
                    cutAfter = BestSilenceMid(speech, cursor + opt.MaxChunkSec * 0.5, hard, opt.MinCutSilenceSec);
                    if (cutAfter == null) { cutAfter = hard; forced = true; }
                }

                var plan = new ChunkPlan
                {
                    Index = plans.Count,
                    StartSec = cutBefore == null ? 0 : Math.Max(0, cutBefore.Value - half),
                    EndSec = cutAfter == null ? totalSec : Math.Min(totalSec, cutAfter.Value + half),
                    CutBeforeSec = cutBefore,
                    CutAfterSec = cutAfter,
                    ForcedCutAfter = forced
                };
                plan.HasSpeech = Overlaps(speech, plan.StartSec, plan.EndSec);
                plans.Add(plan);

                if (cutAfter == null) break;
                cutBefore = cutAfter;
                cursor = cutAfter.Value;
            }
            return plans;
        }

        private static bool Overlaps(IReadOnlyList<TimeRange> speech, double a, double b)
        {
            foreach (var r in speech)
                if (r.End > a && r.Start < b) return true;
            return false;
        }

        /// <summary>
        /// Scans every gap between speech ranges, including the gap before the first range and an
        /// open-ended one after the last. It keeps gaps at least minLen long that meet [lo, hi] and
        /// returns the middle of that overlap for the longest such gap; ties go to the later gap.
        /// </summary>
        private static double? BestSilenceMid(IReadOnlyList<TimeRange> speech, double lo, double hi, double minLen)
        {
            double? best = null;
            double bestLen = 0;
            double prevEnd = 0;
            for (int c = 0; c <= speech.Count; c++)
            {
                double sStart = prevEnd;
                double sEnd = c < speech.Count ? speech[c].Start : double.MaxValue;
                if (c < speech.Count) prevEnd = speech[c].End;
                double len = sEnd - sStart;
                if (len < minLen) continue;
                double a = Math.Max(sStart, lo), z = Math.Min(sEnd, hi);
                if (z - a <= 0) continue;
                double mid = (a + z) / 2.0;
                if (len >= bestLen)
                {
                    bestLen = len;
                    best = mid;
                }
            }
            return best;
        }
    }
}
