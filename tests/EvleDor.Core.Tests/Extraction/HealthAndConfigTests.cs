/*
 * HealthTests feeds probe results into HealthClassifier and checks the findings it builds.
 * OfficeConfigTests round-trips an AiConfig through OfficeAiConfig and checks that the API key
 * never reaches disk as plain text. The constructor points the config file and VsLog at a temp
 * folder, and Dispose clears those static overrides. The collection attribute keeps this class
 * from running alongside others that change the same process-wide state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvleDor.Core.Ai.Config;
using EvleDor.Core.Ai.Health;
using EvleDor.Core.Infra;
using Xunit;

namespace EvleDor.Core.Tests.Extraction
{
    public class HealthTests
    {
        [Fact]
        public void TheReportHoldsOneFindingPerFailingClassInCardOrder()
        {
            // Two probes fail as Network and one as Quota, and the models probe passes.
            var probes = new List<HealthProbe>
            {
                new HealthProbe { Probe = "chat", Ok = false, FailureClass = HealthFailureClass.Network, DetailHe = "השרת לא ענה" },
                new HealthProbe { Probe = "models", Ok = true },
                new HealthProbe { Probe = "quota", Ok = false, FailureClass = HealthFailureClass.Quota },
                new HealthProbe { Probe = "embed", Ok = false, FailureClass = HealthFailureClass.Network, DetailHe = "אחר" },
            };

            AiHealthReport report = HealthClassifier.Classify("model-a", false, probes, trainsOnData: true, privacyNoteHe: "הערה");

            Assert.False(report.AllOk);
            // The two Network failures fold into one finding. Quota comes first even though the
            // chat probe was listed first, so findings follow a fixed class order rather than
            // probe order.
            Assert.Equal(new[] { HealthFailureClass.Quota, HealthFailureClass.Network }, report.Findings.Select(f => f.Class));
            Assert.Equal("retry", report.Findings[0].Action.Kind);
            // The merged Network finding keeps the chat probe's detail, not the embed probe's.
            Assert.Equal("השרת לא ענה", report.Findings[1].DetailHe);
            Assert.True(report.TrainsOnData);

            // With the dev-mode flag set, the same failing probes report AllOk and a single
            // DevMode finding.
            AiHealthReport dev = HealthClassifier.Classify("model-a", true, probes);
            Assert.True(dev.AllOk);
            Assert.Equal(HealthFailureClass.DevMode, Assert.Single(dev.Findings).Class);
        }
    }

    [Collection(ProcessStateCollection.Name)]
    public class OfficeConfigTests : IDisposable
    {
        private readonly TempDir _temp = new TempDir();
        private string _dir => _temp.Path;

        public OfficeConfigTests()
        {
            OfficeAiConfig.PathOverride = Path.Combine(_dir, OfficeAiConfig.FileName);
            VsLog.DirOverride = _dir;
        }

        public void Dispose()
        {
            OfficeAiConfig.PathOverride = "";
            VsLog.DirOverride = null;
            _temp.Dispose();
        }

        [Fact]
        public void TheOfficeConfigRoundTripsAndAKeyIsSealedOnlyWhereDpapiExists()
        {
            // No file exists yet at the overridden path, so Load returns null rather than a
            // default config.
            Assert.Null(OfficeAiConfig.Load());
            var config = new AiConfig { Provider = AiProviderKind.OpenAi, OpenAiModel = "model-a", MonthlyCapIls = 150 };
            config.DocumentFolders.Add(@"C:\Projects\A\Docs");
            Assert.True(OfficeAiConfig.Save(config));

            AiConfig back = OfficeAiConfig.Load(out bool unreadable);
            Assert.False(unreadable);
            Assert.Equal(AiProviderKind.OpenAi, back.Provider);
            Assert.Equal("model-a", back.OpenAiModel);
            Assert.Equal(150, back.MonthlyCapIls);
            Assert.Equal(new[] { @"C:\Projects\A\Docs" }, back.DocumentFolders);

            // The key is written only as a Windows DPAPI blob: off Windows the save fails and
            // nothing of the key reaches the disk.
            config.OpenAiKey = "sk-test-secret-1234";
            // This save writes a key. The file read next may still be the one left by the earlier
            // keyless save.
            bool saved = OfficeAiConfig.Save(config);
            string onDisk = File.ReadAllText(OfficeAiConfig.FilePath());
            Assert.DoesNotContain("sk-test-secret", onDisk);
            if (OperatingSystem.IsWindows())
            {
                Assert.True(saved);
                Assert.Equal("sk-test-secret-1234", OfficeAiConfig.Load().OpenAiKey);
            }
            else
            {
                Assert.False(saved);
                // After the failed save, the key loads as an empty string, not null.
                Assert.Equal("", OfficeAiConfig.Load().OpenAiKey);
            }
        }
    }
}
