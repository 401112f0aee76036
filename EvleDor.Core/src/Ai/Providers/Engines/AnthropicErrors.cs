/*
 * Turns a failed reply from the messages endpoint into two answers: whether to try again, and
 * which ProviderStopReason explains the failure. IsRetryable looks only at the transport flag and
 * the status code. Classify checks the status code first and falls back to the error type read
 * from the JSON body.
 */
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Providers.Engines
{
    internal static class AnthropicErrors
    {
        public static bool IsRetryable(HttpReply r) =>
            r.TransportError || r.StatusCode == 429 || r.StatusCode == 500 || r.StatusCode == 502 ||
            r.StatusCode == 503 || r.StatusCode == 504 || r.StatusCode == 529;

        public static ProviderStopReason Classify(HttpReply r)
        {
            if (r.TransportError) return ProviderStopReason.Network;
            string type = JsonSlice.Str(JsonSlice.Member(r.Body, "error"), "type") ?? "";
            switch (r.StatusCode)
            {
                case 400:
                    // A 400 is split by its body. The prompt-too-long phrase anywhere in the body
                    // means context overflow. Next, a billing_error type or a low-credit message
                    // means no balance. Anything else stays Unknown.
                    if ((r.Body ?? "").IndexOf("prompt is too long", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        return ProviderStopReason.ContextOverflow;
                    if (type == "billing_error" || (JsonSlice.Str(JsonSlice.Member(r.Body, "error"), "message") ?? "")
                            .IndexOf("credit balance is too low", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        return ProviderStopReason.NoBalance;
                    return ProviderStopReason.Unknown;
                case 401: return ProviderStopReason.Auth;
                case 402: return ProviderStopReason.NoBalance;
                case 403: return ProviderStopReason.Auth;
                case 404: return ProviderStopReason.ModelGone;
                case 413: return ProviderStopReason.ContextOverflow;
                case 429: return ProviderStopReason.Quota;
                // Unlisted codes test the error type in this order, so a 500 carrying
                // billing_error reports NoBalance, not Network.
                default:
                    if (type == "billing_error") return ProviderStopReason.NoBalance;
                    if (type == "authentication_error" || type == "permission_error") return ProviderStopReason.Auth;
                    if (r.StatusCode >= 500 || type == "overloaded_error" || type == "api_error") return ProviderStopReason.Network;
                    return ProviderStopReason.Unknown;
            }
        }
    }
}
