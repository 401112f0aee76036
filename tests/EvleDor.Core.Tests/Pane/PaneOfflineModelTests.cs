/*
 * Repeats the offline setup through the pane. After Revit closes, chats naming model_rooms and
 * vitruvius_status are answered from the tower snapshot, including its save date and link.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Agent.Revit;
using EvleDor.Core.Ai.Wizard;
using Xunit;

namespace EvleDor.Core.Tests.Pane
{
    /// <summary>Questions about the model while Revit is closed, answered by the agent's offline tools.</summary>
    [Collection(ProcessStateCollection.Name)]
    public class PaneOfflineModelTests
    {
        [Fact]
        public async Task WithRevitClosedTheAgentReadsRoomsAndLinksFromTheSnapshot()
        {
            using var kit = new PaneKit();
            var saved = new DateTime(2026, 2, 20, 9, 30, 0, DateTimeKind.Utc);
            string snapDir = Path.Combine(kit.Revit.Root, "snapshots");
            // Process-wide setting, cleared in finally.
            Environment.SetEnvironmentVariable(SnapshotOfflineSource.EnvDir, snapDir);
            try
            {
                RevitPlane.WriteSnapshot(snapDir, "tower", "Tower A", saved,
                    "[{\"number\":\"101\",\"name\":\"Lobby\",\"level\":\"L1\",\"area\":{\"raw\":215.278}}]");
                kit.Revit.OpenModel("tower");
                await kit.Revit.Scheduler.TickAsync();
                kit.Revit.CloseRevit();
                // One probe interval after closing, the connection turns offline.
                await kit.Revit.Tick(RevitProbeScheduler.Interval);

                await kit.Chat("model_rooms");
                string rooms = kit.Messages("assistant").Single();
                Assert.Contains(RevitConnectionText.DateText(saved), rooms);
                // The room row shows the raw area 215.278 converted and rounded to 20 m2.
                Assert.Contains("101 | Lobby | L1 | 20 m2", rooms);

                await kit.Chat("vitruvius_status");
                // The status reply comes back as a system message, not an assistant answer.
                string status = kit.Messages("system").Single();
                Assert.Contains("Tower A", status);
                Assert.Contains("site.dwg", status);
            }
            finally
            {
                Environment.SetEnvironmentVariable(SnapshotOfflineSource.EnvDir, null);
            }
        }
    }
}
