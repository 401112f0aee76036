using System;
using System.Collections.Generic;
using System.Linq;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Agent
{
    /// <summary>
    /// What the project scan holds for the rest of the chat: what it resolved, so a repeat of the same
    /// question is answered from it with no round trip, and the names of the files it read, so a file the
    /// model invented can be refused before it is shown as real. Held in the panel, dropped with the
    /// conversation and gone on restart.
    /// </summary>
    public sealed class ScanMemory
    {
        public ScanMemory(PathSet seen = null) { Seen = seen ?? new PathSet(); }

        /// <summary>Every file any scan this conversation reported. Deliberately cumulative: a lookup in
        /// one folder must not make a file from another one unknown.</summary>
        public PathSet Seen { get; private set; }
        public IReadOnlyList<LinkInfo> Last { get; private set; }
        public bool ScannedThisConversation { get; private set; }

        public int? BrokenCount
        {
            get
            {
                IReadOnlyList<LinkInfo> last = Last;
                // Null means no scan has been recorded, which is different from a scan that found
                // no broken links (0).
                return last == null ? (int?)null : last.Count(l => string.Equals(l.Status, "broken_hebrew", StringComparison.Ordinal));
            }
        }

        /// <summary>Told of every recorded scan; a listener that throws does not break the recording.</summary>
        public Action<IReadOnlyList<LinkInfo>> Recorded { get; set; }

        public void RecordScan(IReadOnlyList<LinkInfo> links)
        {
            // A null list is stored as empty, so Last is non-null after any recording and
            // BrokenCount then returns a number.
            Last = links ?? new LinkInfo[0];
            ScannedThisConversation = true;
            // Paths are added and never removed, so Seen keeps growing across every scan until
            // Clear.
            foreach (LinkInfo l in Last) Seen.Add(l.Path);
            // A failure in the listener is swallowed. The scan is already recorded by this point
            // and stays recorded.
            try { Recorded?.Invoke(Last); }
            catch (Exception) { }
        }

        /// <summary>Remember files another read step resolved — a re-read, or a document opened to be looked
        /// at — so the model's next citation of one is quotable from the conversation, not refused as one it
        /// never read. The files were read for real; they simply were not by the scan. Deliberately NOT
        /// <see cref="ScannedThisConversation"/>, since the guard on that flag means the project is on
        /// record as a whole — and it is not.</summary>
        public void RecordSeen(IEnumerable<LinkInfo> links)
        {
            foreach (LinkInfo l in links ?? Enumerable.Empty<LinkInfo>()) Seen.Add(l.Path);
        }

        /// <summary>New chat. The evidence went with it: a fresh conversation is fresh evidence.</summary>
        public void Clear(PathSet seen = null)
        {
            // Passing an existing set lets the caller seed the new conversation. Otherwise it
            // starts with no known files.
            Seen = seen ?? new PathSet();
            Last = null;
            ScannedThisConversation = false;
        }
    }
}
