using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EvleDor.Core.Ai.Meetings.Workspace;

namespace EvleDor.Core.Ai.Meetings.Calendar
{
    /// <summary>Decision context so the policy stays a pure, tested function: the ONE wall clock,
    /// local quiet-hours minute, and the recording/mic facts.</summary>
    public sealed class OfferContext
    {
        public DateTime NowUtc { get; set; }
        /// <summary>
        /// Minutes since local midnight, 0–1439, compared against the quiet-hours bounds.
        /// </summary>
        public int LocalMinuteOfDay { get; set; }

        /// <summary>The shell is already offering to start a meeting from the mic trigger.</summary>
        public bool MicTriggerActive { get; set; }

        /// <summary>The selected meeting is already recording — calendar can never start/stop it.</summary>
        public bool RecordingActive { get; set; }
    }

    /// <summary>
    /// Offer decision for one tick (§8.6): eligible stored events due now, release memory, quiet
    /// hours, and tie-breaks. Empty actions = stay silent. Also builds the §8.4 card data and the
    /// one-time project suggestion.
    /// </summary>
    public static partial class OfferPlanner
    {
        /// <summary>Early window in minutes for an explicit row action.</summary>
        public const int RowEarlyMin = 10;
        /// <summary>Grace after start, then the key is memory — never an immediate starter.</summary>
        public const int GraceSec = 300;
        /// <summary>UI-only card window (the mic idle chip uses the same length).</summary>
        public const int OfferWindowSec = 20;

        /// <summary>
        /// §6.2/§8.1 eligibility: timed, not declined/private/cancelled/malformed, not disabled via
        /// <see cref="CalendarSettings.DisabledCalendars"/>, and some joining affordance — either a
        /// join link OR at least one other attendee.
        /// </summary>
        public static bool Eligible(CalendarEvent e, CalendarSettings s)
        {
            if (e == null || e.AllDay || e.Declined || e.Private || e.Cancelled || e.EndUtc <= e.StartUtc) return false;
            // Without a link and without other attendees the row is not treated as a meeting.
            if (string.IsNullOrEmpty(e.JoinLink) && e.OtherAttendees < 1) return false; // bodyless non-meeting private focus block
            return s == null || s.DisabledCalendars == null || !s.DisabledCalendars.Contains(
                CalendarSettings.CalendarKey(e.Provider, e.AccountId, e.CalendarId));
        }

        public static bool InQuietHours(CalendarSettings s, int localMinute)
        {
            // A negative bound or equal bounds disables quiet hours.
            if (s == null || s.QuietFromMinute < 0 || s.QuietToMinute < 0 || s.QuietFromMinute == s.QuietToMinute) return false;
            if (s.QuietFromMinute < s.QuietToMinute)
                return localMinute >= s.QuietFromMinute && localMinute < s.QuietToMinute;
            return localMinute >= s.QuietFromMinute || localMinute < s.QuietToMinute; // wraps midnight
        }

        /// <summary>
        /// Decide for events that just became due.
        /// </summary>
        public static OfferDecision Decide(IEnumerable<CalendarEvent> events, CalendarSettings settings,
                                           ICollection<string> offered, OfferContext ctx)
        {
            if (settings == null) settings = new CalendarSettings();
            var dec = new OfferDecision();
            var now = ctx.NowUtc;
            // Due means started, not yet ended, less than GraceSec (5 minutes) ago, and never
            // offered; a row first seen 6 minutes after start is never offered.
            var due = (events ?? Enumerable.Empty<CalendarEvent>())
                .Where(e => Eligible(e, settings) && e.StartUtc <= now && now < e.EndUtc
                         && now - e.StartUtc < TimeSpan.FromSeconds(GraceSec)
                         && (offered == null || !offered.Contains(e.Key())))
                // Deterministic tie-break: earliest due, joinable rows first, then event id Ordinal.
                .OrderBy(e => e.StartUtc).ThenBy(e => string.IsNullOrEmpty(e.JoinLink) ? 1 : 0)
                .ThenBy(e => e.EventId, StringComparer.Ordinal).ToList();
            if (due.Count == 0) { dec.Reason = "none-due"; return dec; }
            // Checked before the release, so rows due during a recording stay unmarked and can be
            // offered once it ends, within the grace period.
            if (ctx.RecordingActive) { dec.Reason = "recording"; return dec; }
            // every due row is released so it is offered only once
            dec.MarkOffered = due.Select(e => e.Key()).Distinct().ToList();
            // A mic trigger already offering owns the card; the due event only fills in its details.
            if (ctx.MicTriggerActive) { dec.Action = OfferAction.FillDetailsOnly; dec.Event = due[0]; dec.Reason = "mic-first"; return dec; }
            // Off and quiet hours still release the keys, so the rows are not offered later when
            // the setting changes or quiet hours end.
            if (!settings.OfferAtMeetingTime) { dec.Reason = "off"; return dec; }
            if (InQuietHours(settings, ctx.LocalMinuteOfDay)) { dec.Reason = "quiet"; return dec; }
            dec.Action = OfferAction.OpenOffer; dec.Event = due[0]; dec.Reason = "due"; return dec;
        }

