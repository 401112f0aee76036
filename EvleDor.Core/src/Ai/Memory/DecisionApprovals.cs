using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Memory
{
    /// <summary>
    /// The user's approvals of decision drafts, held in this process only. The approval card's
    /// click records one; the store's write uses it up, so one click writes one decision, and a
    /// draft nobody approved, or one changed after the click, is refused. An approval not used
    /// within <see cref="Lifetime"/> lapses.
    /// </summary>
    public static class DecisionApprovals
    {
        internal static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

        private static readonly object Gate = new object();
        private static readonly Dictionary<string, DateTime> Approved = new Dictionary<string, DateTime>(StringComparer.Ordinal);

        public static void Approve(DecisionDraft draft, IClock clock)
        {
            DateTime now = clock.UtcNow;
            lock (Gate)
            {
                foreach (string stale in Approved.Where(kv => now - kv.Value > Lifetime).Select(kv => kv.Key).ToList())
                    Approved.Remove(stale);
                Approved[KeyOf(draft)] = now;
            }
        }

        public static bool TryConsume(DecisionDraft draft, IClock clock)
        {
            DateTime now = clock.UtcNow;
            string key = KeyOf(draft);
            lock (Gate)
            {
                DateTime at;
                if (!Approved.TryGetValue(key, out at)) return false;
                Approved.Remove(key);
                return now - at <= Lifetime;
            }
        }

        /// <summary>Lower-case hex SHA-256 of the text's UTF-8 bytes.</summary>
        public static string Sha256Hex(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                var sb = new StringBuilder(digest.Length * 2);
                foreach (byte b in digest) sb.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// What was approved: the subject, the quote, the document and the record replaced. The
        /// source text is left out: the conversation it may come from grows while the card waits.
        /// </summary>
        private static string KeyOf(DecisionDraft d)
        {
            return Sha256Hex(string.Join("\n", (d.Subject ?? "").Trim(), (d.Quote ?? "").Trim(),
                (d.SourcePath ?? "").Trim(), (d.Supersedes ?? "").Trim()));
        }
    }
}
