using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EvleDor.Core.Ai.Extract;
using EvleDor.Core.Ai.Providers;

namespace EvleDor.Core.Ai.Chat
{
    /// <summary>
    /// Builds the context for one chat question: the frozen grounding system prompt,
    /// the retrieved snippets, the selection catalogue, plus up to 3 contextual action buttons.
    /// Relevance is decided by <see cref="RetrieveSnippets"/> (pure text scoring over the
    /// already-extracted requirements) — no model call to find context.
    /// </summary>
    public static class ChatContextBuilder
    {
        /// <summary>The EXACT Hebrew cannot-answer sentence (frozen contract with the assistant).</summary>
        public const string NoAnswerHe = "לא נמצא במסמכים שנקראו.";
        /// <summary>
        /// Cap on retrieved snippets; the grounding block numbers them [1] to [8], so raising it
        /// lengthens every prompt.
        /// </summary>
        public const int MaxSnippets = 8;

        /// <summary>
        /// Built on each read. NoAnswerHe is concatenated in so the sentence the model is told to
        /// return stays identical to the constant callers compare against.
        /// </summary>
        public static string SystemPrompt
        {
            get
            {
                return
                    "אתה עוזר לאדריכל בתוך תוכנת רשימות (אלומיניום/מסגרות/נגרות). "
                  + "ענה אך ורק על סמך המידע המצורף מהמסמכים והרשימות של הפרויקט הזה. "
                  + "אסור לך לטעון טענות על תקנים או דרישות מתוך ידע כללי — רק אם הן מופיעות במקורות המצורפים, עם ציטוט. "
                  + "אם המידע אינו מופיע במקורות שנקראו, ענה במדויק: \"" + NoAnswerHe
                  + "\" והצע להוסיף את המסמך לתיקיית הפרויקט. "
                  + "כשאתה מסתמך על מקור, צטט אותו בקצרה. "
                  + "אל תשנה ערכים במודל — אתה יכול רק להציע פעולות שהאדריכל יאשר. "
                  + "כתוב בעברית תקנית ותמציתית.";
            }
        }

        /// <summary>
        /// Assemble one question. <paramref name="chunkText"/> maps a ChunkId to its source text
        /// (null allowed → falls back to the requirement's raw snippet); a "coverage banner" is the
        /// caller-prepared honest "8 of 240 pages" sentence. <paramref name="priorContext"/> is the
        /// session's already-compressed recent window (no extra model call to build it).
        /// </summary>
        public static ChatContext Build(
            string userMessage,
            IReadOnlyList<ChatItemSummary> selection,
            IReadOnlyList<Requirement> requirements,
            Func<string, string> chunkText,
            string coverageBanner,
            IReadOnlyList<ChatTurn> priorContext = null)
        {
            // Null selection or requirements become empty lists, so the steps below never need a
            // null check; a null userMessage yields no tokens and no matches.
            ChatContext ctx = new ChatContext();
            if (selection == null) { selection = Array.Empty<ChatItemSummary>(); }
            if (requirements == null) { requirements = Array.Empty<Requirement>(); }

            // Tokenized once and shared by snippet retrieval and item matching, so both score
            // against the same term set.
            HashSet<string> tokens = Tokenize(userMessage);

            ctx.Snippets = RetrieveSnippets(tokens, requirements, chunkText);
            ctx.RelevantItemIds = RelevantItems(tokens, selection);
            // Actions depend on both earlier results and must run after them; the first snippet,
            // the highest scored, drives the open-source button.
            ctx.Actions = BuildActions(ctx.RelevantItemIds, ctx.Snippets);
            ctx.Messages = BuildMessages(userMessage, selection, ctx.Snippets, coverageBanner, priorContext);
            return ctx;
        }

        /// <summary>
        /// The labelled grounding block (coverage banner + selection + snippets) sent with the
        /// user's question.
        /// </summary>
        public static string BuildGroundingBlock(
            IReadOnlyList<ChatItemSummary> selection,
            IReadOnlyList<RetrievedSnippet> snippets,
            string coverageBanner)
        {
            StringBuilder ctx = new StringBuilder();
            ctx.AppendLine("### כיסוי מקורות");
            ctx.AppendLine(string.IsNullOrEmpty(coverageBanner) ? "לא נקראו מסמכים עדיין." : coverageBanner);
            ctx.AppendLine();
            ctx.AppendLine("### פריטים בבחירה");
            if (selection.Count == 0)
            {
                ctx.AppendLine("(אין פריטים נבחרים)");
            }
            else
            {
                // Only the first 40 selected items are listed, which bounds the prompt for large
                // selections; Count still reflects the whole selection in messages elsewhere.
                foreach (ChatItemSummary it in selection.Take(40))
                {
                    ctx.AppendLine(string.Format(
                        "- {0} · {1} · {2} · מידות {3} · כמות {4}",
                        string.IsNullOrEmpty(it.Number) ? "—" : it.Number,
                        it.Title,
                        it.Discipline,
                        string.IsNullOrEmpty(it.Dims) ? "—" : it.Dims,
                        it.Count));
                }
            }
            ctx.AppendLine();
            ctx.AppendLine("### מקטעים רלוונטיים מהמסמכים (מקורות לציטוט)");
            if (snippets.Count == 0)
            {
                ctx.AppendLine("(לא נמצאו מקטעים תואמים במסמכים שנקראו)");
            }
            else
            {
                for (int i = 0; i < snippets.Count; i++)
                {
                    RetrievedSnippet s = snippets[i];
                    // Page is stored zero-based and shown one-based, so page 0 prints as 1. Text
                    // is flattened to one line and cut at 240 characters plus an ellipsis.
                    ctx.AppendLine(string.Format("[{0}] עמ' {1}, שורות {2}-{3}: {4}",
                        i + 1, s.Page + 1, s.LineFirst, s.LineLast, Trim(s.Text, 240)));
                }
            }
            return ctx.ToString();
        }

