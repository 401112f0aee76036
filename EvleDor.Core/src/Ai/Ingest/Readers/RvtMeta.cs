using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace EvleDor.Core.Ai.Ingest.Readers
{
    /// <summary>
    /// Inventories a Revit project file WITHOUT opening Revit and WITHOUT the Revit SDK: the .rvt is an
    /// OLE/CFB compound file whose BasicFileInfo and TransmissionData streams carry version, build,
    /// saved paths, user, language and linked-path strings.
    /// CFB is parsed directly (FAT and MiniFAT chains, directory entries), including streams held in the
    /// mini stream under the cutoff, so .rvt, .rfa and .rte all inventory. The parser only reads bytes and
    /// touches only its own temp path; BasicFileInfo is scanned for length-prefixed UTF-16 strings and
    /// TransmissionData is decoded as UTF-16 and scanned for linked-file path strings.
    /// </summary>
    public static class RvtMeta
    {
        /// <summary>
        /// Streams larger than 4 MiB are never read; ReadStream returns null for them, so that
        /// stream simply adds no lines.
        /// </summary>
        const int MaxStream = 4 * 1024 * 1024;

        public sealed class Result
        {
            public bool Ok { get; set; }
            public string Reason { get; set; } = "";
            /// <summary>Hebrew report lines, one fact per line.</summary>
            public List<string> Lines { get; set; } = new List<string>();
            /// <summary>Every stream name found in the file's directory.</summary>
            public List<string> Streams { get; set; } = new List<string>();
        }

        /// <summary>
        /// Type is the raw directory object type byte: 2 is a stream and 5 the root entry, which
        /// owns the mini stream.
        /// </summary>
        internal sealed class CfbEntry { public string Name = ""; public int Type; public int Start; public long Size; }

        /// <summary>Copies the file aside before reading, so a project open in Revit is never contended for.</summary>
        public static Result ReadCopy(string path)
        {
            string dir = Path.Combine(Path.GetTempPath(), "calvara-a16-rvt");
            // A fresh random name per call keeps concurrent reads from overwriting each other's
            // copy.
            string temp = Path.Combine(dir, Guid.NewGuid().ToString("N").Substring(0, 10) + ".rvt");
            try
            {
                Directory.CreateDirectory(dir);
                File.Copy(path, temp, true);
                var r = Read(temp);
                // Read reports the temp name, so the first line is rewritten to show the caller's
                // file name instead.
                for (int i = 0; i < r.Lines.Count; i++)
                    if (r.Lines[i].StartsWith("קובץ Revit: ", StringComparison.Ordinal))
                        r.Lines[i] = "קובץ Revit: " + Path.GetFileName(path);
                return r;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return new Result { Reason = "unreadable" };
            }
            finally
            {
                // A failed delete must not replace the result or the exception already in flight,
                // so it is swallowed.
                try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Matches an eight-digit stamp, an underscore, four digits and an architecture tag, e.g.
        /// 20230308_1515(x64).
        /// </summary>
        const string BuildPattern = @"^\d{8}_\d{4}\(x\d{2}\)$";

        public static Result Read(string path)
        {
            var result = new Result();
            try
            {
                // Opening with read, write and delete sharing lets the read proceed even while
                // another process holds the file.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                                   FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    var cfb = Cfb.Open(stream);
                    // Null means the file is too short or lacks the compound-file signature; a
                    // malformed header throws instead.
                    if (cfb == null)
                    {
                        result.Reason = "not-ole";
                        return result;
                    }
                    foreach (var e in cfb.Entries)
                        if (e.Type == 2) result.Streams.Add(e.Name);

                    string file = Path.GetFileName(path);
                    result.Lines.Add("קובץ Revit: " + file);
                    // A missing or oversized stream is skipped rather than failing the whole
                    // inventory.
                    var bfi = cfb.ReadStream("BasicFileInfo", MaxStream);
                    if (bfi != null)
                        AddBasicInfo(bfi, result.Lines);
                    var ti = cfb.ReadStream("TransmissionData", MaxStream);
                    if (ti != null)
                        AddLinks(Decode(ti), result.Lines);
                    // Thumbnail bytes never become lines; a bare flag is all that is worth saying.
                    foreach (var e in cfb.Entries)
                        if (e.Type == 2 && e.Name.StartsWith("RevitPreview", StringComparison.OrdinalIgnoreCase))
                        { result.Lines.Add("תמונת תצוגה מקדימה קיימת בקובץ (" + e.Size.ToString() + " בתים, לא נקראה כטקסט)"); break; }
                    result.Ok = true;
                    return result;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                                       || ex is InvalidDataException || ex is ArgumentException)
            {
                // Lines already added stay in the result but Ok stays false, so callers should
                // check Ok first.
                result.Reason = "unreadable";
                return result;
            }
        }

        /// <summary>UTF-16, control characters to newlines, newline kept.</summary>
        internal static string Decode(byte[] b)
        {
            // An odd trailing byte is dropped by the UTF-16 decoder. Mapping control characters to
            // newlines lets the path regexes stop at field boundaries.
            string s = Encoding.Unicode.GetString(b);
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                sb.Append(c < 0x20 && c != '\n' ? '\n' : c);
            return sb.ToString();
        }

        /// <summary>
        /// BasicFileInfo is UTF-16 with control bytes, not one string, so it gets a token scan: a little-endian
        /// int32 character count followed by that many printable UTF-16 units. The first version, build,
        /// account and language tokens and the first two .rvt/.rfa/.rte paths are reported in the file's own order.
        /// </summary>
        internal static void AddBasicInfo(byte[] b, List<string> lines)
        {
            int paths = 0;
            bool sawVersion = false, sawBuild = false, sawUser = false, sawLanguage = false;
            // The scan is byte by byte, not per UTF-16 unit, because tokens may start at odd
            // offsets.
            for (int i = 0; i + 4 <= b.Length;)
            {
                int len = BitConverter.ToInt32(b, i);
                // Lengths of 3 to 400 characters only; anything else, or a count that overruns the
                // buffer, means this offset is not a token start, so the scan slides one byte.
                if (len < 3 || len > 400 || i + 4 + 2 * len > b.Length) { i++; continue; }
                string s = Encoding.Unicode.GetString(b, i + 4, 2 * len);
                if (!Printable(s)) { i++; continue; }
                // After an accepted token the scan jumps past it, so its bytes are never re-read
                // as a shorter token.
                i += 4 + 2 * len;
                // A four-digit year from 2010 to 2049 is taken as the version; later year-like
                // tokens are ignored.
                if (!sawVersion && Regex.IsMatch(s, @"^20[1-4]\d$"))
                { sawVersion = true; lines.Add("גרסת Revit: " + s); continue; }
                if (!sawBuild && BuildRx.IsMatch(s))
                { sawBuild = true; lines.Add("Build: " + s); continue; }
                // A path needs the platform separator, so on a non-Windows host backslash paths
                // are not recognised here.
                if (s.IndexOf(Path.DirectorySeparatorChar) >= 0
                    && Regex.IsMatch(s, @"\.(rvt|rfa|rte)$", RegexOptions.IgnoreCase))
                {
                    // Paths beyond the second are still counted and consumed but not reported.
                    paths++;
                    if (paths == 1) lines.Add("נתיב הקובץ שממנו נשמר המודל (Central/original path): " + s);
                    else if (paths == 2) lines.Add("נתיב הקובץ בעת השמירה האחרונה: " + s);
                    continue;
                }
                // An account needs an '@' that is not first, no separator and no space; the first
                // such token wins.
                if (!sawUser && s.IndexOf('@') > 0 && s.IndexOf(Path.DirectorySeparatorChar) < 0 && s.IndexOf(' ') < 0)
                { sawUser = true; lines.Add("חשבון Autodesk/משתמש שמירה: " + s); continue; }
                // Any three-capital token counts as the language, so it must come after the more
                // specific checks.
                if (!sawLanguage && Regex.IsMatch(s, @"^[A-Z]{3}$"))
                { sawLanguage = true; lines.Add("שפת Revit: " + s); continue; }
            }
        }

        /// <summary>
        /// Rejects controls and the range from U+2000 up, except U+2010–U+20FF punctuation and
        /// U+FB1D–U+FB4F Hebrew presentation forms; Hebrew letters below U+2000 pass.
        /// </summary>
        static bool Printable(string s)
        {
            foreach (char c in s)
                if (c < 0x20 || (c >= 0x2000 && (c < 0x2010 || c >= 0x2100) && (c < 0xFB1D || c > 0xFB4F)))
                    return false;
            return true;
        }

        /// <summary>
        /// TransmissionData lists linked and external-reference paths. Absolute drive or UNC paths are reported
        /// when present, otherwise the bare file names. Deduped case-insensitively, document order.
        /// </summary>
        internal static void AddLinks(string text, List<string> lines)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in PathRx.Matches(text))
                if (seen.Add(m.Value)) lines.Add("קובץ מקושר: " + m.Value);
            // Bare file names are a fallback only, used when no absolute path was found at all.
            if (seen.Count == 0)
                foreach (Match m in RelRx.Matches(text))
                    if (seen.Add(m.Value)) lines.Add("קובץ מקושר: " + m.Value);
        }

        static readonly Regex BuildRx = new Regex(BuildPattern, RegexOptions.Compiled);
        // A drive or UNC path of at most 260 characters ending in a known linked-file extension.
        static readonly Regex PathRx = new Regex(
            @"(?:[A-Za-z]:\\|\\\\)[^\n<>""|*?]{3,260}?\.(?:rvt|rfa|dwg|dxf|ifc|dgn|skp|nwc|nwd|png|jpg|jpeg|tif|tiff|pdf|dwf|dwfx)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Excludes separators and colons, so a match is just a file name; the 120-character cap
        /// bounds the match.
        /// </summary>
        static readonly Regex RelRx = new Regex(
            @"[^\n<>""|*?\\/:]{1,120}\.(?:rvt|rfa|dwg|dxf|ifc|dgn|nwc|nwd)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // ------------------------------------------------------------------ CFB (Compound File Binary) --

        /// <summary>
        /// A deliberately small reader for the Compound File Binary format (MS-CFB): sectors, FAT,
        /// MiniFAT, and a directory of named streams. Enough for Revit files with our bounded hostile-input checks.
        /// </summary>
        internal sealed class Cfb
        {
            Stream _s;
            int _sectorSize, _miniSectorSize, _miniCutoff;
            int[] _fat = new int[0];
            int[] _miniFat = new int[0];
            byte[] _miniStream = new byte[0];
            public List<CfbEntry> Entries = new List<CfbEntry>();

            public static Cfb Open(Stream s)
            {
                byte[] h = new byte[512];
                // The 512-byte header holds every field read below; a shorter stream cannot be a
                // compound file.
                if (s.Length < 512 || s.Read(h, 0, 512) != 512) return null;
                if (BitConverter.ToUInt64(h, 0) != 0xE11AB1A1E011CFD0ul) return null;
                var c = new Cfb { _s = s };
                int shift = BitConverter.ToUInt16(h, 30);
                int miniShift = BitConverter.ToUInt16(h, 32);
                // Sector shift 9 to 16 gives 512 B to 64 KiB sectors; mini shift is capped at 12
                // (4 KiB). Out-of-range values throw rather than return null.
                if (shift < 9 || shift > 16 || miniShift > 12)
                    throw new InvalidDataException("bad cfb");
                c._sectorSize = 1 << shift;
                c._miniSectorSize = 1 << miniShift;
                int fatSectors = BitConverter.ToInt32(h, 44);
                int dirStart = BitConverter.ToInt32(h, 48);
                c._miniCutoff = BitConverter.ToInt32(h, 56);
                int miniStart = BitConverter.ToInt32(h, 60);
                int miniSectors = BitConverter.ToInt32(h, 64);
                int difStart = BitConverter.ToInt32(h, 68);
                int difCount = BitConverter.ToInt32(h, 72);

                var fatSids = new List<int>();
                // The header holds the first 109 FAT sector ids; negative ids are free or end
                // markers and are skipped.
                for (int i = 0; i < 109; i++)
                {
                    int sid = BitConverter.ToInt32(h, 76 + i * 4);
                    if (sid >= 0) fatSids.Add(sid);
                }
                int d = difStart;
                // difCount bounds the walk, so a cyclic DIFAT chain cannot loop forever.
                for (int n = 0; n < difCount && d >= 0; n++)
                {
                    var sec = c.ReadSector(d);
                    // Each DIFAT sector holds sectorSize/4 − 1 ids; its last int links to the next
                    // DIFAT sector.
                    for (int i = 0; i < c._sectorSize / 4 - 1; i++)
                    {
                        int sid = BitConverter.ToInt32(sec, i * 4);
                        if (sid >= 0) fatSids.Add(sid);
                    }
                    d = BitConverter.ToInt32(sec, c._sectorSize - 4);
                }
                var fat = new List<int>();
                // Only the declared FAT sector count is loaded, even if the DIFAT listed more ids.
                foreach (int sid in fatSids.GetRange(0, Math.Min(fatSids.Count, fatSectors)))
                {
                    var sec = c.ReadSector(sid);
                    for (int i = 0; i < c._sectorSize / 4; i++) fat.Add(BitConverter.ToInt32(sec, i * 4));
                }
                c._fat = fat.ToArray();

                // The directory has no stated size, so it is read to chain end, capped at 64 MiB.
                var dir = c.ReadChain(dirStart, long.MaxValue, 64 << 20);
                for (int off = 0; off + 128 <= dir.Length; off += 128)
                {
                    int nameLen = BitConverter.ToUInt16(dir, off + 64);
                    int type = dir[off + 66];
                    // Empty slots (type 0) and name lengths outside 2–64 bytes are skipped; the
                    // length includes the 2-byte terminator, hence nameLen − 2.
                    if (type == 0 || nameLen < 2 || nameLen > 64) continue;
                    c.Entries.Add(new CfbEntry
                    {
                        Name = Encoding.Unicode.GetString(dir, off, nameLen - 2),
                        Type = type,
                        Start = BitConverter.ToInt32(dir, off + 116),
                        Size = BitConverter.ToInt64(dir, off + 120) & 0x0000FFFFFFFFFFFFL
                    });
                }
                var root = c.Entries.Find(e => e.Type == 5);
                // The mini stream lives in the root entry's chain; without a root or mini sectors,
                // small streams read as empty.
                if (root != null && miniSectors > 0)
                {
                    c._miniFat = ToInts(c.ReadChain(miniStart, long.MaxValue, 16 << 20));
                    c._miniStream = c.ReadChain(root.Start, root.Size, 64 << 20);
                }
                return c;
            }

            static int[] ToInts(byte[] b)
            {
                var a = new int[b.Length / 4];
                for (int i = 0; i < a.Length; i++) a[i] = BitConverter.ToInt32(b, i * 4);
                return a;
            }

            byte[] ReadSector(int n)
            {
                var b = new byte[_sectorSize];
                // Sector n starts at (n + 1) × sectorSize because the header occupies the first
                // sector slot; with 512-byte sectors, sector 3 is at 2048.
                _s.Seek((long)(n + 1) * _sectorSize, SeekOrigin.Begin);
                for (int got = 0; got < b.Length;)
                {
                    int r = _s.Read(b, got, b.Length - got);
                    if (r <= 0) throw new InvalidDataException("short sector");
                    got += r;
                }
                return b;
            }

            byte[] ReadChain(int start, long size, long cap)
            {
                var outB = new MemoryStream();
                int sid = start, steps = 0;
                // Stops at any negative or out-of-range id, at size or cap, or after a million
                // steps, so a cyclic FAT cannot hang the read.
                while (sid >= 0 && sid < _fat.Length && outB.Length < size && outB.Length < cap && steps++ < 1000000)
                {
                    var sec = ReadSector(sid);
                    outB.Write(sec, 0, sec.Length);
                    sid = _fat[sid];
                }
                var r = outB.ToArray();
                // Chains are sector-aligned, so the last sector is trimmed to the declared size;
                // long.MaxValue means no declared size.
                if (size != long.MaxValue && r.Length > size) Array.Resize(ref r, (int)size);
                return r;
            }

            public byte[] ReadStream(string name, int max)
            {
                var e = Entries.Find(x => x.Type == 2 && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (e == null || e.Size > max) return null;
                // Streams at or above the cutoff live in regular sectors; smaller ones in mini
                // sectors inside the mini stream.
                if (e.Size >= _miniCutoff) return ReadChain(e.Start, e.Size, max);
                // MiniFAT chain inside the mini stream
                var outB = new MemoryStream();
                int sid = e.Start, steps = 0;
                while (sid >= 0 && sid < _miniFat.Length && outB.Length < e.Size && steps++ < 100000)
                {
                    long off = (long)sid * _miniSectorSize;
                    // A mini sector that would run past the loaded mini stream ends the read; the
                    // result may be shorter than Size.
                    if (off + _miniSectorSize > _miniStream.Length) break;
                    outB.Write(_miniStream, (int)off, _miniSectorSize);
                    sid = _miniFat[sid];
                }
                var r = outB.ToArray();
                if (r.Length > e.Size) Array.Resize(ref r, (int)e.Size);
                return r;
            }
        }
    }
}
