using System.IO;

namespace EvleDor.Core.Ai.Ingest
{
    /// <summary>
    /// The byte ceilings of the ingest layer. A file, and every part inflated out of an office zip,
    /// is copied through <see cref="BoundedCopy"/>, which counts what it really reads instead of
    /// trusting a declared length.
    /// </summary>
    public static class IngestLimits
    {
        /// <summary>The most bytes one input file, or one inflated zip part, may hold: 64 MiB.</summary>
        public const long MaxInputBytes = 64L * 1024 * 1024;

        /// <summary>
        /// Copies <paramref name="source"/> into <paramref name="target"/> and returns false as
        /// soon as more than <paramref name="maxBytes"/> would be written; what was copied up to
        /// then stays in the target, and the caller discards it.
        /// </summary>
        public static bool BoundedCopy(Stream source, Stream target, long maxBytes)
        {
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += read;
                if (total > maxBytes) return false;
                target.Write(buffer, 0, read);
            }
            return true;
        }
    }
}