        // ---- message assembly -------------------------------------------------------------

        private static List<ChatMessage> BuildMessages(
            string userMessage,
            IReadOnlyList<ChatItemSummary> selection,
            IReadOnlyList<RetrievedSnippet> snippets,
            string coverageBanner,
            IReadOnlyList<ChatTurn> priorContext)
        {
            List<ChatMessage> msgs = new List<ChatMessage>
            {
                new ChatMessage { Role = "system", Content = SystemPrompt }
            };

            // Prior turns go between the system prompt and the new question, keeping chronological
            // order. Any role other than assistant, including summary, is sent as user.
            if (priorContext != null)
            {
                foreach (ChatTurn t in priorContext)
                {
                    string role = t.Role == "assistant" ? "assistant" : "user";
                    // A summary turn is tagged as earlier context so the model does not read it as
                    // a fresh question.
                    string content = t.Role == "summary" ? ("[הקשר קודם] " + t.Text) : t.Text;
                    // Empty or whitespace-only turns are dropped rather than sent as blank
                    // messages.
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        msgs.Add(new ChatMessage { Role = role, Content = content });
                    }
                }
            }

            string ctx = BuildGroundingBlock(selection, snippets, coverageBanner);
            // Grounding and question travel in one user message, last in the list, so the sources
            // sit next to the question they answer.
            msgs.Add(new ChatMessage { Role = "user", Content = ctx + "\n\n### שאלת האדריכל\n" + userMessage });

            return msgs;
        }

        // ---- snippet retrieval ------------------------------------------------------------

        // Common Hebrew prefixes (ה ו ב ל מ ש כ) that attach directly to a word — so the
        // question token "הדלת" must still find the discipline axis/text "דלת".
        private const string HebrewPrefixes = "הובלמשכ";

        /// <summary>
        /// Score every non-disputed requirement by query-term overlap with its source chunk text
        /// — or, when the chunk is unavailable, its quoted snippet — and its axis;
        /// keep the top 8 by score descending (then RequirementId ordinal for a
        /// deterministic tie-break).
        /// </summary>
        public static List<RetrievedSnippet> RetrieveSnippets(
            IReadOnlyCollection<string> queryTokens,
            IReadOnlyList<Requirement> requirements,
            Func<string, string> chunkText)
        {
            List<(Requirement req, int score, string chunk)> scored = new List<(Requirement, int, string)>();
            foreach (Requirement r in requirements)
            {
                // Any non-null DisputedReason excludes the requirement, even an empty string.
                if (r.DisputedReason != null) { continue; }   // not ready to reach an architect
                // Falls back to the raw snippet when there is no lookup, no ChunkId, or the lookup
                // returns empty; the text that scored is the text returned.
                string chunk = r.RawSnippet ?? "";
                if (chunkText != null)
                {
                    string via = r.Anchor?.ChunkId;
                    if (!string.IsNullOrEmpty(via))
                    {
                        string full = chunkText(via);
                        if (!string.IsNullOrEmpty(full)) { chunk = full; }
                    }
                }
                int score = ScoreOverlap(queryTokens, chunk, r.Axis);
                // Zero-score requirements are never returned, so an empty query yields no
                // snippets.
                if (score > 0) { scored.Add((r, score, chunk)); }
            }

            // The ordinal Id tie-break keeps equal scores in a fixed order whatever the input
            // order, so the same question retrieves the same top 8.
            return scored
                .OrderByDescending(s => s.score)
                .ThenBy(s => s.req.Id, StringComparer.Ordinal)
                .Take(MaxSnippets)
                .Select(s => new RetrievedSnippet
                {
                    DocHash = s.req.Anchor?.DocHash ?? "",
                    Page = s.req.Anchor?.Page ?? 0,
                    LineFirst = s.req.Anchor?.LineFirst ?? 0,
                    LineLast = s.req.Anchor?.LineLast ?? 0,
                    Text = s.chunk,
                    RequirementId = s.req.Id,
                    Score = s.score
                })
                .ToList();
        }

