/*
 * Maps each supported engine to the web page where a user creates an API key, with a localization
 * key for the wizard's button and the label of the button to press on that page. UrlFor turns a
 * wire engine name into its catalog URL through WizardWire.EngineFromWire, and IsCatalogUrl tells
 * whether a URL is one of these catalog entries.
 */
using System;
using System.Collections.Generic;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Wizard
{
    public sealed class EngineKeyPage
    {
        public EngineKind Engine { get; set; }
        public string Url { get; set; } = "";
        public string ButtonKey { get; set; } = "";
        public string PressLabel { get; set; } = "";
    }

    public static class EngineKeyPages
    {
        public static readonly IReadOnlyList<EngineKeyPage> All = new[]
        {
            new EngineKeyPage
            {
                Engine = EngineKind.Anthropic,
                Url = "https://console.anthropic.com/settings/keys",
                ButtonKey = "solrivel.wizard.key.page.anthropic",
                PressLabel = "Create Key"
            },
            new EngineKeyPage
            {
                Engine = EngineKind.OpenAi,
                Url = "https://platform.openai.com/api-keys",
                ButtonKey = "solrivel.wizard.key.page.openai",
                PressLabel = "Create new secret key"
            },
            new EngineKeyPage
            {
                Engine = EngineKind.Gemini,
                Url = "https://aistudio.google.com/apikey",
                ButtonKey = "solrivel.wizard.key.page.gemini",
                PressLabel = "Create API key"
            }
        };

        /// <summary>
        /// Returns null when the wire name resolves to EngineKind.None or to an engine with no
        /// entry; the None test keeps an entry whose Engine was left at None from ever matching.
        /// </summary>
        public static string UrlFor(string engineWire)
        {
            EngineKind engine = WizardWire.EngineFromWire(engineWire);
            foreach (EngineKeyPage page in All)
            {
                if (page.Engine == engine && engine != EngineKind.None) return page.Url;
            }
            return null;
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so a URL that differs only in letter case
        /// or a trailing slash is not a catalog URL.
        /// </summary>
        public static bool IsCatalogUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            foreach (EngineKeyPage page in All)
            {
                if (string.Equals(page.Url, url, StringComparison.Ordinal)) return true;
            }
            return false;
        }

    }
}
