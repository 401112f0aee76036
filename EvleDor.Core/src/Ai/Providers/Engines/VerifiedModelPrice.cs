using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Providers.Engines;

/// <summary>A model from the re-verified table, fully assembled: the engine, the API identifier the
/// engine actually sends, the retirement date when one is known, and the two verified prices.</summary>
internal sealed class VerifiedModelRow
{
    public EngineKind Engine { get; set; }
    public string ModelId { get; set; } = "";
    public string RetirementDate { get; set; } = "";
    public double PriceInPerM { get; set; }
    public double PriceOutPerM { get; set; }
}

/// <summary>The table that ships nothing - absence means "the table is not shipped", so every
/// lookup resolves to nothing.</summary>
internal sealed class EmptyVerifiedModels : IVerifiedModelsSource
{
    /// <summary>Returned by <see cref="VerifiedModelsData.Current"/> when no file is readable.</summary>
    public static readonly EmptyVerifiedModels Instance = new EmptyVerifiedModels();

    /// <inheritdoc />
    public IReadOnlyList<VerifiedModelRow> Rows { get; } = new VerifiedModelRow[0];
}

/// <summary>
/// A loaded table pinned as one snapshot, so successive lookups against it see the same rows and
/// rates even when the file is refreshed in between.
/// </summary>
internal sealed class FixedVerifiedModels : IVerifiedModelsSource, IPriceRates
{
    /// <summary>Builds a fixed source around an already-parsed row list, with unknown rates.</summary>
    public FixedVerifiedModels(IReadOnlyList<VerifiedModelRow> rows) : this(rows, null) { }

    /// <summary>Builds a fixed source around an already-parsed row list and rate pair.</summary>
    public FixedVerifiedModels(IReadOnlyList<VerifiedModelRow> rows, PriceRates? rates)
    {
        Rows = rows;
        Rates = rates ?? PriceRates.Unknown;
    }

    /// <inheritdoc />
    public IReadOnlyList<VerifiedModelRow> Rows { get; }

    /// <inheritdoc />
    public PriceRates Rates { get; }
}

/// <summary>The conversion rate and non-global variant factor declared by the table; each is
/// <c>null</c> when the table does not declare it.</summary>
internal sealed class PriceRates
{
    /// <summary>Neither rate declared.</summary>
    public static readonly PriceRates Unknown = new PriceRates(null, null);

    public PriceRates(double? usdToIls, double? nonGlobalFactor)
    {
        UsdToIls = usdToIls;
        NonGlobalFactor = nonGlobalFactor;
    }

    public double? UsdToIls { get; }

    public double? NonGlobalFactor { get; }
}

/// <summary>
/// Reads the shipped re-verified price table (PRD, 2026-08-08, US-055) in the frozen
/// <c>verified-models.json</c> shape. Every defect degrades to a failed parse, never an exception.
/// </summary>
internal static class VerifiedModelsTable
{
    /// <summary>Parses the table document. <paramref name="rows"/> is always usable; the result is
    /// <c>false</c> when nothing parseable was found.</summary>
    public static bool TryParse(string? json, out List<VerifiedModelRow> rows, out string signature)
        => TryParse(json, out rows, out signature, out _);

