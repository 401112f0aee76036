using System.Collections.Generic;

namespace EvleDor.Core.Ai.MeetingsShell;

/// <summary>What a kept recording becomes: keep 10 days / keep a year / delete.</summary>
public static class RetentionChoices
{
    /// <summary>Kept for ten days, then forgotten.</summary>
    public const string TenDays = "keep10d";

    /// <summary>Kept for a year, then forgotten.</summary>
    public const string Year = "keep1y";

    /// <summary>Deleted now.</summary>
    public const string Delete = "delete";

    /// <summary>What a year is, in days.</summary>
    public const int YearDays = 365;

    /// <summary>
    /// The match is exact and case-sensitive, so "Delete" or " keep10d" is not a choice, and null
    /// is never one.
    /// </summary>
    public static bool IsChoice(string v)
    {
        return string.Equals(v, TenDays, System.StringComparison.Ordinal)
            || string.Equals(v, Year, System.StringComparison.Ordinal)
            || string.Equals(v, Delete, System.StringComparison.Ordinal);
    }
}

/// <summary>An event read off the recorder's stdout.</summary>
public sealed class RecorderEventDto
{
    public string Evt { get; set; } = "";

    public string Session { get; set; } = "";

    public string Code { get; set; } = "";

    public bool Granted { get; set; }

    public string Name { get; set; } = "";

    public string Meeting { get; set; } = "";

    public string Reason { get; set; } = "";

    /// <summary>
    /// This is the only nullable text here; an absent value stays null rather than becoming "".
    /// </summary>
    public string? StringKey { get; set; }

    public double Mic { get; set; }
}

/// <summary>Which speech engine the shell may build right now — the cloud
/// when configured, otherwise the local model when it is installed.</summary>
public sealed class SpeechEngineChoice
{
    public Meetings.ITranscriptionEngine? Engine { get; set; }

    /// <summary>Whether the engine is a cloud one.</summary>
    public bool Cloud { get; set; }

    /// <summary>
    /// Null means no chunk limit was given; the local path leaves it null when the catalogue's
    /// limit is zero or less.
    /// </summary>
    public double? MaxChunkSec { get; set; }
}

/// <summary>The summarising engine — the engine setup's own provider and deployment.</summary>
public sealed class SummaryEngineChoice
{
    public Providers.IInferenceProvider? Provider { get; set; }

    public string Label { get; set; } = "";
}

/// <summary>What the meeting room is given by its host.</summary>
public sealed class ShellOptions
{
    /// <summary>The recorder's pid.</summary>
    public int RecordPid { get; set; }

    /// <summary>Whether the microphone is available to be chosen at all.</summary>
    public bool Mic { get; set; } = true;

    /// <summary>A fresh meeting id.</summary>
    public System.Func<string>? NewId { get; set; }

    /// <summary>The converter that opens audio and video.</summary>
    public IMediaConverter? Converter { get; set; }

    /// <summary>Asks which file to import; empty when nothing was picked.</summary>
    public System.Func<string>? PickMedia { get; set; }

    /// <summary>The projects that can take a meeting.</summary>
    public System.Func<IReadOnlyList<ProjectChoice>>? Projects { get; set; }

    /// <summary>The project the next recording belongs to — a project's id, or "" for none.</summary>
    public System.Func<string>? SelectedProject { get; set; }

    /// <summary>Remembers the last-used project for the page's initial selection.</summary>
    public System.Action<string>? SelectProject { get; set; }

    /// <summary>Opens the folder picker for a project's folder.</summary>
    public System.Func<string>? PickProjectFolder { get; set; }

    /// <summary>Opens a project: true once it was opened, false when there was nothing to open.</summary>
    public System.Func<string, bool>? OpenProject { get; set; }
}

/// <summary>One project the meeting room can deliver to, as the page lists it.</summary>
public sealed class ProjectChoice
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>Its folder — empty where the project has none.</summary>
    public string Folder { get; set; } = "";
}

