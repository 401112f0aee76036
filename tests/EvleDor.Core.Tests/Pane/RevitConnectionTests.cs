/*
 * Checks that the Revit connection state, as the chip and the tools' Current report it, follows
 * the probe scheduler, and that a fix run too large for the trial changes no file. Each test
 * builds a RevitPlane, opens a model and ticks the scheduler once, so the first probe has
 * connected before any tool is called.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Agent.Revit;
using EvleDor.Core.Ai.Cards;
using EvleDor.Core.Ai.Pane;
using EvleDor.Core.Ai.Wizard;
using Xunit;

namespace EvleDor.Core.Tests.Pane
{
    /// <summary>
    /// RevitPlane sets the process-wide REVIT_BRIDGE_FOLDER variable, so these tests must not run
    /// beside others that use it.
    /// </summary>
    [Collection(ProcessStateCollection.Name)]
    public class RevitConnectionTests
    {
        // "שלום עולם" as a DWG stores it when the Hebrew was written in visual order.
        private const string Reversed = "\u05DD\u05DC\u05D5\u05E2 \u05DD\u05D5\u05DC\u05E9";

        [Fact]
        public async Task ChipShowsRevitConnectedThenNotRunning()
        {
            using var plane = new RevitPlane();
            plane.OpenModel("tower");

            // The first tick runs a probe at once and returns true; the chip then names the open
            // model.
            Assert.True(await plane.Scheduler.TickAsync());
            Assert.Equal("connected", plane.Chip.Kind);
            Assert.Contains("tower", plane.Chip.Text);

            // Revit closes: the next tool call fails and asks the scheduler for an early probe.
            plane.CloseRevit();
            Assert.False((await plane.Tools.ScanLinks(CancellationToken.None)).Ok);
            // The failed call has asked for a probe, but with the clock unchanged the scheduler
            // runs none yet; Tick below moves the clock on by MinGap so it can.
            Assert.False(await plane.Scheduler.TickAsync());
            Assert.True(await plane.Tick(RevitProbeScheduler.MinGap));
            Assert.Equal("notReachable", plane.Chip.Kind);
            Assert.Equal(RevitConnectionKind.RevitNotReachable, plane.Tools.Current.Kind);
        }

        [Fact]
        public async Task RunTheTrialCannotCoverFixesNothing()
        {
            using var plane = new RevitPlane();
            var links = Enumerable.Range(1, 11).Select(i => ("s" + i + ".dwg", Reversed)).ToArray();
            plane.OpenModel("tower", links);
            await plane.Scheduler.TickAsync();
            var scan = await plane.Tools.ScanLinks(CancellationToken.None);
            var paths = scan.Value.Select(l => l.Path).ToList();

            var host = new RevitHost(plane.Tools);
            var fix = ActionExecutors.Default["dwg_editor.fix_text"];
            // Eleven DWG files plan eleven uses, one more than the trial leaves.
            Assert.Equal(11, fix.PlannedUses(host, paths.Count, paths));

            var run = await fix.Run(host, paths, CancellationToken.None);
            // A licence refusal leaves the connection at Connected: it is not read as Revit having
            // gone away.
            Assert.Equal("revit.license", run.ErrorCode);
            Assert.Equal(RevitConnectionKind.Connected, plane.Tools.Current.Kind);
            // The whole run is refused up front: every link keeps its text and no backup is
            // written.
            Assert.All(paths, p => Assert.Equal(Reversed, File.ReadAllText(p)));
            Assert.Empty(Directory.GetFiles(plane.RevitFolder, "*.bak"));
        }
    }
}
