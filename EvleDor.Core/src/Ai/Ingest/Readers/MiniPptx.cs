using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace EvleDor.Core.Ai.Ingest.Readers
{
    /// <summary>
    /// Minimal, zero-dependency <c>.pptx</c> text extractor in the manner of <see cref="MiniDocx"/>:
    /// the presentation part gives the slides in show order, and each slide part is streamed for
    /// its DrawingML paragraphs (<c>a:p</c>), the run text (<c>a:t</c>) inside each one joined, by
    /// the same paragraph reader as Word's.
    /// Text boxes, shapes and table cells are all paragraphs, in the order the slide holds them.
    /// Every part is inflated through the bounded copy; nothing here throws.
    /// </summary>
    public static class MiniPptx
    {
        public static PptxResult Extract(byte[] bytes)
        {
            var result = new PptxResult();
            result.Reason = OfficeXml.ReadZip(bytes, zip =>
            {
                List<ZipArchiveEntry> slides = OfficeXml.OrderedParts(zip, "ppt/presentation.xml", "sldId", out bool tooLarge);
                if (tooLarge) return "too-large";
                if (slides == null) return "no-presentation";
                foreach (ZipArchiveEntry part in slides)
                {
                    var slide = new PptxSlide();
                    using (Stream xml = OfficeBounds.OpenBounded(part, out bool partTooLarge))
                    {
                        if (partTooLarge) return "too-large";
                        // A DrawingML paragraph (a:p, runs a:t, breaks a:br) reads like a Word one.
                        MiniDocx.ParseDocument(xml, slide.Paragraphs);
                    }
                    result.Slides.Add(slide);
                }
                return null;
            });
            result.Ok = result.Reason == null;
            return result;
        }

        /// <summary>The slide's non-empty paragraphs, in order.</summary>
        public static List<string> SlideLines(PptxSlide slide)
        {
            return (slide?.Paragraphs ?? new List<string>()).Where(p => p.Length > 0).ToList();
        }

        /// <summary>Extraction outcome.</summary>
        public sealed class PptxResult
        {
            public bool Ok { get; set; }

            /// <summary>Short redacted reason when <see cref="Ok"/> is false.</summary>
            public string? Reason { get; set; }

            /// <summary>The slides in show order.</summary>
            public List<PptxSlide> Slides { get; set; } = new List<PptxSlide>();
        }

        /// <summary>One slide: its paragraphs as read, empty ones included.</summary>
        public sealed class PptxSlide
        {
            internal List<string> Paragraphs { get; } = new List<string>();
        }
    }
}
