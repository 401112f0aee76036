using System.Collections.Generic;

namespace EvleDor.Core.Ai.Providers.Engines
{
    /// <summary>Where spending stands against the monthly cap.</summary>
    public enum CapState
    {
        Ok,
        /// <summary>80% of the cap or more is spent.</summary>
        Warn80,
        Stop
    }

    /// <summary>The shape of one fit case: how many tool calls it expects.</summary>
    public enum FitKind
    {
        Single,
        TwoReads,
        RoundTrip,
        NoTool
    }

    /// <summary>The source of the re-verified model table.</summary>
    internal interface IVerifiedModelsSource
    {
        IReadOnlyList<VerifiedModelRow> Rows { get; }
    }

    /// <summary>A source that also declares the table's price rates.</summary>
    internal interface IPriceRates
    {
        PriceRates Rates { get; }
    }
}
