using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Meetings.Workspace;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Memory
{
    /// <summary>
    /// decisions.md beside the decisions folder: every record for people to read, newest first,
    /// replaced and unverified ones marked. It is rebuilt from the records after each write and is
    /// never read back, so an edit to it changes nothing. Writing it is best effort.
    /// </summary>
    internal static class DecisionView
    {
        internal static void Write(string project, List<StoredDecision> all, HashSet<string> superseded)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append("# ").Append(L.T("solrivel.memory.view_title")).Append("\n\n");
                sb.Append(L.T("solrivel.memory.view_note")).Append("\n");
                foreach (StoredDecision d in all.OrderByDescending(x => x.Created, StringComparer.Ordinal)
                                                .ThenByDescending(x => x.Id, StringComparer.Ordinal))
                {
                    sb.Append("\n## ").Append(d.Subject);
                    if (superseded.Contains(d.Id)) sb.Append(" (").Append(L.T("solrivel.memory.view_superseded")).Append(')');
                    if (!d.Verified) sb.Append(" (").Append(L.T("solrivel.memory.unverified")).Append(')');
                    sb.Append("\n\n").Append(d.Date).Append(" | ").Append(d.Author).Append(" | ").Append(d.Source);
                    if (d.Anchor.Length > 0) sb.Append(" | ").Append(d.Anchor);
                    sb.Append(" | ").Append(d.Id).Append("\n\n");
                    foreach (string line in (d.Quote ?? "").Split('\n')) sb.Append("> ").Append(line).Append('\n');
                }
                string target = StoragePaths.DecisionsView(project);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                AtomicFile.TryWrite(target, sb.ToString());
            }
            catch (Exception) { }
        }
    }
}
