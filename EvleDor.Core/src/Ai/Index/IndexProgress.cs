using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Memory;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Index
{
    /// How much of the project the agent has actually read so far — and, while sources
    /// are still waiting, how many it has NOT reached YET — with the lines shown to the user.
    internal sealed class IndexProgress : IEquatable<IndexProgress>
    {
        internal const string ReadingKey = "solrivel.memory.progress.reading";
        internal const string OcrKey = "solrivel.memory.progress.ocr";
        internal const string OcrOneKey = "solrivel.memory.progress.ocr_one";
        internal const string DoneKey = "solrivel.memory.progress.done";
        internal const string DoneOneKey = "solrivel.memory.progress.done_one";

        /// False while the reader has not started yet — no line is honest
        /// when nothing was read AND nothing was scheduled.
        public bool Started { get; set; }
        /// Every source the project has, scheduled or not.
        public int Total { get; set; }
        /// Scheduled, waiting on OCR.
        public int OcrPending { get; set; }
        /// Not reached yet.
        public int NotReached { get; set; }
        /// Sources with readable text.
        public int WithText { get; set; }

        /// <summary>
        /// OCR-waiting and not-reached sources together are what the agent has still to read.
        /// </summary>
        public int Pending { get { return OcrPending + NotReached; } }
        /// <summary>
        /// Clamped at zero so a pending count above Total never shows a negative read count.
        /// </summary>
        public int Read { get { return Math.Max(0, Total - Pending); } }
        public bool OcrRunning { get { return OcrPending > 0; } }

        /// Settled: nothing left for the agent to reach.
        public bool Done { get { return Started && Pending == 0; } }

        /// The progress lines: what the agent HAS READ, and, while OCR is running,
        /// how many files are still being read by it.
        public IReadOnlyList<string> LinesHe()
        {
            var h = new List<string>();
            // A zero or negative Total also yields no lines.
            if (!Started || Total <= 0) return h; // nothing to report yet — and never a lie
            if (Done)
            {
                // Everything that can be read has been read: the settled line is the whole answer.
                if (WithText <= 0) return h; // ...unless there is nothing to settle ABOUT
                // One source uses its own single-item line instead of the count form.
                h.Add(WithText == 1 ? L.T(DoneOneKey) : Format(DoneKey, WithText));
                return h;
            }
            h.Add(Format(ReadingKey, Read, Total));
            if (OcrRunning)
                h.Add(OcrPending == 1 ? L.T(OcrOneKey) : Format(OcrKey, OcrPending));
            return h;
        }

        // Every line is formatted with the invariant culture, independent of the host locale.
        private static string Format(string key, params object[] args)
        {
            // Invariant culture keeps the number formatting of the counts the same on every host
            // locale.
            return string.Format(CultureInfo.InvariantCulture, L.T(key), args);
        }

        /// The memory's current progress; null when the memory is not a reachable
        /// ProjectMemoryImpl or the read fails. Never throws.
        internal static IndexProgress Of(IProjectMemory memory, bool advance)
        {
            try
            {
                // Any exception from the index read is swallowed so a progress probe cannot break
                // the caller.
                return memory is ProjectMemoryImpl m && m.Reachable ? m.Index.Progress(advance) : null;
            }
            catch (Exception) { return null; }
        }

        public bool Equals(IndexProgress o)
        {
            return o != null && o.Started == Started && o.Total == Total
                && o.OcrPending == OcrPending && o.NotReached == NotReached && o.WithText == WithText;
        }
        public override bool Equals(object obj) { return Equals(obj as IndexProgress); }
        public override int GetHashCode()
        {
            // Combines the same five fields Equals compares, so equal progress values hash
            // equally.
            return ((Total * 397 ^ OcrPending * 31 ^ NotReached) ^ (WithText << 8)) ^ (Started ? 1 : 0);
        }
    }
}
