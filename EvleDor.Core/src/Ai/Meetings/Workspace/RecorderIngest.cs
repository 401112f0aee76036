using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Meetings.Workspace
{
    /// <summary>
    /// Import of a finished standalone-recorder session folder into the
    /// workspace. Metadata, bookmarks and retention are pure file logic.
    /// </summary>
    public static class RecorderIngest
    {
        public const string RecorderMetaFile = "recorder-meta.json";
        public const string TimelineFile = "timeline.jsonl";
        public const string RecordingMarker = ".recording";
        public const string SpeechPrefix = "speech-";

        public const string ConsentLocal = "local";
        public const string ConsentCloud = "cloud";
        public const string ConsentImport = "import";

        public const string RetentionDelete = "delete";
        public const string RetentionTenDays = "keep10d";
        public const string RetentionForever = "keepForever";
        public const int TenDays = 10;

        private const int MaxBookmarks = 500; // import cap

        /// <summary>The recorder's session document.</summary>
        public sealed class RecorderMeta
        {
            public string? Id { get; set; }
            public string? Title { get; set; }
            public string? Project { get; set; }
            public string? StartedUtc { get; set; }
            public string? EndedUtc { get; set; }
            public double? DurationMs { get; set; }
            public string? Retention { get; set; }
            public string? DeleteAfterUtc { get; set; }
            public string? ConsentSentence { get; set; }
        }

        private sealed class TimelineLine
        {
            public string? T { get; set; }
            public double? MediaMs { get; set; }
            public string? Label { get; set; }
        }

        /// <summary>Idempotent import of one recorder session: the recorder's
        /// meeting.json is first snapshotted as recorder-meta.json, then
        /// meeting.json is rewritten as a meeting. recorder-meta.json on disk
        /// is the import watermark: when it is present and meeting.json no
        /// longer carries the recorder's StartedUtc, the import is reported as
        /// already done. Bookmark seeding runs only when the meeting has NO
        /// bookmarks yet.
        /// </summary>
        public static IngestResult Ingest(MeetingStore store, string id, DateTime nowUtc)
        {
            var folder = store.FolderOf(id);
            if (folder == null) return new IngestResult { State = IngestState.InvalidId };
            if (!Directory.Exists(folder)) return new IngestResult { State = IngestState.NotFound };
            // The marker file means the recorder is still writing; importing now would capture
            // partial media.
            if (File.Exists(Path.Combine(folder, RecordingMarker)))
                return new IngestResult { State = IngestState.StillRecording };

            var metaPath = Path.Combine(folder, "meeting.json");
            var swapPath = Path.Combine(folder, RecorderMetaFile);

            // Resume marker: recorder-meta.json present ⇒ the snapshot was
            // already taken by a prior run.
            RecorderMeta? rm = ReadRecorderMeta(swapPath);
            if (rm != null)
            {
                var already = ReadRecorderMeta(metaPath);
                // An empty StartedUtc in meeting.json means it was already rewritten as a meeting;
                // a non-empty one means the earlier run stopped before its save.
                if (already != null && string.IsNullOrEmpty(already.StartedUtc))
                {
                    var done = store.Load(id); // a prior run may have died here
                    if (done.Ok)
                        return new IngestResult
                        { State = IngestState.Ok, Meta = done.Value, AlreadyDone = true };
                }
                // else: snapshot taken, but the meeting was not written yet —
                // fall through to the resumable path.
            }
            else
            {
                // First run: only a meeting.json carrying a recorder start stamp counts as a
                // recording.
                rm = ReadRecorderMeta(metaPath);
                if (rm == null || string.IsNullOrEmpty(rm.StartedUtc))
                    return new IngestResult { State = IngestState.NotARecording };

                try
                {
                    // The snapshot must exist before meeting.json is overwritten, since it is the
                    // only remaining copy of the recorder's data and the resume marker.
                    File.Copy(metaPath, swapPath, overwrite: true); // snapshot recorder shape
                }
                catch
                {
                    return new IngestResult { State = IngestState.IoError };
                }
            }

            // A missing or out-of-range start falls back to the import time, so a meeting always
            // gets a start stamp.
            var started = ParseUtc(rm.StartedUtc) ?? nowUtc;
            var ended = ParseUtc(rm.EndedUtc);
            // Recorded DurationMs wins; otherwise the span between start and end is used. Example:
            // 90000 ms gives 90 s, and an end not after the start gives 0.
            double durationSec;
            if (rm.DurationMs is double d && d > 0)
                durationSec = d / 1000.0;
            else if (ended is { } e && e > started)
                durationSec = (e - started).TotalSeconds;
            else
                durationSec = 0;

            var meta = new MeetingMeta
            {
                Id = id,
                Title = CalendarClean(rm.Title),
                StartUtc = started,
                DurationSec = durationSec,
                ProjectId = string.IsNullOrWhiteSpace(rm.Project) ? null : rm.Project!.Trim(),
                ConsentSentence = rm.ConsentSentence is ConsentCloud or ConsentImport
                    ? rm.ConsentSentence! : ConsentLocal,
                MediaRetentionUtc = RetentionDate(rm.Retention, ParseUtc(rm.DeleteAfterUtc), nowUtc),
            };
            foreach (var f in MediaIn(folder))
                meta.MediaFiles.Add(f);
            meta.MediaState = meta.MediaFiles.Count > 0 ? MediaState.Present : MediaState.None;

            var result = new IngestResult { State = IngestState.Ok, Meta = meta };

            var bms = new BookmarkStore(store);
            var existing = bms.List(id);
            // Seeding runs only on a successful empty list, so a rerun after a crash between
            // seeding and save never doubles the bookmarks, and a failed list adds none.
            if (existing.Ok && existing.Value.Count == 0) // empty-only
            {
                foreach (var marker in ReadMarkers(Path.Combine(folder, TimelineFile)))
                {
                    if (bms.Add(id, marker.Key, marker.Value).Ok)
                        result.Bookmarks++;
                }
            }

            // The meeting is saved after bookmarks are seeded; until this save succeeds,
            // meeting.json still holds the recorder's StartedUtc, so a rerun takes the resume path
            // instead of reporting done.
            if (!store.SaveMeta(meta).Ok)
                return new IngestResult { State = IngestState.IoError };

            // The purge runs only after the save, so it sees the new retention stamp of nowUtc.
            if (rm.Retention == RetentionDelete)
                store.PurgeExpiredMedia(nowUtc);
            return result;
        }

        /// <summary>Changing the retention choice later. The media files found
        /// in the meeting folder are folded into the meeting before the save.
        /// "delete" then purges the media now; a purge that failed for this
        /// meeting is reported as IoError.
        /// </summary>
        public static WorkspaceState ApplyRetention(
            MeetingStore store, string id, string mode, DateTime nowUtc)
        {
            if (mode != RetentionDelete && mode != RetentionTenDays && mode != RetentionForever)
                return WorkspaceState.InvalidArgument;
            var loaded = store.Load(id);
            if (!loaded.Ok) return loaded.State;
            var meta = loaded.Value;

            var folder = store.FolderOf(id);
            if (folder != null)
            {
                // Files already listed are kept and new ones are appended without duplicates, so
                // media added after import is also covered by the new rule.
                foreach (var f in MediaIn(folder))
                    if (!meta.MediaFiles.Contains(f)) meta.MediaFiles.Add(f);
            }
            if (meta.MediaFiles.Count > 0) meta.MediaState = MediaState.Present;

            // Forever clears the stamp, ten days sets now plus 10 days, and delete stamps now so
            // the purge below treats the media as expired.
            meta.MediaRetentionUtc = mode == RetentionForever
                ? null
                : mode == RetentionTenDays
                    ? nowUtc.AddDays(TenDays)
                    : nowUtc;
            var saved = store.SaveMeta(meta);
            if (!saved.Ok) return saved.State;
            if (mode != RetentionDelete) return WorkspaceState.Ok;

            var run = store.PurgeExpiredMedia(nowUtc);
            // The purge covers all meetings, but only a failure for this meeting is reported.
            return run.Failed.Contains(id) ? WorkspaceState.IoError : WorkspaceState.Ok;
        }

        /// <summary>speech-*.wav parts in case-insensitive name order.</summary>
        public static List<string> SpeechParts(string dir)
        {
            try
            {
                // A missing or unreadable folder yields an empty list instead of an exception.
                return Directory.GetFiles(dir, SpeechPrefix + "*.wav")
                    .Select(Path.GetFileName)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList()!;
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>The media set armed for cleanup/deletion, leftover .tmp
        /// segments only when the caller knows the recording is NOT live.</summary>
        public static List<string> MediaIn(string dir)
            => MediaIn(dir, withLeftovers: false);

        /// <summary>
        /// Any IO error ends the scan and returns the files found so far, possibly none.
        /// </summary>
        internal static List<string> MediaIn(string dir, bool withLeftovers)
        {
            var list = new List<string>();
            try
            {
                foreach (var f in new[] { "loopback.opus", "mic.opus", "screen.mp4",
                                          "screen.segments.jsonl" })
                {
                    if (File.Exists(Path.Combine(dir, f))) list.Add(f);
                }
                list.AddRange(Directory.GetFiles(dir, "screen-*.mp4").Select(Path.GetFileName)!);
                list.AddRange(Directory.GetFiles(dir, SpeechPrefix + "*.wav")
                    .Select(Path.GetFileName)!);
                // Leftover .tmp parts may still be in use while recording, so the default overload
                // leaves them out.
                if (withLeftovers)
                {
                    // Crash leftovers of a FINISHED recording.
                    list.AddRange(Directory.GetFiles(dir, SpeechPrefix + "*.wav.tmp")
                        .Select(Path.GetFileName)!);
                }
            }
            catch
            {
            }
            return list;
        }

        private static DateTime? RetentionDate(string? mode, DateTime? deleteAfter, DateTime nowUtc)
        {
            switch (mode)
            {
                // Delete returns now, so the media counts as expired at once.
                case RetentionDelete: return nowUtc; // media going already; stamp is inert
                case RetentionTenDays:
                    // A recorder-given delete date wins over the default of now plus 10 days.
                    return deleteAfter ?? nowUtc.AddDays(TenDays);
                // Any other or null mode, keepForever included, sets no expiry.
                default:
                    return null;
            }
        }

        private static RecorderMeta? ReadRecorderMeta(string path)
        {
            if (AtomicFile.TryRead(path, out var json) != WorkspaceState.Ok) return null;
            try { return MiniJson.Deserialize<RecorderMeta>(json); }
            catch { return null; }
        }

        /// <summary>Marker events of the timeline in file order; torn/unknown
        /// lines skipped, at most 500 markers. Only marker events are read.</summary>
        private static List<KeyValuePair<double, string>> ReadMarkers(string path)
        {
            var outList = new List<KeyValuePair<double, string>>();
            string[] lines;
            try
            {
                if (!File.Exists(path)) return outList;
                lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
            }
            catch
            {
                return outList;
            }
            foreach (var line in lines)
            {
                // At most 500 markers are read; later lines are ignored.
                if (outList.Count >= MaxBookmarks) break;
                // A cheap text filter before parsing; lines without the word cannot be marker
                // events.
                if (line.IndexOf("marker", StringComparison.Ordinal) < 0) continue;
                TimelineLine? tl;
                try { tl = MiniJson.Deserialize<TimelineLine>(line); }
                catch { continue; }
                if (tl == null || tl.T != "marker") continue;
                // Negative, NaN and infinite positions are dropped; 2500 ms becomes a bookmark at
                // 2.5 s, and a null label becomes empty.
                if (tl.MediaMs is double ms && !double.IsNaN(ms) && !double.IsInfinity(ms) && ms >= 0)
                    outList.Add(new KeyValuePair<double, string>(ms / 1000.0, tl.Label ?? ""));
            }
            return outList;
        }

        private static DateTime? ParseUtc(string? s)
        {
            if (!DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var d)) return null;
            // Years before 2000 or from 9000 on count as unparsed. Local times are converted to
            // UTC, and unspecified ones are taken as UTC without shifting.
            return d.Year < 2000 || d.Year >= 9000 ? null :
                d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : DateTime.SpecifyKind(d, DateTimeKind.Utc);
        }

        /// <summary>Strips control and Format-category characters THEN trims,
        /// caps at 200 chars.</summary>
        private static string CalendarClean(string? s)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var c in s ?? "")
            {
                if (char.IsControl(c)) continue;
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format) continue;
                sb.Append(c);
            }
            // Trimming after stripping also removes spaces that only a stripped character had kept
            // inside the text.
            var t = sb.ToString().Trim();
            // Titles longer than 200 characters are cut to the first 200.
            return t.Length <= 200 ? t : t.Substring(0, 200);
        }
    }
}
