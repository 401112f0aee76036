using System;
using System.Collections.Generic;
using System.Globalization;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Meetings.Calendar
{
    /// <summary>
    /// Local calendar event metadata (CALENDAR_SPEC.md §5-§9).
    /// No meeting body or token is part of this model.
    /// </summary>
    public sealed class CalendarEvent
    {
        public CalendarProvider Provider { get; set; }
        public string AccountId { get; set; } = "";
        public string CalendarId { get; set; } = "";
        public string EventId { get; set; } = "";
        public string Title { get; set; } = "";
        public DateTime StartUtc { get; set; }
        public DateTime EndUtc { get; set; }
        public bool AllDay { get; set; }
        public bool Declined { get; set; }
        public bool Private { get; set; }
        public bool Cancelled { get; set; }
        public string JoinLink { get; set; } = "";
        public int OtherAttendees { get; set; }
        public List<string> AttendeeNames { get; set; } = new List<string>();
        public bool HasExternalAttendee { get; set; }

        /// <summary>
        /// Stable dedup/offer-memory key: provider|account|event + UTC start minute.
        /// </summary>
        public string Key()
        {
            // The start minute is part of the key, so a rescheduled event gets a new key and can
            // be offered again; seconds are dropped.
            return Provider + "|" + AccountId + "|" + EventId + "|" +
                   StartUtc.ToUniversalTime().ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Persistent calendar preferences.</summary>
    public sealed class CalendarSettings
    {
        /// <summary>Offer when a connected meeting starts ("notice when a meeting starts"). Default on.</summary>
        public bool OfferAtMeetingTime { get; set; } = true;

        /// <summary>Quiet-hours window in local minutes-of-day ([From, To), wraps midnight); -1/-1 = off.</summary>
        public int QuietFromMinute { get; set; } = -1;
        /// <summary>
        /// Example: From 1320, To 420 is quiet from 22:00 until 07:00. Equal values also mean off.
        /// </summary>
        public int QuietToMinute { get; set; } = -1;

        /// <summary>Calendar keys (provider + account + calendar) the user turned off.</summary>
        public List<string> DisabledCalendars { get; set; } = new List<string>();

        public static string CalendarKey(CalendarProvider p, string accountId, string calendarId)
        {
            // Uses the enum name, matching the provider text used by CalendarEvent.Key.
            return p.ToString() + "|" + accountId + "|" + calendarId;
        }
    }

    /// <summary>UI table keys for a connector's fetch state; empty when nothing is shown.</summary>
    public static class CalendarStateKeys
    {
        public static string UiKey(CalendarFetchState s)
        {
            switch (s)
            {
                case CalendarFetchState.AuthNeeded:
                    return "meetings.calendar.state.auth-needed";
                case CalendarFetchState.Offline:
                    return "meetings.calendar.state.unreachable";
                case CalendarFetchState.Error:
                    return "meetings.calendar.state.error";
                default:
                    // Ok and any other state yield an empty key, meaning no state line is shown.
                    return "";
            }
        }
    }

    /// <summary>
    /// Offer decision actions (§8.6): the starter card for an unmuted start offer; while a mic
    /// trigger is already offering, the due event only fills in the details.
    /// </summary>
    public enum OfferAction { None, OpenOffer, FillDetailsOnly }

    public sealed class OfferDecision
    {
        public OfferAction Action { get; set; }
        /// <summary>Every offer key released by one decision (several due rows can be released
        /// together).</summary>
        public List<string> MarkOffered { get; set; } = new List<string>();
        /// <summary>Primary event: the earliest due row for OpenOffer and FillDetailsOnly; null otherwise.</summary>
        public CalendarEvent Event { get; set; }
        /// <summary>
        /// Short fixed codes such as none-due, recording, mic-first, off, quiet, due,
        /// state-not-saved.
        /// </summary>
        public string Reason { get; set; } = "";
    }

    /// <summary>Card data (§8.4), UI-language facts only — the host localizes and escapes.</summary>
    public sealed class OfferCard
    {
        public string Title { get; set; } = "";
        public string ExternalLine { get; set; } = "";
        public List<string> AttendeeNames { get; set; } = new List<string>();
        public int WindowSec { get; set; }
    }
}
