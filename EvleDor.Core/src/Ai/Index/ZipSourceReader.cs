using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using EvleDor.Core.Ai.Memory;

namespace EvleDor.Core.Ai.Index
{
    // Enumerates the supported members of an .aifax ZIP into one SourceText, each body
    // tagged "[<pack stem>/<member>]" and formfeed-separated so a reference names the
    // pack AND the exact member. Members go through IndexTextReader's extension
    // allowlist; nested ZIPs and DWGs are skipped.
    internal static class ZipSourceReader
    {
        private const int MaxMembers = 300;
        private const long MaxMemberBytes = (long)8 << 20;      // 8 MiB each
        private const long MaxTotalBytes = (long)40 << 20;      // 40 MiB per pack

        internal static SourceText Read(byte[] zipBytes, string zipFileName)
        {
            try
            {
                string stem = Path.GetFileNameWithoutExtension(zipFileName ?? "") ?? "";
                List<string> chunks = new List<string>();
                long total = 0L;
                int members = 0;
                using (MemoryStream ms = new MemoryStream(zipBytes, false))
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry e in zip.Entries)
                    {
                        // Zero-length entries and directory entries carry no text to index.
                        if (e.Length == 0 || e.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
                        string ext = Path.GetExtension(e.Name).ToLowerInvariant();
                        if (ext == ".zip" || ext == ".dwg") continue;   // no recursion; no DWG body
                        if (!IndexTextReader.IsSupported(e.Name)) continue;
                        if (e.Length > MaxMemberBytes) continue;
                        // The member cap counts only entries that pass the filters, so skipped
                        // files do not use up the 300 slots.
                        members++;
                        if (members > MaxMembers) break;
                        // Size class is known before the inflate: what is not
                        // indexed is never inflated either.
                        total += e.Length;
                        if (total > MaxTotalBytes) break;
                        byte[] data;
                        using (Stream s = Ingest.OfficeBounds.OpenBounded(e, out bool overflow))
                        {
                            if (overflow) continue;             // bomb member — skip
                            using (MemoryStream ms2 = new MemoryStream()) { s.CopyTo(ms2); data = ms2.ToArray(); }
                        }
                        // The declared length can differ from the real inflated size, so the cap
                        // is checked again on the actual bytes.
                        if (data.Length > MaxMemberBytes) continue;
                        // Replaces the declared size with the actual size; e.g. declared 1 MiB,
                        // inflated 3 MiB adds 2 MiB more.
                        total += data.Length - e.Length;
                        if (total > MaxTotalBytes) break;
                        SourceText t = IndexTextReader.FromBytes(data, ext);
                        if (!t.Ok || string.IsNullOrWhiteSpace(t.Text)) continue;
                        // Form feeds inside a member become newlines, so every form feed in the
                        // result separates two members.
                        chunks.Add("[" + stem + "/" + e.FullName + "]\n" + t.Text.Replace("\f", "\n"));
                    }
                    if (chunks.Count == 0) return SourceText.Fail("empty");
                    return new SourceText(true, string.Join("\f", chunks), SourceKind.Lines, "");
                }
            }
            catch (InvalidDataException) { return SourceText.Fail("unreadable"); }
            catch (IOException) { return SourceText.Fail("unreadable"); }
        }
    }
}
