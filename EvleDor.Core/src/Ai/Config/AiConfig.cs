/*
 * Holds the operator's AI settings as one mutable object and turns them into a form that can be
 * shown on screen. AiConfig keeps the provider choice, per-provider endpoints, models and keys,
 * the document folders and the monthly cap. Clone gives a copy whose folder list can be edited
 * without touching the source. AiConfigView.From builds the display object from a config: it
 * copies the plain fields, replaces each key with a set flag and a masked suffix, and never copies
 * the raw key. The view's extra fields are left at their defaults by From, so a caller that wants
 * them shown has to fill them in.
 */
using System;
using System.Collections.Generic;

namespace EvleDor.Core.Ai.Config
{
    /// <summary>
    /// Each kind has an explicit number, so its integer value stays fixed even if members are
    /// reordered; None is 0, which is the Provider value of a newly constructed AiConfig.
    /// </summary>
    public enum AiProviderKind
    {
        None = 0,
        AzureOpenAi = 1,
        Gemini = 2,
        OpenAi = 3,
        PastedChat = 4,   // operator pastes into a vendor UI; engine never drives it
    }

    /// <summary>
    /// Operator-editable AI configuration: provider choice, per-provider endpoints,
    /// models and keys, registered document folders and the monthly cost cap.
    /// </summary>
    public sealed class AiConfig
    {
        /// <summary>
        /// Starts at 1 and Clone copies it unchanged; nothing shown here reads it.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public AiProviderKind Provider { get; set; }

        // Azure OpenAI.
        public string AzureEndpoint { get; set; } = "";      // https://x.openai.azure.com
        public string AzureDeployment { get; set; } = "";    // cheap tier, e.g. gpt-4o-mini
        public string AzureStrongDeployment { get; set; } = "";
        public string AzureApiVersion { get; set; } = "2025-04-01-preview";

        // Google Gemini.
        public string GeminiKey { get; set; } = "";
        /// <summary>
        /// Strings default to "" rather than null, so From reports an untouched key as KeySet false
        /// with an empty mask.
        /// </summary>
        public string GeminiModel { get; set; } = "";

        // OpenAI.
        public string OpenAiKey { get; set; } = "";
        public string OpenAiModel { get; set; } = "";
        public string OpenAiOrg { get; set; } = "";

        // Pasted-chat vendor.
        public string PastedVendor { get; set; } = "";
        public string PastedKey { get; set; } = "";
        public string PastedModel { get; set; } = "";

        // Registered document folders.
        public List<string> DocumentFolders { get; set; } = new List<string>();

        // Monthly spend cap for the cost circuit breaker.
        public double MonthlyCapIls { get; set; }

        // Demo-only: use the Azure CLI login session as the Azure credential.
        public bool AzCliDemoEnabled { get; set; }

        /// <summary>
        /// Stays at default(DateTimeOffset) until something assigns it; Clone copies the stamp
        /// rather than refreshing it.
        /// </summary>
        public DateTimeOffset UpdatedAt { get; set; }

        /// <summary>
        /// Strings are immutable, so sharing them is harmless; the folder list gets a new List so
        /// that adding to the copy leaves the original alone, and a null list becomes an empty one.
        /// </summary>
        public AiConfig Clone() => new AiConfig
        {
            SchemaVersion = SchemaVersion,
            Provider = Provider,
            AzureEndpoint = AzureEndpoint,
            AzureDeployment = AzureDeployment,
            AzureStrongDeployment = AzureStrongDeployment,
            AzureApiVersion = AzureApiVersion,
            GeminiKey = GeminiKey,
            GeminiModel = GeminiModel,
            OpenAiKey = OpenAiKey,
            OpenAiModel = OpenAiModel,
            OpenAiOrg = OpenAiOrg,
            PastedVendor = PastedVendor,
            PastedKey = PastedKey,
            PastedModel = PastedModel,
            DocumentFolders = new List<string>(DocumentFolders ?? new List<string>()),
            MonthlyCapIls = MonthlyCapIls,
            AzCliDemoEnabled = AzCliDemoEnabled,
            UpdatedAt = UpdatedAt,
        };
    }

