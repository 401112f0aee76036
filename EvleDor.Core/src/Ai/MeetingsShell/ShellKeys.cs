/*
 * Collects the string keys the shell screen looks up for display text: keys under its own
 * solrivel.shell. prefix for status, import, agent, meeting, settings, error and project-scan
 * messages, keys borrowed from the recorder's solrivel.recorder. catalog, and document keys under
 * meetings. that carry no solrivel prefix. Everything is a constant or a fixed read-only list, so
 * nothing here changes at run time and no call order matters. No string appears twice across the
 * constants and PageKeysFromRecorder, so a test reading them together sees each key once.
 */
using System.Collections.Generic;

namespace EvleDor.Core.Ai.MeetingsShell
{
    /// <summary>
    /// Every key the shell screen renders, in one place a test can read whole.
    /// A key that the catalog does not contain is drawn as the key itself.
    /// </summary>
    public static class ShellKeys
    {
        /// <summary>Prefix of the shell's own keys.</summary>
        public const string Prefix = "solrivel.shell.";

        /// <summary>
        /// Each constant from here through ProjectVersions begins with Prefix; the values are
        /// written out in full rather than built from Prefix, so a test can check that by plain
        /// string comparison.
        /// </summary>
        public const string ConsentSource    = "solrivel.shell.consent.source";
        public const string StatusExport     = "solrivel.shell.status.export";
        public const string StatusTranscribe = "solrivel.shell.status.transcribe";
        public const string StatusImport     = "solrivel.shell.status.import";

        public const string ImportFailed      = "solrivel.shell.import.failed";
        public const string ImportUnsupported = "solrivel.shell.import.unsupported";
        public const string ImportUnavailable = "solrivel.shell.import.unavailable";

        public const string AgentNeedsModel   = "solrivel.shell.agent.needsModel";
        public const string AgentCloudConsent = "solrivel.shell.agent.cloudConsent";
        public const string AgentLocalConsent = "solrivel.shell.agent.localConsent";
        public const string ImportCloudTitle  = "solrivel.shell.import.cloud.title";
        public const string ImportCloudBody   = "solrivel.shell.import.cloud.body";
        /// <summary>
        /// SettingsErrorNewKey shares the settings.error. stem with the four keys from
        /// SettingsErrorEndpoint onward, though it is declared among the agent keys.
        /// </summary>
        public const string SettingsErrorNewKey = "solrivel.shell.settings.error.newKey";
        public const string AgentBusy         = "solrivel.shell.agent.busy";
        public const string AgentLaunchFailed = "solrivel.shell.agent.launchFailed";

        /// <summary>
        /// These join StatusExport, StatusTranscribe and StatusImport above; all eight share the
        /// status. stem.
        /// </summary>
        public const string StatusSummary = "solrivel.shell.status.summary";
        public const string StatusApply = "solrivel.shell.status.apply";
        public const string StatusReady = "solrivel.shell.status.ready";
        public const string StatusWaiting = "solrivel.shell.status.waiting";
        public const string StatusFailed = "solrivel.shell.status.failed";

        /// <summary>
        /// MeetingWaiting and StatusWaiting are distinct keys, one under meeting. and one under
        /// status., so each can carry its own text.
        /// </summary>
        public const string RecMarked = "solrivel.shell.rec.marked";
        public const string MeetingPart = "solrivel.shell.meeting.part";
        public const string MeetingWaiting = "solrivel.shell.meeting.waiting";
        public const string MeetingTranscribe = "solrivel.shell.meeting.transcribe";
        public const string MeetingRetry = "solrivel.shell.meeting.retry";
        /// <summary>
        /// The two summary keys nest under meeting.summary., one level deeper than the other
        /// meeting keys.
        /// </summary>
        public const string SummaryNoEngine = "solrivel.shell.meeting.summary.noEngine";
        public const string SummaryNone = "solrivel.shell.meeting.summary.none";
        public const string KeptForRetry = "solrivel.shell.meeting.keptForRetry";
        public const string NotFound = "solrivel.shell.meeting.notFound";

        public const string TermsCount = "solrivel.shell.terms.count";

        public const string NeedsSpeechBody = "solrivel.shell.needsSpeech.body";

        public const string ModelBody = "solrivel.shell.model.body";
        public const string ModelProgress = "solrivel.shell.model.progress";
        public const string ModelError = "solrivel.shell.model.error";

