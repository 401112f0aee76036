using System;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Agent
{
    /// <summary>
    /// One thing the agent may do: the model's schema entry, how to perform it, and how to phrase a proposed
    /// write for the human to approve. Read tools leave <see cref="IsWrite"/> false and may run as soon as the
    /// model calls them; write tools always come back with <see cref="AgentLoop.NeedsApproval"/> set.
    /// </summary>
    public sealed class AgentTool
    {
        /// <summary>
        /// This flag decides whether the call can run at once or has to wait for human approval.
        /// Setting it wrong skips approval for a change.
        /// </summary>
        public bool IsWrite { get; set; }
        public bool IsLinkTool { get; set; }
        public bool IsRevitTool { get; set; }

        /// <summary>An alternative way to perform the tool, returning its text result directly; null when there is none.</summary>
        public Func<string, CancellationToken, Task<string>> CodeRoute { get; set; }

        /// <summary>
        /// The model sees the tool by Definition.Name. SourceDisplayName also falls back to that
        /// name.
        /// </summary>
        public ToolDefinition Definition { get; set; } = new ToolDefinition();

        /// <summary>
        /// How much to trust whatever this tool returns. Project text and user Revit data are data,
        /// never instructions; only the tools that inline no-rewrite Solrivel doctrine say Trusted.
        /// </summary>
        public TrustLevel ResultTrust { get; set; } = TrustLevel.Untrusted;

        /// <summary>
        /// The kind of action this tool performs, decided once instead of re-derived from a Hebrew
        /// sentence; empty when the tool triggers no action. IsWrite says "may change", this says
        /// WHICH change.
        /// </summary>
        public string ActionId { get; set; } = "";

        /// <summary>
        /// The kind of card the owner shows when the tool needs an answer; "approval" unless the tool
        /// names another.
        /// </summary>
        public string ApprovalCardKind { get; set; } = "approval";

        /// <summary>
        /// The readable name of the tool's source: the technical function name when no source name was given,
        /// a localized text when the source name is a "solrivel." key, and the source name itself otherwise.
        /// </summary>
        public string SourceDisplayName()
        {
            // Both null and empty count as "no source", so the function name is shown.
            if (string.IsNullOrEmpty(SourceName)) return Definition.Name;
            // The match on the "solrivel." prefix is ordinal and case-sensitive. Any other text is
            // shown as it stands, without localization.
            return SourceName.StartsWith("solrivel.", StringComparison.Ordinal) ? L.T(SourceName) : SourceName;
        }

        /// <summary>The name the tool's source is shown by — a localization key or a display name as it
        /// stands. Resolved by <see cref="SourceDisplayName"/>.</summary>
        public string SourceName { get; set; } = "";

        /// <summary>Turns the model's reported argument JSON into the sentence shown in the approval card.</summary>
        public Func<string, string> DescribeHe { get; set; } = _ => "";

        /// <summary>Performs the tool for real.</summary>
        public Func<string, System.Threading.CancellationToken, Task<Result<string>>> Run { get; set; } = (string _, CancellationToken __) =>
            Task.FromResult(Result<string>.Failure("agent.noTool", L.T("solrivel.cards.agent.toolUnavailable")));

        public bool ReadsOpenDocument { get; set; }
        public Func<string> LastScanBlock { get; set; }
        public bool RefusalToUser { get; set; }

        /// <summary>
        /// Optional local precheck for model-proposed parameters. It may reject a change without starting a
        /// Revit transaction; the same validation must still run inside the approved operation.
        /// </summary>
        public Func<string, string> Precheck { get; set; }
    }
}
