using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Exceptions;
using UglyToad.PdfPig.Filters;
using UglyToad.PdfPig.Tokens;
using Pig = UglyToad.PdfPig;

namespace EvleDor.Core.Ai.Ingest
{
    /// <summary>
    /// PDF text, page by page, through PdfPig: the letters of a page are grouped into lines by
    /// their baseline and ordered by position, and a line holding Hebrew is turned from the order
    /// it is drawn in (left to right) to reading order. Each page is judged (ADR-005): its own
    /// text is used when it has enough legible glyphs, otherwise it needs OCR.
    ///
    /// <para>The nested object types give the image reader (PdfPageImages) the document's raw
    /// objects: page dictionaries with their inherited entries, indirect objects resolved, and
    /// streams decoded through PdfPig's filters.</para>
    ///
    /// <para>Nothing here throws from <see cref="Extract"/>: a broken file gives a
    /// <see cref="PdfResult.FatalReason"/>, a broken page a page reason.</para>
    /// </summary>
    public static class MiniPdf
    {
        /// <summary>Below this many glyphs a page that carries an image is taken for a scan.</summary>
        internal const int MinGlyphs = 20;
        /// <summary>Above this share of unreadable glyphs (no Unicode mapping) the text layer is not used.</summary>
        internal const double MaxGarbageRatio = 0.3;

        public enum PdfPageVerdict
        {
            ExtractedText,
            NeedsOcr
        }

        public sealed class PdfResult
        {
            /// <summary>Null when the document opened: "encrypted", "not-a-pdf" or "parse-error" otherwise.</summary>
            public string FatalReason { get; set; }
            public int PageCount { get; set; }
            public List<PdfPageText> Pages { get; set; } = new List<PdfPageText>();
        }

        public sealed class PdfPageText
        {
            /// <summary>0-based.</summary>
            public int PageIndex { get; set; }
            public PdfPageVerdict Verdict { get; set; }
            public string Reason { get; set; }
            public int GlyphCount { get; set; }
            public double GarbageRatio { get; set; }
            /// <summary>The page's lines, top to bottom, in reading order.</summary>
            public List<string> Lines { get; set; } = new List<string>();
        }

        public static PdfResult Extract(byte[] bytes)
        {
            var result = new PdfResult();
            if (!LooksLikePdf(bytes)) { result.FatalReason = "not-a-pdf"; return result; }
            try
            {
                using (Pig.PdfDocument doc = Open(bytes))
                {
                    result.PageCount = doc.NumberOfPages;
                    if (doc.IsEncrypted) { result.FatalReason = "encrypted"; return result; }
                    for (int i = 1; i <= doc.NumberOfPages; i++)
                    {
                        var pageText = new PdfPageText { PageIndex = i - 1 };
                        try { ReadPage(doc.GetPage(i), pageText); }
                        catch (Exception)
                        {
                            pageText.Verdict = PdfPageVerdict.NeedsOcr;
                            pageText.Reason = "page-error";
                        }
                        result.Pages.Add(pageText);
                    }
                }
            }
            catch (PdfDocumentEncryptedException) { result.FatalReason = "encrypted"; }
            catch (Exception) { result.FatalReason = "parse-error"; }
            return result;
        }

        private static Pig.PdfDocument Open(byte[] bytes)
        {
            return Pig.PdfDocument.Open(bytes, new Pig.ParsingOptions { UseLenientParsing = true, SkipMissingFonts = true });
        }

