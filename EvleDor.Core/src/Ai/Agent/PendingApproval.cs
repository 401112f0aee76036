using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Agent
{
    /// <summary>
    /// The still-unruned operation a write produced, plus what is needed to show the human what they are
    /// about to approve without re-resolving references: the model's own text about it and the name of the
    /// file it read that text from.
    /// </summary>
    public sealed class PendingApproval
    {
        /// <summary>
        /// This Id is how the pending approval is identified.
        /// </summary>
        public string Id { get; set; } = "";
        public string ToolName { get; set; } = "";
        public string SummaryHe { get; set; } = "";
        /// <summary>
        /// The source file is kept with the pending item, so the card can name where the text came
        /// from without resolving it again.
        /// </summary>
        public string SourceFile { get; set; } = "";

        /// <summary>
        /// The tool call's arguments, recorded so a failed approval can be saved as a resumable checkpoint:
        /// enough to describe the run from zero (a later session has no UI summary string to hand us), and
        /// to replay its arguments, which may differ from the ones the loop captured under the same name.
        /// </summary>
        public string ArgumentsJson { get; set; } = "";

        /// <summary>Which input card the owner shows: Approval (act) or Consent (remember what the answer means).</summary>
        public string CardKind { get; set; } = "approval";
    }
}
