using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Providers.Engines
{
    /// <summary>
    /// Runs the fixed fit cases against one engine and judges them. Every request offers the
    /// whole tool list; a read the model asks for is answered with the case's fake result.
    /// </summary>
    internal static class FitRunner
    {
        /// <summary>At most one case missed: the engine may write.</summary>
        public const int FullAt = 11;
        /// <summary>Below this the engine is not saved at all.</summary>
        public const int LimitedAt = 8;

        /// <summary>
        /// Failures that are the model's answer to one case, not a fault of the connection: they
        /// fail that case and the run goes on. Every other failure ends the run with its code.
        /// </summary>
        private static readonly string[] CaseFailures =
        {
            ProviderErrorCodes.Refused, ProviderErrorCodes.Filtered, ProviderErrorCodes.BadResponse,
            ProviderErrorCodes.UnknownCallId,
        };

        public static async Task<Result<FitResult>> Run(IToolChatProvider provider, VerifiedModelRow verified,
            Action<int> onCaseDone, CancellationToken ct)
        {
            var result = new FitResult { Total = FitCases.All.Count };
            var usage = new ToolChatReply();
            int done = 0;
            foreach (var c in FitCases.All)
            {
                if (ct.IsCancellationRequested) { return Cancelled(); }
                Result<bool> passed;
                try { passed = await RunCase(provider, c, usage, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return Cancelled(); }
                if (!passed.Ok) { return Result<FitResult>.Failure(passed.ErrorCode, passed.UserMessageHe, passed.Detail); }
                if (passed.Value) { result.Passed++; } else { result.FailedCaseIds.Add(c.Id); }
                done++;
                if (onCaseDone != null) { onCaseDone(done); }
            }
            result.Mode = result.Passed >= FullAt ? EngineMode.Full
                        : result.Passed >= LimitedAt ? EngineMode.Limited
                        : EngineMode.NotSaved;
            result.TokensIn = usage.TokensIn;
            result.TokensOut = usage.TokensOut;
            result.EstimatedCostUsd = verified == null ? 0d
                : CostMeter.Cost(verified.PriceInPerM, verified.PriceOutPerM, usage.TokensIn, usage.TokensOut, usage.CachedTokensIn)
                    .GetValueOrDefault();
            return Result<FitResult>.Success(result);
        }

        /// <summary>
        /// Single and no-tool cases are judged on the first reply. Two-read and round-trip cases
        /// must ask for exactly their tools first, then answer in words once the results are in.
        /// </summary>
        private static async Task<Result<bool>> RunCase(IToolChatProvider provider, FitCase c, ToolChatReply usage,
            CancellationToken ct)
        {
            var messages = new List<ToolChatMessage>
            {
                new ToolChatMessage { Role = "system", Content = L.T(FitCases.SystemPromptKey) },
                new ToolChatMessage { Role = "user", Content = c.Prompt },
            };
            var first = await Ask(provider, messages, usage, ct).ConfigureAwait(false);
            if (!first.Ok) { return Judged(first); }
            var reply = first.Value;
            switch (c.Kind)
            {
                case FitKind.Single: return Result<bool>.Success(FitGrader.SingleOk(c, reply));
                case FitKind.NoTool: return Result<bool>.Success(FitGrader.NoToolOk(reply));
            }

            var called = new HashSet<string>(reply.ToolCalls.Select(t => t.Name), StringComparer.Ordinal);
            if (reply.ToolCalls.Count != c.Tools.Length || !called.SetEquals(c.Tools)) { return Result<bool>.Success(false); }
            messages.Add(new ToolChatMessage
            {
                Role = "assistant", Content = reply.Text, ToolCalls = reply.ToolCalls, ProviderState = reply.ProviderState,
            });
            foreach (var call in reply.ToolCalls)
            {
                messages.Add(new ToolChatMessage
                {
                    Role = "tool", ToolCallId = call.Id, Content = FitCases.FakeResult(call.Name), Trust = TrustLevel.Untrusted,
                });
            }
            var second = await Ask(provider, messages, usage, ct).ConfigureAwait(false);
            if (!second.Ok) { return Judged(second); }
            return Result<bool>.Success(c.Kind == FitKind.RoundTrip
                ? FitGrader.MarkerOk(second.Value)
                : FitGrader.NoToolOk(second.Value));
        }

        private static async Task<Result<ToolChatReply>> Ask(IToolChatProvider provider, List<ToolChatMessage> messages,
            ToolChatReply usage, CancellationToken ct)
        {
            var r = await provider.ChatWithTools(messages, FitCases.Tools, ct).ConfigureAwait(false);
            if (r.Ok)
            {
                usage.TokensIn += r.Value.TokensIn;
                usage.TokensOut += r.Value.TokensOut;
                usage.CachedTokensIn += r.Value.CachedTokensIn;
            }
            return r;
        }

        // A failure that belongs to the case fails the case; any other ends the run.
        private static Result<bool> Judged(Result<ToolChatReply> r)
        {
            if (r.Ok || CaseFailures.Contains(r.ErrorCode)) { return Result<bool>.Success(false); }
            return Result<bool>.Failure(r.ErrorCode, r.UserMessageHe, r.Detail);
        }

        private static Result<FitResult> Cancelled()
        {
            return Result<FitResult>.Failure(EngineCodes.FitCancelled);
        }
    }
}
