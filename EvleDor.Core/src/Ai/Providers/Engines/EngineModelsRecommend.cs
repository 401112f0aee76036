using System;
using System.Collections.Generic;
using System.IO;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Infra.Strings;

namespace EvleDor.Core.Ai.Providers.Engines;

/// <summary>
/// PRD: the shipped table of which catalogue models the "All models" view is curated to, per
/// engine, in preference order.
/// </summary>
/// <remarks>
/// <para>
/// It ships as <c>recommended-models.json</c> next to the assembly - the sibling of
/// <c>solrivel-strings.json</c> and <c>verified-models.json</c>, deliberately NOT embedded in the
/// plugin DLL, so the curated set can change (new model, new tier, retired model) without
/// rebuilding.
/// </para>
/// <para>
/// The schema is a JSON object, read with <see cref="JsonSlice"/>:
/// </para>
/// <code>{
///   "updated":  "2026-01",
///   "engines":  { "azure": ["gpt-4o-mini"], "anthropic": ["claude-haiku-3-5"],
///                 "openai": ["gpt-4o-mini"], "gemini":    ["gemini-2.0-flash"] },
///   "tiers":    { "openai": ["haiku", "sonnet", "opus"] },
///   "exclude":  ["preview", "embedding"],
///   "unstable": ["exp", "preview"]
/// }</code>
/// <para>
/// <b>Resilience.</b> A missing file, unreadable text, a malformed document, a non-string array
/// element, or a bad entry never throws - it simply reads as
/// <see cref="RecommendedModelsTable.Empty"/>, leaving only the built-in floors in force. An
/// <i>unknown key</i> or unknown engine name is silently skipped, so a newer table read by an
/// older plugin still loads.
/// </para>
/// </remarks>
internal sealed class RecommendedModelsTable
{
    /// <summary>The table used when no file can be read - no curation, nothing unstable.</summary>
    public static readonly RecommendedModelsTable Empty = new RecommendedModelsTable();

    /// <summary>
    /// Frozen floor markers for the exclusion rule, compiled into the plugin. A candidate matching
    /// ANY of these is hidden from the default view even when the shipped table is empty. These
    /// are deliberately conservative, well-known non-chat families - a modality the engine's chat
    /// invocation cannot use, or a retired endpoint.
    /// </summary>
    internal static readonly string[] BuiltInExclude =
    {
        "tts", "speech", "audio", "native-audio", "realtime", "live", "transcribe", "whisper",
        "music", "lyria", "image", "imagen", "dall-e", "veo", "sora",
        "embedding", "embed", "moderation", "aqa", "robotics", "computer-use", "agent",
        "antigravity", "deep-research", "search", "instruct", "davinci", "babbage", "gemma",
    };

    /// <summary>
    /// Frozen floor markers for the instability rule: the providers' experimental and pre-release
    /// spellings. Extend the shipped <c>unstable</c> array rather than this - it ships.
    /// </summary>
    internal static readonly string[] BuiltInUnstable = { "preview", "exp", "experimental", "beta", "alpha" };

    /// <summary>
    /// Only these four member names are read under "engines" and "tiers"; any other engine key in
    /// the file is never looked up, which is how a newer table with extra engines still loads.
    /// </summary>
    private static readonly (string Name, EngineKind Kind)[] EngineNames =
    {
        ("azure", EngineKind.Azure), ("anthropic", EngineKind.Anthropic),
        ("openai", EngineKind.OpenAi), ("gemini", EngineKind.Gemini),
    };

    /// <summary>Per engine, the curated model-name markers in preference order. A marker is a
    /// model id OR a short family name; <see cref="ModelRecommender"/> matches either.</summary>
    public Dictionary<EngineKind, List<string>> Ranked { get; } = new Dictionary<EngineKind, List<string>>();

    /// <summary>Per engine, the tier order (cheapest first) the fallback pick prefers - see
    /// <see cref="ModelRecommender.PickDefault"/>.</summary>
    public Dictionary<EngineKind, List<string>> Tiers { get; } = new Dictionary<EngineKind, List<string>>();

    /// <summary>Markers hidden from the DEFAULT "chat-capable" view, in addition to
    /// <see cref="BuiltInExclude"/>.</summary>
    public List<string> Exclude { get; } = new List<string>();

    /// <summary>Markers whose matches the fallback pick ranks after stable candidates, in addition
    /// to <see cref="BuiltInUnstable"/>.</summary>
    public List<string> Unstable { get; } = new List<string>();

    /// <summary>When this table was produced - a display hint for "last updated", nothing more.</summary>
    public string Updated { get; set; } = "";

    /// <summary>The curated marker list for an engine, in preference order, or nothing.</summary>
    public IReadOnlyList<string> RankedFor(EngineKind e)
    {
        // An engine with no curated list yields an empty array, so callers can iterate without a
        // null check and fall straight through to the fallback pick.
        if (Ranked.TryGetValue(e, out var list)) return list;
        return new string[0];
    }

    /// <summary>The engine's tier upgrade order - cheapest first or nothing.</summary>
    public IReadOnlyList<string> TiersFor(EngineKind e)
    {
        // Same empty-list rule as the ranking: an engine without tiers gives every candidate the
        // same tier rank in the fallback.
        if (Tiers.TryGetValue(e, out var list)) return list;
        return new string[0];
    }