/// <summary>One consultant's files in a project listing.</summary>
public sealed class ScanCountView
{
    public string Name { get; set; } = "";

    public int Count { get; set; }
}

/// <summary>One file a project scan found.</summary>
public sealed class ScanFileView
{
    public string Name { get; set; } = "";

    public string Folder { get; set; } = "";

    public string Date { get; set; } = "";

    public string Versions { get; set; } = "";
}

/// <summary>One project's scan.</summary>
public sealed class ProjectScanView
{
    public string Project { get; set; } = "";

    /// <summary>Whether the folder is there.</summary>
    public bool Reachable { get; set; }

    public string Status { get; set; } = "";

    public List<ScanCountView> Consultants { get; set; } = new();

    public List<ScanCountView> Types { get; set; } = new();

    public List<ScanFileView> Current { get; set; } = new();

    public List<ScanFileView> Newest { get; set; } = new();

    public bool Reading { get; set; }

    public bool Searchable { get; set; }
}

/// <summary>What the recording screen shows — replaced wholesale on every change.</summary>
public sealed class RecordView
{
    /// <summary>idle / loading / recording / stopping / importing — the page's mode.</summary>
    public string Phase { get; set; } = "idle";

    public string Session { get; set; } = "";

    public string Title { get; set; } = "";

    /// <summary>An import's percent, -1 when not importing or not measurable.</summary>
    public int Percent { get; set; } = -1;

    public double ElapsedSec { get; set; }

    public string Reminder { get; set; } = "";

    public string Sentence { get; set; } = "";

    public string Source { get; set; } = "";

    public string Notice { get; set; } = "";

    public string Error { get; set; } = "";

    /// <summary>
    /// Each replacement of the whole view gets a new sequence number, so a reader can tell a newer
    /// view from an older one.
    /// </summary>
    public long Seq { get; set; }

    public bool Stopped { get; set; }

    public string OpenMeeting { get; set; } = "";

    public bool Import { get; set; }
}

/// <summary>One row on the meetings list. Plain strings: the page formats nothing.</summary>
public sealed class MeetingRow
{
    public string Id { get; set; } = "";

    public string Title { get; set; } = "";

    public string Date { get; set; } = "";

    public string Time { get; set; } = "";

    public string Duration { get; set; } = "";

    /// <summary>
    /// New rows start as "ready". StatusText carries the words that are shown, so the page never
    /// maps this code itself.
    /// </summary>
    public string Status { get; set; } = "ready";

    /// <summary>The words under the title, ready to show.</summary>
    public string StatusText { get; set; } = "";
}

/// <summary>A task from a meeting, carrying where it came from.</summary>
public sealed class TaskRow
{
    public string MeetingId { get; set; } = "";

    public string MeetingTitle { get; set; } = "";

    public string Text { get; set; } = "";

    public string Owner { get; set; } = "";

    public string Due { get; set; } = "";
}

/// <summary>What the home page shows — replaced wholesale on every change.</summary>
public sealed class HomeView
{
    /// <summary>Whether speech is set up at all.</summary>
    public bool SpeechReady { get; set; }

    /// <summary>The project the start control would record into.</summary>
    public string Project { get; set; } = "";

    public bool CanAddProject { get; set; }

    public List<MeetingRow> Recent { get; set; } = new();

    public List<TaskRow> Tasks { get; set; } = new();

    /// <summary>The projects that can take a meeting.</summary>
    public List<ProjectChoice> Projects { get; set; } = new();
}

/// <summary>One improvement for a spot in the transcript.</summary>
public sealed class SuggestionView
{
    public int Id { get; set; }

    public string Original { get; set; } = "";

    public string Proposed { get; set; } = "";

    public bool Caution { get; set; }

    /// <summary>pending / accepted / declined — the page decides nothing.</summary>
    public string State { get; set; } = "pending";
}

