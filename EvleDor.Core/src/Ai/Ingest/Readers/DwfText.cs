/*
 * Turns a DWF or DWFX package, given as bytes, into a list of distinct text lines describing the
 * drawing. Extract opens the zip in memory and visits its XML parts in ordinal name order.
 * Descriptor parts go to ReadDescriptor and the rest go to ReadGeneric, and both feed one shared
 * add callback that trims and de-duplicates lines. A bad part is skipped on its own, while a
 * package that is not a zip, or that fails otherwise, ends with Ok false and a short reason code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml;

namespace EvleDor.Core.Ai.Ingest.Readers
{
    // DWF / DWFX: a zip of XML parts. The title block is read from descriptor.xml
    // (<Page name>, <Paper>, <Property name/value>); every other XML part is read
    // generically for named values, known attributes and text content.
    public static class DwfText
    {
        public sealed class Result
        {
            /// <summary>
            /// Ok is true whenever the package opened and was walked, even if no line was found;
            /// Reason is set only on failure.
            /// </summary>
            public bool Ok { get; set; }
            public string Reason { get; set; } = "";
            public List<string> Lines { get; set; } = new List<string>();
        }

        // Attributes that may carry a drawing's title block in a generic XML part.
        private static readonly string[] Attrs = { "name", "label", "value", "Label", "Value",
            "author", "Author", "created", "Created", "status", "Status", "text", "Text",
            "comment", "Comment", "title", "Title" };

        public static Result Extract(byte[] bytes)
        {
            var res = new Result();
            try
            {
                using (var ms = new MemoryStream(bytes, false))
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Read))
                {
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    // Lines are trimmed and kept once each, compared exactly, so the same value
                    // from two parts appears only at its first position.
                    void add(string s)
                    {
                        s = (s ?? "").Trim();
                        if (s.Length > 0 && seen.Add(s)) res.Lines.Add(s);
                    }
                    // Ordinal, not culture: the part order must not change between runs.
                    foreach (ZipArchiveEntry e in System.Linq.Enumerable.OrderBy(zip.Entries, x => x.FullName, StringComparer.Ordinal))
                    {
                        string n = e.FullName;
                        // Only the manifest at the archive root is skipped, since FullName must
                        // equal manifest.xml exactly.
                        if (!n.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) continue;
                        // The manifest carries no title block.
                        if (n.Equals("manifest.xml", StringComparison.OrdinalIgnoreCase)) continue;
                        bool bombed;
                        using (Stream part = OfficeBounds.OpenBounded(e, out bombed))
                        {
                            // A part flagged by the bounded open is skipped without reading, and
                            // the remaining parts are still processed.
                            if (bombed) continue;
                            try
                            {
                                // The suffix test sends any entry whose name ends in
                                // descriptor.xml, in any folder, to the descriptor reader.
                                if (n.EndsWith("descriptor.xml", StringComparison.OrdinalIgnoreCase)) ReadDescriptor(part, add);
                                else ReadGeneric(part, add);
                            }
                            catch (XmlException) { /* one malformed part never fails the file */ }
                        }
                    }
                    // Lines are added as parts are read, so partial output from parts that threw
                    // an XmlException is still returned.
                    res.Ok = true;
                    return res;
                }
            }
            catch (InvalidDataException) { res.Reason = "not-a-zip"; return res; }
            catch (Exception) { res.Reason = "parse-error"; return res; }
        }

        // DtdProcessing.Prohibit and no resolver guard against external entities.
        private static XmlReader Open(Stream s)
        {
            return XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        }

        private static void ReadDescriptor(Stream s, Action<string> add)
        {
            using (XmlReader rd = Open(s))
            while (rd.Read())
            {
                if (rd.NodeType != XmlNodeType.Element) continue;
                if (rd.LocalName == "Page")
                {
                    string name = rd.GetAttribute("name") ?? "";
                    if (name.Length > 0) add("גיליון: " + name);
                }
                else if (rd.LocalName == "Paper")
                {
                    // Width and height are parsed with the invariant culture, so a decimal point
                    // is read the same on every machine.
                    string w = rd.GetAttribute("width"), h = rd.GetAttribute("height"), u = rd.GetAttribute("units");
                    double wd, hd;
                    if (!string.IsNullOrEmpty(w) && !string.IsNullOrEmpty(h)
                        && double.TryParse(w, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out wd)
                        && double.TryParse(h, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out hd))
                        add("גודל נייר: " + Math.Round(wd) + " x " + Math.Round(hd) + " " + u);
                }
                else if (rd.LocalName == "Property")
                {
                    string pn = rd.GetAttribute("name") ?? "";
                    string pv = rd.GetAttribute("value") ?? "";
                    string cat = rd.GetAttribute("category") ?? "";
                    // Names starting with '_' and the "hidden" category are internal
                    // bookkeeping, not user-facing properties.
                    if (pn.Length == 0 || pv.Length == 0 || pn[0] == '_' || cat == "hidden") continue;
                    add(pn + ": " + pv);
                }
            }
        }

        private static void ReadGeneric(Stream s, Action<string> add)
        {
            using (XmlReader rd = Open(s))
            while (rd.Read())
            {
                if (rd.NodeType == XmlNodeType.Element)
                {
                    // A property is a name/value attribute pair, not text content.
                    string nm = rd.GetAttribute("name") ?? rd.GetAttribute("Name") ?? "";
                    string vv = rd.GetAttribute("value") ?? rd.GetAttribute("Value") ?? "";
                    // When an element has a name/value pair, its other attributes are not read at
                    // all; the lowercase spelling is tried before the capitalised one.
                    if (nm.Length > 0 && vv.Length > 0 && nm[0] != '_') { add(nm + ": " + vv); continue; }
                    foreach (string a in Attrs)
                    {
                        // Name and value spellings are skipped here because an element reaching
                        // this loop lacks a usable pair.
                        if (a == "name" || a == "Name" || a == "value" || a == "Value") continue;
                        string v = rd.GetAttribute(a) ?? "";
                        // A value must be longer than one character and contain a letter or digit,
                        // so "-" is dropped while "A1" is kept.
                        if (v.Length > 1 && System.Linq.Enumerable.Any(v, char.IsLetterOrDigit)) add(a + ": " + v);
                    }
                }
                else if (rd.NodeType == XmlNodeType.Text || rd.NodeType == XmlNodeType.CDATA)
                {
                    string t = rd.Value.Trim();
                    // Text and CDATA use the same filter as attributes, so lone punctuation and
                    // single characters between tags are ignored.
                    if (t.Length > 1 && System.Linq.Enumerable.Any(t, char.IsLetterOrDigit)) add(t);
                }
            }
        }
    }
}
