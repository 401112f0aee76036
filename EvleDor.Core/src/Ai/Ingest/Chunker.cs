using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using EvleDor.Core.Ai.Model;

namespace EvleDor.Core.Ai.Ingest
{
    /// <summary>
    /// Splits one page's lines into the chunks extraction reads, gates each line, and labels each
    /// chunk. A chunk holds whole lines up to <see cref="MaxChunkChars"/>; a PDF page (not
    /// <c>wholePage</c>) is cut into windows of at most <see cref="WindowLines"/> lines that overlap
    /// by <see cref="OverlapLines"/>, so a requirement written across a cut is still read whole.
    ///
    /// <para>Labels: a chunk is a requirement candidate when it holds a digit or requirement
    /// wording; one that is not is set aside by the prefilter. A chunk is operator-unsafe when a
    /// line mixes Hebrew with an inequality sign, whose direction an RTL extraction may have
    /// flipped: such a chunk goes to the operator as a question instead of being extracted.</para>
    ///
    /// <para>Ids are the document hash, the page and the global line range, so the same document
    /// always chunks to the same ids.</para>
    /// </summary>
    public static class Chunker
    {
        internal const int MaxChunkChars = 1500;
        internal const int WindowLines = 12;
        internal const int OverlapLines = 2;

        private static readonly Regex Requirement = new Regex(
            @"\d|חייב|נדרש|דריש|יש ל|לפחות|מינימ|מקסימ|לא פחות|לא יותר|תקן|ת""י|shall|must|required|minimum|maximum|at least|standard",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex Operator = new Regex(@"[<>≤≥⩽⩾]", RegexOptions.CultureInvariant);

        /// <summary>
        /// <paramref name="firstGlobalLine"/> is the document-wide number of the page's first line;
        /// a chunk's LineFirst and LineLast count in the same numbering. Blank lines keep their
        /// numbers but start no chunk.
        /// </summary>
        public static List<AiChunk> ChunkPage(string docHash, int pageIndex, IReadOnlyList<string> lines, int firstGlobalLine, bool wholePage)
        {
            var chunks = new List<AiChunk>();
            var gated = (lines ?? new string[0]).Select(l => HebrewGate.GateLogicalSource(l ?? "").Text.Trim()).ToList();
            int start = 0;
            while (start < gated.Count)
            {
                while (start < gated.Count && gated[start].Length == 0) start++;
                if (start >= gated.Count) break;
                int end = start;
                int chars = gated[start].Length;
                while (end + 1 < gated.Count
                       && (wholePage || end + 1 - start < WindowLines)
                       && chars + 1 + gated[end + 1].Length <= MaxChunkChars)
                {
                    end++;
                    chars += 1 + gated[end].Length;
                }
                chunks.Add(Label(docHash, pageIndex, gated, start, end, firstGlobalLine));
                if (end + 1 >= gated.Count) break;
                start = wholePage ? end + 1 : System.Math.Max(start + 1, end + 1 - OverlapLines);
            }
            return chunks;
        }

        private static AiChunk Label(string docHash, int pageIndex, List<string> gated, int start, int end, int firstGlobalLine)
        {
            var text = new StringBuilder();
            bool unsafeOperator = false;
            for (int i = start; i <= end; i++)
            {
                if (gated[i].Length == 0) continue;
                if (text.Length > 0) text.Append('\n');
                text.Append(gated[i]);
                if (Operator.IsMatch(gated[i]) && gated[i].Any(HebrewGate.IsHebrewLetter)) unsafeOperator = true;
            }
            int first = firstGlobalLine + start, last = firstGlobalLine + end;
            bool candidate = Requirement.IsMatch(text.ToString());
            return new AiChunk
            {
                ChunkId = (docHash ?? "") + ":" + pageIndex.ToString(CultureInfo.InvariantCulture) + ":"
                          + first.ToString(CultureInfo.InvariantCulture) + "-" + last.ToString(CultureInfo.InvariantCulture),
                DocHash = docHash ?? "",
                PageIndex = pageIndex,
                LineFirst = first,
                LineLast = last,
                Text = text.ToString(),
                IsCandidate = candidate,
                OperatorUnsafe = unsafeOperator,
                Disposition = candidate ? ChunkDisposition.None : ChunkDisposition.NoRequirementsPrefilter
            };
        }
    }
}
