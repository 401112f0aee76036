/*
 * Tests the L text lookup, how VsLog picks its folder, and how VsInfo moves a legacy store folder.
 * Dispose resets the language to "he" and clears the log override and the environment variable, so
 * later tests in the same collection start from the same state.
 */
using System;
using System.IO;
using EvleDor.Core.Infra;
using Xunit;

namespace EvleDor.Core.Tests.Infra
{
    [Collection(ProcessStateCollection.Name)]
    public class InfraTests : IDisposable
    {
        private readonly TempDir _temp = new TempDir();
        private string _dir => _temp.Path;

        public InfraTests()
        {
        }

        public void Dispose()
        {
            L.Set("he");
            VsLog.DirOverride = null;
            Environment.SetEnvironmentVariable(VsLog.DirEnvVar, null);
            _temp.Dispose();
        }

        [Fact]
        public void TextsFollowTheLanguageAndFallBackToTheSharedStrings()
        {
            L.Set("he");
            // Hebrew texts come with right-to-left set.
            Assert.Equal(("אישור", true), (L.T("common.ok"), L.IsRtl));
            Assert.Equal("כלול ברישיון שלך", L.T("solrivel.cards.action.licensed"));
            // The language code is trimmed and matched without regard to case.
            L.Set(" EN ");
            Assert.Equal(("OK", false), (L.T("common.ok"), L.IsRtl));
            Assert.Equal("Included in your license", L.T("solrivel.cards.action.licensed"));
            // An unknown key returns the key itself rather than null or empty.
            Assert.Equal("no.such.key", L.T("no.such.key"));
            // An unsupported language leaves the language as "he".
            L.Set("fr");
            Assert.Equal("he", L.Lang);
        }

        [Fact]
        public void LogGoesToTheOverrideThenToTheEnvironmentFolder()
        {
            var envDir = Path.Combine(_dir, "env");
            Environment.SetEnvironmentVariable(VsLog.DirEnvVar, envDir);
            VsLog.DirOverride = _dir;
            // The environment variable is set too, but the override takes precedence while it is
            // set.
            VsLog.Write("first line");
            VsLog.Exception("Here", new InvalidOperationException("broke"));
            var text = File.ReadAllText(Path.Combine(_dir, VsLog.FileName));
            // A plain line is written with two leading spaces after whatever precedes it on the
            // line.
            Assert.Contains("  first line", text);
            Assert.Contains("EXCEPTION Here: InvalidOperationException: broke", text);

            // Once the override is cleared, both Path and writes follow the environment folder.
            VsLog.DirOverride = null;
            VsLog.Write("second line");
            Assert.Equal(Path.Combine(envDir, VsLog.FileName), VsLog.Path);
            Assert.Contains("second line", File.ReadAllText(VsLog.Path));
        }

        [Fact]
        public void TheLegacyStoreFolderMovesToTheNewName()
        {
            var legacy = Path.Combine(_dir, VsInfo.LegacyStoreFolderName);
            Directory.CreateDirectory(legacy);
            File.WriteAllText(Path.Combine(legacy, "store.json"), "{}");

            var folder = VsInfo.StoreFolderFor(_dir);

            // The legacy folder is renamed to the new name, and its files go with it.
            Assert.Equal(Path.Combine(_dir, VsInfo.StoreFolderName), folder);
            Assert.True(File.Exists(Path.Combine(folder, "store.json")));
            Assert.False(Directory.Exists(legacy));
            // A legacy folder that reappears once the new folder exists is left in place and not
            // moved again.
            Directory.CreateDirectory(legacy);
            Assert.Equal(folder, VsInfo.StoreFolderFor(_dir));
            Assert.True(Directory.Exists(legacy));
        }
    }
}
