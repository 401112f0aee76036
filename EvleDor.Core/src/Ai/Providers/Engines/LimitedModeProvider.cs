/*
 * Wraps another provider so it never sees write tools. Definitions marked IsWrite are removed
 * before the call is forwarded. If the reply still calls one of them by name, the reply is
 * rejected as a bad response. Failures from the inner provider pass through unchanged.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Providers.Engines
{
    internal sealed class LimitedModeProvider : IToolChatProvider
    {
        private readonly IToolChatProvider _inner;

        public LimitedModeProvider(IToolChatProvider inner)
        {
            _inner = inner;
        }

        public IToolChatProvider Inner
        {
            get { return _inner; }
        }

        public EngineKind Engine
        {
            get { return _inner.Engine; }
        }

        public async Task<Result<ToolChatReply>> ChatWithTools(IReadOnlyList<ToolChatMessage> messages,
            IReadOnlyList<ToolDefinition> tools, CancellationToken ct = default(CancellationToken))
        {
            var kept = new List<ToolDefinition>();
            // Names are compared ordinally, so only an exact, case-sensitive name match counts as
            // a write call.
            var writeNames = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var t in tools ?? new ToolDefinition[0])
            {
                if (t.IsWrite) { writeNames.Add(t.Name); } else { kept.Add(t); }
            }
            var inner = await _inner.ChatWithTools(messages, kept, ct).ConfigureAwait(false);
            if (!inner.Ok) { return inner; }
            // One write call rejects the whole reply; none of its text or other calls is returned.
            foreach (var call in inner.Value.ToolCalls)
            {
                if (writeNames.Contains(call.Name))
                {
                    return Result<ToolChatReply>.Failure("provider.bad_response", "", "limited=write_call");
                }
            }
            return inner;
        }
    }
}
