/*
 * Holds the result and record types of the meetings workspace. The generic result pairs a state
 * with an optional value and maps that state to a wire string and a UI key. The plain data classes
 * describe a meeting record, its bookmarks and a purge outcome, and their list properties start
 * empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace EvleDor.Core.Ai.Meetings.Workspace
{
    /// <summary>Wire and UI keys for workspace states and messages.</summary>
    public static class WorkspaceStateKeys
    {
        public const string MediaPurgedKey = "meetings.workspace.media.purged";
        public const string UnassignedKey = "meetings.workspace.project.unassigned";
        public const string AnswerNotFoundKey = "meetings.workspace.answer.not-found";

        /// <summary>
        /// Any state not listed here maps to "unknown", so a new enum member shares the key
        /// "meetings.workspace.state.unknown" until it gets its own case.
        /// </summary>
        public static string Wire(WorkspaceState s) => s switch
        {
            WorkspaceState.Ok => "ok",
            WorkspaceState.InvalidId => "invalid-id",
            WorkspaceState.NotFound => "not-found",
            WorkspaceState.Corrupt => "corrupt",
            WorkspaceState.IoError => "io-error",
            WorkspaceState.AlreadyExists => "already-exists",
            WorkspaceState.InvalidArgument => "invalid-argument",
            _ => "unknown"
        };

        /// <summary>
        /// The UI key is the prefix plus the wire string, so NotFound gives
        /// "meetings.workspace.state.not-found".
        /// </summary>
        public static string UiKey(WorkspaceState s) => "meetings.workspace.state." + Wire(s);
    }

    public sealed class WorkspaceResult<T> where T : class
    {
        public WorkspaceState State { get; set; }
        public T Value { get; set; }
        /// <summary>
        /// Ok looks only at State, so a Success(null) result still reports Ok, and callers must
        /// check Value themselves.
        /// </summary>
        public bool Ok => State == WorkspaceState.Ok;
        public string StateKey => WorkspaceStateKeys.Wire(State);
        public string UiKey => WorkspaceStateKeys.UiKey(State);

        public static WorkspaceResult<T> Success(T v) => new WorkspaceResult<T>
            { State = WorkspaceState.Ok, Value = v };
        /// <summary>
        /// Fail sets no Value, so it stays null for every failing state.
        /// </summary>
        public static WorkspaceResult<T> Fail(WorkspaceState s) => new WorkspaceResult<T> { State = s };
    }

    /// <summary>The whole meeting record, versioned.</summary>
    public sealed class MeetingMeta
    {
        public int Version { get; set; } = 1;
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public DateTime StartUtc { get; set; }
        public double DurationSec { get; set; }
        public string ProjectId { get; set; }
        public List<string> Attendees { get; set; } = new List<string>();
        public List<string> MediaFiles { get; set; } = new List<string>();
        public DateTime? MediaRetentionUtc { get; set; }
        public MediaState MediaState { get; set; }
        public string ConsentSentence { get; set; }

        /// <summary>
        /// A null ProjectId and an empty one both count as unassigned, and because the default is
        /// "", a new record starts unassigned.
        /// </summary>
        public bool IsUnassigned => string.IsNullOrEmpty(ProjectId); // R-016-4
    }

    public sealed class Bookmark
    {
        public string Id { get; set; } = "";
        public double Sec { get; set; }
        public string Label { get; set; } = "";
    }

    public sealed class BookmarksFile
    {
        public int Version { get; set; } = 1;
        public List<Bookmark> Items { get; set; } = new List<Bookmark>();
    }

    /// <summary>Purge outcome (R-016-21): what was purged and what failed.</summary>
    public sealed class PurgeReport
    {
        public List<string> Purged { get; set; } = new List<string>();
        public List<string> Failed { get; set; } = new List<string>();
    }
}