        /// <summary>Serializes the ENTIRE decision, the release included: an offer whose keys could
        /// not be persisted is not opened.</summary>
        private static readonly object TickGate = new object();

        public static OfferDecision Tick(CalendarStore store, OfferContext ctx)
        {
            lock (TickGate)
            {
                // Loads run inside TickGate so two ticks cannot both see a key as unoffered and
                // open the card twice.
                var dec = Decide(store.LoadEvents(), store.LoadSettings(), store.LoadOffered(), ctx);
                // Only an OpenOffer is withdrawn on a failed save; FillDetailsOnly still goes
                // through, as the mic card is already open.
                if (dec.MarkOffered.Count > 0 && !store.MarkOffered(dec.MarkOffered, ctx.NowUtc) && dec.Action == OfferAction.OpenOffer)
                {
                    dec.Action = OfferAction.None; dec.Event = null; dec.Reason = "state-not-saved";
                }
                return dec;
            }
        }

        /// <summary>Next eligible, not yet offered start; null when none in the given events.</summary>
        public static DateTime? NextStartUtc(IEnumerable<CalendarEvent> events, CalendarSettings settings,
                                             ICollection<string> offered, DateTime nowUtc)
        {
            return (events ?? Enumerable.Empty<CalendarEvent>())
                .Where(e => Eligible(e, settings ?? new CalendarSettings()) && e.StartUtc > nowUtc && (offered == null || !offered.Contains(e.Key())))
                .OrderBy(e => e.StartUtc).Select(e => (DateTime?)e.StartUtc).FirstOrDefault() is DateTime d ? d : (DateTime?)null;
        }

        /// <summary>
        /// The event the mic trigger should treat as "the same meeting": in progress NOW, or starting
        /// within 2 minutes. Nearest start wins, ties broken by event id Ordinal.
        /// </summary>
        public static CalendarEvent Current(IEnumerable<CalendarEvent> events, DateTime nowUtc)
        {
            return (events ?? Enumerable.Empty<CalendarEvent>())
                .Where(e => e != null && !e.AllDay && !e.Declined && !e.Private && !e.Cancelled
                         && (e.StartUtc - nowUtc).TotalMinutes <= 2 && nowUtc < e.EndUtc)
                .OrderBy(e => Math.Abs((e.StartUtc - nowUtc).TotalSeconds)).ThenBy(e => e.EventId, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        /// <summary>§8.7 explicit calendar row action: timed, active, not past, and starting within
        /// the <see cref="RowEarlyMin"/> early window (or already in progress).</summary>
        public static bool CanRecordFromRow(CalendarEvent e, DateTime nowUtc)
        {
            // Example: with RowEarlyMin 10, a meeting at 14:00 may be recorded from 13:50 until
            // its end; declined or private rows are allowed.
            return e != null && !e.AllDay && !e.Cancelled && (e.StartUtc - nowUtc).TotalMinutes <= RowEarlyMin && nowUtc < e.EndUtc;
        }

        /// <summary>Render-agnostic §8.4 card data; every string comes from the UI table.</summary>
        public static OfferCard Card(CalendarEvent e, bool hebrew)
        {
            var card = new OfferCard { WindowSec = OfferWindowSec };
            if (e == null) return card;
            card.Title = string.IsNullOrEmpty(e.Title)
                ? S("meetings.calendar.offer.untitled", hebrew)
                : string.Format(CultureInfo.InvariantCulture, S("meetings.calendar.offer.title", hebrew), e.Title);
            if (e.HasExternalAttendee) card.ExternalLine = S("meetings.calendar.offer.external", hebrew);
            // Copied so later changes to the card list do not touch the event.
            card.AttendeeNames = new List<string>(e.AttendeeNames ?? new List<string>());
            return card;
        }

        /// <summary>
        /// One-time project suggestion (§8.4): the existing project with the most words, all of which
        /// appear in the event title. None, or a tie at the top ⇒ null.
        /// </summary>
        public static string SuggestProject(string eventTitle, IEnumerable<string> projectNames)
        {
            var title = new HashSet<string>(WorkspaceText.Tokenize(eventTitle)
                .SelectMany(t => WorkspaceText.AnchorMatchForms(t.Norm)), StringComparer.Ordinal);
            if (title.Count == 0) return null;
            string best = null; int bestScore = 0; bool tie = false;
            foreach (var p in (projectNames ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.Ordinal))
            {
                var words = WorkspaceText.Tokenize(p).Select(t => t.Norm).Distinct().ToList();
                if (words.Count == 0) continue;
                // Every project word must appear in the title; one missing word rules the project
                // out.
                if (!words.All(w => WorkspaceText.AnchorMatchForms(w).Any(title.Contains))) continue;
                if (words.Count > bestScore)
                {
                    best = p; bestScore = words.Count; tie = false;
                }
                else if (words.Count == bestScore)
                {
                    // A tie only clears when a later project with more words is found; two tied
                    // leaders with no better one gives null.
                    tie = true;
                }
            }
            return tie ? null : best;
        }
    }
}
