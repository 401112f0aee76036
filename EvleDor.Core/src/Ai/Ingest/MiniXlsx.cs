using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace EvleDor.Core.Ai.Ingest
{
    /// <summary>
    /// Minimal, zero-dependency <c>.xlsx</c> text extractor in the manner of <see cref="MiniDocx"/>:
    /// the workbook part gives the sheets in tab order, the shared-string table the text of the
    /// cells that point into it, and each sheet part is streamed row by row. One string per row:
    /// its non-empty cell values in column order, separated by tabs. Every part is inflated
    /// through the bounded copy, and nothing here throws: corruption yields a result with a short
    /// reason.
    /// </summary>
    public static class MiniXlsx
    {
        public static XlsxResult Extract(byte[] bytes)
        {
            var result = new XlsxResult();
            result.Reason = OfficeXml.ReadZip(bytes, zip =>
            {
                List<ZipArchiveEntry> sheets = OfficeXml.OrderedParts(zip, "xl/workbook.xml", "sheet", out bool tooLarge);
                if (tooLarge) return "too-large";
                if (sheets == null) return "no-workbook";

                var shared = new List<string>();
                ZipArchiveEntry sst = zip.GetEntry("xl/sharedStrings.xml");
                if (sst != null && !ReadShared(sst, shared)) return "too-large";

                foreach (ZipArchiveEntry part in sheets)
                {
                    var sheet = new XlsxSheet();
                    if (!ReadSheet(part, shared, sheet.Rows)) return "too-large";
                    result.Sheets.Add(sheet);
                }
                return null;
            });
            result.Ok = result.Reason == null;
            return result;
        }

        /// <summary>Each <c>si</c> item is the text of all its <c>t</c> runs.</summary>
        private static bool ReadShared(ZipArchiveEntry entry, List<string> into)
        {
            using (Stream xml = OfficeBounds.OpenBounded(entry, out bool tooLarge))
            {
                if (tooLarge) return false;
                using (XmlReader r = OfficeXml.Open(xml))
                {
                    StringBuilder item = null;
                    bool advanced = false;
                    while (advanced || r.Read())
                    {
                        advanced = false;
                        if (r.NodeType == XmlNodeType.Element && r.LocalName == "si") item = new StringBuilder();
                        else if (r.NodeType == XmlNodeType.Element && r.LocalName == "t" && item != null)
                        {
                            item.Append(r.ReadElementContentAsString());
                            advanced = true;
                        }
                        else if (r.NodeType == XmlNodeType.EndElement && r.LocalName == "si" && item != null)
                        {
                            into.Add(item.ToString());
                            item = null;
                        }
                    }
                }
                return true;
            }
        }

        private static bool ReadSheet(ZipArchiveEntry entry, List<string> shared, List<string> rows)
        {
            using (Stream xml = OfficeBounds.OpenBounded(entry, out bool tooLarge))
            {
                if (tooLarge) return false;
                using (XmlReader r = OfficeXml.Open(xml))
                {
                    var cells = new List<string>();
                    string type = "";
                    var value = new StringBuilder();
                    bool advanced = false;
                    while (advanced || r.Read())
                    {
                        advanced = false;
                        if (r.NodeType == XmlNodeType.Element)
                        {
                            switch (r.LocalName)
                            {
                                case "row":
                                    cells.Clear();
                                    // An empty row element has no end tag to close it.
                                    if (r.IsEmptyElement) rows.Add("");
                                    break;
                                case "c":
                                    type = r.GetAttribute("t") ?? "";
                                    value.Clear();
                                    if (r.IsEmptyElement) type = "";
                                    break;
                                case "v":
                                case "t":
                                    value.Append(r.ReadElementContentAsString());
                                    advanced = true;
                                    break;
                            }
                        }
                        else if (r.NodeType == XmlNodeType.EndElement && r.LocalName == "c")
                        {
                            string text = CellText(type, value.ToString(), shared).Trim();
                            if (text.Length > 0) cells.Add(text);
                        }
                        else if (r.NodeType == XmlNodeType.EndElement && r.LocalName == "row")
                        {
                            rows.Add(string.Join("\t", cells));
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>A shared-string index becomes its text, a boolean TRUE/FALSE, an error nothing;
        /// numbers and inline or formula strings stay as written.</summary>
        private static string CellText(string type, string raw, List<string> shared)
        {
            switch (type)
            {
                case "s":
                    return int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int i)
                           && i >= 0 && i < shared.Count ? shared[i] : "";
                case "b":
                    return raw == "1" ? "TRUE" : raw == "0" ? "FALSE" : raw;
                case "e":
                    return "";
                default:
                    return raw;
            }
        }

        /// <summary>Extraction outcome.</summary>
        public sealed class XlsxResult
        {
            /// <summary>True when the workbook and its sheets were parsed.</summary>
            public bool Ok { get; set; }

            /// <summary>Short redacted reason when <see cref="Ok"/> is false.</summary>
            public string? Reason { get; set; }

            /// <summary>The sheets in tab order.</summary>
            public List<XlsxSheet> Sheets { get; set; } = new List<XlsxSheet>();
        }

        public sealed class XlsxSheet
        {
            /// <summary>One string per row, in sheet order.</summary>
            public List<string> Rows { get; set; } = new List<string>();
        }
    }
}
