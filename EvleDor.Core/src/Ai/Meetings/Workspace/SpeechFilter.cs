using System;
using System.Collections.Generic;
using System.Linq;

namespace EvleDor.Core.Ai.Meetings.Workspace
{
    /// <summary>One [ss:ff] reference, before and after verification.</summary>
    public sealed class AnchorVerdict
    {
        /// <summary>The reference as the model wrote it, e.g. "[00:12]".</summary>
        public string Raw { get; set; } = "";

        /// <summary>The reference in seconds.</summary>
        public double Seconds { get; set; }

        /// <summary>Whether the quoted moment is one the transcript contains.</summary>
        public bool Verified { get; set; }

        public AnchorReason Reason { get; set; }

        /// <summary>Index of the segment the moment now points at.</summary>
        public int SegmentIndex { get; set; } = -1;

        /// <summary>
        /// Set when the verified moment points at a different segment than the one quoted.
        /// </summary>
        public bool Moved { get; set; }
    }

    /// <summary>A cleaned answer line with its anchors already fixed up.</summary>
    public sealed class VerifiedLine
    {
        /// <summary>The raw model line this was cut from.</summary>
        public string Line { get; set; } = "";

        /// <summary>The line with each anchor's verdict applied, quotes rewritten.</summary>
        public string Text { get; set; } = "";

        public List<AnchorVerdict> Anchors { get; set; } = new List<AnchorVerdict>();
        public List<AnchorVerdict> VerifiedAnchors
        {
            // A new list is built on every read; changes to it do not affect Anchors.
            get { return Anchors.Where(a => a.Verified).ToList(); }
        }

        /// <summary>The line as shown to the user.</summary>
        public string CleanLine { get; set; } = "";
    }

    public sealed class FilterResult
    {
        public List<VerifiedLine> Kept { get; set; } = new List<VerifiedLine>();
        public List<VerifiedLine> Dropped { get; set; } = new List<VerifiedLine>();
    }

    /// <summary>The whole answer, reduced to one outcome.</summary>
    public sealed class AnswerVerdict
    {
        public AnswerOutcome Outcome { get; set; }
        public string NotFoundKey
        {
            // The key exists only for a NotFound outcome; every other outcome gives null.
            get { return Outcome == AnswerOutcome.NotFound ? "meetings.workspace.answer.not-found" : null; }
        }

        /// <summary>The anchors worth citing. Empty when nothing verified.</summary>
        public List<AnchorVerdict> Anchors { get; set; } = new List<AnchorVerdict>();

        /// <summary>Every anchor that was found, verified or not.</summary>
        public List<AnchorVerdict> All { get; set; } = new List<AnchorVerdict>();
    }
}
