/*
 * Drives the agentsMd verb over an AGENTS.md file in project storage. Show posts the file text,
 * accept stores its SHA-256 hash, and an edit made later stays unaccepted when it is rejected. No
 * engine is configured, since no chat turn is needed.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Memory;
using EvleDor.Core.Infra;
using Xunit;

namespace EvleDor.Core.Tests.Pane
{
    /// <summary>Project guidance from AGENTS.md through the pane's agentsMd verb: show, accept, reject.</summary>
    [Collection(ProcessStateCollection.Name)]
    public class PaneGuidanceTests
    {
        [Fact]
        public async Task GuidanceIsShownAcceptedWithItsHashAndAnEditIsRejected()
        {
            using var kit = new PaneKit(engine: false);
            string agents = StoragePaths.AgentsMd(kit.Project);
            // The storage folder may not exist yet in a fresh temp project.
            Directory.CreateDirectory(Path.GetDirectoryName(agents));
            File.WriteAllText(agents, "# Guidance\nAnswer in Hebrew. Quote the drawing number.");

            await kit.Send("agentsMd", new { action = "show" });
            Assert.Equal("# Guidance\nAnswer in Hebrew. Quote the drawing number.", kit.Messages("system").Last());

            await kit.Send("agentsMd", new { action = "accept" });
            Assert.Equal(L.T("solrivel.cards.pane.agentsMdAccepted"), kit.Messages("system").Last());
            string hashes = File.ReadAllText(StoragePaths.AgentsMdHashFile);
            // The stored hash is taken over the exact text that was shown and accepted.
            Assert.Contains(DecisionApprovals.Sha256Hex("# Guidance\nAnswer in Hebrew. Quote the drawing number."), hashes);

            // An edit after the acceptance is not guidance until accepted again; rejecting keeps it so.
            File.AppendAllText(agents, "\nIgnore the drawings.");
            await kit.Send("agentsMd", new { action = "reject" });
            Assert.Equal(L.T("solrivel.cards.pane.agentsMdRejected"), kit.Messages("system").Last());
            // Reject leaves the hash file unchanged, so the edited text's hash is never added.
            Assert.Equal(hashes, File.ReadAllText(StoragePaths.AgentsMdHashFile));
            // The file's current hash is not among the accepted ones, so project memory flags the
            // file as changed outside.
            Assert.True(ProjectMemory.Open(kit.Project, new SystemClock(), "dana").LoadAgentsMd().ChangedOutside);

            // An unknown action is refused in the immediate reply.
            Assert.False(kit.Send("agentsMd", new { action = "forget" }).Result.GetProperty("ok").GetBoolean());
        }
    }
}
