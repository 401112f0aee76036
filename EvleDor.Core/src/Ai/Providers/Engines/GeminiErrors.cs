using System;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Providers.Engines
{
    /// <summary>Maps Gemini error replies to stop reasons and decides what is worth a retry.</summary>
    internal static class GeminiErrors
    {
        public static bool IsRetryable(HttpReply r)
        {
            return r.TransportError || r.StatusCode == 429 || r.StatusCode == 500 || r.StatusCode == 502
                || r.StatusCode == 503 || r.StatusCode == 504;
        }

        /// <summary>
        /// Gemini answers a bad key with 400 and the reason API_KEY_INVALID rather than 401, so a
        /// 400 is read by its reason and message before it counts as unknown.
        /// </summary>
        public static ProviderStopReason Classify(HttpReply r)
        {
            if (r.TransportError) { return ProviderStopReason.Network; }
            var error = JsonSlice.Member(r.Body, "error");
            var status = JsonSlice.Str(error, "status") ?? "";
            var message = JsonSlice.Str(error, "message") ?? "";
            switch (r.StatusCode)
            {
                case 400:
                    if (Has(r.Body, "API_KEY_INVALID") || Has(message, "API key not valid")) { return ProviderStopReason.Auth; }
                    if (Has(message, "exceeds the maximum number of tokens")) { return ProviderStopReason.ContextOverflow; }
                    // FAILED_PRECONDITION is the free tier closed to this region or billing off.
                    if (status == "FAILED_PRECONDITION") { return ProviderStopReason.NoBalance; }
                    return ProviderStopReason.Unknown;
                case 401:
                case 403:
                    return ProviderStopReason.Auth;
                case 404:
                    return ProviderStopReason.ModelGone;
                case 429:
                    return ProviderStopReason.Quota;
                default:
                    if (r.StatusCode >= 500) { return ProviderStopReason.Network; }
                    return ProviderStopReason.Unknown;
            }
        }

        private static bool Has(string text, string part)
        {
            return (text ?? "").IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
