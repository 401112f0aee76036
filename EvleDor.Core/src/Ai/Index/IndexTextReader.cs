using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using EvleDor.Core.Ai.Ingest;
using EvleDor.Core.Ai.Index.Ocr;
using EvleDor.Core.Ai.Ingest.Readers;
using EvleDor.Core.Ai.Memory;

namespace EvleDor.Core.Ai.Index
{
    /// Which formats can be read at all, and the read itself. Formats not handled here
    /// go to SourceTextReader; scanned PDFs and images go to OCR; drawings and
    /// presentations go through their own readers.
    internal static class IndexTextReader
    {
        internal const string OcrReason = "ocr";

        /// Image formats read through OCR.
        private static bool IsImage(string ext)
        {
            return ext == ".jpg" || ext == ".jpeg" || ext == ".png"
                || ext == ".tif" || ext == ".tiff";
        }

        /// Formats handled here rather than by SourceTextReader.
        private static readonly HashSet<string> Extra = new HashSet<string>(
            new[] { ".pptx", ".dxf", ".dwg", ".dwf", ".dwfx", ".zip", ".rvt", ".rfa",
                    ".jpg", ".jpeg", ".png", ".tif", ".tiff" },
            StringComparer.OrdinalIgnoreCase);

        internal static bool IsSupported(string path)
        {
            // Path.GetExtension throws on invalid path characters on this framework; such a path
            // counts as unsupported.
            try { return Extra.Contains(Path.GetExtension(path) ?? "") || SourceTextReader.IsSupported(path); }
            catch (ArgumentException) { return false; } // invalid path characters
        }

        /// OCR for what no decoder can read as text: a scanned PDF or an image. Each
        /// recognized page is gated line by line and the pages stay separated by form feeds.
        private static SourceText Ocr(string path, bool pdf)
        {
            // A non-empty availability string means OCR cannot run; scanned PDFs keep the
            // "scanned" reason.
            if (OcrReader.Availability().Length > 0) return SourceText.Fail(pdf ? "scanned" : "no-ocr");
            var recognized = new List<string>();
            if (pdf) recognized = OcrReader.RecognizePdf(path);
            else { var one = OcrReader.RecognizeImage(path); if (one != null) recognized.Add(one); }
            var pre = new List<string>();
            bool any = false;
            foreach (string r in recognized)
            {
                string page = r;
                var sb = new StringBuilder();
                foreach (string l0 in (page ?? "").Replace("\r", "").Split('\n'))
                {
                    // Each OCR line goes through the gate on its own, after stray form feeds are
                    // made spaces so they cannot split pages.
                    HebrewGate.Result gl = HebrewGate.GateLogicalSource(l0.Replace("\f", " ")); // form feed inside a line becomes a space
                    string line = gl.Text.Trim();
                    if (line.Length == 0) continue;
                    any = true;
                    if (sb.Length > 0) sb.Append('\n');
                    sb.Append(line);
                }
                // A page with no kept lines still adds an empty entry, so page positions in the
                // joined text match the recognized pages.
                pre.Add(sb.ToString());
            }
            if (!any) return SourceText.Fail(pdf ? "scanned" : "ocr-empty");
            // OCR output is stored as Pdf pages split by form feeds, with the "ocr" reason marking
            // where the text came from.
            return new SourceText(true, string.Join("\f", pre), SourceKind.Pdf, OcrReason);
        }

