/*
 * Checks the setup program's pure decisions. An installer exit code, together with whether the
 * app's exe is on disk, becomes an outcome, and so does the WebView2 runtime result. Every setup
 * text must fill its placeholders in Hebrew and English, and every failure outcome needs an error
 * text. The shell window must fit a monitor's work area. The setup logic is reached through an
 * extern alias, so its namespace is written SetupLogic::.
 */
extern alias SetupLogic;

using System;
using System.Collections.Generic;
using EvleDor.Core.Ai.MeetingsShell;
using SetupLogic::Solrivel.DesktopSetup.Logic;
using Xunit;

namespace EvleDor.Core.Tests.Setup
{
    public class SetupRulesTests
    {
        /// <summary>
        /// Exit code 0 counts as Success only when the app is on disk, and 0 without it is Failed.
        /// 1603 maps to Failed even with the app present. 1618 maps to Busy and 1619 to
        /// PackageMissing.
        /// </summary>
        [Theory]
        [InlineData(0, true, OutcomeKind.Success)]
        [InlineData(0, false, OutcomeKind.Failed)]
        [InlineData(1618, true, OutcomeKind.Busy)]
        [InlineData(1619, false, OutcomeKind.PackageMissing)]
        [InlineData(1603, true, OutcomeKind.Failed)]
        public void PayloadExitCodeAndExeDecideTheOutcome(int exitCode, bool appOnDisk, OutcomeKind expected)
        {
            Assert.Equal(expected, SetupOutcome.Map(exitCode, appOnDisk));
        }

        /// <summary>
        /// Each runtime result maps to one outcome kind, so a missing runtime installer and a
        /// failed runtime install produce different outcomes.
        /// </summary>
        [Theory]
        [InlineData(RuntimeResult.Ok, OutcomeKind.Success)]
        [InlineData(RuntimeResult.InstallerMissing, OutcomeKind.RuntimeMissing)]
        [InlineData(RuntimeResult.Failed, OutcomeKind.RuntimeFailed)]
        public void RuntimeResultBecomesAnOutcome(RuntimeResult result, OutcomeKind expected)
        {
            Assert.Equal(expected, WebView2Runtime.ToOutcome(result));
        }

        [Fact]
        public void EveryTextFillsItsPlaceholdersInBothLanguagesAndEveryFailureHasOne()
        {
            // Only brand and version are supplied, so a text that uses any other placeholder keeps
            // its brace and fails the check below.
            var vars = new Dictionary<string, string> { ["brand"] = SetupInfo.Brand, ["version"] = SetupInfo.Version };
            var english = new StringTable(SetupInfo.Entries, true);
            // The English table is built from the same Entries with true as the second argument,
            // so both languages are checked key for key.
            StringTable hebrew = SetupInfo.Strings();
            foreach (string key in SetupInfo.Entries.Keys)
            {
                Assert.DoesNotContain("{", hebrew.Text(key, vars));
                Assert.DoesNotContain("{", english.Text(key, vars));
            }
            Assert.Equal("התקנת SOLRIVEL", hebrew.Text("window.title", vars));
            Assert.Equal("SOLRIVEL Setup", english.Text("window.title", vars));
            // Each outcome kind except Success needs an entry named "error." plus the kind, for
            // example error.Busy; the kind name is the failure message.
            foreach (OutcomeKind kind in Enum.GetValues(typeof(OutcomeKind)))
            {
                if (kind != OutcomeKind.Success) Assert.True(SetupInfo.Entries.ContainsKey("error." + kind), kind.ToString());
            }
            // An unknown key comes back unchanged as the text.
            Assert.Equal("no.such.key", hebrew.Text("no.such.key", vars));
        }

        [Theory]
        // Room for the designed size: 1120×780, centred.
        [InlineData(0, 0, 1920, 1040, 1.0, 400, 130, 1120, 780, 720, 520)]
        // A 1366×728 laptop at 125%: capped at 96% of the work area.
        [InlineData(0, 0, 1366, 728, 1.25, 27, 15, 1311, 698, 720, 520)]
        // Smaller than the floor at 150%: never larger than the work area, minimum shrunk to fit.
        [InlineData(100, 50, 800, 600, 1.5, 100, 50, 800, 600, 533, 400)]
        // A zero scale counts as 1.
        [InlineData(0, 0, 1920, 1040, 0.0, 400, 130, 1120, 780, 720, 520)]
        public void WindowFitsTheWorkArea(int left, int top, int width, int height, double scale,
            int x, int y, int w, int h, double minW, double minH)
        {
            // Case two: 96% of 1366×728 is 1311.36×698.88, expected as 1311×698, centred at
            // (1366−1311)/2 = 27 and (728−698)/2 = 15. In case three the minimum of 533×400 is the
            // 800×600 area divided by the 1.5 scale, rounded down.
            ShellWindowPlace place = ShellWindowFit.Place(left, top, width, height, scale);
            Assert.Equal(new[] { x, y, w, h }, new[] { place.X, place.Y, place.Width, place.Height });
            Assert.Equal(minW, place.MinWidth);
            Assert.Equal(minH, place.MinHeight);
        }
    }
}
