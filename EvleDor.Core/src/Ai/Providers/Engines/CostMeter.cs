/*
 * Prices a reply from per-million token rates and grades monthly spend against an optional cap.
 */
using System;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Providers.Engines
{
    public static class CostMeter
    {
        public static double? Estimate(ModelInfo model, int tokensIn, int tokensOut, int cachedIn)
        {
            if (model == null) return null;
            return Cost(model.PriceInPerM, model.PriceOutPerM, tokensIn, tokensOut, cachedIn);
        }

        internal static double? Cost(double priceInPerM, double priceOutPerM, int tokensIn, int tokensOut, int cachedIn)
        {
            if (priceInPerM <= 0 || priceOutPerM <= 0) return null;
            // E.g. 1,000,000 input at 3 and 500,000 output at 15 cost (3,000,000 + 7,500,000) /
            // 1,000,000 = 10.5. Negative counts count as zero, and a non-positive price gives
            // null.
            return (Math.Max(0, tokensIn) * priceInPerM + Math.Max(0, tokensOut) * priceOutPerM) / 1000000.0;
        }
    }

    public static class MonthlyCap
    {
        public static CapState Evaluate(double spentUsd, double? capUsd)
        {
            // No cap, or a zero, negative or NaN cap, never warns or stops. With cap 50, spending
            // 40 gives Warn80 and spending 50 gives Stop.
            if (!capUsd.HasValue || !(capUsd.Value > 0) || double.IsNaN(capUsd.Value)) return CapState.Ok;
            if (spentUsd >= capUsd.Value) return CapState.Stop;
            if (spentUsd >= capUsd.Value * 0.8) return CapState.Warn80;
            return CapState.Ok;
        }
    }
}
