using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Solrivel.Recorder.Protocol;

namespace Solrivel.Recorder.Core
{
    /// <summary>
    /// The recorder's meeting folders: one folder per session id under a root, holding
    /// meeting.json, timeline.jsonl and the media. A `.recording` marker stands in the folder from
    /// the start until the meeting is described at its end; the desktop leaves a folder alone
    /// while it is there. Once the desktop has taken a folder in (its recorder-meta.json copy),
    /// the desktop manages it.
    /// </summary>
    internal static class MeetingStore
    {
        public const string MetaFile = "meeting.json";
        public const string Marker = ".recording";
        public const string TakenInFile = "recorder-meta.json";

        /// <summary>The desktop's meeting id rule: 1 to 100 letters, digits, '_' or '-'.</summary>
        private static readonly Regex IdRx = new Regex(@"^[A-Za-z0-9_\-]{1,100}\z");

        public static bool IsAcceptableId(string id) => id != null && IdRx.IsMatch(id);

        /// <summary>The folder name for an id: an acceptable id as it is, any other character as '_'.</summary>
        public static string SafeId(string id)
        {
            string s = Regex.Replace(id ?? "", @"[^A-Za-z0-9_\-]", "_");
            if (s.Length > 100) s = s.Substring(0, 100);
            return s.Length == 0 ? "_" : s;
        }

        /// <summary>The meeting's folder under the first root that holds it, or null.</summary>
        public static string FindMeeting(string id, List<string> roots)
        {
            if (!IsAcceptableId(id)) return null;
            foreach (string root in roots)
            {
                if (string.IsNullOrWhiteSpace(root)) continue;
                string dir = Path.Combine(root, id);
                if (Directory.Exists(dir)) return dir;
            }
            return null;
        }

        public static bool IsRecording(string dir) => File.Exists(Path.Combine(dir, Marker));

        private static bool IsTakenIn(string dir) => File.Exists(Path.Combine(dir, TakenInFile));

        /// <summary>The marker names the writing process: its pid and start key.</summary>
        public static void WriteMarker(string dir)
        {
            int pid = Process.GetCurrentProcess().Id;
            File.WriteAllText(Path.Combine(dir, Marker),
                pid.ToString(CultureInfo.InvariantCulture) + " " + ProcessInfo.StartKey(pid).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>True while the process that wrote the marker still runs.</summary>
        private static bool MarkerLive(string dir)
        {
            string[] parts;
            try { parts = File.ReadAllText(Path.Combine(dir, Marker)).Split(' '); }
            catch (Exception) { return true; }   // unreadable now: left for the next sweep
            if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int pid)
                || !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out long key)) return false;
            if (key != 0) return ProcessInfo.StartKey(pid) == key;
            return pid == Process.GetCurrentProcess().Id;
        }

        /// <summary>Writes meeting.json whole or not at all (a sibling temporary replaces it).</summary>
        public static void WriteMeta(string dir, Dictionary<string, object> meta)
        {
            string path = Path.Combine(dir, MetaFile);
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(tmp, Json.Write(meta), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            finally
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
            }
        }

        /// <summary>meeting.json, or null when it is missing or unreadable.</summary>
        public static Dictionary<string, object> ReadMeta(string dir)
        {
            try { return Json.ParseObject(File.ReadAllText(Path.Combine(dir, MetaFile), Encoding.UTF8)); }
            catch (Exception) { return null; }
        }

        /// <summary>The media file names in a folder, as the desktop lists a meeting's media.</summary>
        public static IEnumerable<string> MediaFilesIn(string dir)
        {
            var list = new List<string>();
            foreach (string f in new[] { "loopback.opus", "mic.opus", "screen.mp4", "screen.segments.jsonl" })
                if (File.Exists(Path.Combine(dir, f))) list.Add(f);
            list.AddRange(Directory.GetFiles(dir, "screen-*.mp4").Select(Path.GetFileName));
            list.AddRange(Directory.GetFiles(dir, "speech-*.wav").Select(Path.GetFileName));
            return list;
        }

