/*
 * Reads and writes one decision as text: header lines of key-value pairs between two '---' lines,
 * followed by the quote. Format normalizes every field of the passed record in place, stamps it
 * with a hash of the Canonical string, and renders it. TryParse reads such text back. It marks the
 * record Verified only when the stored hash matches a fresh hash of the parsed fields and the id
 * matches the file name. Both sides hash the same normalized string, so a file written by Format
 * and left unchanged verifies.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Memory
{
    internal static class DecisionFile
    {
        private const string Lf = "\n";

        /// <summary>
        /// An id is a yyyy-mm-dd-shaped prefix plus eight lowercase hex digits. FileNameRx is the
        /// same pattern with '.md', so only files named exactly '&lt;id&gt;.md' count as decisions.
        /// </summary>
        internal static readonly Regex IdRx =
            new Regex("^[0-9]{4}-[0-9]{2}-[0-9]{2}-[0-9a-f]{8}$", RegexOptions.CultureInvariant);
        internal static readonly Regex FileNameRx =
            new Regex("^[0-9]{4}-[0-9]{2}-[0-9]{2}-[0-9a-f]{8}\\.md$", RegexOptions.CultureInvariant);

        internal static bool IsId(string s) { return !string.IsNullOrEmpty(s) && IdRx.IsMatch(s); }
        internal static bool IsCandidateName(string fileName)
        {
            return !string.IsNullOrEmpty(fileName) && FileNameRx.IsMatch(fileName);
        }

        /// <summary>
        /// The first eight characters of a GUID in 'N' form are lowercase hex, so a yyyy-MM-dd date
        /// always yields an id that IsId accepts.
        /// </summary>
        internal static string NewId(string date)
        {
            return date + "-" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Header fields must be single lines, since each one becomes one header line. Every line
        /// break becomes a space, the ends are trimmed, and null becomes empty.
        /// </summary>
        internal static string OneLine(string v)
        {
            return (v ?? "").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        internal static string NormalizeQuote(string q)
        {
            return (q ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        }

        /// <summary>
        /// Fields go in a fixed order after a 'v1' line, with Sha256 itself left out. The quote is
        /// last because it is the only field that may hold line breaks. Changing the order or the
        /// set of fields makes every existing file fail verification.
        /// </summary>
        internal static string Canonical(StoredDecision d)
        {
            return "v1" + Lf +
                   d.Id + Lf +
                   d.Date + Lf +
                   d.Author + Lf +
                   d.Source + Lf +
                   d.Anchor + Lf +
                   d.Supersedes + Lf +
                   d.Status + Lf +
                   d.Subject + Lf +
                   d.Created + Lf +
                   d.Quote;
        }

        internal static string ComputeHash(StoredDecision d)
        {
            return DecisionApprovals.Sha256Hex(Canonical(d));
        }

        /// <summary>
        /// Mutates the passed record. Fields are normalized before the hash is taken, so the hash
        /// covers exactly what is written.
        /// </summary>
        internal static string Format(StoredDecision d)
        {
            d.Id = OneLine(d.Id);
            d.Date = OneLine(d.Date);
            d.Author = OneLine(d.Author);
            d.Source = OneLine(d.Source);
            d.Anchor = OneLine(d.Anchor);
            d.Supersedes = OneLine(d.Supersedes);
            d.Status = OneLine(d.Status);
            d.Subject = OneLine(d.Subject);
            d.Created = OneLine(d.Created);
            d.Quote = NormalizeQuote(d.Quote);
            d.Sha256 = ComputeHash(d);

            var sb = new StringBuilder();
            sb.Append("---").Append(Lf);
            Field(sb, "id", d.Id);
            Field(sb, "date", d.Date);
            Field(sb, "author", d.Author);
            Field(sb, "source", d.Source);
            Field(sb, "anchor", d.Anchor);
            Field(sb, "supersedes", d.Supersedes);
            Field(sb, "status", d.Status);
            Field(sb, "subject", d.Subject);
            Field(sb, "created", d.Created);
            Field(sb, "sha256", d.Sha256);
            sb.Append("---").Append(Lf);
            sb.Append(d.Quote).Append(Lf);
            return sb.ToString();
        }

        /// <summary>
        /// An empty value is written as 'key:' with no trailing space, which is the form TryParse
        /// accepts for empty values.
        /// </summary>
        private static void Field(StringBuilder sb, string key, string value)
        {
            sb.Append(key).Append(':');
            if (value.Length > 0) sb.Append(' ').Append(value);
            sb.Append(Lf);
        }

        /// <summary>
        /// Returns false, with rec holding only FileName, for empty text, a missing opening or
        /// closing '---', a missing or empty id, or any exception.
        /// </summary>
        internal static bool TryParse(string fileName, string text, out StoredDecision rec)
        {
            rec = new StoredDecision { FileName = fileName ?? "" };
            try
            {
                if (string.IsNullOrEmpty(text)) return false;
                string s = text;
                if (s.Length > 0 && s[0] == '\uFEFF') s = s.Substring(1);

                s = s.Replace("\r\n", "\n");
                if (!s.StartsWith("---\n", StringComparison.Ordinal)) return false;
                // The search starts at index 3, the LF of the opening line, so an empty header
                // ('---\n---\n') matches there. closeIdx points at the LF before the closing
                // '---', and the quote starts five characters later.
                int closeIdx = s.IndexOf("\n---\n", 3, StringComparison.Ordinal);
                bool noTrailingBlank = false;
                if (closeIdx < 0)
                {
                    if (s.EndsWith("\n---", StringComparison.Ordinal)) { closeIdx = s.Length - 4; noTrailingBlank = true; }
                    else return false;
                }

                string headerBlock = s.Substring(4, System.Math.Max(0, closeIdx - 4 + 1));
                string quote = noTrailingBlank ? "" : s.Substring(closeIdx + 5);

                var fields = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (string raw in headerBlock.Split(new[] { '\n' }))
                {
                    if (raw.Length == 0) continue;
                    // The line splits at the first ': ', so a value may itself contain ': '. The
                    // value is not trimmed, which matches the single space Field writes. When a
                    // key repeats, its first occurrence wins.
                    int colon = raw.IndexOf(": ", StringComparison.Ordinal);
                    string key, val;
                    if (colon > 0) { key = raw.Substring(0, colon); val = raw.Substring(colon + 2); }
                    else if (raw.EndsWith(":", StringComparison.Ordinal)) { key = raw.Substring(0, raw.Length - 1); val = ""; }
                    else continue;
                    if (!fields.ContainsKey(key)) fields[key] = val;
                }

                string id;
                if (!fields.TryGetValue("id", out id) || string.IsNullOrEmpty(id)) return false;

                rec.Id = id;
                rec.Date = Get(fields, "date");
                rec.Author = Get(fields, "author");
                rec.Source = Get(fields, "source");
                rec.Anchor = Get(fields, "anchor");
                rec.Supersedes = Get(fields, "supersedes");
                rec.Status = Get(fields, "status");
                rec.Subject = Get(fields, "subject");
                rec.Created = Get(fields, "created");
                rec.Sha256 = Get(fields, "sha256");
                rec.Quote = NormalizeQuote(quote);

                string baseName = (fileName ?? "").EndsWith(".md", StringComparison.Ordinal)
                    ? fileName.Substring(0, fileName.Length - 3) : (fileName ?? "");
                // Verified needs a 64-character hash (the length of a hex SHA-256 digest) equal to
                // the recomputed one, and an id equal to the file name minus '.md'. An unverified
                // record is still parsed and returned as true.
                rec.Verified = rec.Sha256.Length == 64
                    && string.Equals(rec.Sha256, ComputeHash(rec), StringComparison.Ordinal)
                    && string.Equals(rec.Id, baseName, StringComparison.Ordinal);
                return true;
            }
            catch (Exception) { return false; }
        }

        private static string Get(Dictionary<string, string> f, string key)
        {
            string v;
            return f.TryGetValue(key, out v) ? v : "";
        }
    }
}
