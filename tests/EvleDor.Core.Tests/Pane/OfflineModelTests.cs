/*
 * Checks how the Revit plane falls back to a saved model snapshot after Revit closes. Each test
 * opens a model and lets the probe scheduler tick once while Revit is live, so that model is noted
 * as current. It then closes Revit and advances by one probe interval, so the next probe finds
 * Revit gone and turns the connection offline.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Agent.Revit;
using EvleDor.Core.Ai.Wizard;
using Xunit;

namespace EvleDor.Core.Tests.Pane
{
    /// <summary>
    /// The shared collection keeps these tests from running in parallel with others that change
    /// process-wide state, such as the snapshot environment variable.
    /// </summary>
    [Collection(ProcessStateCollection.Name)]
    public class OfflineModelTests
    {
        /// <summary>
        /// A fixed save time makes the formatted date in the status text predictable, so it can be
        /// asserted.
        /// </summary>
        private static readonly DateTime Saved = new DateTime(2026, 2, 20, 9, 30, 0, DateTimeKind.Utc);

        [Fact]
        public async Task ModelQuestionsWhileRevitIsClosedReadTheSnapshotInCalvaraSnapshotDir()
        {
            using var plane = new RevitPlane();
            string snapDir = Path.Combine(plane.Root, "snapshots");
            // The variable is process-wide, so it is set before any snapshot is written or read
            // and cleared in finally.
            Environment.SetEnvironmentVariable(SnapshotOfflineSource.EnvDir, snapDir);
            try
            {
                RevitPlane.WriteSnapshot(snapDir, "tower", "Tower A", Saved,
                    "[{\"number\":\"101\",\"name\":\"Lobby\",\"level\":\"L1\",\"area\":{\"raw\":215.278}}]");
                // A newer copy of another model in the same folder is not this model's.
                RevitPlane.WriteSnapshot(snapDir, "annex", "Annex", Saved.AddDays(1));
                // Setting the annex file's write time an hour ahead makes it the newest file in
                // the folder, yet the tower snapshot must still be the one chosen.
                File.SetLastWriteTimeUtc(Path.Combine(snapDir, "SOLRIVEL", "annex.solrivel.json"), DateTime.UtcNow.AddHours(1));
                plane.OpenModel("tower");
                // This tick runs while Revit is open, so the scheduler records tower as the
                // current model.
                await plane.Scheduler.TickAsync();
                plane.CloseRevit();
                // One full probe interval triggers the next probe, which sees Revit closed.
                await plane.Tick(RevitProbeScheduler.Interval);

                Assert.Equal("offline", plane.Chip.Kind);
                var status = await plane.Tools.Status(CancellationToken.None);
                Assert.Contains("Tower A", status.Value);
                Assert.Contains(RevitConnectionText.DateText(Saved), status.Value);
                var room = (await plane.Tools.OfflineData.Rooms(CancellationToken.None)).Value.Single();
                // The raw area 215.278 comes back as 20.00 after rounding to two places, so the
                // offline room data converts the value rather than passing it through.
                Assert.Equal(("101", "Lobby", 20.0), (room.Number, room.Name, Math.Round(room.Area.Value, 2)));
                Assert.Equal("site.dwg", (await plane.Tools.ListFixed(CancellationToken.None)).Value.Single().FileName);

                // Writes are refused offline: the fix returns the read-only error code and leaves
                // the file alone.
                var fix = await plane.Tools.FixText(new[] { "C:\\p\\site.dwg" }, CancellationToken.None);
                Assert.Equal(CompositeRevitTools.OfflineReadonlyCode, fix.ErrorCode);
            }
            finally
            {
                Environment.SetEnvironmentVariable(SnapshotOfflineSource.EnvDir, null);
            }
        }

        [Fact]
        public async Task CloudModelSnapshotIsFoundThroughTheMapAfterTheProjectChanges()
        {
            using var plane = new RevitPlane();
            // The snapshot is written into the project folder as it stands before the folder
            // changes.
            string firstProject = plane.ProjectFolder;
            RevitPlane.WriteSnapshot(firstProject, "cloud-tower", "Cloud Tower", Saved);
            plane.OpenModel("cloud-tower");
            await plane.Scheduler.TickAsync();

            // The project now points at a new empty folder, so the snapshot can only be found
            // through what was recorded while the model was open.
            plane.ProjectFolder = Directory.CreateDirectory(Path.Combine(plane.Root, "other")).FullName;
            plane.CloseRevit();
            await plane.Tick(RevitProbeScheduler.Interval);

            Assert.Equal(RevitConnectionKind.Offline, plane.Tools.Current.Kind);
            Assert.Equal("Cloud Tower", plane.Tools.Current.ModelTitle);
        }
    }
}
