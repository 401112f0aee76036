using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EvleDor.Core.Ai.Meetings.Workspace
{
    /// <summary>
    /// Deliberately modest police for timestamp anchors. Its only job is to stop the feature
    /// from inventing places: a tag may be discarded or moved to a real place, but a tag that
    /// cannot be shown to point inside the recording must never be produced or left behind.
    /// Pure logic, no UI, no engine.
    /// </summary>
    public sealed class AnchorVerifier
    {
        /// <summary>
        /// Groups: 1 is the first field, 2 the second, 3 the optional third. Each field may carry a
        /// minus sign so a negative tag is still matched and can be reported as Negative instead of
        /// passing for plain text.
        /// </summary>
        private static readonly Regex TagRx = new Regex(@"\[\s*(-?\d+)\s*:\s*(-?\d+)\s*(?::\s*(-?\d+)\s*)?\]",
            RegexOptions.Compiled);

        /// <summary>
        /// How far a tag's second may sit outside a segment and still count as inside it.
        /// </summary>
        public double ToleranceSec { get; set; } = 2.0;

        /// <summary>
        /// Largest silence (seconds) between the cited segment and an immediate neighbour for
        /// the two to be checked together when nothing verifies in place. The pair still has to
        /// share words with the line, so two unrelated segments cannot verify a fabricated tag.
        /// </summary>
        public double NeighbourGapSec { get; set; } = 5.0;

        /// <summary>A line is long when it has at least this many anchor words; a shorter
        /// quote needs a single shared word to verify.</summary>
        public int LongLineWords { get; set; } = 4;

        /// <summary>A long quote must bring at least this many shared anchor words to verify a
        /// tag matched by time alone.</summary>
        public int MinSharedWords { get; set; } = 2;

        /// <summary>
        /// Span (seconds) of the search window used when the in-place and neighbour matches
        /// fail: segments from this many seconds before the cited second up to
        /// <see cref="WindowAfterSec"/> after it are considered. Purely positional bounds; a
        /// move still needs the window's text to carry enough of the line's words.
        /// </summary>
        public double WindowBeforeSec { get; set; } = 10.0;
        public double WindowAfterSec { get; set; } = 45.0;

        /// <summary>Minimum share of the cited line's anchor words that the search window's
        /// text must carry for a tag to be moved. The requirement is never below
        /// <see cref="MinSharedWords"/> and never above the line's own word count.</summary>
        public double MinSharedShare { get; set; } = 0.34;

        /// <summary>
        /// Keeps the default tolerance of two seconds.
        /// </summary>
        public AnchorVerifier() { }

        /// <summary>
        /// A negative tolerance is clamped to zero, so a tag can never be required to sit strictly
        /// inside a segment by a margin.
        /// </summary>
        public AnchorVerifier(double toleranceSec)
        {
            ToleranceSec = Math.Max(0.0, toleranceSec);
        }

        /// <summary>
        /// Returns the transcript as it is when every segment and its text are present;
        /// otherwise a copy without the missing ones. A null transcript becomes an empty one
        /// without timestamps.
        /// </summary>
        public static Transcript Safe(Transcript t)
        {
            if (t == null)
                return new Transcript { HasTimestamps = false };
            // Fast path: a fully populated transcript is returned as the same instance, not a
            // copy.
            if (t.Segments != null && t.Segments.All(s => s != null && s.Text != null))
                return t;
            // Copy with a clean segment list rather than mutate the caller's transcript.
            var segments = (t.Segments ?? new List<TranscriptSegment>())
                .Where(s => s != null && s.Text != null).ToList();
            return new Transcript
            {
                State = t.State, HasTimestamps = t.HasTimestamps, DurationSec = t.DurationSec,
                EngineName = t.EngineName, Segments = segments
            };
        }

        /// <summary>
        /// Judges every tag in one line of a summary or an answer, in text order.
        /// </summary>
        /// <remarks>
        /// <para>Premise: the words on the line are what were spoken, so a tag pointing at a
        /// moment where different words are spoken is wrong. A line with no recoverable
        /// vocabulary verifies no tag, even if a tag lands inside a segment.</para>
        ///
        /// <para><b>Tag grammar — and what it deliberately refuses.</b> Only numeric time tags
        /// are recognised: bracketed <c>[M:SS]</c> and <c>[H:MM:SS]</c> with nothing inside the
        /// brackets but those numbers and colons, optional whitespace around each field, and
        /// at most three fields.
        /// <c>[12 seconds]</c>, <c>[part 2]</c>, <c>[ ]</c>, <c>[7:0 extra]</c>, <c>[0:1x5]</c>,
        /// and bare <c>12:5</c> with no brackets at all are left alone — they are ordinary
        /// text, and this class never invents an anchor out of them. A minutes or seconds
        /// field above 59 is refused (<c>Malformed</c>) rather than reshaped into a different
        /// value.</para>
        ///
        /// <para><b>In place first, then a neighbour pair, and only then a window search.</b>
        /// The cited segment is honoured whenever it corroborates the line's words. Only when
        /// that fails does the verifier try the cited segment together with each immediate
        /// neighbour as one pair, which still needs shared words. Only when neither works does
        /// the verifier look at the segments in a window around the cited second: the one
        /// sharing the most anchor words (nearest start on a tie) wins, provided the window's
        /// text carries at least <see cref="MinSharedShare"/> of the line's anchor words, and
        /// the tag is moved to that segment's start.</para>
        ///
        /// <para><b>Ranges collapse first.</b> <c>[12:34-12:40]</c> and
        /// <c>[12:34 – 12:40]</c> (spaced dash) both collapse to a single <c>[start]</c> tag
        /// before anything else — a genuine range tag is not two unrelated claims, it is one
        /// claim bounded by two times.</para>
        /// </remarks>
        public List<AnchorVerdict> VerifyLine(string line, Transcript transcript)
        {
            var verdicts = new List<AnchorVerdict>();
            if (string.IsNullOrEmpty(line))
                return verdicts;

            // Ranges must collapse before tags are matched, otherwise a range would yield two
            // verdicts for one claim.
            line = AnchorTags.CollapseRanges(line);
            transcript = Safe(transcript);

            // The line's own words, tags removed, are what every tag must be corroborated by.
            var lineWords = WorkspaceText.AnchorWords(TagRx.Replace(line, " "));

            // Verdicts come back in text order; FilterSummary relies on that order to pair each
            // match with its verdict.
            foreach (Match m in TagRx.Matches(line))
                verdicts.Add(VerifyTag(m, lineWords, transcript));

            // A moved tag that lands on a segment this line already cites is a duplicate: it is
            // reported as unverified with SameLineAlreadyCited rather than silently discarded.
            var kept = new HashSet<int>(verdicts
                .Where(v => v.Verified && !v.Moved).Select(v => v.SegmentIndex));
            // Unmoved verified tags are registered first, so an in-place citation always beats a
            // moved tag landing on the same segment; among moved tags the first in text order
            // keeps its place.
            foreach (AnchorVerdict v in verdicts.Where(v => v.Verified && v.Moved))
            {
                if (!kept.Add(v.SegmentIndex))
                {
                    v.Verified = false;
                    v.Reason = AnchorReason.SameLineAlreadyCited;
                }
            }
            return verdicts;
        }

        /// <summary>
        /// Verifies a whole model summary, keeping the lines that carry at least one verified
        /// anchor and reporting all other lines as dropped.
        /// </summary>
        /// <remarks>
        /// <para>A line is kept only when at least one of its tags verifies. A line without any
        /// tag, or whose tags all fail, goes to the dropped list — once presented with a deep
        /// link, a reader will open it as though it had been checked.</para>
        ///
        /// <para><b>Every kind of tag is a citation.</b> A pure tag line, a tag at the end of a
        /// sentence, or a list of tags with no text at all are all verified by exactly the same
        /// rule as any other tag; a line with no words has nothing to corroborate its tags.</para>
        /// </remarks>
        public FilterResult FilterSummary(IEnumerable<string> lines, Transcript transcript)
        {
            var result = new FilterResult();
            // A null sequence is treated as empty and gives an empty result.
            foreach (string raw in lines ?? new string[0])
            {
                if (string.IsNullOrWhiteSpace(raw))
                    continue;
                // Collapsed once here so Line, Text and the clean text all see the same tag
                // positions that VerifyLine reports.
                string line = AnchorTags.CollapseRanges(raw);

                var verified = new VerifiedLine
                {
                    Line = line,
                    Text = TagRx.Replace(line, "").Trim(),
                    Anchors = VerifyLine(line, transcript),
                };

                // Clean text removes unverified tags only — a verified tag stays verbatim —
                // and collapses the runs of spaces the removed tags leave behind.
                int next = 0;
                var verdicts = verified.Anchors;
                // The counter walks verdicts in the same order TagRx.Matches found them; since the
                // line was already collapsed, VerifyLine's second collapse changes nothing and the
                // counts line up. A tag with no verdict left is removed.
                verified.CleanLine = Regex.Replace(
                    TagRx.Replace(line, m => next < verdicts.Count && verdicts[next++].Verified
                        ? m.Value : ""), @"[ \t]{2,}", " ").Trim();

                (verified.Anchors.Any(a => a.Verified) ? result.Kept : result.Dropped).Add(verified);
            }
            return result;
        }

        /// <summary>
        /// Verifies a chat answer. Nothing is rendered unless at least one verified anchor
        /// survives — answer-level, because a mixed answer whose useful citations died would
        /// otherwise be shown as though those citations were checked.
        /// </summary>
        public AnswerVerdict VerifyAnswer(string answerText, Transcript transcript)
        {
            // The whole answer is judged as one line, so words anywhere in the answer can
            // corroborate any of its tags.
            var all = VerifyLine(answerText, transcript);
            var verified = all.Where(a => a.Verified).ToList();
            return new AnswerVerdict
            {
                Outcome = verified.Count > 0 ? AnswerOutcome.Show : AnswerOutcome.HideAll,
                Anchors = verified,
                All = all,
            };
        }

        /// <summary>
        /// The pair allowance: two segments are neighbours when the silence between them is at
        /// most <see cref="NeighbourGapSec"/>. Overlapping segments count as neighbours; a
        /// segment without time never is one.
        /// </summary>
        private bool Adjacent(TranscriptSegment a, TranscriptSegment b)
        {
            // Only b is checked for time; the caller passes a segment a that already has time.
            if (!b.HasTime) return false;
            // Example: a ending at 10.0 and b starting at 13.5 give a gap of 3.5, inside the
            // default 5.0.
            double gap = b.StartSec >= a.EndSec ? b.StartSec - a.EndSec
                       : a.StartSec >= b.EndSec ? a.StartSec - b.EndSec : 0.0;
            return gap <= NeighbourGapSec;
        }

        /// <summary>Judges one matched tag token. Pure; no mutation of inputs.</summary>
        private AnchorVerdict VerifyTag(Match m, List<List<string>> words, Transcript t)
        {
            var v = new AnchorVerdict { Raw = m.Value };

            // Negative: the digits alone parse, but the tag is not one this class emits — time
            // tags are non-negative, so report it specifically rather than as Malformed.
            string mm = m.Groups[1].Value, ss = m.Groups[2].Value, cs = m.Groups[3].Value;
            bool hasCentis = m.Groups[3].Success;
            if (mm.StartsWith("-") || ss.StartsWith("-") || cs.StartsWith("-"))
            {
                v.Reason = AnchorReason.Negative;
                return v;
            }

            long total;
            try
            {
                if (hasCentis)
                {
                    // Three fields read as H:MM:SS. Hours take at most two digits, minutes and
                    // seconds exactly two, so [1:02:03] is 3723 seconds.
                    if (mm.Length > 2 || ss.Length != 2 || cs.Length != 2)
                    {
                        v.Reason = AnchorReason.Malformed;
                        return v;
                    }
                    long H = long.Parse(mm, System.Globalization.CultureInfo.InvariantCulture);
                    long M = long.Parse(ss, System.Globalization.CultureInfo.InvariantCulture);
                    long S = long.Parse(cs, System.Globalization.CultureInfo.InvariantCulture);
                    if (M > 59 || S > 59) { v.Reason = AnchorReason.Malformed; return v; }
                    total = H * 3600 + M * 60 + S;
                }
                else
                {
                    // Two fields read as M:SS with one to three minute digits, so [125:07] is 7507
                    // seconds while [7:5] is Malformed.
                    if (mm.Length < 1 || mm.Length > 3 || ss.Length != 2)
                    {
                        v.Reason = AnchorReason.Malformed;
                        return v;
                    }
                    long M = long.Parse(mm, System.Globalization.CultureInfo.InvariantCulture);
                    long S = long.Parse(ss, System.Globalization.CultureInfo.InvariantCulture);
                    if (S > 59) { v.Reason = AnchorReason.Malformed; return v; }
                    total = M * 60 + S;
                }
            }
            catch
            {
                // Parsing should not fail after the length checks; the catch keeps any surprise a
                // Malformed verdict rather than an exception.
                v.Reason = AnchorReason.Malformed;
                return v;
            }
            v.Seconds = total;

            if (!t.HasTimestamps || t.Segments == null ||
                !t.Segments.Any(s => s.HasTime))
            {
                v.Reason = AnchorReason.NoTimestamps;
                return v;
            }
            // The end is the later of the stated duration and the last timed segment end, so a
            // missing or short duration cannot push a real tag out.
            double last = Math.Max(t.DurationSec,
                t.Segments.Where(s => s.HasTime).Select(s => s.EndSec).DefaultIfEmpty(0).Max());
            // Example: with last at 600 and tolerance 2, a tag at 602 still passes and 603 is
            // BeyondEnd.
            if (total > last + ToleranceSec)
            {
                v.Reason = AnchorReason.BeyondEnd;
                return v;
            }

            // A line with no content words gives nothing to check a tag against — we do not
            // invent a right or wrong, we report honestly that there was nothing to check.
            if (words.Count == 0)
            {
                v.Reason = AnchorReason.NoContentWords;
                return v;
            }

            // Set when any segment covers the tag's second; decides between WordsDoNotMatchTime
            // and TimeOutOfRange, and gates the window search.
            bool any = false;
            // In-place candidates first, then — and only then — the neighbour pair. Each is
            // tried within tolerance 0 before relaxing, so a cited segment that passes exactly
            // always wins over a near miss elsewhere. Neither pass can admit a candidate that
            // shares no words with the line.
            for (int neighbourPass = 0; neighbourPass < 2 && !v.Verified; neighbourPass++)
            {
                for (int pass = 0; pass < 2 && !v.Verified; pass++)
                {
                    double tol = pass == 0 ? 0.0 : ToleranceSec;
                    for (int i = 0; i < t.Segments.Count; i++)
                    {
                        var s = t.Segments[i];
                        if (!s.HasTime) continue;
                        if (total < s.StartSec - tol || total > s.EndSec + tol) continue;
                        any = true;
                        var candidate = new List<string> { s.Text };
                        if (neighbourPass == 1)
                        {
                            // Only the segments directly before and after in list order are
                            // paired, never further ones.
                            for (int j = Math.Max(0, i - 1); j <= Math.Min(t.Segments.Count - 1, i + 1); j++)
                                if (j != i && Adjacent(s, t.Segments[j]))
                                    candidate.Add(t.Segments[j].Text);
                        }
                        // Example with defaults: a line of three anchor words needs one shared
                        // word, a line of four or more needs two.
                        int need = words.Count >= LongLineWords
                            ? Math.Max(1, MinSharedWords) : 1;
                        if (WorkspaceText.CountSharedAnchorWords(words, candidate) >= need)
                        {
                            v.Verified = true;
                            v.Reason = AnchorReason.Verified;
                            v.SegmentIndex = i;
                            return v;
                        }
                        // The first covering segment is remembered even on failure, so a rejected
                        // verdict still names where the tag pointed.
                        if (v.SegmentIndex < 0)
                            v.SegmentIndex = i;
                    }
                }
            }
            if (any)
            {
                // The tag's time lies inside the recording but no segment at it corroborates the
                // line. Look at the segments in a window around the cited second: the one sharing
                // the most anchor words (nearest start on a tie) is the move target, and the move
                // happens only when the window's text together carries enough of the line's words.
                if (WindowBeforeSec > 0 || WindowAfterSec > 0)
                {
                    var windowText = new List<string>();
                    int bestIdx = -1;
                    int bestShared = 0;
                    for (int i = 0; i < t.Segments.Count; i++)
                    {
                        var s = t.Segments[i];
                        if (!s.HasTime) continue;
                        // Example with defaults: a tag at 100 looks at segments overlapping 90 to
                        // 145 seconds.
                        if (s.EndSec < total - WindowBeforeSec || s.StartSec > total + WindowAfterSec) continue;
                        windowText.Add(s.Text);
                        int shared = WorkspaceText.CountSharedAnchorWords(words, new[] { s.Text });
                        // bestIdx is set before any tie test reads it, because a tie is only taken
                        // when shared is above zero, which needs an earlier winner.
                        if (shared > bestShared ||
                            (shared == bestShared && shared > 0 &&
                             Math.Abs(s.StartSec - total) < Math.Abs(t.Segments[bestIdx].StartSec - total)))
                        {
                            bestIdx = i;
                            bestShared = shared;
                        }
                    }
                    // Example: eight anchor words at share 0.34 need ceil(2.72) = 3 shared; a
                    // two-word line needs 2, capped at its own count.
                    int want = Math.Min(words.Count, Math.Max(MinSharedWords,
                        (int)Math.Ceiling(words.Count * MinSharedShare)));
                    if (bestIdx >= 0 && WorkspaceText.CountSharedAnchorWords(words, windowText) >= want)
                    {
                        v.Verified = true;
                        v.Reason = AnchorReason.Verified;
                        v.SegmentIndex = bestIdx;
                        // Floor to the segment's start second so the moved tag stays inside it.
                        v.Seconds = Math.Floor(Math.Max(0.0, t.Segments[bestIdx].StartSec));
                        v.Moved = true;
                        return v;
                    }
                }
            }
            v.Reason = any ? AnchorReason.WordsDoNotMatchTime : AnchorReason.TimeOutOfRange;
            return v;
        }
    }
}
