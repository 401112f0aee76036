using System;
using System.Globalization;
using System.Linq;
using EvleDor.Core.Ai.Providers.Engines;

namespace EvleDor.Core.Ai.Metering
{
    /// <summary>
    /// The monthly spend against the cap. A run is never stopped halfway, so a new one is refused
    /// once the cap's warning share is spent (<see cref="MonthlyCap"/>), leaving the rest for the
    /// run in flight.
    /// </summary>
    public sealed class UsageLedger
    {
        private readonly UsageLedgerFile _file;
        private readonly Func<DateTimeOffset> _now;

        public UsageLedger(UsageLedgerFile file, Func<DateTimeOffset> now = null)
        {
            _file = file;
            _now = now ?? (() => DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// A cap of zero, below zero or not a number means no cap. Otherwise only this month's spend
        /// counts, so the first run of a new month starts again.
        /// </summary>
        public bool CanStartNew()
        {
            string month = Month();
            double spent = _file.Entries.Where(e => e.Month == month).Sum(e => e.CostIls);
            return MonthlyCap.Evaluate(spent, _file.MonthlyCapIls) == CapState.Ok;
        }

        /// <summary>Adds one provider's calls to this month's entry, priced from the ledger's table.</summary>
        public void Record(string providerLabel, int tokensIn, int tokensOut, int calls)
        {
            string label = providerLabel ?? "";
            string month = Month();
            UsageEntry entry = _file.Entries.FirstOrDefault(e => e.Month == month && e.ProviderLabel == label);
            if (entry == null)
            {
                entry = new UsageEntry { Month = month, ProviderLabel = label };
                _file.Entries.Add(entry);
            }

            entry.TokensIn += tokensIn;
            entry.TokensOut += tokensOut;
            entry.Calls += calls;
            ModelPrice price = _file.PriceFor(label);
            if (price != null) entry.CostIls += price.CostOf(tokensIn, tokensOut);
        }

        /// <summary>The underlying file (for serialization).</summary>
        public UsageLedgerFile ToFile()
        {
            _file.UpdatedAt = _now();
            return _file;
        }

        private string Month()
        {
            return _now().UtcDateTime.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        }
    }
}
