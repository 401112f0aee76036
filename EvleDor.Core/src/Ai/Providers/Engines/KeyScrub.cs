using System;

namespace EvleDor.Core.Ai.Providers.Engines
{
    /// <summary>
    /// Keeps a service key out of everything the engines hand back: error details, model names
    /// and the model's own text.
    /// </summary>
    internal static class KeyScrub
    {
        public const string Mask = "[key]";

        /// <summary>
        /// Keys shorter than this are not real service keys; replacing them would mangle ordinary
        /// text.
        /// </summary>
        private const int MinKeyLength = 8;

        /// <summary>Every occurrence of the key replaced by <see cref="Mask"/>; null reads as "".</summary>
        public static string Scrub(string text, string apiKey)
        {
            if (string.IsNullOrEmpty(text)) { return text ?? ""; }
            string key = (apiKey ?? "").Trim();
            if (key.Length < MinKeyLength) { return text; }
            int at = text.IndexOf(key, StringComparison.Ordinal);
            if (at < 0) { return text; }
            var sb = new System.Text.StringBuilder(text.Length);
            int from = 0;
            while (at >= 0)
            {
                sb.Append(text, from, at - from).Append(Mask);
                from = at + key.Length;
                at = text.IndexOf(key, from, StringComparison.Ordinal);
            }
            sb.Append(text, from, text.Length - from);
            return sb.ToString();
        }

        /// <summary>
        /// A short diagnostic line for a failed reply: the engine, the status and the service's
        /// own error code, for example "engine=openai status=429 error=rate_limit_exceeded". The
        /// body itself never travels, only its error code, and that is scrubbed too.
        /// </summary>
        public static string SafeDetail(string engineTag, HttpReply reply, string apiKey)
        {
            if (reply.TransportError) { return "engine=" + engineTag + " transport"; }
            string detail = "engine=" + engineTag + " status=" + reply.StatusCode;
            string error = ErrorCode(reply.Body);
            if (error.Length > 0) { detail += " error=" + error; }
            return Scrub(detail, apiKey);
        }

        // Services name their error in error.code, error.status or error.type; the first present.
        private static string ErrorCode(string body)
        {
            string err = JsonSlice.Member(body, "error");
            string code = JsonSlice.Str(err, "code") ?? JsonSlice.Str(err, "status") ?? JsonSlice.Str(err, "type")
                ?? (JsonSlice.Num(err, "code")?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "");
            // Only a short token of plain characters travels, never a free-text message.
            var sb = new System.Text.StringBuilder();
            foreach (char c in code)
            {
                if (sb.Length >= 64) { break; }
                if (char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '-') { sb.Append(c); }
            }
            return sb.ToString();
        }
    }
}
