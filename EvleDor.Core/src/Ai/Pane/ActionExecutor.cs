using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Agent.Revit;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Pane;

/// <summary>
/// PRD (2026-08-07, US-018): one action's side-effect made invokable from the panel.
/// </summary>
/// <remarks>
/// The executor is discovered through <see cref="ActionExecutors.Default"/>; an id with NO
/// registered executor keeps <c>pane.noExecutor</c>.
///
/// <para>
/// <b>The per-run cost rule:</b> <see cref="PlannedUses(IPaneHost, int?, IReadOnlyList{string})"/>
/// computes the trial uses one run costs for the host seam - a multi-file run debits once
/// (<see cref="FallbackUsesPerRun"/>) when the host states no cost of its own.
/// </para>
/// </remarks>
public sealed class ActionExecutor
{
    /// <summary>The uses one run is charged when the host has no trial-cost seam - a multi-file
    /// run still debits ONCE.</summary>
    public const int FallbackUsesPerRun = 1;

    /// <summary>The action id this executor realises (e.g. <c>dwg_editor.fix_text</c>).</summary>
    public string ActionId { get; set; } = "";

    /// <summary>
    /// Runs the action for <paramref name="paths"/>, awaiting completion - never fire-and-forget.
    /// Defaults to a <c>pane.noExecutor</c> failure.
    /// </summary>
    public Func<IPaneHost, IReadOnlyList<string>, CancellationToken, Task<Result<FixTextOutcome>>> Run { get; set; }
        = (_, _, _) => Task.FromResult(Result<FixTextOutcome>.Failure("pane.noExecutor", "", null));

    /// <summary>The trial uses one run carrying <paramref name="files"/> inputs costs, without
    /// the input paths.</summary>
    public int? PlannedUses(IPaneHost host, int? files) => PlannedUses(host, files, null);

    /// <summary>
    /// The trial uses one run carrying <paramref name="files"/> inputs costs against the host's
    /// trial exchange: the path-based cost when the host has one (never negative, <c>null</c> when
    /// it states none or fails), else <c>ITrialCost.PlannedUses</c> for the file count (0 or fewer
    /// inputs -> <c>null</c>, a failure -> the fixed-1 fallback), and the fixed-1 fallback when the
    /// host has no cost seam at all. Never throws.
    /// </summary>
    public int? PlannedUses(IPaneHost host, int? files, IReadOnlyList<string>? paths)
    {
        ITrialCostByFiles? table;
        // A cast on a throwing Revit getter is caught so that cost estimation can never fail the
        // panel.
        try { table = host?.Revit as ITrialCostByFiles; }
        catch (Exception) { table = null; }
        if (table != null)
        {
            try
            {
                var planned = table.PlannedUses(ActionId, paths ?? new List<string>());
                // A negative planned figure is clamped to 0, while null from the host means "no
                // statement" and is passed through.
                return planned.HasValue ? Math.Max(0, planned.Value) : (int?)null;
            }
            catch (Exception) { return null;                       // best-effort cost: no statement, no figure
            }
        }
        ITrialCost? cost;
        try { cost = host?.Revit as ITrialCost; }
        catch (Exception) { cost = null; }
        // Only a host with neither cost interface falls back to a flat charge, whatever the file
        // count.
        if (cost == null) return FallbackUsesPerRun;
        // With a per-file seam but no usable count there is nothing to charge against, so no
        // figure is given.
        if (files == null || files.Value <= 0) return null;
        try { return Math.Max(0, cost.PlannedUses(ActionId, files.Value)); }
        catch (Exception) { return FallbackUsesPerRun; }
    }
}

/// <summary>
/// PRD (2026-08-07, US-018): the registry the panel resolves executors from. Unregistered ids
/// resolve to nothing and the panel says <c>pane.noExecutor</c>.
/// </summary>
public static class ActionExecutors
{
    /// <summary>The registered executors, keyed by action id.</summary>
    public static IReadOnlyDictionary<string, ActionExecutor> Default => _default;

    /// <summary>The shipped executors - <c>dwg_editor.fix_text</c> runs the host's text fix.</summary>
    private static readonly IReadOnlyDictionary<string, ActionExecutor> _default =
        new Dictionary<string, ActionExecutor>(StringComparer.Ordinal)
        {
            ["dwg_editor.fix_text"] = new ActionExecutor
            {
                ActionId = "dwg_editor.fix_text",
                Run = (host, paths, ct) => host.Revit.FixText(paths, ct)
            },
        };
}
