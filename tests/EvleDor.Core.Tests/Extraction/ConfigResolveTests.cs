using System;
using System.IO;
using EvleDor.Core.Ai.Config;
using EvleDor.Core.Infra;
using Xunit;

namespace EvleDor.Core.Tests.Extraction
{
    [Collection(ProcessStateCollection.Name)]
    public class ConfigResolveTests : IDisposable
    {
        private const string Project = @"C:\Projects\A";
        private readonly TempDir _temp = new TempDir();
        private string _dir => _temp.Path;

        public ConfigResolveTests()
        {
            AiFolderGrants.PathOverride = Path.Combine(_dir, AiFolderGrants.FileName);
            VsLog.DirOverride = _dir;
        }

        public void Dispose()
        {
            AiFolderGrants.PathOverride = "";
            VsLog.DirOverride = null;
            _temp.Dispose();
        }

        [Fact]
        public void AProjectFolderIsSearchedOnlyOnceGrantedAndCredentialsComeOnlyFromTheOffice()
        {
            // One grant, however the project and folder are spelled; a drive-relative path is never granted.
            Assert.True(AiFolderGrants.Grant(Project, @"C:\Projects\A\Docs\"));
            Assert.True(AiFolderGrants.Grant(@"c:\projects\a", @"c:\projects\a\docs"));
            Assert.False(AiFolderGrants.Grant(Project, @"C:Projects"));
            string docs = AiConfigResolver.NormalizeFolder(@"C:\Projects\A\Docs");
            Assert.Equal(new[] { docs }, AiFolderGrants.GrantedFor(Project));

            var office = new AiConfig { Provider = AiProviderKind.OpenAi, OpenAiKey = "office-key", DocumentFolders = { @"C:\Office" } };
            var project = new AiConfig
            {
                Provider = AiProviderKind.Gemini, GeminiKey = "project-key",
                DocumentFolders = { @"C:\Projects\A\Docs", @"D:\Elsewhere", " ", @"c:\projects\a\docs\" },
            };
            ResolvedAiConfig resolved = AiConfigResolver.Resolve(project, office, new[] { @"C:\Projects\A\Docs\" });

            Assert.Equal((AiProviderKind.OpenAi, "office-key", ""), (resolved.Config.Provider, resolved.Config.OpenAiKey, resolved.Config.GeminiKey));
            Assert.Equal(new[] { docs }, resolved.Config.DocumentFolders);
            Assert.Equal(new[] { @"D:\Elsewhere" }, resolved.PendingFolders);
            Assert.Equal(new[] { @"C:\Office" }, office.DocumentFolders);
            Assert.Empty(AiConfigResolver.Resolve(project, office, new string[0]).Config.DocumentFolders);

            Assert.True(AiFolderGrants.Revoke(@"C:\PROJECTS\A", @"C:\Projects\A\Docs"));
            Assert.Empty(AiFolderGrants.GrantedFor(Project));
        }

        [Fact]
        public void AnOfficeUpdateWithABadEndpointChangesNothingAndBlankFieldsKeepTheirValues()
        {
            var office = new AiConfig { Provider = AiProviderKind.OpenAi, OpenAiKey = "office-key", AzureEndpoint = "https://old.openai.azure.com", MonthlyCapIls = 100 };

            var refused = AiConfigResolver.ApplyUpdate(office, new AiConfigUpdate { Provider = "gemini", AzureEndpoint = "https://evil.example.com", MonthlyCapIls = 5 });
            Assert.Equal("ai.endpointNotAllowed", refused.ErrorCode);
            Assert.Equal((AiProviderKind.OpenAi, 100.0), (office.Provider, office.MonthlyCapIls));

            Assert.True(AiConfigResolver.ApplyUpdate(office, new AiConfigUpdate
            {
                Provider = "azureopenai", AzureEndpoint = "https://Office.OpenAI.Azure.com/", AzureDeployment = "gpt-mini", OpenAiKey = "", MonthlyCapIls = -5,
            }).Ok);
            Assert.Equal((AiProviderKind.AzureOpenAi, "https://office.openai.azure.com", "gpt-mini", "office-key", 0.0),
                (office.Provider, office.AzureEndpoint, office.AzureDeployment, office.OpenAiKey, office.MonthlyCapIls));
            Assert.False(AiConfigResolver.ApplyUpdate(office, new AiConfigUpdate { AzureDeployment = "gpt mini/../x" }).Ok);
        }
    }
}
