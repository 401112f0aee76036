using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Meetings.Workspace
{
    /// <summary>
    /// Owns the on-disk meeting workspace: one folder per meeting beneath a
    /// configurable root, each holding its record and its artefacts.
    /// </summary>
    /// <remarks>
    /// <see cref="IsValidId"/> admits only a fixed-alphabet token, and every
    /// resolved path is re-checked to sit inside the root. A rejected name
    /// raises no exception and writes nothing; the caller reads
    /// <see cref="WorkspaceState.InvalidId"/>.
    /// </remarks>
    public sealed class MeetingStore
    {
        public const string MetaFile = "meeting.json";

        public const string TranscriptFileName = "transcript.json";

        public const string SummaryFile = "summary.json";

        public const string BookmarksFileName = "bookmarks.json";

        /// <summary>
        /// A file name a caller may never register as meeting media — each is
        /// an artefact the store itself writes, and registering one would let
        /// a later purge delete it as if it were an attachment.
        /// </summary>
        private static readonly string[] ReservedNames = new string[]
        {
            MetaFile, TranscriptFileName, SummaryFile, BookmarksFileName
        };

        /// <summary>
        /// \z, unlike $, admits no trailing newline. The id is 1 to 100 characters from letters,
        /// digits, underscore and hyphen.
        /// </summary>
        private static readonly Regex IdRx = new Regex(@"^[A-Za-z0-9_\-]{1,100}\z", RegexOptions.Compiled);

        /// <summary>Absolute, canonical path of the store's root.</summary>
        public string Root { get; }

        /// <summary>
        /// The on-disk index used to list and filter meetings without opening
        /// every record.
        /// </summary>
        public MeetingIndex Index { get; }

        public MeetingStore(string root)
        {
            // The root is made absolute once, so every later prefix check compares against the
            // same string.
            Root = Path.GetFullPath(root);
            // If the root cannot be created here, later writes report NotFound or IoError instead
            // of throwing.
            try { Directory.CreateDirectory(Root); } catch { /* creation is lazy */ }
            Index = new MeetingIndex(this);
        }

        /// <summary>
        /// A meeting id is a directory name and nothing more — a fixed
        /// alphabet, never a path.
        /// </summary>
        public static bool IsValidId(string id)
        {
            return id != null && IdRx.IsMatch(id);
        }

        /// <summary>
        /// The folder a meeting id names, or null for an invalid id or one
        /// that resolves outside the root.
        /// </summary>
        public string FolderOf(string id)
        {
            if (!IsValidId(id)) return null;
            string full = Path.GetFullPath(Path.Combine(Root, id));
            // The trailing separator stops a sibling such as "root2" from passing as being inside
            // "root".
            if (!full.StartsWith(Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                return null;
            return full;
        }

        /// <summary>
        /// True for a single plain file name: no separator, no traversal, no
        /// absolute path, and not one of the names the store itself writes
        /// beside a meeting's media.
        /// </summary>
        private static bool IsSafeMediaName(string n)
        {
            return !string.IsNullOrWhiteSpace(n)
                && n == Path.GetFileName(n)
                && n.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && n == n.Trim()
                && !n.EndsWith(".") && !n.EndsWith(" ")
                // A leading dot names a hidden file.
                && !n.StartsWith(".")
                // A reserved name, also with trailing dots or spaces.
                && !ReservedNames.Contains(n.TrimEnd('.', ' '), StringComparer.OrdinalIgnoreCase)
                // A temp twin a caller could register and later purge.
                && !n.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A meeting's media file, resolved and confined to its own folder,
        /// or null for an invalid meeting id or an unsafe name.
        /// </summary>
        public string MediaPath(string id, string fileName)
        {
            string dir = FolderOf(id);
            return dir != null && IsSafeMediaName(fileName) ? Path.Combine(dir, fileName) : null;
        }

        /// <summary>
        /// Create a meeting's directory and write its record. A directory
        /// that already exists is refused as
        /// <see cref="WorkspaceState.AlreadyExists"/>.
        /// </summary>
        public WorkspaceResult<MeetingMeta> Create(MeetingMeta meta)
        {
            // A null meta yields a null id, which FolderOf rejects as InvalidId rather than
            // throwing.
            string dir = FolderOf(meta?.Id);
            if (dir == null) return WorkspaceResult<MeetingMeta>.Fail(WorkspaceState.InvalidId);
            try
            {
                // An existing folder is never reused, even when it holds no record.
                if (Directory.Exists(dir)) return WorkspaceResult<MeetingMeta>.Fail(WorkspaceState.AlreadyExists);
                Directory.CreateDirectory(dir);
            }
            catch { return WorkspaceResult<MeetingMeta>.Fail(WorkspaceState.IoError); }
            // StartUtc is stored as UTC; a Local time is converted.
            if (meta.StartUtc.Kind == DateTimeKind.Local) meta.StartUtc = meta.StartUtc.ToUniversalTime();
            return SaveMeta(meta);
        }

        /// <summary>Add a media file to a meeting's record exactly once.</summary>
        public WorkspaceResult<MeetingMeta> RegisterMedia(string id, string fileName)
        {
            string path = MediaPath(id, fileName);
            if (path == null) return WorkspaceResult<MeetingMeta>.Fail(WorkspaceState.InvalidArgument);
            if (!File.Exists(path)) return WorkspaceResult<MeetingMeta>.Fail(WorkspaceState.NotFound);
            WorkspaceResult<MeetingMeta> m = Load(id);
            if (!m.Ok) return m;
            // Re-registering the same name leaves one entry. The comparison is case-sensitive, so
            // differently cased names are separate entries.
            if (!m.Value.MediaFiles.Contains(fileName)) m.Value.MediaFiles.Add(fileName);
            // Registering sets the state to Present even after an earlier purge.
            m.Value.MediaState = MediaState.Present;
            return SaveMeta(m.Value);
        }

        /// <summary>Write a meeting's record (overwrites) and update the index.</summary>
        public WorkspaceResult<MeetingMeta> SaveMeta(MeetingMeta meta)
        {
            string dir = FolderOf(meta?.Id);
            if (dir == null) return WorkspaceResult<MeetingMeta>.Fail(WorkspaceState.InvalidId);
            if (!Directory.Exists(dir)) return WorkspaceResult<MeetingMeta>.Fail(WorkspaceState.NotFound);
            // The record is written before the index. If the write fails, the index is left as it
            // was.
            if (!AtomicFile.TryWrite(Path.Combine(dir, MetaFile), MiniJson.Serialize(meta)))
                return WorkspaceResult<MeetingMeta>.Fail(WorkspaceState.IoError);
            Index.Upsert(meta);
            return WorkspaceResult<MeetingMeta>.Success(meta);
        }

        /// <summary>Read a meeting's record. Never throws.</summary>
        public WorkspaceResult<MeetingMeta> Load(string id)
        {
            string dir = FolderOf(id);
            if (dir == null) return WorkspaceResult<MeetingMeta>.Fail(WorkspaceState.InvalidId);
            WorkspaceState r = AtomicFile.TryRead(Path.Combine(dir, MetaFile), out string body);
            if (r != WorkspaceState.Ok) return WorkspaceResult<MeetingMeta>.Fail(r);
            try
            {
                var m = MiniJson.Deserialize<MeetingMeta>(body);
                // A file whose recorded id disagrees with the directory it
                // sits in is not this meeting's record, whatever it says.
                if (m == null || m.Id != id) return WorkspaceResult<MeetingMeta>.Fail(WorkspaceState.Corrupt);
                // After a successful load these lists are never null.
                m.Attendees = m.Attendees ?? new List<string>();
                m.MediaFiles = m.MediaFiles ?? new List<string>();
                return WorkspaceResult<MeetingMeta>.Success(m);
            }
            catch { return WorkspaceResult<MeetingMeta>.Fail(WorkspaceState.Corrupt); }
        }

        /// <summary>
        /// List meetings from the index, newest first, without touching every
        /// meeting's record.
        /// </summary>
        public List<IndexEntry> List(MeetingQuery q = null)
        {
            return Index.Query(q);
        }

        /// <summary>
        /// Assign a meeting to a project, or clear the assignment with a
        /// blank project id.
        /// </summary>
        public WorkspaceResult<MeetingMeta> AssignProject(string id, string projectId)
        {
            WorkspaceResult<MeetingMeta> m = Load(id);
            if (!m.Ok) return m;
            // The project id is trimmed, and whitespace-only clears it to null so IsUnassigned
            // holds.
            m.Value.ProjectId = string.IsNullOrWhiteSpace(projectId) ? null : projectId.Trim();
            return SaveMeta(m.Value);
        }

        /// <summary>
        /// Delete a meeting and everything in its folder. The index row is
        /// dropped only once the folder has been deleted.
        /// </summary>
        public WorkspaceState Delete(string id)
        {
            string dir = FolderOf(id);
            if (dir == null) return WorkspaceState.InvalidId;
            if (!Directory.Exists(dir)) return WorkspaceState.NotFound;
            // If a recursive delete fails partway, the index row stays, so what remains is still
            // listed.
            try { Directory.Delete(dir, true); }
            catch { return WorkspaceState.IoError; }
            Index.Remove(id);
            return WorkspaceState.Ok;
        }

        /// <summary>
        /// Enforce retention: scrub the media of every meeting whose media
        /// retention date has passed, keep its transcript and its record.
        /// </summary>
        /// <remarks>
        /// A meeting with no retention date is kept. A meeting whose media
        /// cannot all be deleted, or whose record cannot be saved afterwards,
        /// is reported as failed and retried by the next sweep.
        /// </remarks>
        public PurgeReport PurgeExpiredMedia(DateTime nowUtc)
        {
            var r = new PurgeReport();
            // Retention is driven by the index, so a meeting missing from it is not swept.
            foreach (IndexEntry e in Index.Query(null))
            {
                // A meeting whose record cannot be read is skipped, not swept.
                WorkspaceResult<MeetingMeta> loaded = Load(e.Id);
                if (!loaded.Ok) continue;
                MeetingMeta m = loaded.Value;
                // Fail-safe default: no retention date ⇒ keep.
                if (!m.MediaRetentionUtc.HasValue) continue;
                // The retention date is inclusive: media is purged once nowUtc reaches it.
                if (m.MediaRetentionUtc.Value > nowUtc) continue;
                string dir = FolderOf(m.Id);
                var onDisk = dir == null
                    ? new List<string>() : RecorderIngest.MediaIn(dir, true);
                // Already purged with nothing left on disk means there is nothing to do, and no
                // record is rewritten.
                if (m.MediaState != MediaState.Present && onDisk.Count == 0) continue;

                bool clean = true;
                foreach (string f in m.MediaFiles)
                {
                    string p = MediaPath(m.Id, f);
                    // Unsafe manifest names are skipped rather than resolved outside the folder.
                    if (p == null) continue;
                    try { if (File.Exists(p)) File.Delete(p); } catch { clean = false; }
                }
                // The part files are not all in the manifest, so the folder
                // is scanned too.
                foreach (string f in onDisk)
                {
                    try
                    {
                        string p = Path.Combine(dir, f);
                        if (File.Exists(p)) File.Delete(p);
                    }
                    catch { clean = false; }
                }
                // A media file that refuses to delete is not a scrubbed
                // meeting: the manifest keeps naming it and the next sweep
                // retries.
                if (!clean) { r.Failed.Add(m.Id); continue; }

                // The manifest is cleared only after every delete succeeded.
                m.MediaFiles = new List<string>();
                m.MediaState = MediaState.Purged;
                if (SaveMeta(m).Ok) r.Purged.Add(m.Id);
                else r.Failed.Add(m.Id);
            }
            return r;
        }

        // ---------------------------------------------------- transcript store

        /// <summary>Persist a meeting's transcript record.</summary>
        public WorkspaceState SaveTranscript(string id, Transcript t)
        {
            string dir = FolderOf(id);
            if (dir == null) return WorkspaceState.InvalidId;
            if (!Directory.Exists(dir)) return WorkspaceState.NotFound;
            // This writes the transcript file only. The record and index are not touched.
            return AtomicFile.TryWrite(Path.Combine(dir, TranscriptFileName), TranscriptFile.ToJson(t))
                ? WorkspaceState.Ok : WorkspaceState.IoError;
        }

        /// <summary>Read a meeting's transcript record.</summary>
        public WorkspaceResult<Transcript> LoadTranscript(string id)
        {
            string dir = FolderOf(id);
            if (dir == null) return WorkspaceResult<Transcript>.Fail(WorkspaceState.InvalidId);
            WorkspaceState r = AtomicFile.TryRead(Path.Combine(dir, TranscriptFileName), out string body);
            if (r != WorkspaceState.Ok) return WorkspaceResult<Transcript>.Fail(r);
            try
            {
                TranscriptFile.Body b = TranscriptFile.FromJson(body);
                if (b == null || b.Header == null)
                    return WorkspaceResult<Transcript>.Fail(WorkspaceState.Corrupt);
                // State starts as Ok and stays Ok when the stored state key matches no known
                // state.
                var t = new Transcript
                {
                    EngineName = b.Header.EngineName ?? "",
                    IsDraft = b.Header.Draft,
                    WerClass = b.Header.WerClass ?? "unmeasured",
                    HasTimestamps = b.Header.HasTimestamps,
                    DurationSec = b.Header.DurationSec,
                    IsImported = b.Header.Imported,
                    ImportFormat = b.Header.SourceFormat ?? "",
                    Segments = (b.Segments ?? new List<TranscriptSegment>()).Where(x => x != null).ToList(),
                    State = TranscriptState.Ok
                };
                // The wire states are mapped through the one state table
                // rather than parsed as enum names.
                foreach (TranscriptState s in Enum.GetValues(typeof(TranscriptState)))
                    if (TranscriptStateKeys.Wire(s) == b.Header.State) t.State = s;
                // An unknown or missing engine kind leaves the default value.
                if (Enum.TryParse<EngineKind>(b.Header.EngineKind, out EngineKind k)) t.EngineKind = k;
                return WorkspaceResult<Transcript>.Success(t);
            }
            catch { return WorkspaceResult<Transcript>.Fail(WorkspaceState.Corrupt); }
        }

        /// <summary>Persist a meeting's minute.</summary>
        public WorkspaceState SaveSummary(string id, MeetingSummary s)
        {
            string dir = FolderOf(id);
            if (dir == null) return WorkspaceState.InvalidId;
            if (!Directory.Exists(dir)) return WorkspaceState.NotFound;
            return AtomicFile.TryWrite(Path.Combine(dir, SummaryFile), MiniJson.Serialize(s))
                ? WorkspaceState.Ok : WorkspaceState.IoError;
        }

        /// <summary>Read a meeting's minute.</summary>
        public WorkspaceResult<MeetingSummary> LoadSummary(string id)
        {
            string dir = FolderOf(id);
            if (dir == null) return WorkspaceResult<MeetingSummary>.Fail(WorkspaceState.InvalidId);
            WorkspaceState r = AtomicFile.TryRead(Path.Combine(dir, SummaryFile), out string body);
            if (r != WorkspaceState.Ok) return WorkspaceResult<MeetingSummary>.Fail(r);
            try
            {
                var s = MiniJson.Deserialize<MeetingSummary>(body);
                // A body that deserializes to null counts as corrupt, not as an empty summary.
                return s != null
                    ? WorkspaceResult<MeetingSummary>.Success(s)
                    : WorkspaceResult<MeetingSummary>.Fail(WorkspaceState.Corrupt);
            }
            catch { return WorkspaceResult<MeetingSummary>.Fail(WorkspaceState.Corrupt); }
        }
    }
}
