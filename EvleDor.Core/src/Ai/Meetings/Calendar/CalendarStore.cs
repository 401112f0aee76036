using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvleDor.Core.Ai.Meetings.Workspace;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Meetings.Calendar
{
    /// <summary>Local calendar cache + offer memory under a private meeting root, on the desktop AtomicFile protocol.</summary>
    public sealed class CalendarStore
    {
        /// <summary>
        /// The fetch window and the cache-expiry window both reach this many days ahead of now, so
        /// a longer fetch would be trimmed on save.
        /// </summary>
        public const int WindowDays = 7;

        public const string EventsFile = "calendar-events.json";
        public const string OffersFile = "calendar-offers.json";
        public const string SettingsFile = "calendar-settings.json";

        /// <summary>
        /// Offer keys older than this many days are swept on the next MarkOffered; a key swept
        /// while its event still sits in the cache could be offered again.
        /// </summary>
        private const int KeepOfferDays = 30;

        private readonly string _root;
        /// <summary>
        /// One lock for all three files, so a read-modify-write of one account's rows cannot
        /// interleave with another account's replace.
        /// </summary>
        private readonly object _gate = new object();

        public CalendarStore(string rootDir)
        {
            if (string.IsNullOrWhiteSpace(rootDir))
                throw new ArgumentException("root", "rootDir");
            _root = rootDir;
        }

        private string P(string file) { return Path.Combine(_root, file); }

        /// <summary>Full local cache, as stored (malformed rows dropped).</summary>
        public List<CalendarEvent> LoadEvents()
        {
            lock (_gate) return ReadEvents();
        }

        private List<CalendarEvent> ReadEvents()
        {
            string text;
            // A missing or unreadable file reads as an empty cache rather than an error.
            if (AtomicFile.TryRead(P(EventsFile), out text) != WorkspaceState.Ok) return new List<CalendarEvent>();
            try
            {
                var doc = MiniJson.Deserialize<EventsDoc>(text);
                // Rows without an id, ending before they start, or with start before year 2000 or
                // end from year 9000 on are dropped, so default DateTime values never reach the
                // planner.
                return ((doc == null ? null : doc.Events) ?? new List<CalendarEvent>())
                    .Where(e => e != null && !string.IsNullOrEmpty(e.EventId)
                        && e.StartUtc.Year >= 2000 && e.EndUtc >= e.StartUtc && e.EndUtc.Year < 9000).ToList();
            }
            catch { return new List<CalendarEvent>(); }
        }

        /// <summary>Atomically replaces one account's rows with a fresh fetch, keeping every other
        /// account's rows intact. Only <paramref name="fresh"/> rows already stamped with this account
        /// are kept. Returns false when the write failed (caller must not claim success).</summary>
        public bool ReplaceAccountEvents(CalendarProvider provider, string accountId,
                                         IEnumerable<CalendarEvent> fresh, DateTime nowUtc)
        {
            lock (_gate)
            {
                // Rows of other accounts or other providers survive; an account id is only unique
                // together with its provider.
                var keep = ReadEvents().Where(e => e.Provider != provider
                                                   || !string.Equals(e.AccountId, accountId, StringComparison.Ordinal)).ToList();
                // Incoming rows stamped with a different provider or account are discarded, so one
                // account's fetch can never overwrite another's rows.
                keep.AddRange((fresh ?? Enumerable.Empty<CalendarEvent>())
                    .Where(e => e != null && !string.IsNullOrEmpty(e.EventId)
                                && e.Provider == provider && string.Equals(e.AccountId, accountId, StringComparison.Ordinal)));
                return WriteEvents(keep, nowUtc);
            }
        }

        /// <summary>
        /// The caller holds _gate; this writes the whole file, so every row passed in that survives
        /// the window filter replaces what was stored.
        /// </summary>
        private bool WriteEvents(List<CalendarEvent> events, DateTime nowUtc)
        {
            // Only rows overlapping [now - 1h, now + WindowDays] are kept; everything else expires.
            var from = nowUtc.AddHours(-1);
            var to = nowUtc.AddDays(WindowDays);
            // Example: now 12:00 keeps an event 10:30–11:15 (ends after 11:00) but drops one
            // 10:00–10:45; sorting by start keeps the file in time order.
            var keep = events.Where(e => e.EndUtc >= from && e.StartUtc <= to)
                .OrderBy(e => e.StartUtc).ToList();
            // A failed directory create reports false instead of throwing, matching the write
            // result.
            try { Directory.CreateDirectory(_root); } catch { return false; }
            return AtomicFile.TryWrite(P(EventsFile), MiniJson.Serialize(new EventsDoc { Events = keep }));
        }

        /// <summary>Drop one account's cached meetings (disconnect).</summary>
        public bool RemoveAccountEvents(CalendarProvider provider, string accountId, DateTime nowUtc)
        {
            lock (_gate)
            {
                var keep = ReadEvents().Where(e => e.Provider != provider
                                                   || !string.Equals(e.AccountId, accountId, StringComparison.Ordinal)).ToList();
                // When no rows remain the file is removed rather than written empty; success then
                // depends on the file being confirmed gone.
                if (keep.Count == 0) return DeleteFile(EventsFile);
                return WriteEvents(keep, nowUtc);
            }
        }

        /// <summary>Succeeds only when the file is confirmed absent afterwards.</summary>
        private bool DeleteFile(string name)
        {
            try
            {
                if (File.Exists(P(name))) File.Delete(P(name));
                // Checked again after Delete so a file still present counts as failure.
                return !File.Exists(P(name));
            }
            catch { return false; }
        }

        public CalendarSettings LoadSettings()
        {
            lock (_gate)
            {
                string text;
                if (AtomicFile.TryRead(P(SettingsFile), out text) != WorkspaceState.Ok) return new CalendarSettings();
                // A corrupt or null document falls back to defaults: offers on, quiet hours off,
                // nothing disabled.
                try { return MiniJson.Deserialize<CalendarSettings>(text) ?? new CalendarSettings(); }
                catch { return new CalendarSettings(); }
            }
        }

        public bool SaveSettings(CalendarSettings s)
        {
            lock (_gate)
            {
                try { Directory.CreateDirectory(_root); } catch { return false; }
                // Null settings are stored as the defaults.
                return AtomicFile.TryWrite(P(SettingsFile), MiniJson.Serialize(s ?? new CalendarSettings()));
            }
        }

        /// <summary>Offer keys already released (stored as key -> offered time).</summary>
        public HashSet<string> LoadOffered()
        {
            lock (_gate)
                return new HashSet<string>(ReadOffers().Offered.Keys, StringComparer.Ordinal);
        }

        private OffersDoc ReadOffers()
        {
            string text;
            if (AtomicFile.TryRead(P(OffersFile), out text) != WorkspaceState.Ok) return new OffersDoc();
            try
            {
                // A stored document with a null map is repaired so callers can index Offered
                // without null checks.
                var doc = MiniJson.Deserialize<OffersDoc>(text) ?? new OffersDoc();
                if (doc.Offered == null) doc.Offered = new Dictionary<string, DateTime>();
                return doc;
            }
            catch { return new OffersDoc(); }
        }

        /// <summary>Records released offer keys with the current time, with entries older than
        /// <see cref="KeepOfferDays"/> swept so the state cannot grow forever.</summary>
        public bool MarkOffered(IEnumerable<string> keys, DateTime nowUtc)
        {
            lock (_gate)
            {
                var doc = ReadOffers();
                foreach (var k in keys ?? Enumerable.Empty<string>())
                {
                    // A later offer of the same key refreshes its time, restarting its retention
                    // period.
                    if (!string.IsNullOrEmpty(k)) doc.Offered[k] = nowUtc;
                }
                // The key list is materialized with ToList before removing, since a dictionary
                // cannot change while enumerated.
                foreach (var kv in doc.Offered.Where(kv => kv.Value < nowUtc.AddDays(-KeepOfferDays)).Select(kv => kv.Key).ToList())
                    doc.Offered.Remove(kv);
                try { Directory.CreateDirectory(_root); } catch { return false; }
                return AtomicFile.TryWrite(P(OffersFile), MiniJson.Serialize(doc));
            }
        }

        internal sealed class EventsDoc { public List<CalendarEvent> Events { get; set; } = new List<CalendarEvent>(); }
        internal sealed class OffersDoc { public Dictionary<string, DateTime> Offered { get; set; } = new Dictionary<string, DateTime>(); }
    }

    /// <summary>One connector's refresh outcome, already knowledge-free UI facts.</summary>
    public sealed class CalendarRefreshRow
    {
        public CalendarProvider Provider { get; set; }
        public string AccountId { get; set; } = "";
        public CalendarFetchState State { get; set; }
        public int Events { get; set; }
        public bool Truncated { get; set; }

        /// <summary>The connector was Ok but the local cache write failed — distinct from connector errors.</summary>
        public bool SaveFailed { get; set; }
    }

    /// <summary>
    /// §5 refresh: fetch every connector for the window and replace that account's cached rows.
    /// Per-connector failures stay connector-scoped; offer memory and settings are untouched.
    /// </summary>
    public static class CalendarSync
    {
        /// <summary>Per-account sequential refresh. Cancellation is cooperative but never corrupts
        /// the cache: an account's write happens only after its OWN fetch returned Ok, and no write
        /// follows a cooperative cancel.</summary>
        public static async System.Threading.Tasks.Task<List<CalendarRefreshRow>> RefreshAsync(
            CalendarStore store, IEnumerable<ICalendarSource> sources, DateTime nowUtc,
            System.Threading.CancellationToken ct)
        {
            var rows = new List<CalendarRefreshRow>();
            foreach (var src in sources ?? Enumerable.Empty<ICalendarSource>())
            {
                if (src == null) continue;
                var row = new CalendarRefreshRow { Provider = src.Provider, AccountId = src.AccountId };
                CalendarFetchResult res;
                try
                {
                    // Same window as the store's expiry: from one hour back to WindowDays ahead.
                    res = await src.FetchAsync(nowUtc.AddHours(-1), nowUtc.AddDays(CalendarStore.WindowDays), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { res = new CalendarFetchResult { State = CalendarFetchState.Error }; }
                row.State = res.State;
                row.Truncated = res.Truncated;
                // Rows of a non-Ok fetch are never written, so an offline or unauthorised account
                // keeps its previous cache.
                if (res.State == CalendarFetchState.Ok)
                {
                    // Provider and account are overwritten from the source so
                    // ReplaceAccountEvents' stamp filter keeps every fetched row.
                    foreach (var e in res.Events)
                    {
                        e.Provider = src.Provider; // trust the source, never the file
                        e.AccountId = src.AccountId;
                    }
                    row.Events = res.Events.Count;
                    row.SaveFailed = !store.ReplaceAccountEvents(src.Provider, src.AccountId, res.Events, nowUtc);
                }
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>Deletes ONE account's token material and drops that account's cached meetings;
        /// returns true only when both succeeded.</summary>
        public static bool Disconnect(CalendarStore store, ICalendarTokenStore tokens, CalendarProvider provider, string accountId, DateTime nowUtc)
        {
            bool ok;
            try { ok = tokens.Remove(provider, accountId); }
            catch { ok = false; }
            // The cache is cleared even when token removal failed, so a disconnect never leaves
            // that account's meetings offered.
            bool eventsOk = store.RemoveAccountEvents(provider, accountId, nowUtc);
            return ok && eventsOk;
        }
    }
}
