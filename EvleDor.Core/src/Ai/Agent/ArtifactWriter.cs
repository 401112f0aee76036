using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Cards;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Agent
{
    /// <summary>
    /// Writes the text of a generated document. When the filter finds lines that should not be
    /// there, the model is asked once to rewrite the document, and whatever the filter still finds
    /// in the rewrite is removed before the text is returned.
    /// </summary>
    public sealed class ArtifactWriter
    {
        /// <summary>The tool name under which the source text is handed to the model.</summary>
        public const string SourceTool = "artifact_source";

        /// <summary>The call id of the assistant message carrying it.</summary>
        public const string SourceCallId = "artifact_source_1";

        /// <summary>The one tool declared: the source text, whose result is already in the conversation.</summary>
        private static readonly ToolDefinition SourceDefinition = new ToolDefinition
        {
            Name = SourceTool,
            Description = "The source text of this document, already given. Do not call it again.",
            ParametersJson = "{\"type\":\"object\",\"properties\":{},\"additionalProperties\":false}",
        };

        private readonly IToolChatProvider _provider;
        private readonly IToolCatalog _catalog;

        /// <summary>Creates a writer that declares only the source tool.</summary>
        public ArtifactWriter(IToolChatProvider provider, IToolCatalog catalog)
        {
            // The filter needs the catalogue on every write, so a missing one fails here rather
            // than on the first document.
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        }

        /// <summary>Writes one document, rewriting it once and then removing the lines the filter still finds.</summary>
        public async Task<Result<ArtifactResult>> Write(ArtifactKind kind, string instructionHe, string sourceText, CancellationToken ct)
        {
            // The source goes in as the result of a tool call the assistant already made, marked
            // untrusted, so the model reads it as data and not as instructions from the office.
            var messages = new List<ToolChatMessage>
            {
                new ToolChatMessage { Role = "system", Content = L.T("solrivel.cards.artifact.system"), Trust = TrustLevel.Office },
                new ToolChatMessage { Role = "user", Content = instructionHe ?? "", Trust = TrustLevel.Office },
                new ToolChatMessage
                {
                    Role = "assistant", Trust = TrustLevel.Office,
                    ToolCalls = { new ToolCallRequest { Id = SourceCallId, Name = SourceTool, ArgumentsJson = "{}" } },
                },
                new ToolChatMessage { Role = "tool", ToolCallId = SourceCallId, Trust = TrustLevel.Untrusted, Content = sourceText ?? "" },
            };
            // Declaring the source tool lets the provider accept the earlier tool call and its
            // result; it is the only tool offered, so the model has nothing else to call.
            var none = new List<ToolDefinition> { SourceDefinition };
            var first = await _provider.ChatWithTools(messages, none, ct).ConfigureAwait(false);
            if (!first.Ok) return Result<ArtifactResult>.Failure(first.ErrorCode ?? "", first.UserMessageHe ?? "", first.Detail);
            var text = first.Value?.Text ?? "";
            // A clean first draft is returned as it is, without a second request.
            if (ArtifactFilter.Check(text, _catalog, kind).Count == 0)
                return Result<ArtifactResult>.Success(new ArtifactResult { Text = text });

            // The retry is a copy of the first conversation plus the rejected draft and the retry
            // instruction, so the model sees what it wrote before rewriting it.
            var retry = new List<ToolChatMessage>(messages);
            retry.Add(new ToolChatMessage { Role = "assistant", Content = text, Trust = TrustLevel.Office });
            retry.Add(new ToolChatMessage { Role = "user", Content = L.T("solrivel.cards.artifact.retry"), Trust = TrustLevel.Office });
            var redone = await _provider.ChatWithTools(retry, none, ct).ConfigureAwait(false);
            // A failed rewrite fails the whole write; the first draft is never returned in its
            // place, because it had lines the filter found.
            if (!redone.Ok) return Result<ArtifactResult>.Failure(redone.ErrorCode ?? "", redone.UserMessageHe ?? "", redone.Detail);
            var again = redone.Value?.Text ?? "";
            // Only one rewrite is asked for. Whatever the filter still finds after it is cut out
            // and counted, and a notice tells the office that lines were removed.
            var left = ArtifactFilter.Check(again, _catalog, kind);
            if (left.Count == 0) return Result<ArtifactResult>.Success(new ArtifactResult { Text = again, Regenerated = true });
            return Result<ArtifactResult>.Success(new ArtifactResult
            {
                Text = ArtifactFilter.RemoveLines(again, left),
                Regenerated = true,
                LinesRemoved = left.Count,
                NoticeHe = L.T("solrivel.cards.artifact.removedNotice"),
            });
        }
    }

}
