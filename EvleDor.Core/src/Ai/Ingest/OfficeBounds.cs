using System;
using System.IO;
using System.IO.Compression;

namespace EvleDor.Core.Ai.Ingest
{
    /// <summary>
    /// The shared decompression choke point for every office entry the ingest layer reads:
    /// entry lengths in a zip are attacker-controlled metadata, so every read goes through
    /// <c>IngestLimits.BoundedCopy</c> instead of trusting a declared length.
    /// </summary>
    internal static class OfficeBounds
    {
        /// <summary>Inflates <paramref name="entry"/> into a MemoryStream-backed stream through
        /// the bounded copy. On a cap breach returns an EMPTY stream and sets
        /// <paramref name="tooLarge"/> — the caller records a capped reason.</summary>
        public static Stream OpenBounded(ZipArchiveEntry entry, out bool tooLarge)
        {
            tooLarge = false;
            var ms = new MemoryStream();
            using (var src = entry.Open())
                if (!IngestLimits.BoundedCopy(src, ms, IngestLimits.MaxInputBytes)) { tooLarge = true; ms.Dispose(); return new MemoryStream(Array.Empty<byte>(), writable: false); }
            // Rewinding is needed because the copy leaves the position at the end of the written
            // data.
            ms.Position = 0;
            return ms;
        }
    }
}
