/*
 * Builds two agent tools: a write tool that starts a meeting recording through a recorder fetched
 * from a factory, and a read tool that lists stored meetings. Starting passes through the tool's
 * Precheck, which asks whether a recorder is available, then RunStart, which fetches the recorder
 * again, sends it a cleaned title, turns its answer into a localized message and keeps that in
 * Last. Listing reads the meeting store's index under a root folder, keeps one project's meetings
 * plus unassigned ones, and renders at most MaxListed rows. Recorder and store exceptions become
 * failure results or the "none" text; in RunStart only cancellation is let through.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using EvleDor.Core.Ai.Cards;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Meetings.Workspace;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Agent
{
    /// <summary>
    /// The agent's two meeting tools: starting a recording, and listing the
    /// recordings that exist. Starting is a write; listing only reads.
    ///
    /// Start returns once the recorder has answered, not when the meeting ends,
    /// and the outcome is kept in <see cref="Last"/>.
    /// </summary>
    public sealed class MeetingTools
    {
        public const string StartRecording = "meeting_start_recording";
        public const string ListMeetings = "meeting_list";

        /// <summary>The tool's own ceiling — a question is not an index dump.</summary>
        public const int MaxListed = 10;
        /// <summary>
        /// Titles from TitleOf are cut to this many characters, so a 100-character suggestion keeps
        /// its first 80.
        /// </summary>
        private const int MaxTitle = 80;

        /// <summary>
        /// Called again on each availability check and start, so the recorder can change between
        /// calls; a null factory becomes one that returns null, which reads as unavailable.
        /// </summary>
        private readonly System.Func<IMeetingRecorder> _recorder;

        public MeetingTools(System.Func<IMeetingRecorder> recorder)
        {
            _recorder = recorder ?? (() => null);

            // DescribeHe and Run both derive the title with TitleOf from the same arguments.
            // Precheck returns null to let the call run, or a localized message to refuse it.
            StartTool = new AgentTool
            {
                Definition = new ToolDefinition
                {
                    Name = StartRecording,
                    Description = Infra.Strings.SolrivelStrings.Find("solrivel.cards.model.startRecordingDescription", false) ?? "",
                    ParametersJson =
                        "{\"type\":\"object\",\"properties\":{\"title\":{\"type\":\"string\"," +
                        "\"description\":\"A short title for the meeting, or an empty string.\"}},\"required\":[\"title\"],\"additionalProperties\":false}",
                    IsWrite = true
                },
                IsWrite = true,
                ResultTrust = TrustLevel.Office,
                RefusalToUser = true,
                DescribeHe = (string args) => TitleOf(args),
                Precheck = (string _) =>
                    Available() ? null : L.T("solrivel.cards.recording.unavailable"),
                Run = (string args, System.Threading.CancellationToken ct) => RunStart(args, ct)
            };
        }

        /// <summary>The recording tool; its precheck refuses when no recorder is available.</summary>
        public AgentTool StartTool { get; }

        /// <summary>The outcome of the last start attempt.</summary>
        public Result<string> Last { get; private set; }

        /// <summary>
        /// Sets Last back to null, the same state as before any start attempt.
        /// </summary>
        public void ClearLast() { Last = null; }

        /// <summary>
        /// Any exception from the factory or from the Available property counts as unavailable, so
        /// the precheck refuses instead of throwing.
        /// </summary>
        private bool Available()
        {
            try
            {
                IMeetingRecorder r = _recorder();
                return r != null && r.Available;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        private async System.Threading.Tasks.Task<Result<string>> RunStart(
            string args, System.Threading.CancellationToken ct)
        {
            // The recorder is resolved again here rather than relying on the precheck, because the
            // factory may return something different by now.
            Result<string> outcome;
            IMeetingRecorder r;
            try { r = _recorder(); }
            catch (System.Exception) { r = null; }

            if (r == null || !SafeAvailable(r))
            {
                outcome = Result<string>.Failure("recording.unavailable",
                    L.T("solrivel.cards.recording.unavailable"));
            }
            else
            {
                try
                {
                    // A null answer from Start is treated as a failure.
                    outcome = await r.Start(TitleOf(args), ct).ConfigureAwait(false)
                        ?? Result<string>.Failure("recording.failed", L.T("solrivel.cards.recording.failed"));
                }
                catch (System.OperationCanceledException) { throw; }
                catch (System.Exception)
                {
                    outcome = Result<string>.Failure("recording.failed",
                        L.T("solrivel.cards.recording.failed"));
                }

                // On success the recorder's own text is replaced by the fixed "started" message.
                // On failure the error code is kept, defaulting to "recording.failed", and the
                // recorder's message only if HebrewOr accepts it.
                outcome = outcome.Ok
                    ? Result<string>.Success(L.T("solrivel.cards.recording.started"))
                    : Result<string>.Failure(outcome.ErrorCode ?? "recording.failed",
                        HebrewOr(outcome.UserMessageHe, L.T("solrivel.cards.recording.failed")));
            }

            // Reached on both the unavailable path and the start path; a rethrown cancellation
            // skips it and leaves Last as it was.
            Last = outcome;
            return outcome;
        }

        private static bool SafeAvailable(IMeetingRecorder r)
        {
            try { return r.Available; }
            catch (System.Exception) { return false; }
        }

        /// <summary>
        /// A surfaced message becomes the reply the moment something stops working,
        /// so it carries Hebrew or the fallback.
        /// </summary>
        private static string HebrewOr(string msg, string fallback)
        {
            // Accepts a message only if it contains a letter in U+05D0–U+05EA; "device busy", an
            // empty string or whitespace all give the fallback.
            return string.IsNullOrWhiteSpace(msg) || !msg.Any(c => c >= '\u05D0' && c <= '\u05EA')
                ? fallback : msg;
        }

        /// <summary>The model's suggestion, tolerant and bounded — it is shown to the user.</summary>
        public static string TitleOf(string args)
        {
            string title = "";
            try
            {
                // Missing or blank arguments, JSON that fails to parse, or a title that is absent
                // or not a string all leave the title empty.
                if (!string.IsNullOrWhiteSpace(args))
                {
                    Dictionary<string, object> d = MiniJson.Deserialize<Dictionary<string, object>>(args);
                    object o;
                    if (d != null && d.TryGetValue("title", out o) && o is string s) title = s;
                }
            }
            catch (System.Exception)
            {
                title = "";
            }

            // Line breaks become spaces before cleaning, so the title stays on one line; the
            // 80-character cut comes after trimming.
            title = CardText.CleanValue(title.Replace('\r', ' ').Replace('\n', ' ')).Trim();
            return title.Length <= MaxTitle ? title : title.Substring(0, MaxTitle);
        }

        /// <summary>The consent reminder in the user's language.</summary>
        public static string ConsentReminder()
        {
            return RecorderText("solrivel.recorder.consent.reminder");
        }

        public static string ConsentSentence()
        {
            return RecorderText("solrivel.recorder.consent.sentence");
        }

        private static string RecorderText(string key)
        {
            string[] pair;
            // An unknown key gives an empty string; index 1 of the pair is used for English and
            // index 0 otherwise.
            if (!Infra.Strings.SolrivelStringsR.Entries.TryGetValue(key, out pair)) return "";
            return L.Lang == "en" ? pair[1] : pair[0];
        }

        // ---- meeting_list ----

        public static AgentTool ListTool(System.Func<string> meetingsRoot,
            System.Func<string> project = null)
        {
            // Takes no arguments, and its results are marked Untrusted. The root and project
            // functions are evaluated on every run, so later changes to them are picked up.
            return new AgentTool
            {
                Definition = new ToolDefinition
                {
                    Name = ListMeetings,
                    Description = Infra.Strings.SolrivelStrings.Find("solrivel.cards.model.listMeetingsDescription", false) ?? "",
                    ParametersJson =
                        "{\"type\":\"object\",\"properties\":{},\"additionalProperties\":false}"
                },
                ResultTrust = TrustLevel.Untrusted,
                SourceName = "solrivel.cards.source.meetings",
                Run = (string _, System.Threading.CancellationToken __) =>
                    System.Threading.Tasks.Task.FromResult(
                        Result<string>.Success(FormatMeetings(SafeValue(meetingsRoot), SafeValue(project))))
            };
        }

        private static string SafeValue(System.Func<string> f)
        {
            // A null function or one that throws gives null. A null root leads to the "none" text,
            // and a null project means no project filter.
            try { return f != null ? f() : null; }
            catch (System.Exception) { return null; }
        }

        /// <summary>The recorder's own index, where the workspace keeps it.</summary>
        public static string DefaultMeetingsRoot()
        {
            return System.IO.Path.Combine(StoragePaths.LocalRoot, "meetings");
        }

        /// <summary>
        /// A list to read, capped at <see cref="MaxListed"/> — never the transcripts.
        /// The "none" text when there is nothing to list.
        /// </summary>
        public static string FormatMeetings(string root, string projectId = null)
        {
            List<IndexEntry> all;
            try
            {
                // A missing root, or a store that throws, gives the same "none" text as an empty
                // list.
                if (string.IsNullOrWhiteSpace(root) || !System.IO.Directory.Exists(root))
                    return L.T("solrivel.cards.meetings.none");
                all = new MeetingStore(root).List() ?? new List<IndexEntry>();
            }
            catch (System.Exception)
            {
                return L.T("solrivel.cards.meetings.none");
            }

            // Filtering happens before the cap, so the "more" count counts only matching meetings.
            // Null entries are dropped.
            all = all.Where(e => e != null && OfProject(e, projectId)).ToList();

            List<IndexEntry> shown = all.Take(MaxListed).ToList();
            if (shown.Count == 0) return L.T("solrivel.cards.meetings.none");

            StringBuilder sb = new StringBuilder(L.T("solrivel.cards.meetings.header"));
            foreach (IndexEntry e in shown)
            {
                // The pipe is replaced because " | " separates the fields of each row.
                string title = CardText.CleanValue(
                    (e.Title ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace('|', '/')).Trim();
                if (title.Length == 0) title = L.T("solrivel.cards.meetings.untitled");

                // An unset start time leaves the date empty, so the row begins with " | ".
                string when = e.StartUtc != default(System.DateTime)
                    ? e.StartUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                    : "";
                // Math.Round defaults to banker's rounding: 90 seconds is 1.5 and gives 2, while
                // 150 seconds is 2.5 and also gives 2.
                string mins = ((int)System.Math.Round(e.DurationSec / 60.0))
                    .ToString(CultureInfo.InvariantCulture);

                sb.Append('\n').Append(when).Append(" | ").Append(title).Append(" | ")
                    .Append(CardText.Plain("solrivel.cards.meetings.minutes", ("min", mins)));
            }

            // With 13 matching meetings, 10 rows are shown and this line reports 3 more.
            if (all.Count > MaxListed)
                sb.Append('\n').Append(CardText.Plain("solrivel.cards.tools.fixText.more",
                    ("count", (all.Count - MaxListed).ToString(CultureInfo.InvariantCulture))));

            return sb.ToString();
        }

        /// <summary>
        /// With no project, every meeting; otherwise that project's meetings plus the
        /// unassigned ones.
        /// </summary>
        public static bool OfProject(IndexEntry e, string projectId)
        {
            // A null or empty project id matches every entry. Otherwise unassigned entries are
            // always included alongside exact id matches.
            return string.IsNullOrEmpty(projectId) || e.IsUnassigned || e.ProjectId == projectId;
        }
    }
}
