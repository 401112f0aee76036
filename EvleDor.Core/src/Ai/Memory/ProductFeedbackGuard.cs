using System;
using System.Linq;
using System.Text.RegularExpressions;
using EvleDor.Core.Ai.Index;

namespace EvleDor.Core.Ai.Memory
{
    /// <summary>
    /// Tells a remark about the product itself ("SOLRIVEL should show an indicator", "the bot
    /// needs a button") apart from a decision of the project, so it never lands in the project
    /// memory. The product's name counts anywhere; an assistant or feature word counts in the
    /// subject, and in the quote only when the quote names both an assistant and a feature. Phrases
    /// such as "customer service" do not count as an assistant.
    /// </summary>
    public static class ProductFeedbackGuard
    {
        private static readonly Regex WordRx = new Regex(@"[\p{L}\p{N}'׳]+", RegexOptions.CultureInvariant);

        public static bool IsAboutProduct(string subject, string quote)
        {
            string s = subject ?? "", q = quote ?? "";
            if (ProductFeedbackVocabulary.SelfName.IsMatch(s) || ProductFeedbackVocabulary.SelfName.IsMatch(q)) return true;
            string[] subjectWords = Words(s);
            if (subjectWords.Any(w => ProductFeedbackVocabulary.AgentWords.Contains(w) || ProductFeedbackVocabulary.FeatureWords.Contains(w)))
                return true;
            string[] quoteWords = Words(q);
            return quoteWords.Any(ProductFeedbackVocabulary.AgentWords.Contains)
                && quoteWords.Any(ProductFeedbackVocabulary.FeatureWords.Contains);
        }

        private static string[] Words(string text)
        {
            string t = text;
            foreach (string phrase in ProductFeedbackVocabulary.ServicePhrases)
                t = Regex.Replace(t, Regex.Escape(phrase), " ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return WordRx.Matches(t).Cast<Match>().Select(m => m.Value.Replace('׳', '\'')).ToArray();
        }
    }
}
