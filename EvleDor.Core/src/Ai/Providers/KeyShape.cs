using System.Text.RegularExpressions;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Providers.Engines;

namespace EvleDor.Core.Ai.Providers
{
    /// <summary>
    /// The engine a pasted key belongs to, read from its shape alone, and the wizard's key
    /// verdicts for provider failures. A shape says nothing about whether the key works.
    /// </summary>
    internal static class KeyShape
    {
        /// <summary>Azure keys: 32 hex characters, or the 84-character keys of newer resources.</summary>
        private static readonly Regex AzureKey = new Regex(@"\A(?:[0-9a-fA-F]{32}|[A-Za-z0-9]{84})\z",
            RegexOptions.CultureInvariant);

        /// <summary>Google API keys: "AIza" and 35 more URL-safe characters.</summary>
        private static readonly Regex GeminiKey = new Regex(@"\AAIza[0-9A-Za-z_-]{35}\z", RegexOptions.CultureInvariant);

        /// <summary>None when the shape names no engine.</summary>
        public static EngineKind Guess(string apiKey)
        {
            string key = (apiKey ?? "").Trim();
            if (key.Length == 0) { return EngineKind.None; }
            // "sk-ant-" is tested before the plain "sk-" every OpenAI key starts with.
            if (key.StartsWith("sk-ant-", System.StringComparison.Ordinal)) { return EngineKind.Anthropic; }
            if (key.StartsWith("sk-", System.StringComparison.Ordinal)) { return EngineKind.OpenAi; }
            if (GeminiKey.IsMatch(key)) { return EngineKind.Gemini; }
            if (AzureKey.IsMatch(key)) { return EngineKind.Azure; }
            return EngineKind.None;
        }

        /// <summary>
        /// With an endpoint beside the key, the endpoint decides: an Azure endpoint makes it an
        /// Azure key whatever its shape, any other endpoint names no engine. Without one the key's
        /// own shape decides.
        /// </summary>
        public static EngineKind Guess(string apiKey, string endpoint)
        {
            if (string.IsNullOrWhiteSpace(endpoint)) { return Guess(apiKey); }
            return AzureTarget.IsAzureEndpoint(endpoint) ? EngineKind.Azure : EngineKind.None;
        }

        public static string ToKeyCode(ProviderStopReason reason)
        {
            return ToKeyCode(ProviderErrorCodes.For(reason));
        }

        /// <summary>
        /// The key verdict for a provider failure code. A failure that says nothing about the key
        /// gives "internal", the wizard's generic failure.
        /// </summary>
        public static string ToKeyCode(string errorCode)
        {
            switch (errorCode)
            {
                case ProviderErrorCodes.Auth: return KeyCheckCodes.Rejected;
                case ProviderErrorCodes.Quota: return KeyCheckCodes.Quota;
                case ProviderErrorCodes.NoBalance: return KeyCheckCodes.NoBalance;
                case ProviderErrorCodes.Network: return KeyCheckCodes.NoNetwork;
                case ProviderErrorCodes.ModelGone: return KeyCheckCodes.ModelUnavailable;
                default: return "internal";
            }
        }
    }
}
