using System.Text;

namespace EvleDor.Core.Ai.Providers.Engines
{
    /// <summary>The opaque <see cref="ToolChatMessage.ProviderState"/> envelope:
    /// {"e":"openai","v":1,"items":[ ...original output items verbatim... ]}. The reading
    /// provider must match "e" and "v" or start fresh.</summary>
    internal static class ProviderStateCodec
    {
        public const int Version = 1;

        /// <summary>raw and extraRaw are spliced verbatim (the original items / reasoning object).</summary>
        public static string Wrap(string engine, string member, string raw, string? extraMember = null, string? extraRaw = null)
        {
            var sb = new StringBuilder();
            sb.Append("{\"e\":"); JsonOut.Str(sb, engine);
            sb.Append(",\"v\":").Append(Version);
            // raw must already be valid JSON; it is inserted without escaping.
            sb.Append(','); JsonOut.Str(sb, member); sb.Append(':').Append(raw);
            // The extra member is written only when both its name and value are given.
            if (extraMember != null && extraRaw != null) { sb.Append(','); JsonOut.Str(sb, extraMember); sb.Append(':').Append(extraRaw); }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>null unless the envelope is this engine at this version and holds the member.</summary>
        public static string? Read(string? state, string engine, string member)
        {
            if (string.IsNullOrWhiteSpace(state)) { return null; }
            if (JsonSlice.Str(state, "e") != engine) { return null; }
            // A number other than 1, or a missing version, makes the state unreadable, so older
            // envelopes start fresh.
            if (JsonSlice.Num(state, "v") != Version) { return null; }
            return JsonSlice.Member(state, member);
        }
    }
}