        internal static SourceText Read(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return SourceText.Fail("missing");
                var fi = new FileInfo(path);
                if (!fi.Exists) return SourceText.Fail("missing");
                var ext = (fi.Extension ?? "").ToLowerInvariant();
                // Revit models and families are read through RvtMeta's copy of the file.
                if (ext == ".rvt" || ext == ".rfa")
                {
                    RvtMeta.Result r = RvtMeta.ReadCopy(path);
                    // Revit files are checked before the size limit, so large models are still
                    // read.
                    return r.Ok ? FromDrawingLines(r.Lines) : SourceText.Fail(r.Reason);
                }
                // Files over 20 MB are not read.
                if (fi.Length > 20L * 1024 * 1024) return SourceText.Fail("too_large");
                if (!Extra.Contains(ext))
                {
                    var plain = SourceTextReader.Read(path);
                    // A PDF without a text layer goes to OCR.
                    if (!plain.Ok && ext == ".pdf" && plain.Reason == "scanned") return Ocr(path, true);
                    return plain;
                }
                if (ext == ".dwg") return FromDwg(path);
                if (IsImage(ext)) return Ocr(path, false);
                // Read with shared access; the size check above bounds this byte array.
                var bytes = SourceTextReader.ReadAllShared(path);
                if (ext == ".zip") return ZipSourceReader.Read(bytes, path);
                return FromBytes(bytes, ext);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                                                   || ex is ArgumentException || ex is NotSupportedException
                                                   || ex is SecurityException)
            {
                return SourceText.Fail("unreadable");
            }
        }

        /// Decode already-fetched bytes with the format's reader. No size check is made
        /// here; callers bound the payload.
        internal static SourceText FromBytes(byte[] bytes, string ext)
        {
            try
            {
                switch (ext)
                {
                    case ".dwf": case ".dwfx":
                        {
                            DwfText.Result r = DwfText.Extract(bytes);
                            return r.Ok ? FromDrawingLines(r.Lines) : SourceText.Fail(r.Reason);
                        }
                    case ".dxf":
                        {
                            string t;
                            if (SourceTextReader.TryDecodeUtf8(bytes, out t))
                                return FromDrawingLines(DxfText.Extract(t));
                            // DXF text must decode as UTF-8; otherwise it is treated as binary
                            // DXF.
                            return SourceText.Fail("binary"); // binary DXF
                        }
                    case ".pptx":
                        {
                            MiniPptx.PptxResult r = MiniPptx.Extract(bytes);
                            if (!r.Ok) return SourceText.Fail("unreadable");
                            var pages = new List<string>();
                            foreach (MiniPptx.PptxSlide s in r.Slides)
                            {
                                var rows = new List<string>();
                                foreach (string l0 in MiniPptx.SlideLines(s))
                                {
                                    // Form feeds and newlines inside a gated line are removed so
                                    // one line stays one row and cannot break the slide page
                                    // structure.
                                    string l = HebrewGate.GateLogicalSource(l0).Text.Replace("\f", "").Replace("\n", " ");
                                    rows.Add(l);
                                }
                                pages.Add(string.Join("\n", rows));
                            }
                            // Each slide becomes one form-feed page, held as Pdf pages.
                            return new SourceText(true, string.Join("\f", pages), SourceKind.Pdf, "");
                        }
                    default:
                        return SourceTextReader.FromBytes(bytes, ext);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException
                                       || ex is InvalidOperationException || ex is NotSupportedException)
            {
                return SourceText.Fail("unreadable");
            }
        }

        /// A .dwg is read by DwgText and then shares the drawing tail.
        private static SourceText FromDwg(string path)
        {
            DwgText.Result r = DwgText.Read(path);
            if (!r.Ok) return SourceText.Fail(r.Reason);
            return FromDrawingLines(r.Lines);
        }

        /// Shared tail for the drawing family: each line gated and ended by a newline,
        /// held as SourceKind.Lines.
        private static SourceText FromDrawingLines(List<string> lines)
        {
            // No lines counts as a failed read with reason "empty", not as an empty success.
            if (lines.Count == 0) return SourceText.Fail("empty");
            var sb = new StringBuilder();
            foreach (string line in lines)
            {
                // Newlines inside a line become spaces so each drawing line stays one line.
                sb.Append(HebrewGate.GateLogicalSource(line.Replace("\n", " ").Replace("\f", "")).Text).Append('\n');
            }
            return new SourceText(true, sb.ToString(), SourceKind.Lines, "");
        }
    }
}
