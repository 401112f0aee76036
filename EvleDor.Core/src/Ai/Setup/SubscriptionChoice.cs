/*
 * Lets the user pick an Azure subscription through an ISubscriptionChooser and maps the returned
 * id back to the listed entry. The constants are text keys for the chooser's prompt and buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Setup
{
    /// <summary>
    /// בחירת המנוי מתוך רשימת המנויים של החשבון.
    /// </summary>
    public static class SubscriptionChoice
    {
        public const string TitleKey = "solrivel.engines.azure.sub.title";
        public const string ConfirmOneKey = "solrivel.engines.azure.sub.confirmOne";
        public const string PickManyKey = "solrivel.engines.azure.sub.pickMany";
        public const string GoKey = "solrivel.engines.azure.sub.go";
        public const string CancelKey = "solrivel.engines.azure.sub.cancel";

        /// <summary>
        /// תשובה ריקה או מזהה שאינו ברשימה מחזירים null, כביטול ולא כניחוש.
        /// </summary>
        public static async Task<ArmSubscription> Pick(
            IReadOnlyList<ArmSubscription> subscriptions,
            string rememberedId,
            ISubscriptionChooser chooser,
            CancellationToken ct)
        {
            // Returns null without prompting when there is no chooser or no subscriptions to
            // offer.
            if (chooser == null || subscriptions == null || subscriptions.Count == 0)
            {
                return null;
            }

            // A null remembered id is passed as "", so the chooser always receives a string.
            // ConfigureAwait(false) resumes off the caller's context.
            string answer = await chooser.Choose(subscriptions, rememberedId ?? "", ct).ConfigureAwait(false);
            string id = answer;
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            // The id is matched ignoring case. An id not found in the list returns null.
            return subscriptions.FirstOrDefault(s => string.Equals(s.SubscriptionId, id, StringComparison.OrdinalIgnoreCase));
        }

        public static string Label(ArmSubscription s)
        {
            // Falls back to the subscription id when the display name is blank.
            return string.IsNullOrWhiteSpace(s.DisplayName) ? s.SubscriptionId : s.DisplayName;
        }
    }
}