    /// <summary>Parses the table. <paramref name="table"/> is always a usable instance, and the
    /// result is <c>false</c> when the document is missing or malformed.</summary>
    public static bool TryParse(string? json, out RecommendedModelsTable table)
    {
        // The out value is assigned before any early return, so a caller always gets a usable,
        // possibly partly filled, instance even when the result is false.
        table = new RecommendedModelsTable();
        if (string.IsNullOrWhiteSpace(json)) return false;
        if (!JsonSlice.IsObject(json)) return false;              // unreadable -> Empty, never thrown

        // A missing "updated" becomes "" rather than null; it is display-only and never fails the
        // parse.
        table.Updated = JsonSlice.Str(json, "updated") ?? "";

        // "engines" is the one required section: a document without it is refused, whereas absent
        // "tiers", "exclude" or "unstable" read as empty.
        if (!ReadPerEngine(JsonSlice.Member(json, "engines"), table.Ranked, required: true)) return false;
        // Any malformed section fails the whole parse rather than keeping the parts that did read,
        // so a half-valid file is never put in force.
        if (!ReadPerEngine(JsonSlice.Member(json, "tiers"), table.Tiers, required: false)) return false;
        if (!ReadList(JsonSlice.Member(json, "exclude"), table.Exclude)) return false;
        if (!ReadList(JsonSlice.Member(json, "unstable"), table.Unstable)) return false;
        return true;
    }

    //  engines / tiers: the object's members are engine names; an unknown engine name is skipped.
    private static bool ReadPerEngine(string? obj, Dictionary<EngineKind, List<string>> into, bool required)
    {
        // Absent is an error only for a required section; otherwise it counts as success with
        // nothing added.
        if (obj == null) return !required;
        if (!JsonSlice.IsObject(obj)) return false;
        foreach (var (name, kind) in EngineNames)
        {
            var arr = JsonSlice.Member(obj, name);
            if (arr == null) continue;
            var list = new List<string>();
            // One bad element in any engine's array refuses the whole document, not just that
            // engine.
            if (!ReadList(arr, list)) return false;
            // If a key appears more than once, the last list read for an engine replaces the
            // earlier one instead of being merged with it.
            into[kind] = list;
        }
        return true;
    }

    //  a JSON array of strings -> a de-duplicated, trimmed, empty-free list.
    private static bool ReadList(string? arr, List<string> into)
    {
        // An absent array is legal and leaves the list empty.
        if (arr == null) return true;
        if (!JsonSlice.IsArray(arr)) return false;
        foreach (var el in JsonSlice.Items(arr))
        {
            // Checking for the opening quote is how a number, object or literal element is told
            // apart from a string without decoding it.
            if (el.Length == 0 || el[0] != '"') return false;     // a non-string element is malformed
            var s = (JsonSlice.DecodeString(el) ?? "").Trim();
            // Blank entries and exact duplicates, compared after trimming and case-sensitively,
            // are dropped so the preference order keeps only the first occurrence.
            if (s.Length > 0 && !into.Contains(s)) into.Add(s);
        }
        return true;
    }
}

/// <summary>Resolves the recommended-models table in force.</summary>
internal static class RecommendedModelsData
{
    /// <summary>The file name, by the frozen lookup contract.</summary>
    public const string FileName = "recommended-models.json";

    /// <summary>Test hook - read this file instead of the resolution order. Hidden from Revit's
    /// single-entry-point scan (which looks for public non-static Execute).</summary>
    internal static string? PathOverride { get; set; }

    /// <summary>The table shipped with the engine assembly.</summary>
    public static string ShippedPath
    {
        get
        {
            try
            {
                // Assembly.Location can be empty for an assembly loaded from bytes; the empty
                // result then makes Read return null instead of combining onto the current
                // directory.
                var dir = Path.GetDirectoryName(typeof(RecommendedModelsData).Assembly.Location);
                return string.IsNullOrEmpty(dir) ? "" : Path.Combine(dir!, FileName);
            }
            catch (Exception) { return ""; }
        }
    }

    /// <summary>The app-local refreshed copy (<see cref="StoragePaths.LocalRoot"/>) - the refresh
    /// seam writes here.</summary>
    public static string RefreshedPath => Path.Combine(StoragePaths.LocalRoot, FileName);

    /// <summary>The table in force, by the frozen lookup order: the test override, else a refreshed
    /// copy when one has been cached, else the shipped file, else an empty table. Never throws; an
    /// unreadable file at any step falls through.</summary>
    public static RecommendedModelsTable Current
    {
        get
        {
            // When the override is set, the refreshed and shipped files are never consulted, even
            // if the override file cannot be read.
            if (PathOverride != null) return Read(PathOverride) ?? RecommendedModelsTable.Empty;
            // A refreshed copy that exists but does not parse falls through to the shipped file
            // instead of hiding it.
            return Read(RefreshedPath) ?? Read(ShippedPath) ?? RecommendedModelsTable.Empty;
        }
    }

    private static RecommendedModelsTable? Read(string path)
    {
        try
        {
            // An empty path, as returned by ShippedPath on failure, is treated as no file.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            // A file that parses as false, for example one without "engines", counts as unreadable
            // and falls through.
            return RecommendedModelsTable.TryParse(File.ReadAllText(path), out var t) ? t : null;
        }
        catch (Exception) { return null; }                       // unreadable -> fall through
    }

    /// <summary>Refresh seam: caches a freshly-produced table under the app-local root.
    /// Nothing fetches the network yet - the method exists so the seam is real. The write is
    /// atomic, and a document that does not parse as a table is refused rather than cached.</summary>
    public static bool TrySaveRefreshed(string json)
    {
        // Validating before writing keeps a malformed document from ever becoming the refreshed
        // copy, which Current would otherwise prefer over the shipped file.
        if (!RecommendedModelsTable.TryParse(json, out _)) return false;
        try { AtomicFile.Write(RefreshedPath, json); return true; }
        catch (Exception) { return false; }
    }
}
