/*
 * Splits pasted text into unique email addresses. IsAddress only checks shape: one '@' not first,
 * no spaces or listed punctuation, and a domain with a dot after its first character, no trailing
 * dot and no "..".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvleDor.Core.Ai.Wizard
{
    public static class TeamEmails
    {
        public const int MaxPeople = 100;   private const int MaxAddress = 254;

        /// <summary>
        /// Splits on line breaks, commas and semicolons; a "Name &lt;addr&gt;" piece yields only
        /// the text inside its last angle brackets, otherwise each space-separated word is a
        /// candidate. Case-insensitive duplicates keep the first, and addresses past 100 are
        /// dropped without error. Returns false with firstBad set to the first whole piece holding
        /// a bad candidate, yet valid addresses are still collected.
        /// </summary>
        public static bool Parse(string text, out List<string> emails, out string firstBad)
        {
            emails = new List<string>(); firstBad = ""; var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in (text ?? "").Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = raw.Trim(); if (line.Length == 0) continue;
                int open = line.LastIndexOf('<'), close = line.LastIndexOf('>');
                foreach (string token in (open >= 0 && close > open + 1 ? new[] { line.Substring(open + 1, close - open - 1).Trim() }
                                          : line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)))
                {
                    if (!IsAddress(token)) { if (firstBad.Length == 0) firstBad = line; continue; }
                    if (seen.Add(token) && emails.Count < MaxPeople) emails.Add(token);
                }
            }
            return firstBad.Length == 0;
        }
        public static bool IsAddress(string text)
        {
            string a = text ?? "";
            if (a.Length == 0 || a.Length > MaxAddress || a.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || "<>()[]\",;:".IndexOf(c) >= 0)) return false;
            int at = a.IndexOf('@');
            if (at <= 0 || at != a.LastIndexOf('@')) return false;
            string domain = a.Substring(at + 1);
            return domain.IndexOf('.') > 0 && domain[domain.Length - 1] != '.' && domain.IndexOf("..", StringComparison.Ordinal) < 0;
        }
    }
}
