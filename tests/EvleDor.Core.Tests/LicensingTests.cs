/*
 * Tests trial unit counting in VsTrialStore, and key storage and checking in VsLicenseStore and
 * VsLicense. Both store files are redirected to a temp folder. Each Load reads the file afresh, so
 * the counts checked across loads are the ones persisted on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;
using EvleDor.Core.Licensing;
using Xunit;

namespace EvleDor.Core.Tests
{
    [Collection(ProcessStateCollection.Name)]
    public class LicensingTests : IDisposable
    {
        private readonly TempDir _temp = new TempDir();
        private string _dir => _temp.Path;

        public LicensingTests()
        {
            VsTrialStore.PathOverride = Path.Combine(_dir, "trial.dat");
            VsLicenseStore.PathOverride = Path.Combine(_dir, "license.dat");
            VsLog.DirOverride = _dir;
        }

        public void Dispose()
        {
            VsTrialStore.PathOverride = "";
            VsLicenseStore.PathOverride = "";
            VsLog.DirOverride = null;
            _temp.Dispose();
        }

        [Fact]
        public void TrialCountsUnitsAcrossLoadsUntilExhausted()
        {
            Assert.Equal(VsTrialStore.FreeUnits, VsTrialStore.Load().UnitsRemaining);
            string firstUse = null;
            // Each pass loads a fresh store. ConsumeUnit returns the units left after spending
            // one, so pass 0 returns FreeUnits - 1.
            for (int i = 0; i < VsTrialStore.FreeUnits; i++)
            {
                Assert.False(VsTrialStore.Load().Exhausted);
                Assert.Equal(VsTrialStore.FreeUnits - i - 1, VsTrialStore.Load().ConsumeUnit());
                // firstUseAt is captured at the first spend and must not change afterwards.
                firstUse = firstUse ?? TrialFile()["firstUseAt"].ToString();
            }
            VsTrialStore store = VsTrialStore.Load();
            Assert.True(store.Exhausted);
            // Spending on an exhausted trial returns 0. The file still counts the attempt, so
            // unitsUsed ends at FreeUnits + 1, compared as a double because that is how MiniJson
            // reads the number.
            Assert.Equal(0, store.ConsumeUnit());
            Assert.Equal(0, VsTrialStore.Load().UnitsRemaining);
            Assert.Equal(firstUse, TrialFile()["firstUseAt"].ToString());
            Assert.Equal(VsTrialStore.FreeUnits + 1.0, TrialFile()["unitsUsed"]);
        }

        private Dictionary<string, object> TrialFile()
            => MiniJson.Deserialize<Dictionary<string, object>>(File.ReadAllText(VsTrialStore.PathOverride));

        /// <summary>
        /// Covers an empty key, too few groups, a wrong prefix, wrong group lengths and invalid
        /// characters.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("VITS-ABCD-1234")]
        [InlineData("KEYS-ABCD-1234-WXY9")]
        [InlineData("VITS-ABC-1234-WXY")]
        [InlineData("VITS-AB_D-12 4-WX?Z")]
        public void MalformedKeysGiveNoEntitlement(string key)
        {
            Assert.False(VsLicense.HasEntitlement(key));
        }

        [Fact]
        public void LicenceStoreKeepsWhatWasEnteredAndEntitlesNothingByItself()
        {
            Assert.Null(VsLicenseStore.Load());
            // The entered key is trimmed and upper-cased before it is stored.
            Assert.True(VsLicenseStore.Save("  vits-not-a-key "));
            Assert.Equal("VITS-NOT-A-KEY", VsLicenseStore.Load());
            // Storing a key grants nothing; only the key's own form decides entitlement.
            Assert.False(VsLicense.HasEntitlement(VsLicenseStore.Load()));

            // A truncated JSON file loads as null instead of throwing.
            File.WriteAllText(VsLicenseStore.PathOverride, "{\"key\":");
            Assert.Null(VsLicenseStore.Load());
        }
    }
}
