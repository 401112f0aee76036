/*
 * Turns OpenAI error replies into provider stop reasons and decides whether a failed request is
 * worth retrying. Classify combines the HTTP status with the code or type in the reply's "error"
 * object, reading the body part through FromCode. IsRetryable uses the same quota check so an
 * exhausted balance is not retried.
 */
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Providers.Engines
{
    /// <summary>Maps OpenAI error replies to stop reasons and decides what is worth a retry.</summary>
    internal static class OpenAiErrors
    {
        /// <summary>
        /// True when either error.code or error.type is "insufficient_quota".
        /// </summary>
        private static bool IsInsufficientQuota(string body)
        {
            var error = JsonSlice.Member(body, "error");
            return JsonSlice.Str(error, "code") == "insufficient_quota" || JsonSlice.Str(error, "type") == "insufficient_quota";
        }

        /// <summary>
        /// Retries transport errors, 429 unless the quota is exhausted, and 500, 502, 503 and 504;
        /// other statuses, such as 501 or 400, are not retried.
        /// </summary>
        public static bool IsRetryable(HttpReply r)
        {
            if (r.TransportError) { return true; }
            if (r.StatusCode == 429) { return !IsInsufficientQuota(r.Body); }   // an empty balance never recovers by waiting
            return r.StatusCode == 500 || r.StatusCode == 502 || r.StatusCode == 503 || r.StatusCode == 504;
        }

        /// <summary>
        /// Checks run in order, so insufficient_quota wins over any other code; unrecognised or
        /// missing codes give Unknown.
        /// </summary>
        public static ProviderStopReason FromCode(string? errJson)
        {
            var code = JsonSlice.Str(errJson, "code") ?? "";
            var type = JsonSlice.Str(errJson, "type") ?? "";
            if (code == "insufficient_quota" || type == "insufficient_quota") { return ProviderStopReason.NoBalance; }
            if (code == "context_length_exceeded") { return ProviderStopReason.ContextOverflow; }
            if (code == "model_not_found" || code == "DeploymentNotFound") { return ProviderStopReason.ModelGone; }
            if (code == "rate_limit_exceeded") { return ProviderStopReason.Quota; }
            if (code == "invalid_api_key") { return ProviderStopReason.Auth; }
            if (code == "server_error") { return ProviderStopReason.Network; }
            if (code == "content_filter") { return ProviderStopReason.Filtered; }
            return ProviderStopReason.Unknown;
        }

        /// <summary>
        /// The status decides first for 401, 403 and 404. A 400 keeps only the overflow,
        /// missing-model or filter codes, so a 400 with rate_limit_exceeded gives Unknown. Any 5xx
        /// is Network, and other statuses, such as 422, fall back to the body code.
        /// </summary>
        public static ProviderStopReason Classify(HttpReply r)
        {
            if (r.TransportError) { return ProviderStopReason.Network; }
            var fromCode = FromCode(JsonSlice.Member(r.Body, "error"));
            switch (r.StatusCode)
            {
                case 401:
                case 403:
                    return ProviderStopReason.Auth;
                case 404:
                    return ProviderStopReason.ModelGone;
                case 429:
                    return fromCode == ProviderStopReason.NoBalance ? ProviderStopReason.NoBalance : ProviderStopReason.Quota;
                case 400:
                    if (fromCode == ProviderStopReason.ContextOverflow || fromCode == ProviderStopReason.ModelGone
                        || fromCode == ProviderStopReason.Filtered) { return fromCode; }
                    return ProviderStopReason.Unknown;
                default:
                    if (r.StatusCode >= 500) { return ProviderStopReason.Network; }
                    return fromCode;
            }
        }
    }
}
