using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Solrivel.Recorder.Protocol;

namespace Solrivel.Recorder.Core
{
    // The sidecar timeline is a diagnostic artefact, not a solrivel envelope.
    // Events contain system time, media time and track ids only; no content and no window titles.
    internal sealed class Timeline : IDisposable
    {
        private readonly Stream _s;
        private readonly IClock _clock;
        private readonly object _lock = new object();

        public Timeline(Stream s, IClock clock) { _s = s; _clock = clock; }

        /// <summary>
        /// Keys in extra are applied last, so a duplicate of t, mediaMs or wallUtc replaces the
        /// built-in value.
        /// </summary>
        public void Add(string type, long mediaMs, IDictionary<string, object> extra = null)
        {
            var obj = new Dictionary<string, object>
            {
                ["t"] = type,
                ["mediaMs"] = mediaMs,
                ["wallUtc"] = _clock.UtcNow.ToString("o"),
            };
            if (extra != null)
                foreach (var kv in extra) obj[kv.Key] = kv.Value;

            // One JSON object per line, newline-terminated, so Read can split on lines.
            var line = Encoding.UTF8.GetBytes(Json.Write(obj) + "\n");
            // Serialised so concurrent Adds never interleave bytes within a line.
            lock (_lock)
            {
                _s.Write(line, 0, line.Length);
                _s.Flush();
                var fs = _s as FileStream;
                // Flush(true) forces the line to disk, so it survives a crash of this process at
                // the cost of one disk flush per event.
                if (fs != null) fs.Flush(true);
            }
        }

        public void Dispose()
        {
            lock (_lock) { try { _s.Dispose(); } catch { } }
        }

        // Reading a timeline is verification infrastructure (the recorder checks its own output).
        public static List<Dictionary<string, object>> Read(string path)
        {
            var list = new List<Dictionary<string, object>>();
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
            {
                if (line.Trim().Length == 0) continue;
                // A line that does not parse is dropped rather than failing the whole read.
                try { list.Add(Json.ParseObject(line)); }
                catch (FormatException) { /* a torn final line is expected during a crash */ }
                catch (InvalidOperationException) { }
            }
            return list;
        }
    }
}
