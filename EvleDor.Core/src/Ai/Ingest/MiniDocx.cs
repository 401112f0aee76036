using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Ingest
{
    /// <summary>
    /// Minimal, zero-dependency <c>.docx</c> text extractor (ADR-002): a .docx is a zip whose main
    /// document part is <c>word/document.xml</c>. We stream it with <see cref="XmlReader"/>
    /// (<c>DtdProcessing.Prohibit</c>, <c>XmlResolver = null</c> — no DOCTYPE/entity/external
    /// access at all, so the "billion laughs" class of attack is off the table) and emit one string
    /// per paragraph (<c>w:p</c>), concatenating the run text (<c>w:t</c>) inside it. Tables need
    /// no special handling — their cell paragraphs are ordinary <c>w:p</c>.
    ///
    /// <para>Returns lines which the shared <see cref="Chunker"/> then splits, gates, and labels.
    /// Nothing here ever throws: corruption or an unexpected shape yields an empty/partial result
    /// with a short, redacted reason (ADR-004).</para>
    /// </summary>
    public static class MiniDocx
    {
        /// <summary>Extracts text from a .docx. Every failure path returns an empty
        /// <see cref="DocxResult"/> (or one with a reason), never an exception.</summary>
        public static DocxResult Extract(byte[] bytes)
        {
            var result = new DocxResult();

            try
            {
                using (var ms = new MemoryStream(bytes, writable: false))
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Read))
                {
                    // Only the main document part is read; headers, footers, footnotes and
                    // comments live in other parts and are not extracted.
                    ZipArchiveEntry? documentEntry = zip.GetEntry("word/document.xml");
                    if (documentEntry == null)
                    {
                        result.Reason = "no-document-xml";
                        return result;
                    }

                    // Bounded inflation: entry.Length is attacker metadata.
                    using (Stream xml = OfficeBounds.OpenBounded(documentEntry, out bool tooLarge))
                    {
                        if (tooLarge) { result.Reason = "too-large"; return result; }
                        ParseDocument(xml, result.Lines);
                        result.Ok = true;
                        return result;
                    }
                }
            }
            catch (InvalidDataException)
            {
                result.Reason = "not-a-zip";
                return result;
            }
            catch (Exception)
            {
                result.Reason = "parse-error";
                return result;
            }
        }

        // ------------------------------------------------------------------
        // streaming WordprocessingML parse
        // ------------------------------------------------------------------

        internal static void ParseDocument(Stream xml, List<string> lines)
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true
            };

            using (XmlReader reader = XmlReader.Create(xml, settings))
            {
                var current = new StringBuilder();
                bool inParagraph = false;
                bool advanced = false;
                var outer = new Stack<StringBuilder>();

                // When a "t" element has been consumed the reader already sits on the next node,
                // so another Read() would skip it, for example an adjacent run or the paragraph's
                // closing tag.
                while (advanced || reader.Read())
                {
                    advanced = false;
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        switch (reader.LocalName)
                        {
                            // Matching on LocalName alone means any element named "p", "t", "tab",
                            // "br" or "cr" in any namespace is treated as WordprocessingML, and a
                            // nested "p" sets the outer paragraph's text aside until it closes.
                            case "p":
                                if (reader.IsEmptyElement) break;
                                if (inParagraph)
                                {
                                    outer.Push(current);
                                    current = new StringBuilder();
                                }
                                inParagraph = true;
                                current.Clear();
                                break;

                            case "t":
                                if (!inParagraph) break;
                                // ReadElementContentAsString consumes the whole element and leaves
                                // the reader on the node AFTER its end tag, so that node must be
                                // handled without another Read().
                                current.Append(reader.ReadElementContentAsString());
                                advanced = true;
                                break;

                            case "tab":
                                if (!inParagraph) break;
                                current.Append('\t');
                                break;

                            case "br":
                            case "cr":
                                if (!inParagraph) break;
                                // Line/page breaks collapse to a space — the chunker assumes one
                                // string per line.
                                current.Append(' ');
                                break;

                            default:
                                break;
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "p")
                    {
                        string line = current.ToString().Trim();
                        // Empty paragraphs are kept as empty strings so line positions follow
                        // document order; an all-empty document becomes a Skipped page because
                        // CountGlyphs is zero only upstream when Lines is empty.
                        lines.Add(line);
                        if (outer.Count > 0) current = outer.Pop();
                        else inParagraph = false;
                    }
                }
            }
        }

        /// <summary>Extraction outcome.</summary>
        public sealed class DocxResult
        {
            /// <summary>True when the document part was parsed.</summary>
            public bool Ok { get; set; }

            /// <summary>Short redacted reason when <see cref="Ok"/> is false.</summary>
            public string? Reason { get; set; }

            /// <summary>One string per paragraph, in document order.</summary>
            public List<string> Lines { get; set; } = new List<string>();
        }
    }
}
