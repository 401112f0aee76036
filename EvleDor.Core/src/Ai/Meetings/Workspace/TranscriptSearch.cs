using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EvleDor.Core.Ai.Meetings.Workspace
{
    /// <summary>
    /// A matched token's offset and length in the displayed text, so the UI
    /// paints without parsing anything itself.
    /// </summary>
    public sealed class MatchRange
    {
        public int Start { get; set; }
        public int Length { get; set; }
    }

    /// <summary>
    /// One transcript segment that matched, with the offsets to paint. No
    /// surrounding context: a line is the unit both find and seeking work in.
    /// </summary>
    public sealed class LineHit
    {
        public int SegmentIndex { get; set; }
        public double StartSec { get; set; }
        public string Text { get; set; } = "";
        public List<MatchRange> Ranges { get; set; } = new List<MatchRange>();
        /// <summary>Every query term hit this line; otherwise it is a partial match.</summary>
        public bool AllTerms { get; set; }
        public int Score { get; set; }
    }

    /// <summary>One cross-meeting hit, stamped with its meeting for display.</summary>
    public sealed class MeetingHit
    {
        public string MeetingId { get; set; } = "";
        public double StartSec { get; set; }
        public string Text { get; set; } = "";
        public List<MatchRange> Ranges { get; set; } = new List<MatchRange>();
        public bool AllTerms { get; set; }
        public int Score { get; set; }
        public DateTime MeetingStartUtc { get; set; }
    }

    /// <summary>A cross search over everything, bounded and honest about reach.</summary>
    public sealed class CrossSearchResult
    {
        public List<MeetingHit> Hits { get; set; } = new List<MeetingHit>();
        /// <summary>Listed but unreadable transcripts: reported, never crashed on.</summary>
        public int Skipped { get; set; }
        public int Searched { get; set; }
    }

    /// <summary>
    /// Token-level match over transcript segments: a token hits a query term
    /// when any of their normalized forms coincide.
    /// </summary>
    public static class TranscriptSearch
    {
        public const int DefaultMaxResults = 50;

        private static List<List<string>> QueryTerms(string query)
        {
            return WorkspaceText.Tokenize(query).Select(t => WorkspaceText.Forms(t.Norm)).ToList();
        }

        private static LineHit Match(string text, List<List<string>> terms)
        {
            List<TextToken> tokens = WorkspaceText.Tokenize(text);
            var hit = new LineHit { Text = text };
            var termsHit = new HashSet<int>();
            for (int ti = 0; ti < terms.Count; ti++)
            {
                foreach (TextToken tok in tokens)
                {
                    List<string> forms = WorkspaceText.Forms(tok.Norm);
                    // Matches when any form of the token equals any form of the term.
                    if (!terms[ti].Any(forms.Contains)) continue;
                    termsHit.Add(ti);
                    // Score counts every token-term match, so a word repeated three times scores 3
                    // and a token matching two terms scores 2.
                    hit.Score++;
                    hit.Ranges.Add(new MatchRange { Start = tok.Start, Length = tok.Length });
                }
            }
            if (termsHit.Count == 0) return null;
            // Duplicate query words each count as terms, so "plan plan" needs both entries hit,
            // which a single matching token satisfies.
            hit.AllTerms = termsHit.Count == terms.Count;
            // A token hit by several terms would otherwise be painted twice; one range per start
            // offset is kept, in text order.
            hit.Ranges = hit.Ranges.GroupBy(r => r.Start).Select(g => g.First()).OrderBy(r => r.Start).ToList();
            return hit;
        }

        /// <summary>Matching segments of one transcript, most matched terms first.</summary>
        public static List<LineHit> SearchMeeting(Transcript t, string query, int maxResults = DefaultMaxResults)
        {
            var results = new List<LineHit>();
            var terms = QueryTerms(query);
            // A query that tokenizes to nothing returns no hits rather than every line.
            if (terms.Count == 0 || t?.Segments == null) return results;
            for (int i = 0; i < t.Segments.Count; i++)
            {
                TranscriptSegment seg = t.Segments[i];
                if (string.IsNullOrWhiteSpace(seg.Text)) continue;
                LineHit hit = Match(seg.Text, terms);
                if (hit == null) continue;
                hit.SegmentIndex = i;
                hit.StartSec = seg.StartSec;
                results.Add(hit);
            }
            // Full matches rank above partial ones, then higher score, then earlier segment.
            return results.OrderByDescending(h => h.AllTerms).ThenByDescending(h => h.Score)
                          .ThenBy(h => h.SegmentIndex).Take(Math.Max(0, maxResults)).ToList();
        }

        /// <summary>
        /// Every listed meeting. Transcripts that fail to load are counted, not fatal.
        /// </summary>
        public static CrossSearchResult SearchAll(MeetingStore store, string query, int maxResults = DefaultMaxResults)
        {
            var result = new CrossSearchResult();
            List<List<string>> terms = QueryTerms(query);
            if (terms.Count == 0) return result;
            var all = new List<MeetingHit>();
            foreach (IndexEntry e in store.List(null))
            {
                WorkspaceResult<Transcript> tr = store.LoadTranscript(e.Id);
                // A transcript that fails to load is only counted in Skipped; the search goes on
                // with the rest.
                if (!tr.Ok) { result.Skipped++; continue; }
                result.Searched++;
                List<TranscriptSegment> segs = tr.Value.Segments;
                for (int i = 0; i < segs.Count; i++)
                {
                    if (string.IsNullOrWhiteSpace(segs[i].Text)) continue;
                    LineHit h = Match(segs[i].Text, terms);
                    if (h == null) continue;
                    all.Add(new MeetingHit
                    {
                        MeetingId = e.Id, StartSec = segs[i].StartSec, Text = h.Text,
                        Ranges = h.Ranges, AllTerms = h.AllTerms, Score = h.Score,
                        MeetingStartUtc = e.StartUtc
                    });
                }
            }
            // Newest meetings first among equal relevance.
            result.Hits = all.OrderByDescending(h => h.AllTerms).ThenByDescending(h => h.Score)
                             .ThenByDescending(h => h.MeetingStartUtc).ThenBy(h => h.StartSec)
                             .Take(Math.Max(0, maxResults)).ToList();
            return result;
        }
    }
}
