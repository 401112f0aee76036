/*
 * Pulls the images a PDF page already embeds out as standalone image files. Extract parses the
 * document once and walks pages up to a limit. For each page, ReadPage gathers image XObjects
 * through CollectImages, which recurses into forms, keeps at most three of the largest, and asks
 * Encode for bytes. Encode checks the filter chain and undoes at most one Flate step. It then
 * returns DCT or JPX data as is, wraps CCITT data in a TIFF through CcittToTiff, or turns raw
 * samples into PBM, PGM or PPM through RawToPnm. A page that yields nothing gets a short reason
 * string in Skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using static EvleDor.Core.Ai.Ingest.MiniPdf;

namespace EvleDor.Core.Ai.Index.Ocr
{
    // Takes the images a PDF page already carries straight out of their streams, without
    // rasterising the page. DCT and JPX streams are image files as they stand, CCITT gets a
    // TIFF header, and raw Flate samples are written out as PNM.
    internal static class PdfPageImages
    {
        internal const int MinSide = 200;   // smaller than this is a logo, a rule, or a tick box
        /// <summary>
        /// ReadPage stops taking images once this many have been encoded for a page.
        /// </summary>
        internal const int MaxImagesPerPage = 3;

        /// <summary>
        /// Result for one page: Index is the zero-based page position. Skipped names why nothing
        /// came back, such as "error", "no-image", "small", or a reason from Encode like "jbig2",
        /// "filter", "colorspace" or "short".
        /// </summary>
        internal sealed class Page
        {
            public int Index;
            public List<PageImage> Images = new List<PageImage>();
            public string Skipped = "";     // why there is nothing
        }

        /// <summary>
        /// Width and Height are the image's own pixel size from its dictionary, not the page size.
        /// Encoded holds a whole file: a JPEG or JPEG 2000 stream, a TIFF, or a PNM.
        /// </summary>
        internal sealed class PageImage
        {
            public int Width, Height;
            public int Dpi;                 // 0 when the image's own DPI is not measurable
            public int QuarterTurns;        // /Rotate on the page, 0..3
            public byte[] Encoded = Array.Empty<byte>();
        }

        // Pages in document order. One parse is shared across the whole document; a page that
        // fails is marked "error" and the rest still come back.
        internal static List<Page> Extract(byte[] pdf, int maxPages)
        {
            // A parse failure or an exception outside a single page returns the pages collected so
            // far, which may be an empty list.
            List<Page> result = new List<Page>();
            try
            {
                PdfDocument doc = PdfDocument.Parse(pdf);
                // Encrypted documents return an empty list, with no Page entries at all.
                if (doc.IsEncrypted) return result;

                List<PdfDict> pages = doc.GetPages();
                // Only the first maxPages pages are read. A maxPages of zero or less yields no
                // pages.
                int limit = pages.Count < maxPages ? pages.Count : maxPages;
                for (int i = 0; i < limit; i++)
                {
                    Page p = new Page { Index = i };
                    try { ReadPage(doc, pages[i], p); }
                    catch (Exception) { p.Skipped = "error"; }
                    result.Add(p);
                }
            }
            catch (Exception) { }
            return result;
        }

        /// <summary>
        /// Returns the page count, or 0 when parsing fails. Unlike Extract, it does not check for
        /// encryption.
        /// </summary>
        internal static int PageCount(byte[] pdf)
        {
            try { return PdfDocument.Parse(pdf).GetPages().Count; } catch (Exception) { return 0; }
        }

        static void ReadPage(PdfDocument doc, PdfDict page, Page into)
        {
            // The defaults are US Letter in points (8.5 x 11 in at 72 pt per inch). They are used
            // when MediaBox is missing or is not a four-entry array.
            double wPt = 612, hPt = 792;
            if (page.TryGet("MediaBox", out PdfObj mb) && doc.Resolve(mb) is PdfArray box && box.Items.Count == 4)
            {
                // Abs gives a positive size whichever order the box's corners come in.
                wPt = Math.Abs(Num(doc, box.Items[2]) - Num(doc, box.Items[0]));
                hPt = Math.Abs(Num(doc, box.Items[3]) - Num(doc, box.Items[1]));
            }
            int rotate = 0;
            if (page.TryGet("Rotate", out PdfObj ro) && doc.Resolve(ro) is PdfNumber rn) rotate = (int)rn.Value;
            // Maps any multiple of 90 to 0..3, including negatives. -90 gives -1, then (-1+4)%4 =
            // 3. 450 gives 5%4 = 1. Non-multiples such as 45 round down to 0 turns.
            int turns = ((rotate / 90 % 4) + 4) % 4;

            List<(PdfStream s, long px)> imgs = new List<(PdfStream, long)>();
            HashSet<PdfStream> seen = new HashSet<PdfStream>();
            CollectImages(doc, page, imgs, seen, 0);
            if (imgs.Count == 0) { into.Skipped = "no-image"; return; }

            string miss = "";
            // Sorting by pixel count, largest first, makes imgs[0] the peak and lets the two break
            // tests below stop the scan early.
            imgs.Sort((a, b) => b.px.CompareTo(a.px));
            long peak = imgs[0].px;
            foreach ((PdfStream s, long px) in imgs)
            {
                if (into.Images.Count >= MaxImagesPerPage) break;
                // An image under a fifth of the largest one's pixel count ends the scan. Beside a
                // 2000x3000 scan (6,000,000 px), a 1000x1000 image gives 5 x 1,000,000 = 5,000,000
                // < 6,000,000, so it is dropped.
                if (px * 5 < peak) break; // logos and ticks beside the one real scan

                int iw = Int(doc, s.Dict, "Width"), ih = Int(doc, s.Dict, "Height");
                // continue, not break: a large image can still have one thin side, and a smaller
                // one after it may pass.
                if (Math.Min(iw, ih) < MinSide) continue;

                byte[] enc = Encode(doc, s, iw, ih, out string why);
                // The latest encoding failure is kept so that an empty page reports it instead of
                // "small".
                if (enc == null) { miss = why; continue; }

                double sidePt = Math.Max(wPt, hPt);
                // DPI is the long pixel side over the long page side in inches, as if the image
                // filled the page. A 2550-pixel side on a 792 pt (11 in) page gives 2550/11 ≈ 232.
                int dpi = sidePt > 0 ? (int)Math.Round(Math.Max(iw, ih) / (sidePt / 72.0)) : 0;
                if (dpi is < 70 or > 1200) dpi = 0; // an image stretched far past its natural
                // size measures absurd; a wrong DPI is worse than none

                into.Images.Add(new PageImage { Width = iw, Height = ih, Dpi = dpi, QuarterTurns = turns, Encoded = enc });
            }
            // With no failure recorded, an empty result means every image reached had a side under
            // MinSide.
            if (into.Images.Count == 0) into.Skipped = miss.Length > 0 ? miss : "small";
        }

        // An image drawn twice from one resource or through nested forms is counted once
        // through `seen`.
        static void CollectImages(PdfDocument doc, PdfDict owner,
            List<(PdfStream, long)> found, HashSet<PdfStream> seen, int depth)
        {
            if (depth > 4) return; // enough levels for any page; stops a malformed loop

            if (!owner.TryGet("Resources", out PdfObj ro) || doc.Resolve(ro) is not PdfDict res) return;
            if (!res.TryGet("XObject", out PdfObj xo) || doc.Resolve(xo) is not PdfDict xobjs) return;

            foreach (KeyValuePair<string, PdfObj> kv in xobjs.Map)
            {
                if (doc.Resolve(kv.Value) is not PdfStream st || !seen.Add(st)) continue;

                string sub = st.Dict.TryGet("Subtype", out PdfObj so) && doc.Resolve(so) is PdfName sn ? sn.Value : "";
                if (sub == "Image")
                {
                    // The product is taken as long so large images cannot overflow int. A missing
                    // Width or Height gives 0, and the image is not listed.
                    long px = (long)Int(doc, st.Dict, "Width") * Int(doc, st.Dict, "Height");
                    if (px > 0) found.Add((st, px));
                }
                else if (sub == "Form")
                {
                    // A form XObject has its own Resources, so the recursion finds images drawn
                    // through it.
                    CollectImages(doc, st.Dict, found, seen, depth + 1);
                }
            }
        }

        // Only Flate may come before the image's own filter, and at most one Flate step.
        static byte[] Encode(PdfDocument doc, PdfStream s, int w, int h, out string why)
        {
            why = "";
            // Filter may be one name or an array of names. They are kept in order, and the last
            // one decides the output format.
            var chain = new List<string>();
            if (s.Dict.TryGet("Filter", out PdfObj f))
            {
                PdfObj fr = doc.Resolve(f);
                if (fr is PdfName one) chain.Add(one.Value);
                else if (fr is PdfArray arr)
                    foreach (PdfObj it in arr.Items)
                        if (doc.Resolve(it) is PdfName nm) chain.Add(nm.Value);
            }
            string last = chain.Count > 0 ? chain[chain.Count - 1] : "";
            // native means the last filter yields encoded image data that is passed on undecoded.
            // JBIG2 counts here but is refused just below.
            bool native = last == "DCTDecode" || last == "DCT" || last == "JPXDecode" ||
                          last == "CCITTFaxDecode" || last == "CCF" || last == "JBIG2Decode";
            if (last == "JBIG2Decode") { why = "jbig2"; return null; }
            // The filters before a native one, or all of them otherwise, must be Flate.
            // [/FlateDecode /DCTDecode] gives need 1, a lone /DCTDecode gives need 0, and no
            // Filter at all gives need 0 with raw samples.
            int need = native ? chain.Count - 1 : chain.Count;
            for (int i = 0; i < need; i++)
                if (chain[i] != "FlateDecode" && chain[i] != "Fl") { why = "filter"; return null; }

            byte[] data = s.Raw;
            if (need > 0)
            {
                // A throwaway stream carrying only a Flate filter lets DecodeStream undo that one
                // step while the native filter stays in place.
                var one = new PdfStream { Raw = s.Raw };
                one.Dict.Map["Filter"] = new PdfName { Value = "FlateDecode" };
                if (!native)
                {
                    // DecodeParms are passed to the Flate step only when Flate is the sole filter.
                    // In a native chain, CcittToTiff reads them for its own parameters.
                    if (s.Dict.TryGet("DecodeParms", out PdfObj dp)) one.Dict.Map["DecodeParms"] = dp;
                    else if (s.Dict.TryGet("DP", out PdfObj dp2)) one.Dict.Map["DecodeParms"] = dp2;
                }
                // Two or more leading Flate steps are refused, so at most one is undone here.
                if (need > 1) { why = "filter"; return null; }
                data = doc.DecodeStream(one, out bool ok);
                if (!ok) { why = "filter"; return null; }
            }

            // DCT and JPX streams are image files already
            if (last == "DCTDecode" || last == "DCT" || last == "JPXDecode") return data;
            if (last == "CCITTFaxDecode" || last == "CCF") return CcittToTiff(doc, s, data, w, h);
            // Anything else, including an unfiltered stream or one with only Flate, is treated as
            // raw samples.
            return RawToPnm(doc, s.Dict, data, w, h, out why);
        }

        static byte[] RawToPnm(PdfDocument doc, PdfDict d, byte[] data, int w, int h, out string why)
        {
            why = "";
            // An image mask is always 1 bit and gray, whatever ColorSpace or BitsPerComponent it
            // carries.
            bool mask = d.TryGet("ImageMask", out PdfObj mo) && doc.Resolve(mo) is PdfBool mb && mb.Value;
            int bpc = mask ? 1 : Int(doc, d, "BitsPerComponent");
            // A missing or zero BitsPerComponent counts as 8.
            if (bpc == 0) bpc = 8;

            // A Decode array whose first entry exceeds the second, like [1 0], inverts the
            // samples. Only the first pair is checked, and it then applies to every component.
            bool inv = d.TryGet("Decode", out PdfObj dc) && doc.Resolve(dc) is PdfArray da && da.Items.Count >= 2
                && Num(doc, da.Items[0]) > Num(doc, da.Items[1]);

            // a mask, or no ColorSpace at all, reads as DeviceGray
            PdfObj cs = mask ? new PdfName { Value = "DeviceGray" }
                             : (d.TryGet("ColorSpace", out PdfObj co) ? doc.Resolve(co) : new PdfName { Value = "DeviceGray" });

            // comps comes from the colour space. Indexed and unknown spaces leave it 0 until
            // handled below.
            CsName(doc, cs, out int comps);
            byte[] palette = null;
            int base_ = 0;
            // The Indexed array reads [/Indexed base hival lookup]. hival at position 2 is not
            // read, and the lookup bytes come from a string or from a decoded stream.
            if (CsName(doc, cs, out _) == "Indexed" && cs is PdfArray ia)
            {
                if (ia.Items.Count < 4) { why = "colorspace"; return null; }
                CsName(doc, doc.Resolve(ia.Items[1]), out base_);
                PdfObj lp = doc.Resolve(ia.Items[3]);
                if (lp is PdfString str) palette = str.Bytes;
                else if (lp is PdfStream ls) { palette = doc.DecodeStream(ls, out bool ok); if (!ok) palette = null; }
                // base_ is the base space's component count, so each palette entry takes base_
                // bytes. An unknown base space is refused.
                if (palette == null || base_ == 0) { why = "colorspace"; return null; }
                // Each pixel of an indexed image is one sample, its palette index.
                comps = 1;
            }
            if (comps == 0) { why = "colorspace"; return null; }

            // Rows are padded to whole bytes. With w=1001, 1 component and 1 bpc, that gives
            // (1001+7)/8 = 126 bytes.
            int rowBytes = (w * comps * bpc + 7) / 8;
            // The long product avoids int overflow. Data shorter than all the rows need is refused
            // as "short".
            if ((long)rowBytes * h > data.Length) { why = "short"; return null; }

            using (MemoryStream ms = new MemoryStream())
            {
                // Plain 1-bit gray goes to PBM (P4) byte for byte, since P4 packs rows to whole
                // bytes in the same way.
                if (bpc == 1 && comps == 1 && palette == null)
                {
                    Header(ms, "P4", w, h, false);
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < rowBytes; x++)
                        {
                            // In PDF gray a 1 bit is white, so bits are flipped unless Decode has
                            // already flipped them.
                            byte b = data[y * rowBytes + x];
                            ms.WriteByte((byte)(inv ? b : ~b)); // in PBM a 1 bit is black
                        }
                    return ms.ToArray();
                }

                // PPM (P6) is written for 3- or 4-component spaces or palettes, and PGM (P5)
                // otherwise. Both use maxval 255.
                bool colour = palette != null ? base_ >= 3 : comps >= 3;
                Header(ms, colour ? "P6" : "P5", w, h, true);
                var px = new byte[comps];
                for (int y = 0; y < h; y++)
                {
                    int rs = y * rowBytes;
                    for (int x = 0; x < w; x++)
                    {
                        for (int c = 0; c < comps; c++)
                            px[c] = Sample(data, rs, x * comps + c, bpc, inv && palette == null);

                        if (palette != null)
                        {
                            // At 8 bpc the scaled sample is the index itself. At lower depths Raw
                            // gives the unscaled index, because Sample stretches values to 0..255.
                            int idx = (bpc == 8 ? px[0] : Raw(data, rs, x, bpc)) * base_;
                            // An index past the palette's end writes a black pixel instead of
                            // reading out of range.
                            if (idx + base_ > palette.Length) { WritePx(ms, colour, 0, 0, 0); continue; }
                            if (base_ == 4) { var v = Cmyk(palette[idx], palette[idx + 1], palette[idx + 2], palette[idx + 3]); WritePx(ms, colour, v.Item1, v.Item2, v.Item3); }
                            else if (base_ >= 3) WritePx(ms, colour, palette[idx], palette[idx + 1], palette[idx + 2]);
                            else WritePx(ms, colour, palette[idx], palette[idx], palette[idx]);
                        }
                        else if (comps == 4) { var v = Cmyk(px[0], px[1], px[2], px[3]); WritePx(ms, colour, v.Item1, v.Item2, v.Item3); }
                        else if (comps >= 3) WritePx(ms, colour, px[0], px[1], px[2]);
                        else WritePx(ms, colour, px[0], px[0], px[0]);
                    }
                }
                return ms.ToArray();
            }
        }

        static void WritePx(MemoryStream ms, bool colour, byte r, byte g, byte b)
        {
            if (colour) { ms.WriteByte(r); ms.WriteByte(g); ms.WriteByte(b); }
            else ms.WriteByte(r);
        }

        /// <summary>
        /// Each channel is 255 minus (ink + black), floored at 0. For example, C=100 with K=50
        /// gives R = 255-150 = 105.
        /// </summary>
        static (byte, byte, byte) Cmyk(byte c, byte m, byte y, byte k)
        {
            return ((byte)(255 - Math.Min(255, c + k)),
                    (byte)(255 - Math.Min(255, m + k)),
                    (byte)(255 - Math.Min(255, y + k)));
        }

        /// <summary>
        /// Scales one sample to 0..255: 8 bit as is, 16 bit by its high byte, lower depths by
        /// raw*255/max. At 4 bpc, a value of 10 gives 10*255/15 = 170. Inversion is applied after
        /// scaling.
        /// </summary>
        static byte Sample(byte[] data, int rowStart, int index, int bpc, bool invert)
        {
            int v;
            if (bpc == 8) v = data[rowStart + index];
            else if (bpc == 16) v = data[rowStart + index * 2]; // high byte is the 0..255 answer
            else
            {
                int raw = Raw(data, rowStart, index, bpc);
                int max = (1 << bpc) - 1;
                v = raw * 255 / max; // sub-byte depths are 1, 2, 4
            }
            return (byte)(invert ? 255 - v : v);
        }

        // MSB first within the row, which restarts at byte 0 — samples never cross rows
        static int Raw(byte[] data, int rowStart, int index, int bpc)
        {
            if (bpc == 8) return data[rowStart + index];
            if (bpc == 16) return data[rowStart + index * 2];
            // Example at bpc 4, index 3: bit 12 falls in byte 1, shift = 8-4-4 = 0, so the result
            // is the low nibble of byte 1.
            int bit = index * bpc;
            byte b = data[rowStart + bit / 8];
            int sh = 8 - bpc - bit % 8;
            return (b >> sh) & ((1 << bpc) - 1);
        }

        static void Header(MemoryStream ms, string magic, int w, int h, bool maxval)
        {
            // PNM header: magic, width and height, then maxval only for P5 and P6, since P4 has
            // none.
            byte[] b = Encoding.ASCII.GetBytes(magic + "\n" + w + " " + h + "\n" + (maxval ? "255\n" : ""));
            ms.Write(b, 0, b.Length);
        }

        /// <summary>
        /// Returns the colour space family name and sets comps to its component count. comps stays
        /// 0 for Indexed, for an ICC profile without an N of 1, 3 or 4, and for any other family,
        /// which also returns "".
        /// </summary>
        static string CsName(PdfDocument doc, PdfObj cs, out int comps)
        {
            comps = 0;
            if (cs is PdfName n)
            {
                switch (n.Value)
                {
                    case "DeviceGray": case "G": case "CalGray": comps = 1; break;
                    case "DeviceRGB": case "RGB": case "CalRGB": comps = 3; break;
                    case "DeviceCMYK": case "CMYK": comps = 4; break;
                }
                return n.Value;
            }
            if (cs is PdfArray a && a.Items.Count > 0 && doc.Resolve(a.Items[0]) is PdfName fam)
            {
                switch (fam.Value)
                {
                    // N is in an ICC stream's own dictionary, not the array's — it is the only
                    // way to learn whether the profile means 1, 3 or 4 comps
                    case "CalGray": comps = 1; return fam.Value;
                    case "CalRGB": case "Lab": comps = 3; return fam.Value;
                    case "ICCBased":
                        if (a.Items.Count > 1 && doc.Resolve(a.Items[1]) is PdfStream ic)
                        {
                            int N = Int(doc, ic.Dict, "N");
                            comps = N == 1 || N == 3 || N == 4 ? N : 0;
                        }
                        return "ICCBased";
                    // Indexed leaves comps 0, and RawToPnm reads the base space itself.
                    case "Indexed": case "I": return "Indexed";
                }
            }
            return "";
        }

        static byte[] CcittToTiff(PdfDocument doc, PdfStream s, byte[] data, int w, int h)
        {
            // Without DecodeParms this uses K 0, BlackIs1 false, no byte alignment, and the
            // image's Width and Height as columns and rows.
            int k = 0; bool black1 = false, byteAlign = false;
            int parmCols = w, parmRows = h;

            PdfObj parmsObj = null;
            if (s.Dict.TryGet("DecodeParms", out PdfObj dp) || s.Dict.TryGet("DP", out dp))
                parmsObj = doc.Resolve(dp);
            if (parmsObj is PdfArray pa && pa.Items.Count > 0)
                parmsObj = doc.Resolve(pa.Items[pa.Items.Count - 1]); // cascade tail holds the CCITT params
            if (parmsObj is PdfDict pd)
            {
                if (pd.TryGet("K", out PdfObj ko) && doc.Resolve(ko) is PdfNumber kn) k = (int)kn.Value;
                if (pd.TryGet("BlackIs1", out PdfObj bo) && doc.Resolve(bo) is PdfBool bb) black1 = bb.Value;
                if (pd.TryGet("Columns", out PdfObj co) && doc.Resolve(co) is PdfNumber cnn) parmCols = (int)cnn.Value;
                // Rows is taken only when positive. Otherwise the image's Height stays as the row
                // count.
                if (pd.TryGet("Rows", out PdfObj ro) && doc.Resolve(ro) is PdfNumber rn && rn.Value > 0) parmRows = (int)rn.Value;
                if (pd.TryGet("EncodedByteAlign", out PdfObj eo) && doc.Resolve(eo) is PdfBool eb) byteAlign = eb.Value;
            }

            // /Decode [1 0] over a 1bpc image flips sense exactly like BlackIs1, so the
            // two fold into one Photometric bit
            if (s.Dict.TryGet("Decode", out PdfObj dcd) && doc.Resolve(dcd) is PdfArray da && da.Items.Count >= 2
                && Num(doc, da.Items[0]) > Num(doc, da.Items[1])) black1 = !black1;

            ushort nEntries = (ushort)(k < 0 ? 4 : 3); // TIFF compression: Group 4 when K < 0, else Group 3
            ushort photometric = (ushort)(black1 ? 1 : 0);
            // Each value fits in its entry's 4-byte field, so the IFD needs no extra blocks and
            // the CCITT bytes follow it directly as one strip. RowsPerStrip equals the row count,
            // and StripByteCounts is the whole payload.
            var ifds = new List<(ushort tag, ushort type, uint count, uint value)>
            {
                (256, 4, 1, (uint)parmCols),
                (257, 4, 1, (uint)parmRows),
                (258, 3, 1, 1),
                (259, 3, 1, nEntries),
                (262, 3, 1, photometric),
                (273, 4, 1, 0), // patched with the final offset
                (277, 3, 1, 1),
                (278, 4, 1, (uint)parmRows),
                (279, 4, 1, (uint)data.Length),
            };
            if (nEntries == 3)
                ifds.Add((292, 4, 1, (uint)((k > 0 ? 1 : 0) | (byteAlign ? 4 : 0)))); // T4Options: 2D, align

            ifds.Sort((a, b) => a.tag.CompareTo(b.tag)); // TIFF spec orders the IFD by tag

            uint ifdOffset = 8;
            // The IFD is a 2-byte count, 12 bytes per entry and a 4-byte next-IFD offset. With 10
            // entries that is 126 bytes, so the data starts at 8+126 = 134.
            uint ifdLen = (uint)(2 + ifds.Count * 12 + 4);
            uint payload = ifdOffset + ifdLen;

            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                // "II" marks little-endian, which matches BinaryWriter's byte order.
                bw.Write((byte)0x49); bw.Write((byte)0x49); // "II"
                bw.Write((ushort)42);
                bw.Write(ifdOffset);
                bw.Write((ushort)ifds.Count);
                foreach (var f in ifds)
                {
                    bw.Write(f.tag);
                    bw.Write(f.type);
                    bw.Write(f.count);
                    uint v = f.tag == 273 ? payload : f.value;
                    // A SHORT value sits left-justified in the 4-byte field, padded with a zero
                    // short.
                    if (f.type == 3) { bw.Write((ushort)v); bw.Write((ushort)0); }
                    else bw.Write(v);
                }
                bw.Write((uint)0); // no next IFD
                bw.Write(data);
                bw.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A missing or non-numeric value reads as 0, which callers treat as absent: a zero bpc
        /// becomes 8, and a zero width drops the image.
        /// </summary>
        static int Int(PdfDocument doc, PdfDict d, string key)
        {
            if (d.TryGet(key, out PdfObj o) && doc.Resolve(o) is PdfNumber n) return (int)n.Value;
            return 0;
        }

        /// <summary>
        /// Like Int, this falls back to 0 for anything that does not resolve to a number, so a bad
        /// MediaBox entry or Decode bound counts as zero.
        /// </summary>
        static double Num(PdfDocument doc, PdfObj o) => doc.Resolve(o) is PdfNumber n ? n.Value : 0;
    }
}
