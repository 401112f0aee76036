using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using EvleDor.Core.Ai.Index;
using EvleDor.Core.Ai.Index.Ocr;
using EvleDor.Core.Ai.Ingest;
using EvleDor.Core.Ai.Memory;
using Xunit;

namespace EvleDor.Core.Tests.Memory
{
    public class ReaderTests : IDisposable
    {
        private readonly TempDir _dir = new TempDir();

        public void Dispose() => _dir.Dispose();

        private string At(string name) => Path.Combine(_dir.Path, name);

        /// <summary>
        /// Each part must start after the previous one. IndexOf finds the first occurrence, so a
        /// part repeated earlier in the text breaks the order. Starting at -1 lets the first part
        /// sit at index 0.
        /// </summary>
        private static void InOrder(SourceText read, params string[] parts)
        {
            Assert.True(read.Ok, read.Reason);
            int at = -1;
            foreach (string part in parts)
            {
                int next = read.Text.IndexOf(part, StringComparison.Ordinal);
                Assert.True(next > at, "\"" + part + "\" out of order in: " + read.Text);
                at = next;
            }
        }

        [Fact]
        public void EachFormatsTextComesOutInOrder()
        {
            InOrder(IndexTextReader.Read(TestDocs.Text(At("a.txt"), "שורה ראשונה", "second line")), "שורה ראשונה", "second line");
            InOrder(IndexTextReader.Read(TestDocs.Docx(At("a.docx"), "פסקה אחת", "Paragraph two")), "פסקה אחת", "Paragraph two");

            SourceText xlsx = IndexTextReader.Read(TestDocs.Xlsx(At("a.xlsx"), new[] { "Item|Qty", "חלון|#4" }, new[] { "Sheet two" }));
            // Cells come out tab-separated, and the '#' cell as its bare number. A form feed
            // starts each sheet, which is why a workbook reports the Pdf kind: its sheets count as
            // pages.
            InOrder(xlsx, "Item\tQty", "חלון\t4", "\fSheet two");
            Assert.Equal(SourceKind.Pdf, xlsx.Kind);

            SourceText pptx = IndexTextReader.Read(TestDocs.Pptx(At("a.pptx"), new[] { "Slide one title", "first bullet" }, new[] { "Slide two" }));
            InOrder(pptx, "Slide one title", "first bullet", "\fSlide two");

            SourceText pdf = IndexTextReader.Read(TestDocs.Pdf(At("a.pdf"), new[] { "Page one heading", "Page one body" }, new[] { "Page two text" }));
            InOrder(pdf, "Page one heading", "Page one body", "\fPage two text");
            Assert.Equal(SourceKind.Pdf, pdf.Kind);

            // Formatting codes are stripped from MTEXT and its code-3 text comes before the code-1
            // text. \P becomes a line break and the \U+ escape becomes its character. The ATTRIB
            // repeats "Door D1", and InOrder checks only the first occurrence.
            InOrder(IndexTextReader.Read(TestDocs.Dxf(At("a.dxf"),
                "0", "TEXT", "8", "A-ANNO", "1", "Door D1",
                "0", "MTEXT", "3", "{\\fArial|b0;Window} ", "1", "W1\\Pסף \\U+05D0",
                "0", "ATTRIB", "1", "Door D1")), "Door D1\n", "Window W1\n", "סף א\n");

            // Only notes.txt is expected, labelled with the archive's name without its extension.
            // The nested zip and the empty docx add nothing here.
            string zip = TestDocs.Zip(At("pack.zip"), ("notes.txt", "zip member text"), ("nested.zip", "skipped"), ("b.docx", ""));
            InOrder(IndexTextReader.Read(zip), "[pack/notes.txt]\nzip member text");
        }

        [Fact]
        public void ABadOrOversizedFileGivesTheReadersReason()
        {
            Assert.Equal("not-a-zip", IndexTextReader.Read(TestDocs.Text(At("broken.docx"), "plain text, no zip")).Reason);
            Assert.Equal("not-a-pdf", IndexTextReader.Read(TestDocs.Text(At("broken.pdf"), "no header")).Reason);
            Assert.Equal("unreadable", IndexTextReader.Read(TestDocs.Text(At("broken.pptx"), "x")).Reason);
            Assert.Equal("binary", IndexTextReader.Read(TestDocs.Text(At("binary.dxf"), "AutoCAD Binary DXF\r\n\u001a\0")).Reason);
            Assert.Equal("missing", IndexTextReader.Read(At("gone.txt")).Reason);

            // 21 MiB on disk trips the size check, which reports too_large with an underscore. The
            // inflating copy below reports too-large with a hyphen.
            using (var big = new FileStream(At("big.txt"), FileMode.Create)) big.SetLength(21L * 1024 * 1024);
            Assert.Equal("too_large", IndexTextReader.Read(At("big.txt")).Reason);

            // A document part that inflates past the cap is refused by the bounded copy.
            using (var zip = ZipFile.Open(At("bomb.docx"), ZipArchiveMode.Create))
            using (Stream s = zip.CreateEntry("word/document.xml").Open())
            {
                // 65 × 1 MiB of zeros compresses to very little. So only the inflated size, not
                // the file size, passes the cap.
                var zeros = new byte[1 << 20];
                for (int i = 0; i < 65; i++) s.Write(zeros, 0, zeros.Length);
            }
            Assert.Equal("too-large", IndexTextReader.Read(At("bomb.docx")).Reason);

            // Local OCR needs the Windows engine DLLs: here a picture is reported unreadable.
            File.WriteAllBytes(At("scan.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            Assert.NotEqual("", OcrReader.Availability());
            Assert.Equal("no-ocr", IndexTextReader.Read(At("scan.png")).Reason);
        }

        [Fact]
        public void AScannedPdfGivesItsPageImagesToOcrAndStaysUnreadHere()
        {
            var builder = new UglyToad.PdfPig.Writer.PdfDocumentBuilder();
            builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4)
                   .AddCcittG4(new byte[64], 1700, 2200, new UglyToad.PdfPig.Core.PdfRectangle(0, 0, 595, 842), false);
            File.WriteAllBytes(At("scan.pdf"), builder.Build());
            byte[] pdf = File.ReadAllBytes(At("scan.pdf"));

            Assert.Equal(MiniPdf.PdfPageVerdict.NeedsOcr, MiniPdf.Extract(pdf).Pages.Single().Verdict);
            PdfPageImages.PageImage image = PdfPageImages.Extract(pdf, 5).Single().Images.Single();
            Assert.Equal((1700, 2200), (image.Width, image.Height));
            Assert.Equal(new byte[] { 0x49, 0x49, 42, 0 }, image.Encoded.Take(4));
            Assert.Equal("scanned", IndexTextReader.Read(At("scan.pdf")).Reason);
        }
    }
}
