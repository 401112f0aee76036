using System;
using System.Globalization;

namespace EvleDor.Core.Ai.Index
{
    /// <summary>
    /// A calendar date found in text.
    /// </summary>
    internal struct DateRef : IEquatable<DateRef>
    {
        /// <summary>Year 0 = the year was not stated.</summary>
        public int Year, Month, Day;
        /// <summary>
        /// Any month and day are accepted; no calendar validation happens here.
        /// </summary>
        public DateRef(int year, int month, int day) { Year = year; Month = month; Day = day; }

        /// <summary>Two references agree when day, month and any stated year match; a year missing on
        /// EITHER side is agreement.</summary>
        public bool Matches(DateRef other) { return Day == other.Day && Month == other.Month && (Year == 0 || other.Year == 0 || Year == other.Year); }

        public bool Equals(DateRef o) { return Year == o.Year && Month == o.Month && Day == o.Day; }
        public override bool Equals(object obj) { return obj is DateRef && Equals((DateRef)obj); }
        /// <summary>
        /// Year 0 hashes apart from stated years, consistent with Equals but not with Matches.
        /// </summary>
        public override int GetHashCode() { return (Year * 13 + Month) * 32 + Day; }
        public override string ToString()
        {
            return Year.ToString("0000", CultureInfo.InvariantCulture) + "-" + Month.ToString("00", CultureInfo.InvariantCulture)
                   + "-" + Day.ToString("00", CultureInfo.InvariantCulture);
        }
    }
}
