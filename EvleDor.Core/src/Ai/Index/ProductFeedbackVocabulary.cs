using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace EvleDor.Core.Ai.Index
{
    /// <summary>How a message names Solrivel, and the product's own vocabulary.</summary>
    internal static class ProductFeedbackVocabulary
    {
        /// <summary>
        /// "מ" is left out here and added only inside SelfName's character class.
        /// </summary>
        internal const string Prefixes = "והבלכש"; // one-letter Hebrew prefixes

        /// <summary>How the message speaks TO Solrivel: "solrivel", "ויטרו", "ויטרומפתח", or the
        /// same with up to three one-letter Hebrew prefixes.</summary>
        internal static readonly Regex SelfName = new Regex(
            @"(?<![\p{L}\p{N}])(?:solrivel\w*|[" + Prefixes + @"מ]{0,3}ויטרו\p{L}*)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>An assistant, bot or chat.</summary>
        internal static readonly HashSet<string> AgentWords = new HashSet<string>(
            new[]
            {
                "סוכן", "הסוכן", "בוט", "הבוט", "צ'אט", "הצ'אט", "צאט", "צ'אטבוט", "צאטבוט",
                "agent", "agents", "assistant", "chatbot", "bot"
            }, StringComparer.OrdinalIgnoreCase);

        /// <summary>A product feature or surface named on its own.</summary>
        internal static readonly HashSet<string> FeatureWords = new HashSet<string>(
            new[]
            {
                "אינדיקציה", "אינדיקטור", "חיווי", "פיצ'ר", "פיצר", "פיצ'רים", "משוב", "פידבק",
                "כפתור", "באג", "אינדוקס", "אינדקס", "ממשק",
                "indicator", "feature", "features", "feedback", "button", "bug", "indexing", "interface"
            }, StringComparer.OrdinalIgnoreCase);

        /// <summary>Words that name feedback itself.</summary>
        internal static readonly string[] FeedbackWords =
            { "משוב", "פידבק", "feedback" };

        /// <summary>Phrases whose words look agent-shaped but name something else.</summary>
        internal static readonly string[] ServicePhrases = { "שירות לקוחות", "שירות הלקוחות", "customer service", "customer support" };
    }
}
