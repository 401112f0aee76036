using System;
using System.Collections.Generic;
using System.Linq;
using EvleDor.Core.Ai.Metering;

namespace EvleDor.Core.Ai.Chat
{
    /// <summary>
    /// Grounded-chat session state over a <see cref="ChatFile"/> snapshot. Caps at 40 turns:
    /// the oldest turns beyond the cap are replaced by a single (or updated) "summary" turn
    /// that counts them, so the prompt does not grow without bound.
    /// </summary>
    public sealed class ChatSession
    {
        public const int MaxTurns = 40;

        private readonly ChatFile _file;
        private readonly Func<DateTimeOffset> _now;

        public ChatSession(ChatFile file = null, Func<DateTimeOffset> now = null)
        {
            _file = file ?? new ChatFile();
            _now = now ?? (() => DateTimeOffset.UtcNow);
            // A deserialized file may hold a null list; it is replaced so Add and LINQ never
            // throw.
            if (_file.Turns == null) { _file.Turns = new List<ChatTurn>(); }
        }

        public IReadOnlyList<ChatTurn> Turns { get { return _file.Turns; } }
        public int SessionTokensIn { get { return _file.SessionTokensIn; } }
        public int SessionTokensOut { get { return _file.SessionTokensOut; } }

        /// <summary>Append a user turn (folding if the cap is exceeded).</summary>
        public ChatTurn AddUser(string text, int tokensIn = 0)
        {
            ChatTurn t = new ChatTurn { Role = "user", Text = text ?? "", At = _now(), TokensIn = tokensIn };
            _file.Turns.Add(t);
            // Negative token counts are clamped to zero for the session totals, while the turn
            // keeps the raw value.
            _file.SessionTokensIn += Math.Max(0, tokensIn);
            FoldIfNeeded();
            return t;
        }

        /// <summary>Append an assistant turn with its citations (folding if the cap is exceeded).</summary>
        public ChatTurn AddAssistant(string text, IEnumerable<ChatCitation> citations, int tokensIn, int tokensOut)
        {
            ChatTurn t = new ChatTurn
            {
                Role = "assistant",
                Text = text ?? "",
                At = _now(),
                TokensIn = tokensIn,
                TokensOut = tokensOut,
                Citations = citations != null ? citations.ToList() : new List<ChatCitation>()
            };
            _file.Turns.Add(t);
            _file.SessionTokensIn += Math.Max(0, tokensIn);
            _file.SessionTokensOut += Math.Max(0, tokensOut);
            FoldIfNeeded();
            return t;
        }

        /// <summary>
        /// The recent window to hand to the next model call: an existing summary turn first
        /// (if any), then the last <paramref name="maxRecent"/> non-summary turns, in order.
        /// </summary>
        public IReadOnlyList<ChatTurn> RecentContext(int maxRecent = 12)
        {
            List<ChatTurn> window = new List<ChatTurn>();
            ChatTurn summary = _file.Turns.FirstOrDefault(t => t.Role == "summary");
            if (summary != null) { window.Add(summary); }
            List<ChatTurn> recent = _file.Turns.Where(t => t.Role != "summary").ToList();
            // A window with maxRecent of zero or less holds only the summary; fewer turns than
            // maxRecent returns them all.
            for (int i = Math.Max(0, recent.Count - maxRecent); i < recent.Count; i++)
            {
                window.Add(recent[i]);
            }
            return window;
        }

        /// <summary>(tokensIn×InPer1K + tokensOut×OutPer1K) / 1000 using the provider's
        /// price-table row (0 if absent).</summary>
        public double EstimatedSessionCost(UsageLedgerFile prices, string providerLabel)
        {
            if (prices?.Prices == null) { return 0.0; }
            ModelPrice p = prices.Prices.FirstOrDefault(x => x.ProviderLabel == providerLabel);
            if (p == null) { return 0.0; }
            // Example: 12,000 in at 0.5 and 3,000 out at 1.5 per 1K gives 6 + 4.5 = 10.5. Labels
            // are matched case-sensitively, and the first matching row wins.
            return _file.SessionTokensIn / 1000.0 * p.InPer1K + _file.SessionTokensOut / 1000.0 * p.OutPer1K;
        }

        public void ResetSessionCounters()
        {
            _file.SessionTokensIn = 0;
            _file.SessionTokensOut = 0;
        }

        /// <summary>The underlying file (for serialization).</summary>
        public ChatFile ToFile() { return _file; }

        // --- folding --------------------------------------------------------------------------
        private void FoldIfNeeded()
        {
            ChatTurn existing = _file.Turns.FirstOrDefault(t => t.Role == "summary");
            List<ChatTurn> regular = _file.Turns.Where(t => t.Role != "summary").ToList();
            // The summary turn is not counted toward the 40-turn cap.
            if (regular.Count <= MaxTurns) { return; }

            int toFold = regular.Count - MaxTurns;
            List<ChatTurn> folded = regular.Take(toFold).ToList();
            List<ChatTurn> keep = regular.Skip(toFold).ToList();

            // The previous count is read back from the summary text itself; every digit in it is
            // concatenated, so the text must hold no digits other than the count.
            int previouslyFolded = existing != null ? ExtractFoldedCount(existing.Text) : 0;
            int totalFolded = previouslyFolded + folded.Count;
            string summaryText = string.Format("[סיכום {0} הודעות קודמות בשיחה — נשמרו לצורך הקשר]", totalFolded);

            ChatTurn summary = existing ?? new ChatTurn { Role = "summary", At = _now() };
            summary.Text = summaryText;
            summary.At = _now();

            // The list is rebuilt with the summary first, which keeps the single summary turn
            // ahead of the kept turns in RecentContext.
            _file.Turns = new List<ChatTurn> { summary };
            _file.Turns.AddRange(keep);
        }

        private static int ExtractFoldedCount(string text)
        {
            if (string.IsNullOrEmpty(text)) { return 0; }
            string digits = new string(text.Where(char.IsDigit).ToArray());
            int n;
            // An empty or over-large digit run fails to parse and restarts the count at 0.
            return int.TryParse(digits, out n) ? n : 0;
        }
    }
}
