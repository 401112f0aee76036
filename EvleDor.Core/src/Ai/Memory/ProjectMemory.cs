using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Index;
using EvleDor.Core.Ai.Meetings.Workspace;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Memory
{
    /// <summary>Opens a project folder's memory.</summary>
    public static class ProjectMemory
    {
        /// <summary>
        /// The folder is probed once, here: a share that does not answer makes a memory that is
        /// not reachable, which writes nothing and finds nothing until it is opened again.
        /// </summary>
        public static IProjectMemory Open(string projectFolder, IClock clock, string userName)
        {
            return new ProjectMemoryImpl(projectFolder, clock, userName);
        }
    }

    /// <summary>
    /// One project's memory: its recorded decisions, the passage index over its documents, the
    /// conversation log (on this machine only) and the project's guidance file, AGENTS.md. The
    /// guidance is offered to the agent only once the user accepted it; the accepted file's hash is
    /// remembered on this machine, so a later edit by anyone shows up as changed.
    /// </summary>
    internal sealed class ProjectMemoryImpl : IProjectMemory
    {
        /// <summary>The most guidance text handed on; the rest is cut and the block says so.</summary>
        internal const int AgentsMdMaxChars = 8000;
        /// <summary>A guidance file larger than this is not read at all.</summary>
        internal const long AgentsMdMaxBytes = 1024 * 1024;

        private readonly DecisionStore _decisions;

        internal ProjectMemoryImpl(string projectFolder, IClock clock, string userName)
        {
            ProjectFolder = projectFolder ?? "";
            Reachable = ShareProbe.IsReachable(ProjectFolder, 3000);
            Index = new ProjectIndex(ProjectFolder, clock);
            _decisions = new DecisionStore(ProjectFolder, clock, userName) { Reachable = Reachable };
        }

        internal string ProjectFolder { get; }

        internal ProjectIndex Index { get; }

        public bool Reachable { get; }

        public IDecisionStore Decisions => _decisions;

        public IReadOnlyList<SearchHit> Search(string query, int maxPassages)
        {
            return Reachable ? Index.Search(query, maxPassages) : new List<SearchHit>();
        }

        /// <summary>One JSON line per entry, in a file per conversation under the local conversations folder.</summary>
        public void AppendConversation(string conversationId, ConversationEntry entry)
        {
            var name = new StringBuilder();
            foreach (char c in conversationId ?? "")
                name.Append(char.IsLetterOrDigit(c) && c < 128 || c == '-' || c == '_' ? c : '_');
            if (name.Length == 0) name.Append("conversation");
            Directory.CreateDirectory(StoragePaths.ConversationsDir);
            File.AppendAllText(Path.Combine(StoragePaths.ConversationsDir, name + ".jsonl"),
                MiniJson.Serialize(entry) + "\n", new UTF8Encoding(false));
        }

        public AgentsMdBlock LoadAgentsMd()
        {
            var block = new AgentsMdBlock();
            try
            {
                var file = new FileInfo(StoragePaths.AgentsMd(ProjectFolder));
                if (!file.Exists) return block;
                block.Present = true;
                if (file.Length > AgentsMdMaxBytes) { block.NoteHe = L.T("solrivel.memory.agents_huge"); return block; }
                string text;
                if (!SourceTextReader.TryDecodeUtf8(SourceTextReader.ReadAllShared(file.FullName), out text))
                {
                    block.NoteHe = L.T("solrivel.memory.agents_binary");
                    return block;
                }
                block.Truncated = text.Length > AgentsMdMaxChars;
                block.Text = block.Truncated ? text.Substring(0, AgentsMdMaxChars) : text;
                var notes = new List<string>();
                // Never accepted counts as changed: the text is not guidance until the user says so.
                block.ChangedOutside = AcceptedHash() != DecisionApprovals.Sha256Hex(text);
                if (block.ChangedOutside)
                {
                    block.ChangedDate = file.LastWriteTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    notes.Add(string.Format(CultureInfo.InvariantCulture, L.T("solrivel.memory.agents_changed"), block.ChangedDate));
                }
                if (block.Truncated) notes.Add(L.T("solrivel.memory.agents_truncated"));
                block.NoteHe = string.Join("\n", notes);
            }
            catch (Exception) { }
            return block;
        }

        /// <summary>Remembers the guidance file as it is now; a file that is not readable text is not accepted.</summary>
        public void AcceptAgentsMd()
        {
            try
            {
                var file = new FileInfo(StoragePaths.AgentsMd(ProjectFolder));
                if (!file.Exists || file.Length > AgentsMdMaxBytes) return;
                string text;
                if (!SourceTextReader.TryDecodeUtf8(SourceTextReader.ReadAllShared(file.FullName), out text)) return;
                Dictionary<string, string> hashes = ReadHashes();
                hashes[ProjectKey] = DecisionApprovals.Sha256Hex(text);
                Directory.CreateDirectory(Path.GetDirectoryName(StoragePaths.AgentsMdHashFile));
                AtomicFile.TryWrite(StoragePaths.AgentsMdHashFile, MiniJson.Serialize(hashes));
            }
            catch (Exception) { }
        }

        /// <summary>The folder trimmed of trailing separators and upper-cased, so one project has one key.</summary>
        private string ProjectKey => ProjectFolder.TrimEnd('\\', '/').ToUpperInvariant();

        private string AcceptedHash()
        {
            string hash;
            return ReadHashes().TryGetValue(ProjectKey, out hash) ? hash ?? "" : "";
        }

        private static Dictionary<string, string> ReadHashes()
        {
            try
            {
                if (!File.Exists(StoragePaths.AgentsMdHashFile)) return new Dictionary<string, string>(StringComparer.Ordinal);
                var map = MiniJson.Deserialize<Dictionary<string, string>>(File.ReadAllText(StoragePaths.AgentsMdHashFile, Encoding.UTF8));
                return map != null ? new Dictionary<string, string>(map, StringComparer.Ordinal) : new Dictionary<string, string>(StringComparer.Ordinal);
            }
            catch (Exception) { return new Dictionary<string, string>(StringComparer.Ordinal); }
        }
    }
}
