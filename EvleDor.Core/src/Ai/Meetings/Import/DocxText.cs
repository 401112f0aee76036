using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace EvleDor.Core.Ai.Meetings.Import
{
    /// <summary>
    /// Minimal .docx reader. A .docx is a ZIP container; this reads exactly one entry,
    /// word/document.xml, under its declared-size limit.
    ///
    /// Hardened against decompression bombs and entity expansion:
    ///
    /// - Counts DECOMPRESSED BYTES as they are read, not only the central-directory size.
    /// - Never expands a DTD: DtdProcessing.Prohibit, no resolver, and a depth cap.
    /// - A UTF-16 or UTF-32 body is refused by its first two bytes (MarkupGuard), and
    ///   Parse STILL caps decoded text characters — two independent lines.
    ///
    /// Reads ONLY word/document.xml (no comments / footnotes / endnotes / headers /
    /// footers): pasted glossary or exercise text in those parts would be extracted as
    /// transcript text and corrupt the lexicon — a silent semantic failure, worse than an
    /// error. Those parts are never opened.
    ///
    /// Word also splices a LITERAL alternate-content/fallback rendering into
    /// document.xml for drawings/charts/SmartArt/OLE; reading it IN ADDITION to the
    /// modern content would double every figure's caption — a silent duplication. The
    /// mc:Fallback subtree is skipped (S032 PD-1).
    /// </summary>
    internal static class DocxText
    {
        internal enum Outcome
        {
            Ok,
            NotAZip,
            TooLarge,
            TooManyLines,
            Unreadable,
            UnsupportedEncoding
        }

        internal sealed class Result
        {
            public Outcome Outcome;
            public List<string> Lines = new List<string>();
            public long NodesRead;
        }

        /// <summary>
        /// Compared with NamespaceURI so only mc:Fallback is skipped, not any element named
        /// Fallback.
        /// </summary>
        private const string McNs = "http://schemas.openxmlformats.org/markup-compatibility/2006";
        /// <summary>
        /// Beyond this depth the part is treated as unreadable rather than walked further.
        /// </summary>
        private const int MaxXmlDepth = 100;
        /// <summary>
        /// Bounds nested paragraphs, such as text boxes inside paragraphs, so the stack cannot grow
        /// without limit.
        /// </summary>
        private const int MaxOpenParagraphs = 16;

        public static Result Extract(byte[] bytes, ImportOptions o)
        {
            var r = new Result();
            try
            {
                using (var ms = new MemoryStream(bytes, writable: false))
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Read))
                {
                    var entry = zip.GetEntry("word/document.xml");
                    // A valid ZIP without the main body part is reported as NotAZip as well.
                    if (entry == null) { r.Outcome = Outcome.NotAZip; return r; }
                    // Checks the declared size first; CountingStream still checks actual bytes,
                    // since the declared size can understate them.
                    if (entry.Length > o.MaxDecompressedBytes) { r.Outcome = Outcome.TooLarge; return r; }

                    using (var raw = entry.Open())
                    using (var counted = new CountingStream(raw, o.MaxDecompressedBytes, o.MaxMarkupBytes))
                    {
                        // Parse reads through the counting stream, so every decompressed byte
                        // passes the size and markup checks.
                        r.Outcome = Parse(counted, o, r);
                    }
                }
            }
            catch (LimitExceeded)
            {
                r.Outcome = Outcome.TooLarge;
                // Every failure path clears Lines, so a caller never gets partial text with a
                // non-Ok outcome.
                r.Lines.Clear();
            }
            catch (WideBody)
            {
                r.Outcome = Outcome.UnsupportedEncoding;
                r.Lines.Clear();
            }
            catch (MarkupLimit)
            {
                // A tag that never closes: the part is unreadable.
                r.Outcome = Outcome.Unreadable;
                r.Lines.Clear();
            }
            catch (InvalidDataException)
            {
                r.Outcome = Outcome.NotAZip;
                r.Lines.Clear();
            }
            catch (Exception)
            {
                r.Outcome = Outcome.Unreadable;
                r.Lines.Clear();
            }
            return r;
        }

        /// <summary>
        /// Pull-parses document.xml: one line per paragraph, built from its text runs,
        /// tabs and breaks.
        /// </summary>
        private static Outcome Parse(Stream xml, ImportOptions o, Result res)
        {
            var lines = res.Lines;
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                MaxCharactersInDocument = 0
            };
            long decoded = 0;
            var buf = new char[4096];
            var paragraphs = new Stack<StringBuilder>();

            using (var r = XmlReader.Create(xml, settings))
            {
                var more = r.Read();
                while (more)
                {
                    res.NodesRead++;

                    // Checked on every node before any handling, so an over-deep element is never
                    // processed.
                    if (r.Depth > MaxXmlDepth)
                        return Outcome.Unreadable;

                    if (r.NodeType == XmlNodeType.Element)
                    {
                        switch (r.LocalName)
                        {
                            case "Fallback" when r.NamespaceURI == McNs:
                                // Skip the entire subtree; Skip() already leaves the reader
                                // on the next node, so check EOF instead of reading again.
                                r.Skip();
                                // Skip already moved past the subtree; calling Read here would
                                // drop the node after it.
                                more = !r.EOF;
                                continue;

                            case "p":
                                // A paragraph opened inside another flushes the outer text so far.
                                if (paragraphs.Count > 0) Flush(paragraphs.Peek(), lines);
                                if (r.IsEmptyElement)
                                {
                                    // An empty paragraph still counts as a line and against
                                    // MaxLines, keeping blank lines in place.
                                    if (!Add(lines, "", o)) return Outcome.TooManyLines;
                                }
                                else
                                {
                                    if (paragraphs.Count >= MaxOpenParagraphs) return Outcome.Unreadable;
                                    paragraphs.Push(new StringBuilder());
                                }
                                break;

                            case "t":
                            {
                                // Text outside any open paragraph is ignored.
                                if (paragraphs.Count <= 0 || r.IsEmptyElement) break;
                                var sb = paragraphs.Peek();
                                // Streamed in chunks under the decoded-text cap.
                                r.Read(); // move onto the text
                                // Loops over adjacent text, whitespace and CDATA nodes inside one
                                // w:t, appending them all.
                                while (r.NodeType == XmlNodeType.Text
                                       || r.NodeType == XmlNodeType.Whitespace
                                       || r.NodeType == XmlNodeType.SignificantWhitespace
                                       || r.NodeType == XmlNodeType.CDATA)
                                {
                                    int n;
                                    while ((n = r.ReadValueChunk(buf, 0, buf.Length)) > 0)
                                    {
                                        decoded += n;
                                        // Counts decoded chars across the whole document, not per
                                        // run: 4096-char chunks stop as soon as the total exceeds
                                        // MaxTextChars.
                                        if (decoded > o.MaxTextChars) return Outcome.TooLarge;
                                        sb.Append(buf, 0, n);
                                    }
                                    r.Read();
                                }
                                // Consumes the closing tag of the text run so the outer loop does
                                // not see it.
                                if (r.NodeType == XmlNodeType.EndElement) r.Read();
                                more = !r.EOF;
                                // The reader already stands on the next node, so the shared Read
                                // at the loop end must be bypassed.
                                continue;
                            }

                            case "tab": if (paragraphs.Count > 0) paragraphs.Peek().Append('\t'); break;
                            case "br":
                            // Breaks become spaces, so a paragraph always stays one line.
                            case "cr":  if (paragraphs.Count > 0) paragraphs.Peek().Append(' '); break;
                        }
                    }
                    else if (r.NodeType == XmlNodeType.EndElement && r.LocalName == "p" && paragraphs.Count > 0)
                    {
                        // "</w:p>" is the line boundary — NOT the end of the document.
                        var line = paragraphs.Pop().ToString().Trim();
                        // Unlike Flush, an empty trimmed paragraph is still added as a blank line.
                        if (!Add(lines, line, o)) return Outcome.TooManyLines;
                    }
                    more = r.Read();
                }
            }

            return Outcome.Ok;
        }

        private static void Flush(StringBuilder sb, List<string> lines)
        {
            var line = sb.ToString().Trim();
            sb.Clear();
            // A blank flushed fragment is dropped, so nesting cannot add blank lines.
            if (line.Length > 0) lines.Add(line);
        }

        private static bool Add(List<string> lines, string line, ImportOptions o)
        {
            // Refuses once the count reaches MaxLines, so the list never holds more than MaxLines
            // entries.
            if (lines.Count >= o.MaxLines) return false;
            lines.Add(line);
            return true;
        }

        /// <summary>Thrown once the wrapped stream has decompressed more than the limit.</summary>
        private sealed class LimitExceeded : Exception { }
        private sealed class MarkupLimit : Exception { }
        private sealed class WideBody : Exception { }

        /// <summary>Read-thread-only state machine over decompressed bytes (C1 / R32.2): tracks
        /// open tags and quote state WITHOUT DTD access, COMPLETING comment/CDATA/PI spans a
        /// byte at a time. A tag that never closes wastes at most MaxMarkupBytes, never the DOM.</summary>
        private sealed class MarkupGuard
        {
            // The first two bytes of the part.
            private readonly byte[] _head = new byte[2];
            private int _headN;
            private readonly int _max;
            private enum Kind { Tag, Comment, Cdata, Pi, Decl }
            private bool _inTag;
            private Kind _kind;
            private byte _quote;
            private byte _p1, _p2;
            private int _len;

            public bool WideEncoding { get; private set; }

            public MarkupGuard(int max) { _max = max; }

            // Two-byte unit order is fixed by the BOM (FF FE / FE FF) OR by the first
            // tag's '<' (00 3C or 3C 00); 00 00 begins a four-byte body.
            private static bool Wide(byte x, byte y)
            {
                return (x == 0xFF && y == 0xFE) || (x == 0xFE && y == 0xFF)
                    || (x == 0x3C && y == 0x00) || (x == 0x00 && y == 0x3C)
                    || (x == 0x00 && y == 0x00);
            }

            // Returns false on overflow OR a wide encoding signature.
            public bool Feed(byte[] b, int off, int n)
            {
                for (int i = off; i < off + n; i++)
                {
                    byte c = b[i];
                    // Only the first two bytes of the stream are tested; a wide signature stops
                    // reading before any parsing.
                    if (_headN < 2) { _head[_headN++] = c; if (_headN == 2 && Wide(_head[0], _head[1])) { WideEncoding = true; return false; } }
                    if (!_inTag)
                    {
                        if (c == '<') { _inTag = true; _len = 1; _quote = 0; _kind = Kind.Tag; _p1 = _p2 = 0; }
                        continue;
                    }
                    // Counts bytes from the opening '<'; any single markup span longer than _max
                    // fails the read.
                    if (++_len > _max) return false;
                    // Tag name decides its own span: only `?`/`!` start a non-element form.
                    if (_len == 2 && c == '?') _kind = Kind.Pi;
                    else if (_len == 2 && c == '!') _kind = Kind.Decl;
                    else if (_len == 3 && _kind == Kind.Decl)
                    {
                        // "<!-" starts a comment and "<![" a CDATA span; any other "<!" stays a
                        // declaration and ends at its first '>'.
                        if (c == '-') _kind = Kind.Comment; else if (c == '[') _kind = Kind.Cdata;
                    }
                    else
                    {
                        switch (_kind)
                        {
                            // The length floor stops "<!-->" from closing at its own dashes:
                            // "<!---->" is the shortest comment, seven bytes.
                            case Kind.Comment: if (c == '>' && _len >= 7 && _p1 == '-' && _p2 == '-') _inTag = false; break;
                            // Twelve bytes is "<![CDATA[]]>", the shortest CDATA span.
                            case Kind.Cdata:   if (c == '>' && _len >= 12 && _p1 == ']' && _p2 == ']') _inTag = false; break;
                            case Kind.Pi:      if (c == '>' && _len >= 4 && _p1 == '?') _inTag = false; break;
                            case Kind.Decl:    if (c == '>') _inTag = false; break;
                            default:
                                // A '>' inside a quoted attribute value does not end the tag.
                                if (_quote != 0) { if (c == _quote) _quote = 0; }
                                else if (c == '"' || c == '\'') _quote = c;
                                else if (c == '>') _inTag = false;
                                break;
                        }
                    }
                    // Keeps the last two bytes so an end marker such as "-->" can be recognised.
                    _p2 = _p1; _p1 = c;
                }
                return true;
            }
        }

        private sealed class CountingStream : Stream
        {
            private readonly Stream _inner;
            private readonly long _limit;
            private readonly MarkupGuard _guard;
            private long _n;

            public CountingStream(Stream inner, long limit, int maxMarkupBytes)
            { _inner = inner; _limit = limit; _guard = new MarkupGuard(maxMarkupBytes); }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int read = _inner.Read(buffer, offset, count);
                _n += read;
                // Counts actual bytes read, so a wrong declared entry size cannot get past the
                // limit.
                if (_n > _limit) throw new LimitExceeded();
                // A wide encoding is unsupported; a tag that never closes is unreadable.
                if (read > 0 && !_guard.Feed(buffer, offset, read))
                    throw _guard.WideEncoding ? (Exception)new WideBody() : new MarkupLimit();
                return read;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException();
                                           set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }
}
