using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Cards;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Memory;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;
using EvleDor.Core.Infra.Strings;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Agent
{
    /// <summary>
    /// What a proposed decision would look like, before anyone is asked.
    /// </summary>
    /// <remarks>
    /// Computing this writes nothing.
    /// </remarks>
    public sealed class DecisionProposal
    {
        /// <summary>
        /// False means ErrorHe holds the localized refusal and the rest of the proposal is not to
        /// be used.
        /// </summary>
        public bool Ok { get; set; }
        public string ErrorHe { get; set; } = "";
        public DecisionDraft Draft { get; set; } = new DecisionDraft();

        /// <summary>The document's file name, or the text naming the conversation as the source.</summary>
        public string SourceDisplay { get; set; } = "";

        /// <summary>The record the new one would replace, when there is one.</summary>
        public DecisionRecord Replaces { get; set; }
    }

    /// <summary>
    /// The tool a conversation offers so the model can record a decision.
    /// </summary>
    /// <remarks>
    /// The model copies the quote word for word from a source, the app checks that the copy is
    /// exact, and only then does the app write. A quote that is not in the source is refused, which
    /// is what keeps the model from recording something it invented.
    ///
    /// For that proof to cover what is recorded, the source is read once and the text that was
    /// checked is the text that is saved.
    ///
    /// The source the model names has to be one the conversation already read, so a decision
    /// cannot be pointed at a document nobody opened.
    ///
    /// When no source is named, the office's own conversation is the source, and what is checked
    /// is that the quote really is in what was typed.
    ///
    /// A decision about the product itself is refused, and so is a quote that is too long or
    /// badly shaped.
    /// </remarks>
    public sealed class DecisionRecorder
    {
        public const string ToolName = "project_record_decision";

        /// <summary>What the conversation's own text is called when no document is named.</summary>
        public const string ConversationSource = "conversation";

        private readonly IProjectMemory _memory;
        private readonly Func<string> _conversationText;
        private readonly PathSet _seenPaths;

        public DecisionRecorder(IProjectMemory memory, Func<string> conversationText, PathSet seenPaths)
        {
            _memory = memory ?? throw new ArgumentNullException(nameof(memory));
            _conversationText = conversationText ?? (() => "");
            _seenPaths = seenPaths ?? new PathSet();
            Tool = new AgentTool
            {
                Definition = new Providers.ToolDefinition
                {
                    Name = ToolName,
                    Description = SolrivelStrings.Find("solrivel.cards.model.recordDecisionDescription", false) ?? "",
                    ParametersJson =
                        "{\"type\":\"object\",\"properties\":{" +
                        "\"subject\":{\"type\":\"string\",\"description\":\"A short subject, a few words.\"}," +
                        "\"quote\":{\"type\":\"string\",\"description\":\"The decision, copied word for word from the source.\"}," +
                        "\"source\":{\"type\":\"string\",\"description\":\"'conversation' for the user's own message, or the full path of a document a read tool returned in this conversation.\"}," +
                        "\"supersedes\":{\"type\":\"string\",\"description\":\"Id of the active decision this one replaces, or empty.\"}" +
                        "},\"required\":[\"subject\",\"quote\",\"source\",\"supersedes\"],\"additionalProperties\":false}",
                    IsWrite = true,
                },
                IsWrite = true,
                ApprovalCardKind = "decision",
                ResultTrust = TrustLevel.Office,
                DescribeHe = Describe,
                Precheck = argsJson =>
                {
                    // The same check runs before approval and again at write time, so a refusal
                    // shows up before the card is offered to anyone.
                    var p = Propose(argsJson);
                    return p.Ok ? null : p.ErrorHe;
                },
                Run = (argsJson, _) => Task.FromResult(Write(argsJson)),
            };
        }

        public AgentTool Tool { get; }

        /// <summary>The outcome of the most recent execution; null when the last one was refused.</summary>
        public Result<DecisionRecord> Last { get; private set; }

        /// <summary>Forgets the outcome, for a fresh conversation.</summary>
        public void ClearLast() { Last = null; }

        /// <summary>The message key for a decision about the product itself.</summary>
        public const string ProductFeedbackKey = "solrivel.cards.decision.err.productFeedback";

        /// <summary>The rule to use in place of the one found by name.</summary>
        internal static Func<string, string, bool> ProductGuardOverride;

        /// <summary>
        /// The guard is looked up by name at run time; if the type or method is not there, no
        /// decision is refused as being about the product.
        /// </summary>
        internal const string GuardTypeName = "EvleDor.Core.Ai.Memory.ProductFeedbackGuard";
        internal const string GuardMethodName = "IsAboutProduct";

        /// <summary>
        /// The lookup runs once per process, and a failed lookup is cached as null for good.
        /// </summary>
        private static readonly Lazy<Func<string, string, bool>> RealGuard = new Lazy<Func<string, string, bool>>(ResolveGuard);

        private sealed class DecisionArgs
        {
            public string Subject { get; set; }
            public string Quote { get; set; }
            public string Source { get; set; }
            public string Supersedes { get; set; }
        }

        /// <summary>
        /// Reads the arguments, locates the quote in its source, and says what would happen,
        /// without changing anything.
        /// </summary>
        public DecisionProposal Propose(string argsJson)
        {
            DecisionArgs raw;
            // Malformed or empty arguments become null and end up as the missing-fields refusal,
            // not as an exception.
            try { raw = string.IsNullOrWhiteSpace(argsJson) ? null : MiniJson.Deserialize<DecisionArgs>(argsJson); }
            catch (Exception) { raw = null; }
            var subject = (raw?.Subject ?? "").Trim();
            var quote = (raw?.Quote ?? "").Trim();
            var source = (raw?.Source ?? "").Trim();
            if (subject.Length == 0 || quote.Length == 0) return Refuse("solrivel.cards.decision.err.missing");
            // Quotes longer than 2000 characters, or with a shape the store rejects, are refused
            // with the same message as a quote that is not in its source.
            if (quote.Length > 2000 || !DecisionStore.QuoteShapeOk(quote))
                return Refuse("solrivel.cards.decision.err.notAnchored");
            if (IsAboutProduct(subject, quote)) return Refuse(ProductFeedbackKey);

            var draft = new DecisionDraft { Subject = subject, Quote = quote, Supersedes = (raw?.Supersedes ?? "").Trim() };
            var proposal = new DecisionProposal { Draft = draft };
            // An empty source and "conversation" in any case both mean the office's own text.
            if (source.Length == 0 || string.Equals(source, ConversationSource, StringComparison.OrdinalIgnoreCase))
            {
                // The office's own words, as the conversation stands. No file name, since there is none.
                try { draft.SourceText = _conversationText() ?? ""; }
                catch (Exception) { draft.SourceText = ""; }
                proposal.SourceDisplay = L.T("solrivel.cards.decision.sourceConversation");
            }
            else
            {
                // Only paths a read tool returned in this conversation are accepted, so a decision
                // cannot point at a file nobody opened.
                if (!_seenPaths.Contains(source)) return Refuse("solrivel.cards.decision.err.notSeen");
                SourceText read;
                try { read = SourceTextReader.Read(source); }
                catch (Exception) { read = SourceText.Fail("exception"); }
                if (!read.Ok) return Refuse("solrivel.cards.decision.err.unreadable");
                draft.SourcePath = source;
                // This text is what the quote is checked against and also what is saved with the
                // draft, so the saved source is exactly the one that was verified.
                draft.SourceText = read.Text;
                proposal.SourceDisplay = CardBuilder.FileNameOf(source);
            }
            // This check is what stops an invented quote; it runs after the source text is fixed,
            // for both kinds of source.
            if (!QuoteAnchor.Verify(quote, draft.SourceText)) return Refuse("solrivel.cards.decision.err.notAnchored");

            // With nothing named to replace, a single record already on the subject is the one replaced.
            if (draft.Supersedes.Length == 0)
            {
                try
                {
                    var existing = _memory.Decisions?.OnSubject(subject);
                    // Only when there is exactly one record on the subject is it replaced; with
                    // none or several, nothing is replaced.
                    if (existing != null && existing.Count == 1)
                    {
                        proposal.Replaces = existing[0];
                        draft.Supersedes = existing[0].Id ?? "";
                    }
                }
                catch (Exception) { /* nothing to replace */ }
            }
            else
            {
                // A named id that is not among this subject's records leaves Replaces null, but
                // the draft still carries the id.
                try { proposal.Replaces = _memory.Decisions?.OnSubject(subject)?.FirstOrDefault(r => r.Id == draft.Supersedes); }
                catch (Exception) { proposal.Replaces = null; }
            }
            proposal.Ok = true;
            return proposal;
        }

        private Result<string> Write(string argsJson)
        {
            // Write runs the whole proposal again instead of reusing the one from Precheck, so the
            // source is read and checked at the moment of writing.
            var proposal = Propose(argsJson);
            // Last is cleared on refusal, so a caller never sees the outcome of an earlier
            // decision.
            if (!proposal.Ok) { Last = null; return Result<string>.Failure("decision.refused", proposal.ErrorHe, null); }
            Result<DecisionRecord> outcome;
            // A store that throws is turned into a failed write, so the tool always returns a
            // result.
            try { outcome = _memory.Decisions.Write(proposal.Draft); }
            catch (Exception) { outcome = Result<DecisionRecord>.Failure("memory.write_failed", L.T(MemoryCodesK.KeyOf("memory.write_failed")), null); }
            Last = outcome;
            return outcome.Ok ? Result<string>.Success(L.T("solrivel.cards.decision.saved")) : Result<string>.Failure(outcome.ErrorCode ?? "memory.write_failed", OutcomeMessageHe(outcome), null);
        }

        /// <summary>The line the conversation shows, whatever the outcome. Refusal is a result, not an error.</summary>
        public static string OutcomeMessageHe(Result<DecisionRecord> r)
        {
            if (r.Ok) return L.T("solrivel.cards.decision.saved");
            // A failure with no message of its own falls back to the generic write-failed text.
            return string.IsNullOrWhiteSpace(r.UserMessageHe) ? L.T(MemoryCodesK.KeyOf("memory.write_failed")) : r.UserMessageHe;
        }

        private string Describe(string argsJson)
        {
            var p = Propose(argsJson);
            return p.Ok ? CardText.Plain("solrivel.cards.decision.subject", ("subject", p.Draft.Subject)) : "";
        }

        private static DecisionProposal Refuse(string key)
        {
            return new DecisionProposal { Ok = false, ErrorHe = L.T(key) };
        }

        private static Func<string, string, bool> ResolveGuard()
        {
            try
            {
                var type = typeof(DecisionRecorder).Assembly.GetType(GuardTypeName);
                var mi = type?.GetMethod(GuardMethodName, new[] { typeof(string), typeof(string) });
                // The method must be static, take two strings and return bool; anything else
                // counts as not found.
                if (mi == null || mi.ReturnType != typeof(bool) || !mi.IsStatic) return null;
                return (s, q) => (bool)mi.Invoke(null, new object[] { s, q });
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Whether the proposal is about the product itself. When the rule cannot be found, or
        /// fails, the answer is no.
        /// </summary>
        internal static bool IsAboutProduct(string subject, string quote)
        {
            try
            {
                var g = ProductGuardOverride ?? RealGuard.Value;
                // Setting the override skips the lookup completely. A null guard, or one that
                // throws, gives false.
                return g != null && g(subject, quote);
            }
            catch (Exception) { return false; }
        }
    }
}
