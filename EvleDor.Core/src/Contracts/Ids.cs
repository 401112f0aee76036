using System;
using System.Security.Cryptography;
using System.Text;

namespace EvleDor.Core.Contracts
{
    /// <summary>
    /// Stable identifiers. Content-derived ids are hashes of their inputs, so the same input
    /// always gets the same id; element type ids are new GUIDs.
    /// </summary>
    public static class Ids
    {
        /// <summary>Lower-case hex SHA-256 of the document's bytes.</summary>
        public static string DocumentContentHash(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(bytes ?? new byte[0]));
            }
        }

        public static string RequirementId(string docHash, string axis, string tier, string normalizedSnippet)
        {
            return "req-" + HashOf(docHash, axis, tier, normalizedSnippet);
        }

        public static string ResolvedParameterId(string elementTypeStableId, string axis)
        {
            return "rp-" + HashOf(elementTypeStableId, axis);
        }

        public static string NewElementTypeStableId()
        {
            return Guid.NewGuid().ToString("N");
        }

        // The parts are joined with a separator no part contains, so ("ab","c") and ("a","bc")
        // differ; 16 bytes of the hash are kept.
        private static string HashOf(params string[] parts)
        {
            string joined = string.Join("\u001f", Array.ConvertAll(parts, p => p ?? ""));
            using (var sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(joined))).Substring(0, 32);
            }
        }

        private static string Hex(byte[] hash)
        {
            var sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
