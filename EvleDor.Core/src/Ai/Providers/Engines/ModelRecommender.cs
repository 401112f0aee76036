using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Providers.Engines;

/// <summary>
/// PRD: curating a provider's model catalogue ("All models" vs "Recommended") and choosing the
/// model selected when a panel engine connects.
/// </summary>
/// <remarks>
/// <para>
/// Pure and deterministic - a function of the offered list, the engine and the shipped table - so
/// it is covered headless and the picker and the apply see one answer.
/// </para>
/// <para>
/// <b>The exclusion decision is frozen and covered:</b>
/// </para>
/// <list type="number">
/// <item><description>The floor (<c>RecommendedModelsTable.BuiltInExclude</c>) excludes every
/// non-chat modality and retired endpoint - unconditionally, whatever the shipped file contains.
/// </description></item>
/// <item><description>The shipped file ADDS to the floor (its <c>exclude</c> list), so extending
/// hiding never requires a plugin release.</description></item>
/// <item><description>Markers match name words, never raw substrings: see
/// <see cref="HasMarker"/>.</description></item>
/// </list>
/// <para>
/// <b>The default-pick rule</b> (<see cref="PickDefault"/>): Azure picks the deployment the user
/// created, first in catalogue order. Every other engine walks the shipped ranking to the first
/// candidate matching a marker (see <see cref="Matches"/>); when nothing ranks it, the fallback
/// takes the best-classified candidate: stable before unstable, then the cheapest shipped tier,
/// then the newest version by id (numeric components in id order), then the newest date - six or
/// more consecutive digits counting as one number - then catalogue order.
/// </para>
/// </remarks>
internal static class ModelRecommender
{
    /// <summary>The "chat-capable" curated view: <paramref name="offered"/> minus every curation
    /// marker's matches and every entry without an id, in the order given. Never throws.</summary>
    public static List<ModelInfo> ChatAndTools(
        IReadOnlyList<ModelInfo> offered, RecommendedModelsTable table)
    {
        // Markers from the file come before the built-in floor, but both are applied together, so
        // the file can only add to what is hidden.
        var markers = Markers(table.Exclude, RecommendedModelsTable.BuiltInExclude);
        var keep = new List<ModelInfo>();
        foreach (var m in offered ?? new ModelInfo[0])
        {
            // Entries with a null or blank id are dropped because nothing could be selected by
            // them.
            if (m == null || string.IsNullOrWhiteSpace(m.Id)) continue;
            // A model is hidden if either its id or its display name carries a marker; for example
            // "gpt-4o-mini-tts" normalizes to "-gpt-4o-mini-tts-", which contains "-tts-".
            if (!HasMarker(m.Id, markers) && !HasMarker(m.DisplayName, markers)) keep.Add(m);
        }
        return keep;
    }

    /// <summary>PRD: the model a panel engine selects when it connects.
    /// <para>Azure: the first deployment in the offered list - the one the user created, never
    /// chosen for them. OpenAI/Anthropic/Gemini: the first shipped-ranking marker that matches a
    /// candidate, else the best-classified candidate. Returns <c>null</c> only when no candidate
    /// remains. Never throws.</para></summary>
    public static ModelInfo? PickDefault(
        EngineKind engine, IReadOnlyList<ModelInfo> offered, RecommendedModelsTable table)
    {
        // Azure candidates skip exclusion entirely, since a deployment name the user chose need
        // not carry a model family word.
        var candidates = engine == EngineKind.Azure ? Deployments(offered) : ChatAndTools(offered, table);
        if (candidates.Count == 0) return null;
        if (engine == EngineKind.Azure) return candidates[0];

        // Markers are tried in preference order, and all candidates are tested against one marker
        // before the next marker is tried, so ranking order outweighs catalogue order.
        foreach (var marker in table.RankedFor(engine))
        {
            foreach (var m in candidates) if (Matches(marker, m.Id)) return m;
            // Ids are tried before display names for the same marker, so an id match anywhere in
            // the list wins over a display-name match.
            foreach (var m in candidates) if (Matches(marker, m.DisplayName)) return m;
        }
        return Fallback(engine, candidates, table);
    }

