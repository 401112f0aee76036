/*
 * Pulls one named stream out of a compound file and turns its UTF-16 text into an RvtFileInfo.
 * Read(path) opens the file and calls Read(stream), which calls ReadStreamBytes and then Parse.
 * ReadStreamBytes checks the header, gathers the FAT sector list, scans the directory for the root
 * entry and the named stream, and reads the stream's bytes. It reads from either the regular
 * sector chain or the mini stream, depending on the stream's size. Every step shares one Cfb
 * instance holding the stream and its geometry, and any malformed input ends in null rather than
 * an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace EvleDor.Core.Ai.Agent.Revit {
    /// <summary>
    /// Reads <c>BasicFileInfo</c> from a .rvt (CFB/OLE2) compound file with a self-contained reader
    /// and describes the model (Worksharing, Revit Build/Format, central path).
    /// </summary>
    public static class RvtBasicFileInfo {
        public const string StreamName = "BasicFileInfo";
        /// <summary>
        /// Upper bound on the extracted stream's size, and also on the header's mini-stream cutoff.
        /// </summary>
        public const int MaxStreamBytes = 1024 * 1024;
        /// <summary>
        /// Caps the length of any sector chain; this also ends walks around a cyclic FAT.
        /// </summary>
        public const int MaxChainSectors = 65536;
        public const int MaxFatSectors = 32768;

        // Reserved CFB FAT entry values. Any other entry is a regular sector id.
        private const uint EndOfChain = 0xFFFFFFFE;
        private const uint FreeSector = 0xFFFFFFFF;
        /// <summary>
        /// FAT entries above this value are reserved markers and are rejected wherever a sector id
        /// is expected.
        /// </summary>
        private const uint MaxRegularSector = 0xFFFFFFFA;

        public static RvtFileInfo Read(string path) {
            try {
                if (string.IsNullOrWhiteSpace(path)) return null;
                // FileShare.ReadWrite | Delete lets the file open while another process holds it
                // open for writing or deletion.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.RandomAccess)) {
                    var info = Read(fs);
                    if (info != null) {
                        try {
                            // A failure to read the timestamp is swallowed, so the parsed info is
                            // still returned, just without LastSaveUtc.
                            info.LastSaveUtc = File.GetLastWriteTimeUtc(path);
                        } catch (Exception) { }
                    }
                    return info;
                }
            } catch (Exception) {
                return null;
            }
        }

        public static RvtFileInfo Read(Stream stream) {
            try {
                var raw = ReadStreamBytes(stream, StreamName);
                return raw == null ? null : Parse(raw);
            } catch (Exception) {
                return null;
            }
        }

        // ------------------------------------------------------------ parsing ---

        /// <summary>Tolerant text parse of the BasicFileInfo payload. Tries both byte alignments and keeps the decode
        /// that contains the most known labels.</summary>
        public static RvtFileInfo Parse(byte[] data) {
            // Data of fewer than 8 bytes is rejected before any decode.
            if (data == null || data.Length < 8) return null;
            string text = "";
            int best = 0;
            for (int a = 0; a < 2; a++) {
                // The length is rounded down to whole UTF-16 code units; for 9 bytes, offset 0
                // decodes 8 bytes and offset 1 also decodes 8.
                int len = ((data.Length - a) / 2) * 2;
                if (len <= 0) continue;
                var s = Encoding.Unicode.GetString(data, a, len);
                int score = 0;
                if (s.IndexOf("Worksharing:", StringComparison.OrdinalIgnoreCase) >= 0) score++;
                if (s.IndexOf("Format:", StringComparison.OrdinalIgnoreCase) >= 0) score++;
                if (s.IndexOf("Revit Build", StringComparison.OrdinalIgnoreCase) >= 0) score++;
                if (s.IndexOf("Central Model Path", StringComparison.OrdinalIgnoreCase) >= 0) score++;
                // The comparison is strict, so when both alignments score the same, offset 0 is
                // kept.
                if (score > best) { best = score; text = s; }
            }
            // If neither decode contains any known label, the payload is not treated as this kind
            // of record.
            if (best == 0) return null;

            var info = new RvtFileInfo();
            var ws = Field(text, "Worksharing");
            if (ws.Length > 0) {
                var lo = ws.ToLowerInvariant();
                // The negative prefixes are tested first, and a value matching neither list leaves
                // Worksharing at its default.
                if (lo.StartsWith("not enabled", StringComparison.Ordinal)
                    || lo.StartsWith("not", StringComparison.Ordinal)
                    || lo.StartsWith("disabled", StringComparison.Ordinal)) info.Worksharing = false;
                else if (lo.StartsWith("local", StringComparison.Ordinal)
                    || lo.StartsWith("central", StringComparison.Ordinal)
                    || lo.StartsWith("enabled", StringComparison.Ordinal)
                    || lo.StartsWith("server", StringComparison.Ordinal)
                    || lo.StartsWith("workshared", StringComparison.Ordinal)
                    || lo.StartsWith("cloud", StringComparison.Ordinal)) info.Worksharing = true;
            }
            var build = Field(text, "Revit Build");
            if (build.Length > 0) info.Build = Clip(build, 120);
            // Try the format field first, then fall back to scanning the build string for a 4-digit year.
            var ver = Regex.Match(Field(text, "Format"), @"\b(19|20)\d{2}\b");
            if (!ver.Success) ver = Regex.Match(build, @"\b20\d{2}\b");
            if (ver.Success) info.RevitVersion = ver.Value;
            var cp = Field(text, "Central Model Path");
            if (cp.Length > 0) info.CentralPath = Clip(cp, 400);
            return info;
        }

        private static string Field(string text, string label) {
            int i = text.IndexOf(label + ":", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return "";
            // The search is case-insensitive and uses the first occurrence only; the value starts
            // right after the colon.
            i += label.Length + 1; // past "Label:"
            const int max = 600;
            var sb = new StringBuilder();
            for (; i < text.Length && sb.Length < max; i++) {
                char ch = text[i];
                // Any control character ends the value, and at most 600 characters are collected
                // before trimming.
                if (ch == '\r' || ch == '\n' || ch < 0x20) break; // end of the value — stop at the line break
                sb.Append(ch);
            }
            return sb.ToString().Trim();
        }

        private static string Clip(string s, int max) { return s.Length > max ? s.Substring(0, max) : s; }

        public static byte[] ReadStreamBytes(Stream stream, string name) {
            if (stream == null || !stream.CanSeek || !stream.CanRead) return null;
            var c = new Cfb { S = stream, Length = stream.Length };
            // The input needs at least a 512-byte header plus room for sectors, so anything under
            // 1024 bytes is rejected.
            if (c.Length < 1024) return null;
            var h = ReadAt(c, 0, 512);
            if (h == null) return null;
            for (int i = 0; i < 8; i++) if (h[i] != Signature[i]) return null;
            // The header words at offsets 30 and 32 are power-of-two exponents: 9 gives 512-byte
            // sectors, 12 gives 4096, and mini sectors range from 16 to 512 bytes.
            int shift = BitConverter.ToUInt16(h, 30);
            int miniShift = BitConverter.ToUInt16(h, 32);
            if ((shift != 9 && shift != 12) || miniShift < 4 || miniShift > 9) return null;
            c.SectorSize = 1 << shift;
            c.MiniSectorSize = 1 << miniShift;
            c.MiniCutoff = BitConverter.ToUInt32(h, 56);
            if (c.MiniCutoff > MaxStreamBytes) return null;
            // The header occupies the first sector-sized block, so sector 0 starts one sector in;
            // a 1536-byte file with 512-byte sectors yields (1536-512)/512 = 2 sectors.
            c.TotalSectors = (c.Length - c.SectorSize) / c.SectorSize;
            if (c.TotalSectors <= 0) return null;
            var fatCount = BitConverter.ToUInt32(h, 44);
            var dirStart = BitConverter.ToUInt32(h, 48);
            var miniFatStart = BitConverter.ToUInt32(h, 60);
            var miniFatCount = BitConverter.ToUInt32(h, 64);
            var difStart = BitConverter.ToUInt32(h, 68);
            var difCount = BitConverter.ToUInt32(h, 72);
            // The FAT sector count must be nonzero and can be neither above MaxFatSectors nor more
            // than the sectors present.
            if (fatCount == 0 || fatCount > MaxFatSectors || fatCount > (uint)c.TotalSectors) return null;
            // DIFAT entries: the header carries the first 109, then every 4-byte slot of a chained
            // DIFAT sector except the final one, which is the next-DIFAT pointer.
            for (int k = 0; k < 109 && c.FatSectors.Count < fatCount; k++) {
                // The header's own DIFAT array starts at 0x4C with 109 four-byte entries, and a
                // free or end marker ends it early.
                var s = BitConverter.ToUInt32(h, 0x4C + k * 4);
                if (s == FreeSector || s == EndOfChain) break;
                if (s > MaxRegularSector || s >= c.TotalSectors) return null;
                c.FatSectors.Add(s);
            }
            var d = difStart; int guard = 0; int perSector = c.SectorSize / 4 - 1;
            while (c.FatSectors.Count < fatCount && d != EndOfChain && d != FreeSector) {
                // The walk is bounded by 4096 DIFAT sectors and by the header's DIFAT count plus
                // one.
                if (++guard > 4096 || guard > difCount + 1 || d >= c.TotalSectors) return null;
                var s = ReadSector(c, d);
                if (s == null) return null;
                for (int k = 0; k < perSector && c.FatSectors.Count < fatCount; k++) {
                    var e = BitConverter.ToUInt32(s, k * 4);
                    if (e == FreeSector || e == EndOfChain) break;
                    if (e > MaxRegularSector || e >= c.TotalSectors) return null;
                    c.FatSectors.Add(e);
                }
                // The last slot of the sector holds the next DIFAT sector; with 512-byte sectors
                // that slot is 127, after 127 entries.
                d = BitConverter.ToUInt32(s, perSector * 4);
            }
            if (c.FatSectors.Count == 0) return null;
            // An offSize of -1 marks that the named stream has not been found yet.
            uint rootStart = EndOfChain; long rootSize = 0; uint offStart = EndOfChain; long offSize = -1;
            var sectors = Chain(c, dirStart, MaxChainSectors);
            if (sectors == null) return null;
            // Each directory entry is 128 bytes, so a 512-byte sector holds 4 entries.
            int perDir = c.SectorSize / 128;
            foreach (var sec in sectors) {
                var b = ReadSector(c, sec);
                if (b == null) return null;
                for (int k = 0; k < perDir; k++) {
                    int o = k * 128;
                    int nlen = BitConverter.ToUInt16(b, o + 64);
                    byte type = b[o + 66];
                    // Type 0 marks an unused entry. The name length counts the 2-byte terminator,
                    // so 2 to 64 is the valid range and nlen-2 bytes are decoded.
                    if (type == 0 || nlen < 2 || nlen > 64) continue;
                    var ename = Encoding.Unicode.GetString(b, o, nlen - 2);
                    uint start = BitConverter.ToUInt32(b, o + 116);
                    // 512-byte-sector files use only the low 32 bits of the size field; 4096-byte
                    // files read all 64 bits.
                    long size = c.SectorSize == 512 ? BitConverter.ToUInt32(b, o + 120) : (long)BitConverter.ToUInt64(b, o + 120);
                    // The first root entry (type 5) locates the mini stream, and the first stream
                    // entry (type 2) whose name matches exactly, case-sensitively, is the target.
                    if (type == 5 && rootStart == EndOfChain) { rootStart = start; rootSize = size; }
                    else if (type == 2 && offSize < 0 && string.Equals(ename, name, StringComparison.Ordinal)) { offStart = start; offSize = size; }
                }
            }
            if (offSize <= 0 || offSize > MaxStreamBytes) return null;
            // Streams at or above the cutoff live in regular sectors; smaller ones are read from
            // the mini stream below.
            if (offSize >= c.MiniCutoff) return ReadChainBytes(c, offStart, offSize);
            if (rootStart == EndOfChain || rootSize <= 0 || miniFatCount == 0) return null;
            // The mini FAT is read non-exactly and capped at 256 KiB, so a shorter chain just
            // yields fewer entries.
            var mini = ReadChainBytes(c, miniFatStart, Math.Min((long)miniFatCount * c.SectorSize, 256L * 1024), false);
            if (mini == null) return null;
            var chain = Chain(c, rootStart, MaxChainSectors);
            if (chain == null) return null;
            var obj = new byte[offSize];
            // limit is the number of mini FAT entries, and a mini sector id at or past it is
            // rejected.
            long pos = 0, mo = offStart; int g = 0, limit = mini.Length / 4;
            while (pos < offSize) {
                if (mo == EndOfChain || mo >= limit || ++g > MaxChainSectors) return null;
                // A mini sector's byte offset within the mini stream maps to a root-chain sector
                // and an in-sector offset; with 64-byte mini sectors and 512-byte sectors, id 10
                // gives offset 640, chain index 1 and in-sector offset 128.
                long moff = mo * c.MiniSectorSize; int n = (int)Math.Min((long)c.MiniSectorSize, offSize - pos);
                // A mini sector that lies more than one mini sector past the root entry's declared
                // size is rejected.
                long csi = moff / c.SectorSize; if (csi >= chain.Count || moff + n > rootSize + c.MiniSectorSize) return null;
                var s = ReadSector(c, chain[(int)csi]); if (s == null) return null;
                int so = (int)(moff % c.SectorSize); if (so + n > s.Length) return null;
                // The next mini sector id comes from the mini FAT at four bytes per entry.
                Buffer.BlockCopy(s, so, obj, (int)pos, n); pos += n; mo = BitConverter.ToUInt32(mini, (int)mo * 4);
            }
            return obj;
        }

        /// <summary>
        /// For sector 300 with 512-byte sectors, 128 entries fit per FAT sector, so the entry is in
        /// FAT sector 2 at byte 44*4 = 176.
        /// </summary>
        private static uint Next(Cfb c, uint sector) {
            var ps = c.SectorSize / 4;
            var fi = sector / ps;
            // A sector beyond the loaded FAT, or a failed read, ends the chain instead of failing
            // it.
            if (fi >= c.FatSectors.Count) return EndOfChain;
            var fb = ReadAt(c, (c.FatSectors[(int)fi] + 1L) * c.SectorSize + (sector % ps) * 4L, 4);
            return fb == null ? EndOfChain : BitConverter.ToUInt32(fb, 0);
        }

        private static List<uint> Chain(Cfb c, uint start, int max) {
            var r = new List<uint>();
            for (uint s = start; s != EndOfChain; s = Next(c, s)) {
                // The chain is rejected on an invalid or out-of-range id, or once it exceeds max
                // or the total sector count.
                if (s > MaxRegularSector || s >= c.TotalSectors || r.Count >= max || r.Count > c.TotalSectors) return null;
                r.Add(s);
            }
            return r;
        }

        private static byte[] ReadChainBytes(Cfb c, uint start, long size, bool exact = true) {
            // Requests over 4 MiB are refused. With exact set, the chain must hold the full size;
            // otherwise the size is trimmed to the chain's capacity.
            if (size <= 0 || size > 4L * 1024 * 1024) return null;
            var ch = Chain(c, start, MaxChainSectors); if (ch == null) return null;
            var capacity = (long)ch.Count * c.SectorSize;
            var payloadSize = exact ? size : Math.Min(size, capacity);
            if (capacity < payloadSize) return null;
            var b = new byte[payloadSize]; long got = 0;
            foreach (var s in ch) {
                if (got >= payloadSize) break;
                var p = ReadSector(c, s); if (p == null) return null;
                int n = (int)Math.Min((long)c.SectorSize, payloadSize - got); Buffer.BlockCopy(p, 0, b, (int)got, n); got += n;
            }
            return b;
        }

        private static byte[] ReadSector(Cfb c, uint sector) { return ReadAt(c, (sector + 1L) * c.SectorSize, c.SectorSize); }
        private static byte[] ReadAt(Cfb c, long offset, int count) {
            if (offset < 0 || offset + count > c.Length) return null;
            c.S.Position = offset;
            var b = new byte[count]; int r = 0;
            // Stream.Read may return fewer bytes than asked, so it loops; a zero return before
            // count bytes means truncation and yields null.
            while (r < count) { int n = c.S.Read(b, r, count - r); if (n <= 0) return null; r += n; }
            return b;
        }

        /// <summary>
        /// Compared byte by byte with the first eight header bytes; any mismatch makes
        /// ReadStreamBytes return null.
        /// </summary>
        private static readonly byte[] Signature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

        // -------------------------------------------------- CFB format reader ---

        sealed class Cfb {
            /// <summary>
            /// The stream's Position is moved by every ReadAt, so one Cfb must not be used by
            /// concurrent callers.
            /// </summary>
            public Stream S;
            public long Length;
            public int SectorSize;
            public long TotalSectors;
            /// <summary>
            /// MiniSectorSize and MiniCutoff are overwritten from the header before any chain is
            /// read.
            /// </summary>
            public int MiniSectorSize = 64;
            public uint MiniCutoff = 4096;
            /// <summary>
            /// FAT sector ids in order, so entry i of FatSectors holds the FAT entries for sectors
            /// i*(SectorSize/4) onward.
            /// </summary>
            public List<uint> FatSectors = new List<uint>();
        }
    }
}
