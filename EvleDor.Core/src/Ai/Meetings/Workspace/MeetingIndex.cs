using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Meetings.Workspace
{
    /// <summary>One row of the on-disk index — enough to list and to rank.</summary>
    public sealed class IndexEntry
    {
        /// <summary>
        /// Defaults to empty rather than null, so rows read from older index files still sort by Id
        /// without a null check.
        /// </summary>
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        /// <summary>
        /// Rebuilt rows for unreadable meetings take the folder's creation time here.
        /// </summary>
        public DateTime StartUtc { get; set; }
        public string ProjectId { get; set; }
        public double DurationSec { get; set; }
        public MediaState MediaState { get; set; }
        /// <summary>
        /// A meeting that could not be read still holds a directory, so it
        /// is still listed — otherwise it would vanish silently and its
        /// folder (and its attachments) would never be reachable again.
        /// </summary>
        public bool Readable { get; set; } = true;

        /// <summary>True if the meeting belongs to no project yet.</summary>
        public bool IsUnassigned
        {
            get { return string.IsNullOrEmpty(ProjectId); }
        }
    }

    /// <summary>The serialized form of the index file.</summary>
    public sealed class IndexFile
    {
        /// <summary>
        /// Always written as 1. A reader currently accepts any file whose Entries deserialize.
        /// </summary>
        public int Version { get; set; } = 1;
        public List<IndexEntry> Entries { get; set; } = new List<IndexEntry>();
    }

    /// <summary>
    /// What the index answers.
    /// </summary>
    public sealed class MeetingQuery
    {
        /// <summary>null means "every meeting, assigned or not".</summary>
        public string ProjectId { get; set; }

        /// <summary>When set, <see cref="ProjectId"/> is ignored.</summary>
        public bool UnassignedOnly { get; set; }

        /// <summary>
        /// FromUtc is inclusive and ToUtc is exclusive, so adjacent ranges never share a meeting.
        /// </summary>
        public DateTime? FromUtc { get; set; }
        public DateTime? ToUtc { get; set; }
    }

    /// <summary>
    /// The on-disk index that makes a large archive browsable.
    /// </summary>
    /// <remarks>
    /// The index is a JSON file written through <see cref="AtomicFile"/>.
    /// When it is missing or unreadable it is rebuilt from the meeting
    /// folders, which are authoritative.
    /// </remarks>
    public sealed class MeetingIndex
    {
        public const string FileName = "index.json";

        private readonly MeetingStore _store;
        /// <summary>
        /// One gate per index instance guards every read-modify-write of the index file. Two
        /// MeetingIndex objects over the same root do not share it.
        /// </summary>
        private readonly object _gate = new object();

        /// <summary>
        /// True when the last load found the index file missing or unusable
        /// and rebuilt it from the meeting folders.
        /// </summary>
        public bool LastLoadRebuilt { get; private set; }

        internal MeetingIndex(MeetingStore store)
        {
            _store = store;
        }

        private string IndexPath
        {
            get { return Path.Combine(_store.Root, FileName); }
        }

        /// <summary>Read, then rank newest-first with id breaking ties.</summary>
        public List<IndexEntry> Query(MeetingQuery q)
        {
            List<IndexEntry> all;
            // Only loading happens under the lock. Filtering and sorting work on the returned
            // list.
            lock (_gate) { all = LoadOrRebuild(); }

            IEnumerable<IndexEntry> rows = all;
            if (q != null)
            {
                if (q.UnassignedOnly) rows = rows.Where(x => x.IsUnassigned);
                else if (q.ProjectId != null) rows = rows.Where(x => x.ProjectId == q.ProjectId);
                if (q.FromUtc.HasValue) rows = rows.Where(x => x.StartUtc >= q.FromUtc.Value);
                if (q.ToUtc.HasValue) rows = rows.Where(x => x.StartUtc < q.ToUtc.Value);
            }
            // Ordinal comparison of the ids makes ties sort the same on every culture.
            return rows.OrderByDescending(x => x.StartUtc).ThenBy(x => x.Id, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Walk the store's directories and rebuild the index from what is
        /// actually there. Only folders whose names are valid meeting ids are
        /// included; a meeting whose record will not read gets a
        /// <c>Readable = false</c> row rather than vanishing.
        /// </summary>
        public List<IndexEntry> Rebuild()
        {
            lock (_gate) { return RebuildLocked(); }
        }

        /// <summary>Re-read one meeting and put its row back in place.</summary>
        internal void Upsert(MeetingMeta m)
        {
            lock (_gate)
            {
                List<IndexEntry> list = LoadOrRebuild();
                // Removing before adding keeps at most one row per id, even when the file held
                // duplicates.
                list.RemoveAll(x => x.Id == m.Id);
                list.Add(ToEntry(m));
                Write(list);
            }
        }

        internal void Remove(string id)
        {
            lock (_gate)
            {
                List<IndexEntry> list = LoadOrRebuild();
                // The file is rewritten only when a row was actually removed.
                if (list.RemoveAll(x => x.Id == id) > 0) Write(list);
            }
        }

        private static IndexEntry ToEntry(MeetingMeta m)
        {
            return new IndexEntry
            {
                Id = m.Id,
                Title = m.Title ?? "",
                StartUtc = m.StartUtc,
                ProjectId = m.ProjectId,
                DurationSec = m.DurationSec,
                MediaState = m.MediaState
            };
        }

        /// <summary>
        /// This must be called with _gate held. A rebuild here also writes the file.
        /// </summary>
        private List<IndexEntry> LoadOrRebuild()
        {
            LastLoadRebuilt = false;
            string body;
            if (AtomicFile.TryRead(IndexPath, out body) == WorkspaceState.Ok)
            {
                try
                {
                    var f = MiniJson.Deserialize<IndexFile>(body);
                    // A file that parses but has no entry list counts as unusable and is rebuilt.
                    if (f != null && f.Entries != null) return f.Entries;
                }
                catch
                {
                    // Fail-safe: the meeting folders are authoritative; the index is not.
                }
            }
            // A missing, unreadable or corrupt index is rebuilt, so any of them is replaced on
            // disk.
            return RebuildLocked();
        }

        private List<IndexEntry> RebuildLocked()
        {
            LastLoadRebuilt = true;
            var list = new List<IndexEntry>();
            bool complete = false;
            try
            {
                string[] dirs = Directory.GetDirectories(_store.Root);
                foreach (string d in dirs)
                {
                    string name = Path.GetFileName(d);
                    // Folders that are not valid meeting ids, including anything the store did not
                    // create, are never indexed.
                    if (!MeetingStore.IsValidId(name)) continue;
                    // This loads through the store, which does not take _gate, so it cannot
                    // deadlock here.
                    WorkspaceResult<MeetingMeta> m = _store.Load(name);
                    if (m.Ok) list.Add(ToEntry(m.Value));
                    else
                        // Fail-safe: a meeting that will not read is still
                        // listed, so its folder and attachments stay reachable.
                        list.Add(new IndexEntry
                        {
                            Id = name, StartUtc = Directory.GetCreationTimeUtc(d), Readable = false
                        });
                }
                complete = true;
            }
            catch { /* a store we cannot list rebuilds as empty */ }
            // A failed listing writes nothing, so the next load rebuilds again.
            if (complete) Write(list);
            return list;
        }

        private void Write(List<IndexEntry> list)
        {
            // The write result is ignored. A failed write only means the next load rebuilds.
            AtomicFile.TryWrite(IndexPath, MiniJson.Serialize(new IndexFile { Entries = list }));
        }
    }
}
