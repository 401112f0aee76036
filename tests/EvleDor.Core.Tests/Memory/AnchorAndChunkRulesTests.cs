/*
 * Checks three ingest and memory rules: how a quoted passage is verified against its source and
 * located as a line, page or subtitle time; how a PDF line stored in visual order is turned back
 * into logical order; and how a page's lines are cut into overlapping, labelled chunks.
 */
using System.Linq;
using EvleDor.Core.Ai.Ingest;
using EvleDor.Core.Ai.Memory;
using EvleDor.Core.Ai.Model;
using Xunit;

namespace EvleDor.Core.Tests.Memory
{
    public class AnchorAndChunkRulesTests
    {
        [Fact]
        public void AQuoteMatchesAcrossLineBreaksAndMarksButNotWithOtherWords()
        {
            // The source uses the Hebrew gershayim mark and a vowel point, and breaks the quote
            // across lines; the quote is written with an ASCII double quote and no point.
            const string source = "סעיף 4\nלפי ת״י 1142 גוֹבה\nהמעקה 105 ס\"מ";
            Assert.True(QuoteAnchor.Verify("לפי ת\"י 1142 גובה המעקה", source));
            // An extra word, or the same words in another order, is not accepted as a match.
            Assert.False(QuoteAnchor.Verify("לפי ת\"י 1142 גובה המעקה 110", source));
            Assert.False(QuoteAnchor.Verify("גובה לפי ת\"י 1142", source));
            Assert.Equal("line 2", QuoteAnchor.ComputeAnchor("ת״י 1142", source, SourceKind.Lines));
            Assert.Equal("page 2, line 2", QuoteAnchor.ComputeAnchor("second page", "one\ftitle\nsecond page", SourceKind.Pdf));

            const string vtt = "WEBVTT\n\n00:00:01.000 --> 00:00:04.000\nwe agreed on\n\n00:00:05.000 --> 00:00:07.000\ngrey frames";
            // A quote that spans two cues is anchored at the start time of the first cue; a quote
            // that is not found gives an empty anchor.
            Assert.Equal("00:00:01.000", QuoteAnchor.ComputeAnchor("agreed on grey frames", vtt, SourceKind.Vtt));
            Assert.Equal("", QuoteAnchor.ComputeAnchor("red frames", vtt, SourceKind.Vtt));
        }

        [Fact]
        public void APdfLineDrawnLeftToRightIsReadFromTheRight()
        {
            // The reversed Hebrew comes back in reading order with the parentheses facing the
            // right way and 1142 unchanged; a line that is all Latin text and digits is returned
            // as it was.
            Assert.Equal("לפי ת\"י 1142 (סעיף 3)", MiniPdf.VisualToLogical("(3 ףיעס) 1142 י\"ת יפל"));
            Assert.Equal("ISO 717 only", MiniPdf.VisualToLogical("ISO 717 only"));
        }

        [Fact]
        public void APdfPageIsChunkedInOverlappingWindowsAndLabelled()
        {
            string[] lines = Enumerable.Range(1, 20).Select(i => "general note").ToArray();
            lines[15] = "גובה המעקה > 105";
            // Twenty lines numbered from 41 give a 12-line window, 41 to 52, and then 51 to 60,
            // which overlaps it by two lines.
            var chunks = Chunker.ChunkPage("doc", 3, lines, 41, false);

            Assert.Equal(new[] { (41, 52), (51, 60) }, chunks.Select(c => (c.LineFirst, c.LineLast)));
            Assert.Equal("doc:3:41-52", chunks[0].ChunkId);
            Assert.Equal(ChunkDisposition.NoRequirementsPrefilter, chunks[0].Disposition);
            Assert.True(chunks[1].IsCandidate);
            Assert.True(chunks[1].OperatorUnsafe);
            Assert.Single(Chunker.ChunkPage("doc", 0, lines, 1, true));
        }
    }
}
