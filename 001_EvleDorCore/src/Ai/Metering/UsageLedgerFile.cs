using System;
using System.Collections.Generic;

namespace EvleDor.Core.Ai.Metering
{
    /// <summary>
    /// The usage ledger envelope: known per-provider prices and the monthly cap shown to the user.
    /// </summary>
    public sealed class UsageLedgerFile
    {
        public List<ModelPrice> Prices { get; set; } = new List<ModelPrice>();
        public double MonthlyCapIls { get; set; }
    }

    /// <summary>
    /// Price of one provider, matched by ProviderLabel, in shekels per thousand tokens.
    /// </summary>
    public sealed class ModelPrice
    {
        public string ProviderLabel { get; set; } = "";
        public double InPer1K { get; set; }
        public double OutPer1K { get; set; }
    }
}