    //  Azure's list is the user's deployment names - every entry counts and none is filtered.
    private static List<ModelInfo> Deployments(IReadOnlyList<ModelInfo> offered)
    {
        var list = new List<ModelInfo>();
        foreach (var m in offered ?? new ModelInfo[0])
            if (m != null && !string.IsNullOrWhiteSpace(m.Id)) list.Add(m);
        return list;
    }

    /// <summary>Does a ranking marker match a model name? Matching is NEVER a raw substring: a
    /// marker matches a name exactly (ignoring case and surrounding spaces), as the family of its
    /// "-latest" alias, or as the family of a version/date suffix - a hyphen followed by a tail of
    /// digits and hyphens that starts with a digit ("claude-haiku-4-20250115" answers to
    /// "claude-haiku"). Any other suffix - "flash-exp", "flash-preview-0520" - does not match.
    /// Never throws.</summary>
    internal static bool Matches(string? entry, string? name)
    {
        var e = (entry ?? "").Trim();
        var n = (name ?? "").Trim();
        if (e.Length == 0 || n.Length == 0) return false;
        if (string.Equals(e, n, StringComparison.OrdinalIgnoreCase)) return true;
        // The name must be at least two characters longer than the entry, enough for a hyphen plus
        // a non-empty tail, which also keeps tail[0] in range below.
        if (n.Length <= e.Length + 1) return false;
        if (!n.StartsWith(e, StringComparison.OrdinalIgnoreCase)) return false;
        // Requiring a hyphen right after the prefix stops "gpt-4" from matching "gpt-4o".
        if (n[e.Length] != '-') return false;
        var tail = n.Substring(e.Length + 1);
        if (string.Equals(tail, "latest", StringComparison.OrdinalIgnoreCase)) return true;
        // A tail that starts with a digit but then goes on to letters, as in "-0520-preview", is
        // rejected by the loop below.
        if (!char.IsDigit(tail[0])) return false;
        for (var i = 0; i < tail.Length; i++)
        {
            if (!char.IsDigit(tail[i]) && tail[i] != '-') return false;
        }
        return true;
    }

    //  pick the best-classified candidate. Ranking (PRD AI model defaults): stable before unstable;
    //  then the cheapest tier the table lists that matches the model id (tier-unlisted candidates
    //  after every listed tier); then the largest version number present in the id, then any
    //  YYYYMMDD date (the newest snapshot), then catalogue order as a last resort. So a model this
    //  build has never heard of is still ranked by family + version.
    private static ModelInfo? Fallback(
        EngineKind engine, List<ModelInfo> candidates, RecommendedModelsTable table)
    {
        var unstable = Markers(table.Unstable, RecommendedModelsTable.BuiltInUnstable);
        var tierMarkers = new List<string>();
        // Tiers are normalized the same way as ids so that "Haiku" and "haiku" compare alike; an
        // entry that normalizes to empty never matches.
        foreach (var t in table.TiersFor(engine)) tierMarkers.Add(Normalize(t).Trim('-'));

        var scored = new List<(ModelInfo M, int Ord, bool UnstableFlag, int Tier, List<int> Version, long Date)>();
        for (var i = 0; i < candidates.Count; i++)
        {
            var m = candidates[i];
            var id = Normalize(m.Id);
            var tier = tierMarkers.Count;                          // unlisted -> ranked after every listed tier
            for (var t = 0; t < tierMarkers.Count; t++)
            {
                // The first listed tier that matches wins, so with tiers ["haiku","sonnet"] an id
                // containing both gets tier 0.
                if (tierMarkers[t].Length > 0 && id.Contains("-" + tierMarkers[t] + "-")) { tier = t; break; }
            }
            // Numbers are read from the raw id; the normalized form would give the same runs
            // because only non-alphanumerics are collapsed.
            ReadNumbers(m.Id, out var version, out var date);
            scored.Add((m, i, HasMarker(m.Id, unstable), tier, version, date));
        }
        scored.Sort((a, b) =>
        {
            var c = a.UnstableFlag.CompareTo(b.UnstableFlag);                    // stable first
            if (c != 0) return c;
            c = a.Tier.CompareTo(b.Tier);                                        // cheapest tier first
            if (c != 0) return c;
            // Arguments are swapped to sort in descending order: [4,1] sorts ahead of [4], because
            // a missing component counts as -1.
            c = CompareVersions(b.Version, a.Version);                           // newest version first
            if (c != 0) return c;
            // Date is 0 when the id has no long digit run, so a dated snapshot outranks an undated
            // one of the same version.
            c = b.Date.CompareTo(a.Date);                                        // then newest date
            if (c != 0) return c;
            return a.Ord.CompareTo(b.Ord);                                       // then catalogue order
        });
        // candidates is non-empty here (checked in PickDefault), so scored[0] always exists.
        return scored[0].M;
    }

