using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace EvleDor.Core.Tests.Memory
{
    /// <summary>Writes the small documents the tests read.</summary>
    internal static class TestDocs
    {
        private const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private const string S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string P = "http://schemas.openxmlformats.org/presentationml/2006/main";
        private const string A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string Rel = "http://schemas.openxmlformats.org/package/2006/relationships";

        internal static string Text(string path, params string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Lines are joined with "\n" and written as UTF-8 without a byte-order mark.
            File.WriteAllText(path, string.Join("\n", lines), new UTF8Encoding(false));
            return path;
        }

        internal static string Docx(string path, params string[] paragraphs)
        {
            // The package holds word/document.xml alone. Each paragraph is one run with one text
            // element.
            return Zip(path, ("word/document.xml", "<w:document xmlns:w=\"" + W + "\"><w:body>"
                + string.Concat(paragraphs.Select(p => "<w:p><w:r><w:t>" + X(p) + "</w:t></w:r></w:p>")) + "</w:body></w:document>"));
        }

        /// <summary>Each sheet's rows, cells separated by '|'; a cell starting with '#' is a number, the rest go to the shared strings.</summary>
        internal static string Xlsx(string path, params string[][] sheets)
        {
            var shared = new List<string>();
            var parts = new List<(string, string)>();
            var ids = new StringBuilder();
            var rels = new StringBuilder();
            for (int s = 0; s < sheets.Length; s++)
            {
                var rows = new StringBuilder();
                foreach (string row in sheets[s])
                {
                    rows.Append("<row>");
                    foreach (string cell in row.Split('|'))
                    {
                        // A '#' cell is written as an untyped value with the '#' dropped.
                        if (cell.StartsWith("#")) { rows.Append("<c><v>").Append(cell.Substring(1)).Append("</v></c>"); continue; }
                        shared.Add(cell);
                        // The index is that of the string just added. Shared strings span all
                        // sheets, and a repeated cell is added again rather than reused.
                        rows.Append("<c t=\"s\"><v>").Append(shared.Count - 1).Append("</v></c>");
                    }
                    rows.Append("</row>");
                }
                parts.Add(("xl/worksheets/sheet" + (s + 1) + ".xml", "<worksheet xmlns=\"" + S + "\"><sheetData>" + rows + "</sheetData></worksheet>"));
                // Sheet, sheetId and rId numbers are all s + 1, so each sheet entry meets its
                // relationship and part.
                ids.Append("<sheet name=\"S").Append(s + 1).Append("\" sheetId=\"").Append(s + 1).Append("\" r:id=\"rId").Append(s + 1).Append("\"/>");
                rels.Append("<Relationship Id=\"rId").Append(s + 1).Append("\" Target=\"worksheets/sheet").Append(s + 1).Append(".xml\"/>");
            }
            parts.Add(("xl/workbook.xml", "<workbook xmlns=\"" + S + "\" xmlns:r=\"" + R + "\"><sheets>" + ids + "</sheets></workbook>"));
            parts.Add(("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"" + Rel + "\">" + rels + "</Relationships>"));
            parts.Add(("xl/sharedStrings.xml", "<sst xmlns=\"" + S + "\">" + string.Concat(shared.Select(t => "<si><t>" + X(t) + "</t></si>")) + "</sst>"));
            return Zip(path, parts.ToArray());
        }

        /// <summary>Slides are listed in reverse part order, so show order must come from the presentation part.</summary>
        internal static string Pptx(string path, params string[][] slides)
        {
            var parts = new List<(string, string)>();
            var ids = new StringBuilder();
            var rels = new StringBuilder();
            for (int s = 0; s < slides.Length; s++)
            {
                // Part numbers run backwards: with three slides, slide 0 goes to slide3.xml and
                // slide 2 to slide1.xml.
                int part = slides.Length - s;
                parts.Add(("ppt/slides/slide" + part + ".xml", "<p:sld xmlns:p=\"" + P + "\" xmlns:a=\"" + A + "\"><p:cSld><p:spTree><p:sp><p:txBody>"
                    + string.Concat(slides[s].Select(t => "<a:p><a:r><a:t>" + X(t) + "</a:t></a:r></a:p>")) + "</p:txBody></p:sp></p:spTree></p:cSld></p:sld>"));
                // Slide ids start at 256, the lowest the slide id type allows. The rId order gives
                // the show order.
                ids.Append("<p:sldId id=\"").Append(256 + s).Append("\" r:id=\"rId").Append(s + 1).Append("\"/>");
                rels.Append("<Relationship Id=\"rId").Append(s + 1).Append("\" Target=\"slides/slide").Append(part).Append(".xml\"/>");
            }
            parts.Add(("ppt/presentation.xml", "<p:presentation xmlns:p=\"" + P + "\" xmlns:r=\"" + R + "\"><p:sldIdLst>" + ids + "</p:sldIdLst></p:presentation>"));
            parts.Add(("ppt/_rels/presentation.xml.rels", "<Relationships xmlns=\"" + Rel + "\">" + rels + "</Relationships>"));
            return Zip(path, parts.ToArray());
        }

        /// <summary>A PDF with a text layer (Helvetica), one string array per page, one line each.</summary>
        internal static string Pdf(string path, params string[][] pages)
        {
            var builder = new PdfDocumentBuilder();
            PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
            foreach (string[] lines in pages)
            {
                PdfPageBuilder page = builder.AddPage(PageSize.A4);
                for (int i = 0; i < lines.Length; i++) page.AddText(lines[i], 12, new PdfPoint(50, 780 - 20 * i), font);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, builder.Build());
            return path;
        }

        internal static string Dxf(string path, params string[] pairs)
        {
            // The pairs are group code then value, one per line. They are wrapped in an ENTITIES
            // section followed by EOF.
            return Text(path, new[] { "0", "SECTION", "2", "ENTITIES" }.Concat(pairs).Concat(new[] { "0", "ENDSEC", "0", "EOF" }).ToArray());
        }

        internal static string Zip(string path, params (string Name, string Content)[] entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Every entry is written as UTF-8 without a byte-order mark, whatever its name
            // suggests. An entry named .zip is plain text.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var (name, content) in entries)
                    using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                        w.Write(content);
            return path;
        }

        /// <summary>
        /// Escape turns &amp;, &lt;, &gt;, " and ' into entities, so any text keeps the XML
        /// well-formed.
        /// </summary>
        private static string X(string s) => SecurityElement.Escape(s);
    }
}