    /// <summary>
    /// Display projection for the settings surface: same fields as AiConfig, keys
    /// masked to a short suffix. Folders split into the persisted and the
    /// pending-rescan set.
    /// </summary>
    public sealed class AiConfigView
    {
        /// <summary>
        /// Holds the enum member name, for example "Gemini"; a number with no named member comes
        /// through as its digits.
        /// </summary>
        public string Provider { get; set; } = "";
        public string AzureEndpoint { get; set; } = "";
        public string AzureDeployment { get; set; } = "";
        public string AzureStrongDeployment { get; set; } = "";
        public string AzureApiVersion { get; set; } = "";
        public string GeminiModel { get; set; } = "";
        /// <summary>
        /// A key made only of whitespace gives false here, and Mask trims it to nothing and returns
        /// "", so the flag and the mask agree.
        /// </summary>
        public bool GeminiKeySet { get; set; }
        public string GeminiKeyMasked { get; set; } = "";
        public string OpenAiModel { get; set; } = "";
        public string OpenAiOrg { get; set; } = "";
        public bool OpenAiKeySet { get; set; }
        public string OpenAiKeyMasked { get; set; } = "";
        public string PastedVendor { get; set; } = "";
        public string PastedModel { get; set; } = "";
        public bool PastedKeySet { get; set; }
        public string PastedKeyMasked { get; set; } = "";
        public List<string> DocumentFolders { get; set; } = new List<string>();
        /// <summary>
        /// From does not set this, nor ChatBlocked, TrainsOnData or the three note strings; they
        /// stay empty or false unless the caller assigns them.
        /// </summary>
        public List<string> PendingFolders { get; set; } = new List<string>();
        public double MonthlyCapIls { get; set; }
        public bool ChatBlocked { get; set; }
        public bool TrainsOnData { get; set; }
        public string ChatNoteHe { get; set; } = "";
        public string PrivacyNoteHe { get; set; } = "";
        public string KeyNoticeHe { get; set; } = "";

        /// <summary>Masks a secret down to its last four characters.</summary>
        public static string Mask(string secret)
        {
            // Null or empty input returns "", which never reveals anything.
            if (string.IsNullOrEmpty(secret)) return "";
            var t = secret.Trim();
            // Example: " abcdef1234 " trims to 10 characters and returns four bullets followed by
            // "1234"; "ab" returns two bullets, so a secret of four characters or fewer shows none
            // of its own characters.
            return t.Length <= 4 ? new string('•', t.Length) : "••••" + t.Substring(t.Length - 4);
        }

        /// <summary>
        /// c is dereferenced without a check, so it must not be null; only masked forms of the keys
        /// reach the view.
        /// </summary>
        public static AiConfigView From(AiConfig c) => new AiConfigView
        {
            Provider = c.Provider.ToString(),
            AzureEndpoint = c.AzureEndpoint,
            AzureDeployment = c.AzureDeployment,
            AzureStrongDeployment = c.AzureStrongDeployment,
            AzureApiVersion = c.AzureApiVersion,
            GeminiModel = c.GeminiModel,
            GeminiKeySet = !string.IsNullOrWhiteSpace(c.GeminiKey),
            GeminiKeyMasked = Mask(c.GeminiKey),
            OpenAiModel = c.OpenAiModel,
            OpenAiOrg = c.OpenAiOrg,
            OpenAiKeySet = !string.IsNullOrWhiteSpace(c.OpenAiKey),
            OpenAiKeyMasked = Mask(c.OpenAiKey),
            PastedVendor = c.PastedVendor,
            PastedModel = c.PastedModel,
            PastedKeySet = !string.IsNullOrWhiteSpace(c.PastedKey),
            PastedKeyMasked = Mask(c.PastedKey),
            DocumentFolders = new List<string>(c.DocumentFolders ?? new List<string>()),
            MonthlyCapIls = c.MonthlyCapIls,
        };
    }
}