        public const string ProviderNone = "solrivel.shell.settings.provider.none";
        public const string SettingsSaved = "solrivel.shell.settings.saved";
        public const string SettingsErrorEndpoint = "solrivel.shell.settings.error.endpoint";
        public const string SettingsErrorKey = "solrivel.shell.settings.error.key";
        public const string SettingsErrorSave = "solrivel.shell.settings.error.save";
        public const string SettingsErrorWizard = "solrivel.shell.settings.error.wizard";

        // The recorder names failures by code; the shell shows them through these keys.
        public const string RecorderMissing = "solrivel.shell.error.recorder-missing";
        /// <summary>
        /// These share the "solrivel.shell.error." stem; a code without its own constant is expected
        /// to fall back to ErrorUnknown.
        /// </summary>
        public const string RecorderExited = "solrivel.shell.error.recorder-exited";
        public const string ErrorUnknown = "solrivel.shell.error.unknown";

        public const string ProjectAddTooBroad = "solrivel.shell.project.add.tooBroad";
        public const string ProjectAddFailed = "solrivel.shell.project.add.failed";
        public const string ProjectUnreachable = "solrivel.shell.project.scan.unreachable";
        public const string ProjectFilesNone = "solrivel.shell.project.scan.files.none";
        /// <summary>
        /// Scan counts come as None, One and Many strings for files, and as One and Many for read,
        /// reading and unread; nothing here chooses between them, so the caller must pick the form
        /// by count.
        /// </summary>
        public const string ProjectFilesOne = "solrivel.shell.project.scan.files.one";
        public const string ProjectFilesMany = "solrivel.shell.project.scan.files.many";
        public const string ProjectReadOne = "solrivel.shell.project.scan.read.one";
        public const string ProjectReadMany = "solrivel.shell.project.scan.read.many";
        public const string ProjectReadingOne = "solrivel.shell.project.scan.reading.one";
        public const string ProjectReadingMany = "solrivel.shell.project.scan.reading.many";
        public const string ProjectUnreadOne = "solrivel.shell.project.scan.unread.one";
        public const string ProjectUnreadMany = "solrivel.shell.project.scan.unread.many";
        public const string ProjectVersions = "solrivel.shell.project.scan.versions";

        // Keys that come from the recorder's catalog and that the shell shows as well.
        public const string ConsentReminder = "solrivel.recorder.consent.reminder";
        /// <summary>
        /// The local consent sentence is the unsuffixed key and the cloud one adds -cloud, so a
        /// caller choosing by mode maps local to the plain name.
        /// </summary>
        public const string ConsentSentenceLocal = "solrivel.recorder.consent.sentence";
        public const string ConsentSentenceCloud = "solrivel.recorder.consent.sentence-cloud";
        public const string ConsentRequired = "solrivel.recorder.consent.required";
        public const string AlreadyRecording = "solrivel.recorder.error.already-recording";

        /// <summary>
        /// AlreadyRecording is the only constant starting with this prefix, which differs from the
        /// solrivel.shell.error. stem of RecorderMissing, RecorderExited and ErrorUnknown, so a
        /// recorder error key and a shell error key for the same code are different strings.
        /// </summary>
        public const string RecorderErrorPrefix = "solrivel.recorder.error.";

        // Keys of the documents the recorder writes.
        public const string Untitled = "meetings.doc.untitled";
        /// <summary>
        /// Keys of recorder-written documents carry no "solrivel." prefix at all.
        /// </summary>
        public const string SpeakerDefault = "meetings.speaker.default";

        /// <summary>
        /// AnchorsNotChecked is a summary-state key rather than a document key, though it shares
        /// the meetings. root with them.
        /// </summary>
        public const string AnchorsNotChecked = "meetings.summary.state.anchors-not-checked";

        public const string FooterDropped = "meetings.doc.footer.dropped";
        /// <summary>
        /// The key ends in written-no-label, so searching for the constant's name will not find the
        /// string.
        /// </summary>
        public const string FooterWritten = "meetings.doc.footer.written-no-label";
        public const string FooterCheck   = "meetings.doc.footer.check";

        /// <summary>
        /// The recorder's own keys the shell renders as they are.
        /// </summary>
        public static readonly IReadOnlyList<string> PageKeysFromRecorder = new[]
        {
            "solrivel.recorder.strip.stop", "solrivel.recorder.strip.mark", "solrivel.recorder.end.question",
            "meetings.transcript.draft", "meetings.transcript.draft.banner",
            "meetings.summary.no-decisions",
            "meetings.doc.decisions", "meetings.doc.tasks", "meetings.doc.points", "meetings.doc.no-tasks",
            "meetings.doc.owner", "meetings.doc.due", "meetings.term.undo",
        };
    }
}
