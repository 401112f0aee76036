using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EvleDor.Core.Ai.Meetings.Workspace
{
    /// <summary>An inspectable e-mail draft: a subject and a body, with no sender or
    /// address.</summary>
    public sealed class MailDraft
    {
        public string Subject { get; set; } = "";
        public string Body { get; set; } = "";
        public MailDraft() { }
    }

    /// <summary>
    /// Result deliverables assembled from already verified UI models. No raw LLM lines,
    /// provider response object or hidden speaker metadata is exposed. Text assembly is pure;
    /// nothing is written to files.
    /// </summary>
    public static partial class Deliverables
    {
        private static string TitleOf(MeetingMeta meta, bool he)
        {
            return string.IsNullOrWhiteSpace(meta?.Title)
                ? S("meetings.doc.untitled", he)
                : meta.Title.Trim();
        }

        private static List<SummaryLine> Lines(MeetingSummary sum, SummaryKind kind)
        {
            // Only a summary in the Ok state contributes lines; anything else counts as having
            // none.
            return sum == null || sum.State != SummaryState.Ok
                ? new List<SummaryLine>()
                : (sum.Lines ?? new List<SummaryLine>())
                    .Where(l => l != null && l.Kind == kind && !string.IsNullOrWhiteSpace(l.Text))
                    .ToList();
        }

        private static void AppendLine(StringBuilder sb, SummaryLine l, bool he, bool withTime)
        {
            sb.Append("- ").Append(l.Text.Trim());
            if (!string.IsNullOrWhiteSpace(l.Owner))
                sb.Append(" | ").Append(S("meetings.doc.owner", he)).Append(": ").Append(l.Owner.Trim());
            if (!string.IsNullOrWhiteSpace(l.Due))
                sb.Append(" | ").Append(S("meetings.doc.due", he)).Append(": ").Append(l.Due.Trim());
            // Times are shown only for verified anchors; duplicates are removed and the times
            // sorted, so [75, 30, 75] prints two times, 30 first.
            if (withTime && l.AnchorVerified && l.AnchorSeconds != null && l.AnchorSeconds.Count > 0)
                sb.Append(" (").Append(string.Join(", ",
                    l.AnchorSeconds.Distinct().OrderBy(x => x).Select(a => SummaryDocument.Clock(a)))).Append(')');
            sb.AppendLine();
        }

        /// <summary>Task-only plain text in result order for the Results "Copy task list".
        /// Intentionally ignores decisions/open questions: this command is named and shaped
        /// for one precise use — paste somewhere an assignee list is needed.</summary>
        public static string TaskList(MeetingMeta meta, MeetingSummary summary, bool hebrew)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, S("meetings.deliver.tasks.title", hebrew), TitleOf(meta, hebrew)));
            var tasks = Lines(summary, SummaryKind.Task);
            if (tasks.Count == 0) { sb.AppendLine(S("meetings.doc.no-tasks", hebrew)); return sb.ToString(); }
            foreach (var t in tasks) AppendLine(sb, t, hebrew, true);
            return sb.ToString();
        }

        /// <summary>A subject and a deterministic, reproducible follow-up body. No model call,
        /// recipient or network — the caller chooses whether/where to hand it over.</summary>
        public static MailDraft FollowUpDraft(MeetingMeta meta, MeetingSummary summary, DateTime? localStart, bool hebrew)
        {
            var mail = new MailDraft { Subject = string.Format(CultureInfo.InvariantCulture, S("meetings.deliver.mail.subject", hebrew), TitleOf(meta, hebrew)) };
            var sb = new StringBuilder();
            sb.AppendLine(S("meetings.deliver.mail.greeting", hebrew)).AppendLine();
            // The date is formatted with a fixed day/month/year pattern under the invariant
            // culture, whatever the user's locale.
            sb.AppendLine(localStart == null ? S("meetings.deliver.mail.intro-no-date", hebrew) : string.Format(CultureInfo.InvariantCulture, S("meetings.deliver.mail.intro", hebrew), localStart.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)));
            var decisions = Lines(summary, SummaryKind.Decision);
            var tasks = Lines(summary, SummaryKind.Task);
            sb.AppendLine().AppendLine(S("meetings.doc.decisions", hebrew));
            if (decisions.Count == 0) sb.AppendLine(S("meetings.summary.no-decisions", hebrew));
            foreach (var item in decisions) AppendLine(sb, item, hebrew, false);
            sb.AppendLine().AppendLine(S("meetings.doc.tasks", hebrew));
            if (tasks.Count == 0) sb.AppendLine(S("meetings.doc.no-tasks", hebrew));
            foreach (var item in tasks) AppendLine(sb, item, hebrew, false);
            sb.AppendLine().AppendLine(S("meetings.deliver.mail.closing", hebrew));
            mail.Body = sb.ToString();
            return mail;
        }

        /// <summary>Full transcript, optionally using the user's local speaker names. No
        /// confidence or raw token data is included.</summary>
        public static string TranscriptText(Transcript transcript, IDictionary<int, string> speakerNames, bool hebrew)
        {
            // Safe guarantees non-null segments and text, so the loop needs no null checks.
            Transcript t = AnchorVerifier.Safe(transcript);
            var sb = new StringBuilder();
            foreach (var seg in t.Segments)
            {
                if (string.IsNullOrWhiteSpace(seg.Text)) continue;
                // A timestamp is printed only when both the transcript and the segment have time.
                if (t.HasTimestamps && seg.HasTime) sb.Append('[').Append(SummaryDocument.Clock(seg.StartSec)).Append("] ");
                if (seg.Speaker != null)
                {
                    string label = null;
                    // A blank local name falls back to the numbered default label.
                    if (speakerNames != null && speakerNames.TryGetValue(seg.Speaker.Value, out string n)
                        && !string.IsNullOrWhiteSpace(n)) label = n.Trim();
                    sb.Append(label ?? string.Format(CultureInfo.InvariantCulture, S("meetings.deliver.transcript.speaker", hebrew), seg.Speaker.Value)).Append(": ");
                }
                // Line breaks inside a segment are flattened so each segment stays one output
                // line.
                sb.AppendLine(seg.Text.Replace('\r', ' ').Replace('\n', ' ').Trim());
            }
            return sb.ToString();
        }
    }
}
