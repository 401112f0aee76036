using System;
using System.IO;
using EvleDor.Core.Licensing;
using Xunit;

namespace EvleDor.Core.Tests
{
    [Collection(ProcessStateCollection.Name)]
    public class LicensingTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "evledor-lic-" + Guid.NewGuid().ToString("N"));

        public LicensingTests()
        {
            Directory.CreateDirectory(_dir);
            VsTrialStore.PathOverride = Path.Combine(_dir, "trial.dat");
        }

        public void Dispose()
        {
            VsTrialStore.PathOverride = "";
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void TrialCountsUnitsAcrossLoadsUntilExhausted()
        {
            Assert.Equal(VsTrialStore.FreeUnits, VsTrialStore.Load().UnitsRemaining);
            for (int i = 0; i < VsTrialStore.FreeUnits; i++)
            {
                Assert.False(VsTrialStore.Load().Exhausted);
                Assert.Equal(VsTrialStore.FreeUnits - i - 1, VsTrialStore.Load().ConsumeUnit());
            }
            VsTrialStore store = VsTrialStore.Load();
            Assert.True(store.Exhausted);
            Assert.Equal(0, store.ConsumeUnit());
        }
    }
}
