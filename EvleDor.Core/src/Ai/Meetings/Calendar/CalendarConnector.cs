using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EvleDor.Core.Ai.Meetings.Calendar
{
    public sealed class CalendarFetchResult
    {
        public CalendarFetchState State { get; set; }
        public List<CalendarEvent> Events { get; set; } = new List<CalendarEvent>();

        /// <summary>Items skipped by the connector.</summary>
        public int Skipped { get; set; }

        /// <summary>True when the bounded page window was cut while more pages remained.</summary>
        public bool Truncated { get; set; }
    }

    /// <summary>§6/§7 adapter contract. Fetch performs no writes; the tick/refresh host owns saves.</summary>
    public interface ICalendarSource
    {
        CalendarProvider Provider { get; }
        string AccountId { get; }
        /// <summary>
        /// Must not write to the store; CalendarSync saves the result.
        /// </summary>
        Task<CalendarFetchResult> FetchAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct);
    }
}
