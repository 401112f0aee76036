using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace EvleDor.Core.Ai.Meetings.Calendar
{
    /// <summary>Stored-token read/write/delete behind the connector.</summary>
    public interface ICalendarTokenStore
    {
        /// <summary>Returns true when stored material exists.</summary>
        bool TryRead(CalendarProvider provider, string accountId, out string json);

        /// <summary>Returns false when the secure write did not happen.</summary>
        bool Write(CalendarProvider provider, string accountId, string json);

        /// <summary>Returns false when the secure delete did not happen or is unconfirmed.</summary>
        bool Remove(CalendarProvider provider, string accountId);

        /// <summary>The stored account ids for exactly one provider.</summary>
        IEnumerable<string> AccountIds(CalendarProvider provider);
    }

    public sealed class CalendarSourceConfig
    {
        public CalendarProvider Provider { get; set; }

        /// <summary>Connector endpoint base address.</summary>
        public string BaseUrl { get; set; } = "";

        /// <summary>The account the token belongs to.</summary>
        public string AccountId { get; set; } = "";

        /// <summary>The user's own address; marks own events.</summary>
        public string SelfAddress { get; set; } = "";

        /// <summary>Calendar ids to include; empty = primary only.</summary>
        public List<string> CalendarIds { get; set; } = new List<string>();

        /// <summary>Organization mail domains; attendees outside them mark ExternalAttendee.</summary>
        public List<string> OrgDomains { get; set; } = new List<string>();

        /// <summary>
        /// Not used by the shown code; read by a connector built from this config.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Caps paging; reaching it with pages left sets CalendarFetchResult.Truncated.
        /// </summary>
        public int MaxPages { get; set; } = 5;

        public override string ToString()
        {
            // Fixed text so formatting the config never prints the address, account or domains.
            return "CalendarSourceConfig";
        }
    }
}
