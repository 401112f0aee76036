using System;
using System.Collections.Generic;

namespace EvleDor.Core.Ai.Memory
{
    /// <summary>
    /// The string key (group K of the string tables) that explains each failure code of the
    /// decision store: "memory.share_offline" is explained by "solrivel.memory.share_offline".
    /// A code the table does not know is explained as a failed write.
    /// </summary>
    public static class MemoryCodesK
    {
        private static readonly HashSet<string> Known = new HashSet<string>(StringComparer.Ordinal)
        {
            "memory.quote_not_anchored", "memory.secret_in_text", "memory.needs_supersedes",
            "memory.share_offline", "memory.no_project", "memory.not_approved", "memory.no_subject",
            "memory.write_failed", "memory.product_feedback"
        };

        public static string KeyOf(string code)
        {
            return "solrivel." + (code != null && Known.Contains(code) ? code : "memory.write_failed");
        }
    }
}
