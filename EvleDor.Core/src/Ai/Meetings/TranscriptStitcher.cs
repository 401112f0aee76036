/*
 * Combines the segments each chunk's engine run produced into one list on the recording's
 * timeline. Chunks are taken in plan index order, and each chunk's segments are held to its cut
 * window: word-timed segments are cut word by word, word-less timed segments are kept if they
 * overlap the window, and untimed ones are kept whole. A segment without word timings that lands
 * on a seam is then checked by TrimRepeatedHead against the tail of the output built so far. Any
 * repeated leading tokens are cut from its text, and the number cut is added to DuplicatesRemoved.
 */
using System.Collections.Generic;
using System.Linq;

namespace EvleDor.Core.Ai.Meetings
{
    /// <summary>Turns per-chunk segments into one coherent segment list in audio time.</summary>
    public static class TranscriptStitcher
    {
        /// <summary>One chunk's worth of engine output, before stitching.</summary>
        public sealed class ChunkOutput
        {
            public ChunkPlan Plan { get; set; } = new ChunkPlan();
            public List<TranscriptSegment> Segments { get; set; } = new List<TranscriptSegment>();
        }

        /// <summary>What comes out of stitching: the segments and how many seam repeats were removed.</summary>
        public sealed class StitchResult
        {
            public List<TranscriptSegment> Segments { get; set; } = new List<TranscriptSegment>();
            public int DuplicatesRemoved { get; set; }
        }

        /// <summary>
        /// Chunks are sorted by Plan.Index, so the caller's list order does not matter; an empty
        /// list gives an empty result.
        /// </summary>
        public static StitchResult Stitch(IReadOnlyList<ChunkOutput> chunks)
        {
            var result = new StitchResult();
            var output = new List<TranscriptSegment>();

            foreach (ChunkOutput co in chunks.OrderBy(c => c.Plan.Index))
            {
                // A null cut leaves that side open. The window is [lo, hi), so a word whose
                // midpoint sits exactly on a shared cut, e.g. 29.8–30.2 at a cut of 30.0, is
                // rejected by the earlier chunk and kept by the later one.
                double lo = co.Plan.CutBeforeSec ?? double.NegativeInfinity;
                double hi = co.Plan.CutAfterSec ?? double.PositiveInfinity;

                var placed = new List<TranscriptSegment>();
                foreach (TranscriptSegment seg in co.Segments)
                {
                    if (string.IsNullOrWhiteSpace(seg.Text))
                        continue;

                    // A segment with no time cannot be placed against the window, so it is kept
                    // whole.
                    if (!seg.HasTime)
                    {
                        placed.Add(seg.Clone());
                        continue;
                    }

                    if (seg.Words != null && seg.Words.Count > 0)
                    {
                        // Decide word by word so a seam word that lived only in this
                        // slice's padding is not lost.
                        List<WordTiming> keep = seg.Words
                            .Where(w => (w.StartSec + w.EndSec) / 2.0 >= lo && (w.StartSec + w.EndSec) / 2.0 < hi)
                            .ToList();
                        // Every word fell outside this chunk's window, so the segment belongs to a
                        // neighbour.
                        if (keep.Count == 0)
                            continue;

                        placed.Add(new TranscriptSegment
                        {
                            StartSec = keep.First().StartSec,
                            EndSec = keep.Last().EndSec,
                            Speaker = seg.Speaker,
                            Words = keep,
                            // Must be the kept words joined, or the text and the words
                            // an edit or a search is checked against disagree.
                            Text = string.Join(" ", keep.Select(w => w.Text)),
                        });
                        continue;
                    }

                    // No words: decide the whole segment by its own span, not its text.
                    if (seg.EndSec <= lo || seg.StartSec >= hi)
                        continue;
                    placed.Add(seg.Clone());
                }

                // Timed segments in time order; untimed ones follow in their original order.
                placed = placed.Where(p => p.HasTime).OrderBy(p => p.StartSec)
                    .Concat(placed.Where(p => !p.HasTime))
                    .ToList();

                // Measured once per chunk, before any of this chunk's segments are added; negative
                // infinity while nothing timed is in the output yet.
                double outputEnd = output.Where(o => o.HasTime).Select(o => o.EndSec)
                    .DefaultIfEmpty(double.NegativeInfinity).Max();

                bool first = true;
                foreach (TranscriptSegment raw in placed)
                {
                    // Only segments without word timings are checked, since word-cut ones were
                    // already trimmed by the window. A timed one counts as a seam if it starts
                    // less than 0.25 s past the earlier output's end; an untimed one counts only
                    // if it is the chunk's first placed segment.
                    bool seam = output.Count > 0 && raw.Words == null
                        && (raw.HasTime ? raw.StartSec < outputEnd + 0.25 : first);
                    first = false;
                    if (seam)
                    {
                        result.DuplicatesRemoved += TrimRepeatedHead(output, raw);
                        // The whole segment repeated the tail, so nothing of it is added.
                        if (string.IsNullOrWhiteSpace(raw.Text))
                            continue;
                    }
                    output.Add(raw);
                }
            }

            result.Segments = output;
            return result;
        }

        /// <summary>
        /// Finds the longest run, at most 60 and at least minMatch tokens, where the first keys of
        /// next equal the last keys of the final four output segments. If tail "…ship it friday"
        /// meets next "ship it friday then", len 3 matches, next.Text becomes "then" and 3 is
        /// returned.
        /// </summary>
        private static int TrimRepeatedHead(List<TranscriptSegment> output, TranscriptSegment next)
        {
            var tail = new List<string>();
            for (int i = System.Math.Max(0, output.Count - 4); i < output.Count; i++)
                tail.AddRange(TextTokens.Split(output[i].Text).Select(TextTokens.Key));

            string[] nextTokens = TextTokens.Split(next.Text);
            string[] keys = nextTokens.Select(TextTokens.Key).ToArray();

            double outputEnd = output.Where(o => o.HasTime).Select(o => o.EndSec)
                .DefaultIfEmpty(double.NegativeInfinity).Max();

            // A segment that truly overlaps earlier audio needs only a two-token match; otherwise
            // three are required, so a short chance repeat is not trimmed.
            int minMatch = next.HasTime && next.StartSec < outputEnd ? 2 : 3;
            int maxTry = System.Math.Min(System.Math.Min(tail.Count, keys.Length), 60);
            for (int len = maxTry; len >= minMatch; len--)
            {
                bool match = true;
                for (int i = 0; i < len; i++)
                {
                    // A punctuation-only token has an empty key and never matches.
                    if (keys[i].Length == 0 || tail[tail.Count - len + i] != keys[i])
                    {
                        match = false;
                        break;
                    }
                }
                if (match)
                {
                    // The remaining raw tokens keep their case and punctuation, but runs of
                    // whitespace collapse to single spaces.
                    next.Text = string.Join(" ", nextTokens.Skip(len));
                    return len;
                }
            }
            return 0;
        }
    }
}
