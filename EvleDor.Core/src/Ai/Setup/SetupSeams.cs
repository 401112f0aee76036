using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EvleDor.Core.Ai.Setup
{
    /// <summary>
    /// שלב ההקמה שאליו הגיע תהליך Azure.
    /// </summary>
    public enum SetupStatus
    {
        PlanReady,
        NeedsGlobalConsent,
        NeedsAdmin,
        Done,
        Failed
    }

    /// <summary>
    /// בורר המנוי בצד המארח: מציג את המנויים ומחזיר את המזהה שנבחר.
    /// </summary>
    public interface ISubscriptionChooser
    {
        /// <summary>
        /// An empty or null answer means the choice was cancelled.
        /// </summary>
        Task<string> Choose(IReadOnlyList<ArmSubscription> subscriptions, string rememberedId, CancellationToken ct);
    }
}