/// <summary>One heard line for the meeting page.</summary>
public sealed class TranscriptLineView
{
    public int Index { get; set; }

    public string Speaker { get; set; } = "";

    public string Time { get; set; } = "";

    public string Text { get; set; } = "";

    public List<SuggestionView> Suggestions { get; set; } = new();
}

/// <summary>One point of the summary, with its time links.</summary>
public sealed class SummaryLineView
{
    public string Text { get; set; } = "";

    public string Owner { get; set; } = "";

    public string Due { get; set; } = "";

    public List<string> Times { get; set; } = new();
}

/// <summary>What the meeting page shows of its summary.</summary>
public sealed class SummaryView
{
    public bool Has { get; set; }

    /// <summary>Why there is no summary.</summary>
    public string Note { get; set; } = "";

    public string TopLine { get; set; } = "";

    public List<SummaryLineView> Decisions { get; set; } = new();

    public List<SummaryLineView> Tasks { get; set; } = new();

    public List<SummaryLineView> Points { get; set; } = new();

    public string Dropped { get; set; } = "";

    public string Unchecked { get; set; } = "";

    public string Provenance { get; set; } = "";

    public string Check { get; set; } = "";
}

/// <summary>The words this meeting seems to carry apart from the glossary.</summary>
public sealed class TermsView
{
    public bool Has { get; set; }

    public int Pending { get; set; }

    public int Accepted { get; set; }

    /// <summary>
    /// This is kept apart from Pending, so the page can offer accept-all for a count that may
    /// differ from what is pending.
    /// </summary>
    public int AcceptAllCount { get; set; }

    public string Count { get; set; } = "";
}

/// <summary>One saved meeting, fully shaped for the meeting page.</summary>
public sealed class MeetingView
{
    public bool Found { get; set; }

    public bool CanRetry { get; set; }

    public string Id { get; set; } = "";

    public string Title { get; set; } = "";

    public string Date { get; set; } = "";

    public string Time { get; set; } = "";

    public string Duration { get; set; } = "";

    public string Status { get; set; } = "ready";

    public string StatusText { get; set; } = "";

    public bool Draft { get; set; }

    public string Part { get; set; } = "";

    /// <summary>
    /// Like the record view's percent, -1 means there is nothing to measure.
    /// </summary>
    public int Percent { get; set; } = -1;

    public string Note { get; set; } = "";

    public string RetryLabel { get; set; } = "";

    /// <summary>At least one spoken line is present.</summary>
    public bool HasTranscript { get; set; }

    public List<TranscriptLineView> Lines { get; set; } = new();

    public SummaryView Summary { get; set; } = new();

    public TermsView Terms { get; set; } = new();
}

/// <summary>One provider the speech screen offers.</summary>
public sealed class ProviderOption
{
    public string Id { get; set; } = "";

    public string Label { get; set; } = "";
}

/// <summary>What the meeting engines screen shows. The key itself never leaves
/// the machine — the page only learns whether one is set.</summary>
public sealed class SettingsView
{
    public string Provider { get; set; } = "";

    public string Endpoint { get; set; } = "";

    public string Language { get; set; } = "";

    public string Model { get; set; } = "";

    public string ApiVersion { get; set; } = "";

    /// <summary>
    /// Only this flag reaches the page; the key's value has no field on this view.
    /// </summary>
    public bool HasKey { get; set; }

    /// <summary>The assistant's own engine, when it has one — its name, no key.</summary>
    public string WizardName { get; set; } = "";

    /// <summary>The local model's credit line.</summary>
    public string LocalCredit { get; set; } = "";

    public List<ProviderOption> Providers { get; set; } = new();

    /// <summary>The correct spellings the summarising part uses beside what is heard, one per line.</summary>
    public string Glossary { get; set; } = "";

    /// <summary>An answer for the page — never a raw exception, never secret material.</summary>
    public string Message { get; set; } = "";
}