        /// <summary>
        /// Applies a retention choice to a finished meeting. keep10d dates the media's end ten days
        /// on, keepForever drops any date, delete removes the media and, when all of it went, the
        /// folder. A delete that left files behind names them in `failed` and keeps the choice in
        /// meeting.json, so the next sweep tries again.
        /// </summary>
        public static bool ApplyRetention(string dir, string mode, IClock clock, out string err, out List<string> failed)
        {
            err = null;
            failed = new List<string>();
            if (!Retention.IsChoice(mode)) { err = "bad-argument"; return false; }
            if (IsRecording(dir)) { err = "still-recording"; return false; }
            if (IsTakenIn(dir)) { err = "already-taken-in"; return false; }

            var meta = ReadMeta(dir) ?? new Dictionary<string, object>();
            meta["retention"] = mode;
            meta.Remove("deleteAfterUtc");
            if (mode == Retention.TenDays) meta["deleteAfterUtc"] = clock.UtcNow.AddDays(Retention.Days).ToString("o");
            try
            {
                if (mode == Retention.Delete)
                {
                    foreach (string f in MediaFilesIn(dir))
                    {
                        try { File.Delete(Path.Combine(dir, f)); }
                        catch (Exception) { failed.Add(f); }
                    }
                    if (failed.Count == 0)
                    {
                        try { Directory.Delete(dir, true); return true; }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                }
                WriteMeta(dir, meta);
                return true;
            }
            catch (Exception)
            {
                err = "write-failed";
                return false;
            }
        }

        /// <summary>Moves a finished meeting's folder into a project's meetings folder.</summary>
        public static bool MoveToProject(string dir, string projectRoot, string project, out string newDir, out string err)
        {
            newDir = null;
            err = null;
            if (string.IsNullOrWhiteSpace(projectRoot)) { err = "bad-argument"; return false; }
            if (IsRecording(dir)) { err = "still-recording"; return false; }
            if (IsTakenIn(dir)) { err = "already-taken-in"; return false; }
            string target = Path.Combine(projectRoot, Path.GetFileName(dir));
            if (Directory.Exists(target) || File.Exists(target)) { err = "target-exists"; return false; }
            var meta = ReadMeta(dir) ?? new Dictionary<string, object>();
            meta["project"] = string.IsNullOrWhiteSpace(project) ? null : project;
            try
            {
                Directory.CreateDirectory(projectRoot);
                Directory.Move(dir, target);
                WriteMeta(target, meta);
            }
            catch (Exception)
            {
                err = "write-failed";
                return false;
            }
            newDir = target;
            return true;
        }

        /// <summary>
        /// Finishes the folders whose recorder was killed: the marker of a process that no longer
        /// runs. meeting.json gets the end the files tell (their last write), with endReason
        /// "killed", and the marker goes. Returns the meeting ids.
        /// </summary>
        public static List<string> RecoverKilled(List<string> roots)
        {
            var recovered = new List<string>();
            foreach (string dir in MeetingDirs(roots))
            {
                if (!IsRecording(dir) || MarkerLive(dir)) continue;
                try
                {
                    string id = Path.GetFileName(dir);
                    var meta = ReadMeta(dir) ?? new Dictionary<string, object>
                    {
                        ["id"] = id,
                        ["startedUtc"] = Directory.GetCreationTimeUtc(dir).ToString("o"),
                        ["retention"] = "pending",
                    };
                    if (!meta.ContainsKey("endedUtc"))
                    {
                        DateTime last = Directory.GetFiles(dir).Where(f => Path.GetFileName(f) != Marker)
                            .Select(File.GetLastWriteTimeUtc).DefaultIfEmpty(Directory.GetCreationTimeUtc(dir)).Max();
                        meta["endedUtc"] = last.ToString("o");
                        meta["endReason"] = "killed";
                        WriteMeta(dir, meta);
                    }
                    File.Delete(Path.Combine(dir, Marker));
                    recovered.Add(id);
                }
                catch (Exception) { /* left for the next sweep */ }
            }
            return recovered;
        }

        /// <summary>
        /// Carries out the retention of the recorder's finished meetings: a keep10d whose date has
        /// come, and a delete that left files behind. Returns the meeting ids swept.
        /// </summary>
        public static List<string> Sweep(List<string> roots, IClock clock)
        {
            var swept = new List<string>();
            DateTime now = clock.UtcNow;
            foreach (string dir in MeetingDirs(roots))
            {
                if (IsRecording(dir) || IsTakenIn(dir)) continue;
                var meta = ReadMeta(dir);
                if (meta == null || !meta.ContainsKey("startedUtc")) continue;   // not a recording
                string mode = Json.Str(meta, "retention", null);
                bool due = mode == Retention.Delete
                    || mode == Retention.TenDays
                       && DateTime.TryParse(Json.Str(meta, "deleteAfterUtc", null), CultureInfo.InvariantCulture,
                              DateTimeStyles.RoundtripKind, out DateTime after)
                       && after.ToUniversalTime() <= now;
                if (!due) continue;
                if (ApplyRetention(dir, Retention.Delete, clock, out string _, out List<string> failed) && failed.Count == 0)
                    swept.Add(Path.GetFileName(dir));
            }
            return swept;
        }

        /// <summary>The folders directly under each root, each root once.</summary>
        private static IEnumerable<string> MeetingDirs(List<string> roots)
        {
            var dirs = new List<string>();
            foreach (string root in roots.Where(r => !string.IsNullOrWhiteSpace(r)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try { if (Directory.Exists(root)) dirs.AddRange(Directory.GetDirectories(root)); }
                catch (Exception) { }
            }
            return dirs;
        }
    }
}