    private static int CompareVersions(List<int> a, List<int> b)
    {
        var n = Math.Max(a.Count, b.Count);
        for (var i = 0; i < n; i++)
        {
            // -1 is below any parsed component, which are never negative because NumberStyles.None
            // rejects signs; so a longer version with the same prefix compares greater.
            var x = i < a.Count ? a[i] : -1;
            var y = i < b.Count ? b[i] : -1;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    //  every separated integer in the id; a run of six or more digits is a date (can exceed int.MaxValue).
    private static void ReadNumbers(string? id, out List<int> version, out long date)
    {
        version = new List<int>();
        date = 0;
        var sb = new StringBuilder();
        // The appended space is a non-digit, so a digit run at the very end of the id is still
        // flushed.
        var padded = (id ?? "") + " ";                        // trailing delimiter flushes the last run
        for (var i = 0; i < padded.Length; i++)
        {
            var c = padded[i];
            if (char.IsDigit(c)) { sb.Append(c); continue; }
            if (sb.Length > 0)
            {
                var s = sb.ToString();
                sb.Clear();
                // For "claude-3-5-sonnet-20241022" this gives version [3,5] and date 20241022;
                // only the largest long run is kept as the date.
                if (s.Length >= 6)
                {
                    if (long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var d) && d > date) date = d;
                }
                else if (int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var v)) version.Add(v);
            }
        }
    }

    private static List<string> Markers(IReadOnlyList<string> fromData, IReadOnlyList<string> floor)
    {
        var list = new List<string>();
        foreach (var src in new[] { fromData, floor })
        {
            foreach (var raw in src)
            {
                // Trimming the bounding hyphens lets HasMarker add its own, so every marker is
                // tested as whole words.
                var norm = Normalize(raw).Trim('-');          // "-gpt-5-nano-" -> "gpt-5-nano"
                if (norm.Length > 0 && !list.Contains(norm)) list.Add(norm);
            }
        }
        return list;
    }

    //  word-bounded substring test against already-normalized markers.
    internal static bool HasMarker(string? name, IReadOnlyList<string> normalizedMarkers)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var n = Normalize(name);
        // Because both sides are hyphen-bounded, "embed" matches "-text-embed-3-" but not
        // "-embedding-".
        foreach (var m in normalizedMarkers) if (n.IndexOf("-" + m + "-", StringComparison.Ordinal) >= 0) return true;
        return false;
    }

    /// <summary>Lower-cased, non-alphanumeric runs collapsed to one hyphen, bounded by hyphens -
    /// so a marker only ever matches at a word boundary.</summary>
    internal static string Normalize(string? s)
    {
        // The leading hyphen plus the final check mean every result starts and ends with exactly
        // one hyphen; null or "" gives "-".
        var sb = new StringBuilder().Append('-');
        var src = s ?? "";
        for (var i = 0; i < src.Length; i++)
        {
            var c = src[i];
            // ToLowerInvariant keeps the result independent of the current culture, so the same id
            // always normalizes the same way.
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            else if (sb[sb.Length - 1] != '-') sb.Append('-');
        }
        if (sb[sb.Length - 1] != '-') sb.Append('-');
        return sb.ToString();
    }
}
