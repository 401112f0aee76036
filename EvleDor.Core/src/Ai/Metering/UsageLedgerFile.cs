using System;
using System.Collections.Generic;
using System.Linq;

namespace EvleDor.Core.Ai.Metering
{
    /// <summary>
    /// The usage ledger envelope: known per-provider prices, the monthly cap shown to the user and
    /// what was spent each month.
    /// </summary>
    public sealed class UsageLedgerFile
    {
        public int SchemaVersion { get; set; } = 1;
        public DateTimeOffset UpdatedAt { get; set; }
        public List<ModelPrice> Prices { get; set; } = new List<ModelPrice>();
        public double MonthlyCapIls { get; set; }

        /// <summary>What was spent, one entry per month and provider.</summary>
        public List<UsageEntry> Entries { get; set; } = new List<UsageEntry>();

        /// <summary>
        /// The provider's price row, matched case-sensitively with the first match winning, the
        /// same way the chat and summary estimates look it up; null when the provider has none.
        /// </summary>
        internal ModelPrice PriceFor(string providerLabel)
        {
            return Prices?.FirstOrDefault(p => p.ProviderLabel == providerLabel);
        }
    }

    /// <summary>
    /// Price of one provider, matched by ProviderLabel, in shekels per thousand tokens.
    /// </summary>
    public sealed class ModelPrice
    {
        public string ProviderLabel { get; set; } = "";
        public double InPer1K { get; set; }
        public double OutPer1K { get; set; }

        /// <summary>Shekels for the given tokens at this price.</summary>
        internal double CostOf(long tokensIn, long tokensOut)
        {
            return tokensIn / 1000.0 * InPer1K + tokensOut / 1000.0 * OutPer1K;
        }
    }

    /// <summary>One provider's usage in one calendar month (UTC, "yyyy-MM").</summary>
    public sealed class UsageEntry
    {
        public string Month { get; set; } = "";
        public string ProviderLabel { get; set; } = "";
        public long TokensIn { get; set; }
        public long TokensOut { get; set; }
        public int Calls { get; set; }
        /// <summary>
        /// Priced when recorded; usage of a provider with no price row adds nothing here.
        /// </summary>
        public double CostIls { get; set; }
    }
}
