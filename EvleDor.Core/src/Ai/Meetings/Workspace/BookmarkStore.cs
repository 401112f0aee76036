/*
 * Keeps personal bookmarks for one meeting in a bookmarks.json file inside the folder that the
 * meeting store resolves for the meeting id. Each public operation reads the whole file through
 * Read, changes the in-memory list and writes the whole file back through Write, which goes
 * through AtomicFile's temporary-then-replace write. Problems come back as WorkspaceState codes:
 * an invalid id, a missing folder, an unreadable file or JSON that does not deserialize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Meetings.Workspace
{
    /// <summary>
    /// Personal timestamped bookmarks for a recording, kept in their own file beside the
    /// transcript. Every method takes the meeting id and resolves exactly one folder through
    /// the meeting store.
    /// </summary>
    public sealed class BookmarkStore
    {
        /// <summary>Label length cap, applied at write so a pasted paragraph stays a line.</summary>
        public const int MaxLabelLength = 80;

        private readonly MeetingStore _store;

        public BookmarkStore(MeetingStore store) { _store = store; }

        public WorkspaceResult<Bookmark> Add(string meetingId, double sec, string label = null)
        {
            // NaN, infinite and negative seconds are refused before any file is touched; a second
            // past the recording's end is not checked here.
            if (double.IsNaN(sec) || double.IsInfinity(sec) || sec < 0)
                return WorkspaceResult<Bookmark>.Fail(WorkspaceState.InvalidArgument);

            WorkspaceState why;
            // A missing bookmarks.json yields an empty file object, so the first Add creates the
            // file.
            BookmarksFile f = Read(meetingId, out why);
            if (f == null) return WorkspaceResult<Bookmark>.Fail(why);

            var b = new Bookmark
            {
                Id = Guid.NewGuid().ToString("N"),
                Sec = sec,
                Label = Clean(label),
            };
            f.Items.Add(b);
            // If the write fails, the new bookmark is not returned and the file on disk keeps its
            // earlier contents.
            WorkspaceState s = Write(meetingId, f);
            return s == WorkspaceState.Ok
                ? WorkspaceResult<Bookmark>.Success(b)
                : WorkspaceResult<Bookmark>.Fail(s);
        }

        public WorkspaceResult<List<Bookmark>> List(string meetingId)
        {
            WorkspaceState why;
            BookmarksFile f = Read(meetingId, out why);
            // Sorted by second on every call; OrderBy is stable, so bookmarks at the same second
            // keep their file order.
            return f == null
                ? WorkspaceResult<List<Bookmark>>.Fail(why)
                : WorkspaceResult<List<Bookmark>>.Success(
                    f.Items.OrderBy(x => x.Sec).ToList());
        }

        public WorkspaceState Remove(string meetingId, string bookmarkId)
        {
            WorkspaceState why;
            BookmarksFile f = Read(meetingId, out why);
            if (f == null) return why;
            // Every entry with this id is removed; when none matches, NotFound is returned and the
            // file is not rewritten.
            if (f.Items.RemoveAll(x => x.Id == bookmarkId) == 0)
                return WorkspaceState.NotFound;
            return Write(meetingId, f);
        }

        private BookmarksFile Read(string id, out WorkspaceState state)
        {
            state = WorkspaceState.Ok;
            string folder = _store.FolderOf(id);
            if (folder == null) { state = WorkspaceState.InvalidId; return null; }
            if (!Directory.Exists(folder)) { state = WorkspaceState.NotFound; return null; }

            WorkspaceState read = AtomicFile.TryRead(
                Path.Combine(folder, "bookmarks.json"), out string text);
            // Absence means no bookmarks yet rather than an error, while a file that exists but
            // cannot be read passes its IoError on.
            if (read == WorkspaceState.NotFound) return new BookmarksFile();
            if (read != WorkspaceState.Ok) { state = read; return null; }
            try
            {
                var f = MiniJson.Deserialize<BookmarksFile>(text);
                if (f == null) { state = WorkspaceState.Corrupt; return null; }
                // A file whose items list deserializes as null gets an empty list, so Add and
                // Remove can work on it directly.
                f.Items = f.Items ?? new List<Bookmark>();
                return f;
            }
            catch { state = WorkspaceState.Corrupt; return null; }
        }

        private WorkspaceState Write(string id, BookmarksFile f)
        {
            string folder = _store.FolderOf(id);
            if (folder == null) return WorkspaceState.InvalidId;
            return AtomicFile.TryWrite(Path.Combine(folder, "bookmarks.json"), MiniJson.Serialize(f))
                ? WorkspaceState.Ok
                : WorkspaceState.IoError;
        }

        /// <summary>
        /// Labels are plain text: control characters, newlines included, are dropped, and the
        /// result is trimmed and capped.
        /// </summary>
        private static string Clean(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            var sb = new System.Text.StringBuilder();
            // Control characters are dropped, not replaced, so "Intro\r\n  next" becomes "Intro
            // next"; a label of 100 characters keeps its first 80.
            foreach (char c in s)
                if (!char.IsControl(c)) sb.Append(c);
            string t = sb.ToString().Trim();
            return t.Length <= MaxLabelLength ? t : t.Substring(0, MaxLabelLength);
        }
    }
}
