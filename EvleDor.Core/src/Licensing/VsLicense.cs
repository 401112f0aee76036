/*
 * Checks only the shape of a license key. After trimming and upper-casing, the key must split on
 * dashes into exactly four groups: a fixed first group, then three groups of four letters or
 * digits.
 */
using System;
using System.Linq;

namespace EvleDor.Core.Licensing
{
    public static class VsLicense
    {
        public const string KeyPrefix = "VITS";

        public static bool IsWellFormed(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            string[] parts = key.Trim().ToUpperInvariant().Split('-');
            if (parts.Length != 4) return false;
            if (parts[0] != KeyPrefix) return false;
            // For example "vits-ab12-cd34-ef56" passes, while "VITS-AB12-CD34" fails on the group
            // count.
            return parts.Skip(1).All(p => p.Length == 4 && p.All(c => char.IsLetterOrDigit(c)));
        }

        /// <summary>
        /// Entitlement is granted for any well-formed key, with no further check here.
        /// </summary>
        public static bool HasEntitlement(string key)
        {
            return IsWellFormed(key);
        }
    }
}