        /// <summary>
        /// Selected items whose number, title or discipline shares a query term; if none match
        /// and the selection holds a single item, that one item.
        /// </summary>
        public static List<string> RelevantItems(IReadOnlyCollection<string> queryTokens, IReadOnlyList<ChatItemSummary> selection)
        {
            List<string> matched = new List<string>();
            foreach (ChatItemSummary it in selection)
            {
                // A null Number or Title concatenates as empty, so no null check is needed.
                string hay = it.Number + " " + it.Title + " " + it.Discipline;
                if (ScoreOverlap(queryTokens, hay, null) > 0) { matched.Add(it.StableId); }
            }
            // With one selected item it is assumed to be the subject even when no term matches;
            // two or more unmatched items give an empty list.
            if (matched.Count == 0 && selection.Count == 1) { matched.Add(selection[0].StableId); }
            return matched;
        }

        // ---- contextual action buttons ----------------------------------------------------

        private static List<ChatAction> BuildActions(
            IReadOnlyList<string> relevantItemIds,
            IReadOnlyList<RetrievedSnippet> snippets)
        {
            List<ChatAction> acts = new List<ChatAction>();
            // With no relevant items the select button is omitted; the ids are joined with commas.
            if (relevantItemIds.Count > 0)
            {
                acts.Add(new ChatAction
                {
                    Kind = "selectItems",
                    LabelHe = relevantItemIds.Count == 1
                        ? "סמן את הפריט במודל"
                        : string.Format("סמן את {0} הפריטים במודל", relevantItemIds.Count),
                    Args = { ["ids"] = string.Join(",", relevantItemIds) }
                });
            }
            if (snippets.Count > 0)
            {
                RetrievedSnippet s0 = snippets[0];
                acts.Add(new ChatAction
                {
                    Kind = "openSource",
                    LabelHe = string.Format("פתח את המקור (עמ' {0})", s0.Page + 1),
                    Args =
                    {
                        ["docHash"] = s0.DocHash,
                        ["page"] = s0.Page.ToString(),
                        ["lineFirst"] = s0.LineFirst.ToString(),
                        ["lineLast"] = s0.LineLast.ToString(),
                        ["requirementId"] = s0.RequirementId
                    }
                });
            }
            // Always added, so the result holds between one and three actions.
            acts.Add(new ChatAction { Kind = "addQuestion", LabelHe = "הוסף לשאלות ליועץ" });
            return acts;
        }

        // ---- shared tokenization + scoring ------------------------------------------------

        /// <summary>Letters + digits, length >= 2, lowercased, stop-words removed.</summary>
        public static HashSet<string> Tokenize(string s)
        {
            // Case-insensitive set, so "Door" and "door" count once in the overlap score.
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(s)) { return set; }
            StringBuilder cur = new StringBuilder();
            foreach (char c in s)
            {
                // Any non-letter, non-digit character ends a token; "120x80" stays one token,
                // while "1-2" gives two one-character pieces that are both dropped.
                if (char.IsLetterOrDigit(c))
                {
                    cur.Append(c);
                }
                else
                {
                    Flush(cur, set);
                }
            }
            Flush(cur, set);
            return set;
        }

        private static void Flush(StringBuilder sb, HashSet<string> set)
        {
            // Single-character runs are discarded; stop-words are checked after lowercasing.
            if (sb.Length >= 2)
            {
                string t = sb.ToString().ToLowerInvariant();
                if (!Stop.Contains(t)) { set.Add(t); }
            }
            sb.Clear();
        }

        /// <summary>How many query tokens hit the text (or the axis); a token may hit with one
        /// leading Hebrew prefix letter stripped (ה/ו/ב/ל/מ/ש/כ → "הדלת" finds "דלת").</summary>
        private static int ScoreOverlap(IReadOnlyCollection<string> queryTokens, string text, string axis)
        {
            if (queryTokens == null || queryTokens.Count == 0) { return 0; }
            string hay = (text ?? "").ToLowerInvariant();
            string ax = (axis ?? "").ToLowerInvariant();
            int n = 0;
            // Each query token adds at most 1, whether it hits the text or only the axis, so the
            // score is the count of distinct matching terms.
            foreach (string q in queryTokens)
            {
                if (TokenHits(hay, q))
                {
                    n++;
                }
                else if (!string.IsNullOrEmpty(ax) && TokenHits(ax, q))
                {
                    n++;
                }
            }
            return n;
        }

        private static bool TokenHits(string hay, string token)
        {
            if (hay.Contains(token)) { return true; }
            // Only tokens of four or more characters are stripped, so a three-letter word never
            // shrinks to a two-letter fragment that matches too widely. Example: "הדלת" (4) is
            // tested as "דלת". Only one leading letter is removed.
            return token.Length >= 4
                && HebrewPrefixes.IndexOf(token[0]) >= 0
                && hay.Contains(token.Substring(1));
        }

        private static string Trim(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) { return ""; }
            s = s.Replace('\n', ' ').Replace('\r', ' ');
            return s.Length <= max ? s : s.Substring(0, max) + "…";
        }

        private static readonly HashSet<string> Stop = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "מה", "של", "עם", "על", "האם", "יש", "לי", "את", "כמה", "איזה", "הם", "הוא", "היא",
            "the", "a", "an", "of", "is", "are", "what", "which", "how", "for", "and", "or"
        };
    }
}
