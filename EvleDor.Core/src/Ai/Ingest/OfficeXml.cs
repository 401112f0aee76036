using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml;

namespace EvleDor.Core.Ai.Ingest
{
    /// <summary>
    /// What the Open XML readers share: the safe reader settings (no DTD, no resolver) and the part
    /// relationships that give a workbook its sheets and a presentation its slides, in order.
    /// </summary>
    internal static class OfficeXml
    {
        private const string RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        /// <summary>
        /// Runs <paramref name="read"/> over the zip in <paramref name="bytes"/>; its answer is the
        /// failure reason, null when it read the file. A file that is no zip, or that breaks the
        /// parse, gives "not-a-zip" or "parse-error" instead of an exception.
        /// </summary>
        internal static string ReadZip(byte[] bytes, Func<ZipArchive, string> read)
        {
            try
            {
                using (var ms = new MemoryStream(bytes, writable: false))
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Read))
                    return read(zip);
            }
            catch (InvalidDataException) { return "not-a-zip"; }
            catch (Exception) { return "parse-error"; }
        }

        internal static XmlReader Open(Stream xml)
        {
            return XmlReader.Create(xml, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true
            });
        }

        /// <summary>
        /// The parts a main part lists, in its own order: the r:id of every
        /// <paramref name="element"/> in <paramref name="mainPart"/> looked up in the part's
        /// relationships. Null when the main part is missing; parts listed but absent are left out.
        /// </summary>
        internal static List<ZipArchiveEntry> OrderedParts(ZipArchive zip, string mainPart, string element, out bool tooLarge)
        {
            tooLarge = false;
            ZipArchiveEntry main = zip.GetEntry(mainPart);
            if (main == null) return null;
            string dir = mainPart.Substring(0, mainPart.LastIndexOf('/') + 1);
            var targets = new Dictionary<string, string>(StringComparer.Ordinal);
            ZipArchiveEntry rels = zip.GetEntry(dir + "_rels/" + mainPart.Substring(dir.Length) + ".rels");
            if (rels != null && !Read(rels, "Relationship", r => targets[r.GetAttribute("Id") ?? ""] = r.GetAttribute("Target") ?? ""))
            { tooLarge = true; return null; }
            var ids = new List<string>();
            if (!Read(main, element, r => ids.Add(r.GetAttribute("id", RelNs) ?? ""))) { tooLarge = true; return null; }
            var parts = new List<ZipArchiveEntry>();
            foreach (string id in ids)
            {
                if (!targets.TryGetValue(id, out string target) || target.Length == 0) continue;
                string path = target.StartsWith("/", StringComparison.Ordinal) ? target.Substring(1) : Normalize(dir + target);
                ZipArchiveEntry part = zip.GetEntry(path);
                if (part != null) parts.Add(part);
            }
            return parts;
        }

        /// <summary>Calls <paramref name="onElement"/> on every element of that local name; false when the part is over the cap.</summary>
        private static bool Read(ZipArchiveEntry entry, string localName, Action<XmlReader> onElement)
        {
            using (Stream s = OfficeBounds.OpenBounded(entry, out bool tooLarge))
            {
                if (tooLarge) return false;
                using (XmlReader r = Open(s))
                    while (r.Read())
                        if (r.NodeType == XmlNodeType.Element && r.LocalName == localName) onElement(r);
                return true;
            }
        }

        /// <summary>"ppt/slides/../media/x" becomes "ppt/media/x".</summary>
        private static string Normalize(string path)
        {
            var parts = new List<string>();
            foreach (string p in path.Split('/'))
            {
                if (p == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
                else if (p.Length > 0 && p != ".") parts.Add(p);
            }
            return string.Join("/", parts);
        }
    }
}
