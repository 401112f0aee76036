using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Ai.Providers.Engines;

namespace EvleDor.Core.Ai.Metering
{
    /// <summary>
    /// The price of the engine chosen in setup, put into a ledger's price table. The verified model
    /// table prices the engine's model in dollars per million tokens; with the table's own
    /// conversion rate that becomes shekels per thousand tokens, under the label the engine runs by
    /// (its model id, or its deployment when it has none).
    /// </summary>
    public static class ModelPrices
    {
        /// <summary>
        /// The same ledger, its row for the setup's engine replaced by the current verified price.
        /// Without a readable setup, a verified row for its model or a declared rate, the ledger is
        /// left as it is.
        /// </summary>
        public static UsageLedgerFile WithSetupPrice(UsageLedgerFile ledger)
        {
            EngineConfig config = EngineConfigFile.Read(out bool corrupt);
            if (config == null || corrupt) return ledger;
            string label = config.ModelId.Length > 0 ? config.ModelId : config.Deployment;
            if (label.Length == 0) return ledger;

            IVerifiedModelsSource table = VerifiedModelsData.Current;
            // Azure's model slot is the deployment name, as the setup prices it.
            string model = config.Engine == EngineKind.Azure ? config.Deployment : config.ModelId;
            VerifiedModelRow row = VerifiedModelsTable.Find(table, config.Engine, model);
            double? usdToIls = (table as IPriceRates)?.Rates.UsdToIls;
            if (row == null || usdToIls == null) return ledger;

            ledger.Prices.RemoveAll(p => p.ProviderLabel == label);
            ledger.Prices.Add(new ModelPrice
            {
                ProviderLabel = label,
                InPer1K = row.PriceInPerM * usdToIls.Value / 1000.0,
                OutPer1K = row.PriceOutPerM * usdToIls.Value / 1000.0,
            });
            return ledger;
        }
    }
}
