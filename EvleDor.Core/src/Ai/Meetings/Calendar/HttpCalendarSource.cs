/*
 * Reads calendar events for one configured account from Microsoft Graph or Google Calendar over
 * HTTP and returns a CalendarFetchResult. FetchAsync gets one bearer token and then pages through
 * each configured calendar, sending every response body to the matching CalendarParsers method. It
 * builds later page URLs from the cursor the parser returns. Any auth, HTTP, timeout or parse
 * failure discards all events gathered so far and returns only a failure state. The instance owns
 * its HttpClient and releases it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace EvleDor.Core.Ai.Meetings.Calendar
{
    // §F10 — the read-only calendar transport.  Provider-neutral: one instance per
    // configured account fetches a bounded window and hands every feed body to the
    // matching parser.  The bearer token is obtained per call from `accessToken`
    // so an expired access token is refreshed transparently.
    public sealed class HttpCalendarSource : ICalendarSource, IDisposable
    {
        /// <summary>
        /// Default endpoints used when the config gives no BaseUrl.
        /// </summary>
        public const string GraphBase = "https://graph.microsoft.com/v1.0";
        public const string GoogleBase = "https://www.googleapis.com/calendar/v3";

        // Only the fields the parsers read — a slimmer payload on busy weeks.
        private const string GraphSelect =
            "id,subject,start,end,isAllDay,isCancelled,sensitivity,responseStatus,onlineMeeting,onlineMeetingUrl,location,attendees";
        /// <summary>
        /// Google's partial-response field mask. It is URL-escaped in FirstUrl and must name every
        /// field that GEvent maps.
        /// </summary>
        private const string GoogleFields =
            "nextPageToken,items(id,status,summary,visibility,location,hangoutLink,start,end,conferenceData/entryPoints,attendees(email,displayName,self,resource,responseStatus))";

        private readonly CalendarSourceConfig _cfg;
        private readonly Func<CancellationToken, Task<string?>> _token;
        private readonly HttpClient _http;
        private readonly string _base;

        public HttpCalendarSource(CalendarSourceConfig cfg, Func<CancellationToken, Task<string?>> accessToken,
            HttpMessageHandler? handler = null)
        {
            _cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));
            _token = accessToken ?? throw new ArgumentNullException(nameof(accessToken));
            // No auto-redirect: a Location-following hop would hand the bearer
            // token on to wherever the redirect points.  §F10.5.
            var inner = handler ?? new HttpClientHandler { AllowAutoRedirect = false };
            // When a caller supplies a handler, the HttpClient does not dispose it and does not
            // change its redirect setting. The client's own timeout is disabled because each
            // request gets a linked timeout from the config instead.
            _http = new HttpClient(inner, handler == null) { Timeout = Timeout.InfiniteTimeSpan };
            string b = string.IsNullOrWhiteSpace(cfg.BaseUrl)
                ? (cfg.Provider == CalendarProvider.Microsoft ? GraphBase : GoogleBase)
                : cfg.BaseUrl.Trim();
            // The trailing slash is trimmed so the next-link prefix check in FetchAsync compares
            // against base + "/".
            _base = b.TrimEnd('/');
        }

        public CalendarProvider Provider { get { return _cfg.Provider; } }
        public string AccountId { get { return _cfg.AccountId; } }

        public async Task<CalendarFetchResult> FetchAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct)
        {
            var res = new CalendarFetchResult();
            string? token;
            // The token is fetched once and reused for every calendar and page. Any failure,
            // except cancellation by the caller, is treated like a missing token and reported as
            // AuthNeeded.
            try { token = await _token(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { token = null; }
            if (string.IsNullOrWhiteSpace(token)) { res.State = CalendarFetchState.AuthNeeded; return res; }

            // With no configured calendars, one empty id is used, which FirstUrl maps to the
            // default calendar.
            var calIds = (_cfg.CalendarIds != null && _cfg.CalendarIds.Count > 0) ? _cfg.CalendarIds : new List<string> { "" };
            foreach (string calId in calIds)
            {
                string first = FirstUrl(calId ?? "", fromUtc, toUtc);
                string next = first;
                int page = 0;
                while (next.Length > 0)
                {
                    // The page limit applies per calendar, and a MaxPages of zero or less is
                    // treated as 1. Hitting the limit marks the result as truncated and moves on
                    // to the next calendar.
                    if (page >= Math.Max(1, _cfg.MaxPages)) { res.Truncated = true; break; }
                    string body; string? nextToken; int skipped;
                    try
                    {
                        using (var req = new HttpRequestMessage(HttpMethod.Get, next))
                        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                        {
                            // This linked source cancels only this request after the configured
                            // timeout, without cancelling the caller's token.
                            cts.CancelAfter(_cfg.Timeout);
                            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                            // Microsoft honours this per request: the body's naive
                            // timestamps are then UTC, matching the Google parser.
                            if (_cfg.Provider == CalendarProvider.Microsoft)
                                req.Headers.TryAddWithoutValidation("Prefer", "outlook.timezone=\"UTC\"");
                            using (var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false))
                            {
                                // With redirects off, a 3xx response is not a success and falls
                                // through to Error. Every failure clears events from earlier pages
                                // and calendars, so results are all-or-nothing.
                                if (resp.StatusCode == HttpStatusCode.Unauthorized
                                    || resp.StatusCode == HttpStatusCode.Forbidden)
                                { res.Events.Clear(); res.State = CalendarFetchState.AuthNeeded; return res; }
                                if (!resp.IsSuccessStatusCode)
                                { res.Events.Clear(); res.State = CalendarFetchState.Error; return res; }
                                body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            }
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (OperationCanceledException) { res.Events.Clear(); res.State = CalendarFetchState.Offline; return res; }
                    catch (HttpRequestException) { res.Events.Clear(); res.State = CalendarFetchState.Offline; return res; }

                    var parsed = _cfg.Provider == CalendarProvider.Microsoft
                        ? CalendarParsers.ParseGraph(body, _cfg, calId ?? "", out nextToken, out skipped)
                        : CalendarParsers.ParseGoogle(body, _cfg, calId ?? "", out nextToken, out skipped);
                    // A null result means the body was not an event list, so it is reported as
                    // Error rather than treated as empty.
                    if (parsed == null) { res.Events.Clear(); res.State = CalendarFetchState.Error; return res; }
                    res.Events.AddRange(parsed);
                    res.Skipped += skipped;

                    string link = nextToken ?? "";
                    // Google's token is added to the first-page URL, which carries the full query.
                    // A Graph next link is followed only if it lies under the same base. Otherwise
                    // paging stops without marking the result as truncated.
                    next = link.Length == 0 ? ""
                        : _cfg.Provider == CalendarProvider.Google
                            ? first + "&pageToken=" + Uri.EscapeDataString(link)
                            : (link.StartsWith(_base + "/", StringComparison.OrdinalIgnoreCase) ? link : "");
                    page++;
                }
            }
            res.State = CalendarFetchState.Ok;
            return res;
        }

        private string FirstUrl(string calendarId, DateTime fromUtc, DateTime toUtc)
        {
            // ToUniversalTime treats a DateTime of Unspecified kind as local time, so callers
            // should pass UTC-kind values.
            string from = fromUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            string to = toUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            if (_cfg.Provider == CalendarProvider.Microsoft)
            {
                // The calendar id is escaped as a single path segment.
                string path = calendarId.Length == 0 ? "/me/calendarView"
                    : "/me/calendars/" + Uri.EscapeDataString(calendarId) + "/calendarView";
                return _base + path + "?startDateTime=" + Uri.EscapeDataString(from)
                    + "&endDateTime=" + Uri.EscapeDataString(to) + "&$select=" + GraphSelect
                    + "&$orderby=start/dateTime&$top=100";
            }
            // Google: singleEvents expands recurrences — without it a weekly
            // standup is one row, not N.
            string id = calendarId.Length == 0 ? "primary" : calendarId;
            return _base + "/calendars/" + Uri.EscapeDataString(id) + "/events?timeMin=" + Uri.EscapeDataString(from)
                + "&timeMax=" + Uri.EscapeDataString(to) + "&singleEvents=true&orderBy=startTime&maxResults=250"
                + "&fields=" + Uri.EscapeDataString(GoogleFields);
        }
        /// <summary>
        /// Disposes the HttpClient, which also disposes the handler only if the constructor created
        /// it.
        /// </summary>
        public void Dispose() { _http.Dispose(); }
    }
}
