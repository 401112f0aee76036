/*
 * Turns Microsoft Graph and Google Calendar event-list JSON into CalendarEvent objects without any
 * I/O. Each Parse method deserialises one page into the nested DTO classes, and skips and counts
 * every event whose id or times are unusable. For each remaining event it derives flags, a join
 * link and a cleaned title, then calls FillPeople for attendee counts and names. The shared
 * helpers hash calendar ids that contain an address, blank titles and names of private events, cap
 * text lengths and accept only HTTPS links. The caller gets back the event list, a skip count and
 * the provider's paging cursor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Meetings.Calendar
{
    // §F10.4 — normalise provider JSON into CalendarEvent.  Pure (no I/O) so the
    // privacy contract and the mapping are unit-testable.
    public static class CalendarParsers
    {
        /// <summary>
        /// Length limit for titles passed to CleanText; the limit applies after whitespace is
        /// collapsed.
        /// </summary>
        public const int MaxTitleChars = 200;
        /// <summary>
        /// At most this many distinct display names are stored per event, although OtherAttendees
        /// still counts every attendee.
        /// </summary>
        public const int MaxAttendeeNames = 50;

        // Calendar ids may embed the user's email address.  Keep the diagnostic
        // stable per calendar without making that personal identifier the
        // durable value.
        public static string OpaqueCalendarId(string id)
        {
            // A null id becomes "". An id with no '@' is returned trimmed and unchanged, so " work
            // " becomes "work".
            string raw = (id ?? "").Trim();
            if (raw.IndexOf('@') < 0) return raw;
            // Ids with an '@' are hashed by XOR-ing each UTF-8 byte into a 64-bit value and then
            // multiplying by a fixed prime. The input is lower-cased first, so ids that differ
            // only in case give the same result.
            ulong hash = 14695981039346656037UL;
            foreach (byte b in Encoding.UTF8.GetBytes(raw.ToLowerInvariant()))
            {
                hash ^= b;
                hash *= 1099511628211UL;
            }
            // The result is always "c-" followed by 16 lowercase hex digits, padded with leading
            // zeros.
            return "c-" + hash.ToString("x16", CultureInfo.InvariantCulture);
        }

        // Raise the cap without letting a crafted title feed a larger byte stream
        // into the model.  Control bytes are dropped; no planning instruction is
        // stripped, because the event snippet is explicitly untrusted data.
        internal static string CleanText(string? s, int max)
        {
            // Null or empty input gives "", never null.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(Math.Min(s.Length, max));
            foreach (char c in s)
            {
                var cat = char.GetUnicodeCategory(c);
                if (cat == UnicodeCategory.Control || cat == UnicodeCategory.Format)
                {
                    // Tab, LF and CR become spaces rather than vanishing, so that words on
                    // separate lines stay apart.
                    if (c is '\t' or '\n' or '\r') sb.Append(' ');
                    continue;
                }
                sb.Append(c);
            }
            // Runs of whitespace collapse to one space before truncation, so max counts visible
            // text.
            string t = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
            // The cut can leave a trailing space, which is trimmed: "Hi there" with max 3 gives
            // "Hi " and then "Hi".
            return t.Length <= max ? t : t.Substring(0, max).TrimEnd();
        }

        // =====================================================================
        // Microsoft Graph
        // =====================================================================
        internal sealed class MsList { public List<MsEvent>? Value { get; set; } }
        internal sealed class MsEvent
        {
            public string? Id { get; set; }
            public string? Subject { get; set; }
            public MsTime? Start { get; set; }
            public MsTime? End { get; set; }
            public bool? IsAllDay { get; set; }
            public bool? IsCancelled { get; set; }
            public string? Sensitivity { get; set; }
            public MsResponse? ResponseStatus { get; set; }
            public MsOnline? OnlineMeeting { get; set; }
            public string? OnlineMeetingUrl { get; set; }
            public MsLocation? Location { get; set; }
            public List<MsAttendee>? Attendees { get; set; }
        }
        internal sealed class MsTime { public string? DateTime { get; set; } public string? TimeZone { get; set; } }
        internal sealed class MsResponse { public string? Response { get; set; } }
        internal sealed class MsOnline { public string? JoinUrl { get; set; } }
        internal sealed class MsLocation { public string? DisplayName { get; set; } }
        internal sealed class MsAttendee { public string? Type { get; set; } public MsAddress? EmailAddress { get; set; } }
        internal sealed class MsAddress { public string? Name { get; set; } public string? Address { get; set; } }

        // Returns null when the body is not a calendarView (auth/error shape the
        // transport maps separately); an empty feed is `new List<CalendarEvent>()`.
        public static List<CalendarEvent>? ParseGraph(string json, CalendarSourceConfig cfg,
            string calendarId, out string? nextLink, out int skipped)
        {
            nextLink = ""; skipped = 0;
            MsList? feed;
            // The body is deserialised twice. The second pass into a dictionary finds
            // "@odata.nextLink" case-insensitively, because that key cannot map to a DTO property.
            // Any exception from either pass makes the method return null.
            try { feed = MiniJson.Deserialize<MsList>(json); var raw = MiniJson.Deserialize<Dictionary<string, object?>>(json); if (raw != null) foreach (var kv in raw) if (string.Equals(kv.Key, "@odata.nextLink", StringComparison.OrdinalIgnoreCase) && kv.Value is string link) nextLink = link; }
            catch { return null; }
            if (feed == null) return null;
            var list = new List<CalendarEvent>();
            foreach (var e in feed.Value ?? new List<MsEvent>())
            {
                // An event is skipped and counted if it lacks an id, has a start or end that is
                // not UTC or will not parse, or ends before it starts. A zero-length event is
                // kept.
                if (e == null || string.IsNullOrEmpty(e.Id) || e.Start == null || e.End == null
                    || !TryGraphTime(e.Start, out var s) || !TryGraphTime(e.End, out var end)
                    || end < s) { skipped++; continue; }
                var ev = new CalendarEvent
                {
                    Provider = CalendarProvider.Microsoft,
                    AccountId = cfg.AccountId,
                    CalendarId = OpaqueCalendarId(calendarId),
                    EventId = e.Id!,
                    StartUtc = s, EndUtc = end,
                    AllDay = e.IsAllDay == true,
                    Cancelled = e.IsCancelled == true,
                    Private = IsPrivate(e.Sensitivity),
                    Declined = string.Equals(e.ResponseStatus?.Response, "declined", StringComparison.OrdinalIgnoreCase),
                    JoinLink = FirstLink(e.OnlineMeeting?.JoinUrl, e.OnlineMeetingUrl)
                               ?? MeetingLinkIn(e.Location?.DisplayName) ?? "",
                };
                // The title is set after the initialiser because it depends on the Private flag
                // computed there. Private events get an empty title.
                ev.Title = ev.Private ? "" : CleanText(e.Subject, MaxTitleChars);
                // Attendees of type "resource" (rooms, equipment) are excluded. Graph supplies no
                // self flag, so FillPeople detects the user only through SelfAddress.
                FillPeople(ev, (e.Attendees ?? new List<MsAttendee>())
                    .Where(a => a != null && !string.Equals(a.Type, "resource", StringComparison.OrdinalIgnoreCase))
                    .Select(a => (a.EmailAddress?.Name, a.EmailAddress?.Address, false)), cfg);
                list.Add(ev);
            }
            return list;
        }

        // Graph honours the Prefer header and returns a naive timestamp in the
        // requested zone; UTC is the only zone that can be compared without a
        // second timezone database on every platform.
        private static bool TryGraphTime(MsTime t, out DateTime utc)
        {
            utc = default;
            // Any TimeZone other than "UTC", including a missing one, fails the event rather than
            // guessing a zone.
            if (!string.Equals(t.TimeZone, "UTC", StringComparison.OrdinalIgnoreCase)) return false;
            // The two style flags together give a DateTime whose Kind is Utc. A null or
            // unparseable DateTime string returns false.
            return DateTime.TryParse(t.DateTime, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out utc);
        }

        // =====================================================================
        // Google Calendar
        // =====================================================================
        internal sealed class GList
        {
            public List<GEvent>? Items { get; set; }
            public string? NextPageToken { get; set; }
        }
        internal sealed class GEvent
        {
            public string? Id { get; set; }
            public string? Status { get; set; }
            public string? Summary { get; set; }
            public string? Visibility { get; set; }
            public string? Location { get; set; }
            public string? HangoutLink { get; set; }
            public GTime? Start { get; set; }
            public GTime? End { get; set; }
            public GConference? ConferenceData { get; set; }
            public List<GAttendee>? Attendees { get; set; }
        }
        internal sealed class GTime { public string? DateTime { get; set; } public string? Date { get; set; } }
        internal sealed class GConference { public List<GEntry>? EntryPoints { get; set; } }
        internal sealed class GEntry { public string? EntryPointType { get; set; } public string? Uri { get; set; } }
        internal sealed class GAttendee
        {
            public string? Email { get; set; }
            public string? DisplayName { get; set; }
            public bool? Self { get; set; }
            public bool? Resource { get; set; }
            public string? ResponseStatus { get; set; }
        }

        public static List<CalendarEvent>? ParseGoogle(string json, CalendarSourceConfig cfg,
            string calendarId, out string? nextPageToken, out int skipped)
        {
            nextPageToken = ""; skipped = 0;
            GList? feed;
            try { feed = MiniJson.Deserialize<GList>(json); }
            catch { return null; }
            if (feed == null) return null;
            // A missing token becomes "", which the caller reads as the last page.
            nextPageToken = feed.NextPageToken ?? "";
            var list = new List<CalendarEvent>();
            foreach (var e in feed.Items ?? new List<GEvent>())
            {
                if (e == null || string.IsNullOrEmpty(e.Id) || e.Start == null || e.End == null
                    || !TryGoogleTime(e.Start, out var s, out var allDay)
                    || !TryGoogleTime(e.End, out var end, out _) || end < s) { skipped++; continue; }
                // Null attendee entries are removed once here because both Declined and FillPeople
                // read this list.
                var attendees = (e.Attendees ?? new List<GAttendee>()).Where(a => a != null).ToList();
                var ev = new CalendarEvent
                {
                    Provider = CalendarProvider.Google,
                    AccountId = cfg.AccountId,
                    CalendarId = OpaqueCalendarId(calendarId),
                    EventId = e.Id!,
                    StartUtc = s, EndUtc = end,
                    AllDay = allDay,
                    Cancelled = string.Equals(e.Status, "cancelled", StringComparison.OrdinalIgnoreCase),
                    Private = IsPrivate(e.Visibility),
                    Declined = attendees.Any(a => a.Self == true && string.Equals(a.ResponseStatus, "declined", StringComparison.OrdinalIgnoreCase)),
                    JoinLink = FirstLink(e.HangoutLink,
                            e.ConferenceData?.EntryPoints?
                                .Where(p => p != null && string.Equals(p.EntryPointType, "video", StringComparison.OrdinalIgnoreCase))
                                .Select(p => p.Uri).FirstOrDefault())
                        ?? MeetingLinkIn(e.Location) ?? "",
                };
                ev.Title = ev.Private ? "" : CleanText(e.Summary, MaxTitleChars);
                // Resource attendees are excluded. Google's Self flag is passed through, so the
                // user is skipped even without a SelfAddress.
                FillPeople(ev, attendees.Where(a => a.Resource != true)
                    .Select(a => (a.DisplayName, a.Email, a.Self == true)), cfg);
                list.Add(ev);
            }
            return list;
        }

        // All-day events carry `date` (a calendar day) and no timezone at all.
        // Google's all-day `end` is the *next* day, so an event "Friday" reports
        // Fri..Sat — which is the honest meaning and overlaps Friday.
        private static bool TryGoogleTime(GTime t, out DateTime utc, out bool allDay)
        {
            utc = default; allDay = false;
            if (!string.IsNullOrEmpty(t.DateTime))
            {
                // When dateTime is present it takes priority over date. An explicit offset is
                // honoured and converted to UTC; a value without one is taken as UTC.
                if (!DateTimeOffset.TryParse(t.DateTime, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out var dto)) return false;
                utc = dto.UtcDateTime;
                return true;
            }
            // The event is flagged all-day before the date is parsed, but a failed parse returns
            // false and the event is skipped anyway.
            allDay = true;
            // The date becomes UTC midnight of that day. A null or differently formatted Date
            // fails the parse.
            return DateTime.TryParseExact(t.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out utc);
        }

        /// <summary>
        /// Comparison is case-insensitive. Null or any other value means the event is not private.
        /// </summary>
        private static bool IsPrivate(string? v) =>
            string.Equals(v, "private", StringComparison.OrdinalIgnoreCase)
            || string.Equals(v, "confidential", StringComparison.OrdinalIgnoreCase) // Graph: Outlook "Private"
            || string.Equals(v, "personal", StringComparison.OrdinalIgnoreCase);

        // Attendees' *names* are the one field title protection cannot strip.
        // Collected names are capped — a 200-person "all hands" learns one fact,
        // not 200 — and the org/domain is taken from the self address or an
        // explicit org-domain list, not hard-coded.
        private static void FillPeople(CalendarEvent ev,
            IEnumerable<(string? name, string? email, bool self)> people, CalendarSourceConfig cfg)
        {
            // SelfAddress is compared as an exact, case-insensitive address after trimming.
            string self = (cfg.SelfAddress ?? "").Trim();
            var orgDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in cfg.OrgDomains ?? new List<string>())
                if (!string.IsNullOrWhiteSpace(d)) orgDomains.Add(d.Trim().TrimStart('@'));
            // Without configured domains, the user's own domain becomes the org domain. If that is
            // unknown too, the set stays empty and no attendee is ever flagged external.
            if (orgDomains.Count == 0 && DomainOf(self).Length > 0) orgDomains.Add(DomainOf(self));
            var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, email, isSelf) in people)
            {
                string addr = (email ?? "").Trim();
                if (isSelf || (self.Length > 0 && string.Equals(addr, self, StringComparison.OrdinalIgnoreCase)))
                    continue;                                                // never count the user themselves
                // Every attendee who is not the user is counted, even one with no name or address.
                ev.OtherAttendees++;
                string dom = DomainOf(addr);
                // Attendees with no parsable domain never trip the external flag.
                if (orgDomains.Count > 0 && dom.Length > 0 && !orgDomains.Contains(dom))
                    ev.HasExternalAttendee = true;
                // Names are cleaned and capped at 80 characters before the emptiness, '@' and
                // duplicate checks run.
                string display = CleanText(name, 80);
                if (display.Length == 0 || display.IndexOf('@') >= 0) continue;  // a bare address is not a name
                // On private events, attendees are still counted and checked for external domains,
                // but their names are never stored.
                if (ev.Private) continue;
                if (!seenNames.Add(display)) continue;                        // de-dup (delegates echo twice)
                // The cap is checked after de-duplication, so the stored list keeps the first 50
                // distinct names in feed order.
                if (ev.AttendeeNames.Count >= MaxAttendeeNames) continue;
                ev.AttendeeNames.Add(display);
            }
        }

        private static string DomainOf(string address)
        {
            int at = address.LastIndexOf('@');
            return at < 0 || at == address.Length - 1 ? "" : address.Substring(at + 1).Trim();
        }

        // A link is only promoted when it names a known meeting host (or is simply
        // https and is the event's own join field) — a location string full of URLs
        // is not guessed into a "room" (room noise is exactly what §F10.4 forbids).
        private static string? FirstLink(params string?[] candidates)
        {
            foreach (var c in candidates)
            {
                if (string.IsNullOrWhiteSpace(c)) continue;
                if (Uri.TryCreate(c!.Trim(), UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps)
                    return u.AbsoluteUri;
            }
            return null;
        }

        /// <summary>
        /// A host matches if it equals an entry or is a subdomain of it, so "us02web.zoom.us"
        /// matches but "notzoom.us" does not.
        /// </summary>
        private static readonly string[] MeetingHosts = new[]
            { "zoom.us", "teams.microsoft.com", "teams.live.com", "meet.google.com", "webex.com" };
        /// <summary>
        /// Only https URLs are found. A match ends at whitespace, angle brackets or quotes.
        /// </summary>
        private static readonly Regex UrlRx =
            new Regex(@"https://[^\s<>""']+", RegexOptions.CultureInvariant);

        public static string? MeetingLinkIn(string? text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            foreach (Match m in UrlRx.Matches(text!))
            {
                if (!Uri.TryCreate(m.Value.TrimEnd('.', ',', ')', ';'), UriKind.Absolute, out var u)) continue;
                string host = u.Host;
                if (MeetingHosts.Any(h => host.Equals(h, StringComparison.OrdinalIgnoreCase)
                                          || host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase)))
                    return u.AbsoluteUri;
            }
            return null;
        }
    }
}
