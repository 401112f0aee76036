using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Extract
{
    /// <summary>
    /// Whether project text may be sent to a provider for extraction. A provider that may train on
    /// what it receives gets the text only with the operator's consent (a sample folder).
    /// </summary>
    public static class PrivacyGate
    {
        public const string TrainsOnDataCode = "ai.providerTrainsOnData";

        public static Result<Unit> CheckExtractionAllowed(IInferenceProvider provider, bool operatorConsented)
        {
            if (provider.Privacy?.TrainsOnData == true && !operatorConsented)
            {
                return Result.Failure(TrainsOnDataCode,
                    "השירות שנבחר עשוי להשתמש בתוכן לאימון, ולכן מסמכי הפרויקט לא נשלחים אליו. " +
                    "אפשר לחלץ בו רק מתיקיית דוגמה, או לבחור שירות שאינו מתאמן על התוכן.",
                    "provider=" + provider.Label);
            }
            return Result.Success();
        }
    }
}