        /// <summary>The header may follow a little junk, as readers allow: "%PDF-" within the first KiB.</summary>
        private static bool LooksLikePdf(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 8) return false;
            string head = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 1024));
            return head.IndexOf("%PDF-", StringComparison.Ordinal) >= 0;
        }

        private static void ReadPage(Page page, PdfPageText into)
        {
            var letters = page.Letters.Where(l => !string.IsNullOrEmpty(l.Value) && !string.IsNullOrWhiteSpace(l.Value)).ToList();
            int garbage = letters.Count(l => l.Value.Any(IsGarbage));
            into.GlyphCount = letters.Count;
            into.GarbageRatio = letters.Count == 0 ? 0 : (double)garbage / letters.Count;
            if (letters.Count == 0)
            {
                into.Verdict = PdfPageVerdict.NeedsOcr;
                into.Reason = "no-text";
                return;
            }
            if (into.GarbageRatio > MaxGarbageRatio)
            {
                into.Verdict = PdfPageVerdict.NeedsOcr;
                into.Reason = "garbage";
                return;
            }
            if (letters.Count < MinGlyphs && page.NumberOfImages > 0)
            {
                into.Verdict = PdfPageVerdict.NeedsOcr;
                into.Reason = "scan";
                return;
            }
            into.Verdict = PdfPageVerdict.ExtractedText;
            into.Lines = Lines(letters);
        }

        private static bool IsGarbage(char c)
        {
            return c == '\uFFFD' || char.IsControl(c) || (c >= '\uE000' && c <= '\uF8FF')
                   || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.OtherNotAssigned;
        }

        /// <summary>
        /// Letters whose baselines lie within half a glyph of each other share a line; lines run
        /// top to bottom, letters left to right, and a gap wider than a fifth of the glyph size is
        /// a space.
        /// </summary>
        private static List<string> Lines(List<Letter> letters)
        {
            var rows = new List<List<Letter>>();
            foreach (Letter l in letters.OrderByDescending(l => l.StartBaseLine.Y).ThenBy(l => l.StartBaseLine.X))
            {
                List<Letter> row = rows.Count > 0 ? rows[rows.Count - 1] : null;
                if (row == null || Math.Abs(row[0].StartBaseLine.Y - l.StartBaseLine.Y) > Math.Max(1.0, Size(row[0]) / 2))
                    rows.Add(row = new List<Letter>());
                row.Add(l);
            }
            var lines = new List<string>();
            foreach (List<Letter> row in rows)
            {
                var sb = new StringBuilder();
                Letter prev = null;
                foreach (Letter l in row.OrderBy(x => x.StartBaseLine.X))
                {
                    if (prev != null && l.StartBaseLine.X - Math.Max(prev.EndBaseLine.X, prev.StartBaseLine.X) > Size(l) / 5) sb.Append(' ');
                    sb.Append(l.Value);
                    prev = l;
                }
                string line = VisualToLogical(sb.ToString()).Trim();
                if (line.Length > 0) lines.Add(line);
            }
            return lines;
        }

        private static double Size(Letter l)
        {
            return l.PointSize > 0 ? l.PointSize : Math.Max(1.0, l.BoundingBox.Height);
        }

        /// <summary>
        /// A line drawn left to right that holds right-to-left letters is read from the right: the
        /// whole line is reversed (brackets mirrored), then each run of Latin letters and digits,
        /// with the spaces and marks inside it, is put back left to right. "1142 י\"ת" becomes
        /// "ת\"י 1142".
        /// </summary>
        internal static string VisualToLogical(string visual)
        {
            if (string.IsNullOrEmpty(visual) || !visual.Any(IsRtl)) return visual;
            char[] c = visual.Reverse().Select(Mirror).ToArray();
            int i = 0;
            while (i < c.Length)
            {
                if (!IsLtr(c[i])) { i++; continue; }
                int last = i;
                for (int j = i + 1; j < c.Length && (IsLtr(c[j]) || " .,:/-%+'\"".IndexOf(c[j]) >= 0); j++)
                    if (IsLtr(c[j])) last = j;
                Array.Reverse(c, i, last - i + 1);
                i = last + 1;
            }
            return new string(c);
        }

        private static bool IsRtl(char c)
        {
            return (c >= '\u0590' && c <= '\u08FF') || (c >= '\uFB1D' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFF');
        }

        private static bool IsLtr(char c)
        {
            return char.IsLetterOrDigit(c) && !IsRtl(c);
        }

        private static char Mirror(char c)
        {
            switch (c)
            {
                case '(': return ')';
                case ')': return '(';
                case '[': return ']';
                case ']': return '[';
                case '{': return '}';
                case '}': return '{';
                case '<': return '>';
                case '>': return '<';
                default: return c;
            }
        }

        // ------------------------------------------------------------------
        // raw objects, for the page image reader
        // ------------------------------------------------------------------

        public abstract class PdfObj
        {
        }

        public sealed class PdfDict : PdfObj
        {
            public Dictionary<string, PdfObj> Map { get; } = new Dictionary<string, PdfObj>(StringComparer.Ordinal);

            public bool TryGet(string key, out PdfObj value)
            {
                return Map.TryGetValue(key, out value);
            }
        }

        public sealed class PdfStream : PdfObj
        {
            public PdfDict Dict { get; set; } = new PdfDict();
            /// <summary>The stream's bytes as stored, before any filter is undone.</summary>
            public byte[] Raw { get; set; } = Array.Empty<byte>();
        }

        public sealed class PdfName : PdfObj
        {
            public string Value { get; set; } = "";
        }

        public sealed class PdfArray : PdfObj
        {
            public List<PdfObj> Items { get; } = new List<PdfObj>();
        }

        public sealed class PdfBool : PdfObj
        {
            public bool Value { get; set; }
        }

        public sealed class PdfNumber : PdfObj
        {
            public double Value { get; set; }
        }

        public sealed class PdfString : PdfObj
        {
            public byte[] Bytes { get; set; } = Array.Empty<byte>();
        }

        /// <summary>An indirect reference; <see cref="PdfDocument.Resolve"/> follows it.</summary>
        internal sealed class PdfRef : PdfObj
        {
            internal IndirectReference Target;
        }

        /// <summary>One parsed document, read through PdfPig's object structure.</summary>
        public sealed class PdfDocument
        {
            private static readonly string[] Inherited = { "Resources", "MediaBox", "CropBox", "Rotate" };
            private readonly Pig.PdfDocument _doc;

            private PdfDocument(Pig.PdfDocument doc)
            {
                _doc = doc;
            }

            /// <summary>Throws on a file PdfPig cannot open; the caller catches.</summary>
            public static PdfDocument Parse(byte[] pdf)
            {
                return new PdfDocument(Open(pdf));
            }

            public bool IsEncrypted => _doc.IsEncrypted;

            /// <summary>
            /// The page dictionaries in document order, each holding the entries it inherits from
            /// the page tree (resources, boxes, rotation) when it does not set them itself.
            /// </summary>
            public List<PdfDict> GetPages()
            {
                var pages = new List<PdfDict>();
                var root = Convert(_doc.Structure.Catalog.CatalogDictionary) as PdfDict;
                if (root != null && root.TryGet("Pages", out PdfObj tree))
                    Walk(tree, new PdfDict(), pages, new HashSet<IndirectReference>(), 0);
                return pages;
            }

            /// <summary>A node reached twice through its reference (a malformed loop) is walked once.</summary>
            private void Walk(PdfObj at, PdfDict inherited, List<PdfDict> pages, HashSet<IndirectReference> seen, int depth)
            {
                if (depth > 64 || (at is PdfRef r && !seen.Add(r.Target))) return;
                var node = Resolve(at) as PdfDict;
                if (node == null) return;
                var carried = new PdfDict();
                foreach (string key in Inherited)
                    if (node.TryGet(key, out PdfObj own) || inherited.TryGet(key, out own)) carried.Map[key] = own;
                if (node.TryGet("Kids", out PdfObj kids) && Resolve(kids) is PdfArray list)
                {
                    foreach (PdfObj kid in list.Items) Walk(kid, carried, pages, seen, depth + 1);
                    return;
                }
                var page = new PdfDict();
                foreach (var kv in node.Map) page.Map[kv.Key] = kv.Value;
                foreach (var kv in carried.Map) page.Map[kv.Key] = kv.Value;
                pages.Add(page);
            }

            /// <summary>Follows indirect references to the object itself; null for a missing object.</summary>
            public PdfObj Resolve(PdfObj obj)
            {
                for (int hops = 0; obj is PdfRef r && hops < 32; hops++)
                {
                    try { obj = Convert(_doc.Structure.GetObject(r.Target)?.Data); }
                    catch (Exception) { return null; }
                }
                return obj is PdfRef ? null : obj;
            }

            /// <summary>The stream's data with every filter its dictionary names undone.</summary>
            public byte[] DecodeStream(PdfStream stream, out bool ok)
            {
                ok = false;
                try
                {
                    var dict = (DictionaryToken)ToToken(stream.Dict);
                    IFilterProvider provider = DefaultFilterProvider.Instance;
                    IReadOnlyList<IFilter> filters = provider.GetFilters(dict);
                    Memory<byte> data = stream.Raw;
                    for (int i = 0; i < filters.Count; i++)
                    {
                        if (!filters[i].IsSupported) return Array.Empty<byte>();
                        data = filters[i].Decode(data, dict, provider, i);
                    }
                    ok = true;
                    return data.ToArray();
                }
                catch (Exception) { return Array.Empty<byte>(); }
            }

            /// <summary>References are resolved on the way, so the filters see plain values.</summary>
            private IToken ToToken(PdfObj obj)
            {
                switch (Resolve(obj))
                {
                    case PdfName n: return NameToken.Create(n.Value);
                    case PdfNumber n: return new NumericToken(n.Value);
                    case PdfBool b: return b.Value ? BooleanToken.True : BooleanToken.False;
                    case PdfString s: return new HexToken(BitConverter.ToString(s.Bytes).Replace("-", "").AsSpan());
                    case PdfArray a: return new ArrayToken(a.Items.Select(ToToken).Where(t => t != null).ToList());
                    case PdfDict d:
                        var map = new Dictionary<NameToken, IToken>();
                        foreach (var kv in d.Map)
                        {
                            IToken t = ToToken(kv.Value);
                            if (t != null) map[NameToken.Create(kv.Key)] = t;
                        }
                        return new DictionaryToken(map);
                    default: return null;
                }
            }

            private static PdfObj Convert(IToken token)
            {
                switch (token)
                {
                    case ObjectToken o: return Convert(o.Data);
                    case IndirectReferenceToken r: return new PdfRef { Target = r.Data };
                    case NameToken n: return new PdfName { Value = n.Data };
                    case NumericToken n: return new PdfNumber { Value = n.Double };
                    case BooleanToken b: return new PdfBool { Value = b.Data };
                    case StringToken s: return new PdfString { Bytes = s.GetBytes() };
                    case HexToken h: return new PdfString { Bytes = h.Memory.ToArray() };
                    case StreamToken st: return new PdfStream { Dict = (PdfDict)Convert(st.StreamDictionary), Raw = st.Data.ToArray() };
                    case ArrayToken a:
                        var array = new PdfArray();
                        array.Items.AddRange(a.Data.Select(Convert));
                        return array;
                    case DictionaryToken d:
                        var dict = new PdfDict();
                        foreach (var kv in d.Data) dict.Map[kv.Key] = Convert(kv.Value);
                        return dict;
                    default: return null;
                }
            }
        }
    }
}