    /// <summary>
    /// Parses the table document, rates included - the conversion rate and non-global variant
    /// factor, read from the table rather than compiled in. Each <paramref name="rates"/> member is
    /// independently <c>null</c> when its own key is absent, so a document carrying the rows but
    /// not yet the rates still yields the rows.
    /// </summary>
    public static bool TryParse(
        string? json, out List<VerifiedModelRow> rows, out string signature, out PriceRates rates)
    {
        rows = new List<VerifiedModelRow>();
        signature = "";
        rates = PriceRates.Unknown;
        if (string.IsNullOrWhiteSpace(json)) return false;
        if (!JsonSlice.IsObject(json)) return false;          // unreadable -> Unknown downstream, never thrown

        var arr = JsonSlice.Member(json, "rows");
        if (arr == null || !JsonSlice.IsArray(arr)) return false;
        signature = JsonSlice.Str(json, "signature") ?? "";
        foreach (var el in JsonSlice.Items(arr))
        {
            var engine = JsonSlice.Str(el, "engine");
            var model = JsonSlice.Str(el, "modelId");
            // A row without an engine or model id refuses the whole table rather than being
            // skipped.
            if (engine == null || string.IsNullOrWhiteSpace(model)) return false;
            // The enum's default value is rejected because a zero EngineKind is not a real engine;
            // numeric strings also parse through Enum.TryParse and are allowed if they name a
            // defined non-default value.
            if (!Enum.TryParse(engine, ignoreCase: true, out EngineKind kind) || kind == default(EngineKind)) return false;
            // An absent price reads as 0, a legal free price; only a malformed or negative value
            // fails.
            var inP = Dbl(JsonSlice.Member(el, "priceInPerM"));
            var outP = Dbl(JsonSlice.Member(el, "priceOutPerM"));
            if (inP < 0 || outP < 0) return false;            // negative OR malformed - neither is a price
            rows.Add(new VerifiedModelRow
            {
                Engine = kind,
                ModelId = model,
                RetirementDate = JsonSlice.Str(el, "retirementDate") ?? "",
                PriceInPerM = inP,
                PriceOutPerM = outP,
            });
        }
        // Rates are checked only after every row has parsed, and a bad rate fails the whole
        // document even though the rows were valid.
        if (!Rate(JsonSlice.Member(json, "usdToIls"), out var usdToIls)) return false;
        if (!Rate(JsonSlice.Member(json, "nonGlobalFactor"), out var nonGlobal)) return false;
        rates = new PriceRates(usdToIls, nonGlobal);
        return true;
    }

    //  An absent key is a legal "not declared" - but a PRESENT key that is not a positive number is
    //  a malformed document this file is refused over, NOT a value to fall back on.
    private static bool Rate(string? raw, out double? value)
    {
        value = null;
        if (raw == null) return true;
        var v = Dbl(raw);
        // Zero is refused along with negatives, since a zero conversion rate or factor would erase
        // every price; -1 from Dbl lands here too.
        if (v <= 0) return false;
        value = v;
        return true;
    }

    //  0 for an absent value, -1 for anything that is not a finite number, so a NaN/Infinity
    //  price is refused like a negative one.
    private static double Dbl(string? raw)
    {
        if (raw == null) return 0;
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            || double.IsNaN(v) || double.IsInfinity(v)) return -1;
        return v;
    }

    /// <summary>The row for an exact (engine, API model id) pair, or <c>null</c> - the row's
    /// parameters are never inferred from a neighbour.</summary>
    public static VerifiedModelRow? Find(IVerifiedModelsSource src, EngineKind engine, string modelId)
    {
        foreach (var r in src.Rows)
            if (r.Engine == engine && string.Equals(r.ModelId, modelId, StringComparison.Ordinal)) return r;
        return null;
    }
}

/// <summary>The resolution used by the dialog engines and the cost hint (PRD, 2026-08-08,
/// US-055) - the <see cref="RecommendedModelsData"/> shape, identical reasons.</summary>
internal static class VerifiedModelsData
{
    /// <summary>The file name, by the lookup contract.</summary>
    public const string FileName = "verified-models.json";

    /// <summary>Test hook - read this file instead of the shipped one. Hidden from Revit's
    /// single-entry-point scan.</summary>
    internal static string? PathOverride { get; set; }

    /// <summary>The shipped price table, resolved beside the engine assembly.</summary>
    public static string DefaultPath
    {
        get
        {
            try
            {
                var dir = Path.GetDirectoryName(typeof(VerifiedModelsData).Assembly.Location);
                return string.IsNullOrEmpty(dir) ? "" : Path.Combine(dir!, FileName);
            }
            catch (Exception) { return ""; }
        }
    }

    /// <summary>
    /// The table in force - never null, never throws. A missing, unreadable or malformed file
    /// resolves to <see cref="EmptyVerifiedModels.Instance"/>; a file that parses is pinned as a
    /// <see cref="FixedVerifiedModels"/> with its rows and rates.
    /// </summary>
    public static IVerifiedModelsSource Current
    {
        get
        {
            // Unlike the recommended table, there is no refreshed-copy step here: the override or
            // the shipped file, nothing else.
            var path = PathOverride ?? DefaultPath;
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return EmptyVerifiedModels.Instance;
                // Each read builds a new snapshot, so a caller that needs consistent lookups must
                // hold onto one result and not re-read Current.
                return VerifiedModelsTable.TryParse(File.ReadAllText(path), out var rows, out var _, out var rates)
                    ? new FixedVerifiedModels(rows, rates)
                    : EmptyVerifiedModels.Instance;
            }
            catch (Exception) { return EmptyVerifiedModels.Instance; }
        }
    }
}
