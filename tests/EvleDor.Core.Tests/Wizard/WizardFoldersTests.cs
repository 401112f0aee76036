/*
 * Drives the wizard's folders step through a WizardPage over real engines in a throwaway data
 * root, then checks what reached the project registry and the saved wizard state. A keyless Azure
 * engine is saved first, which is what makes the wizard open on the folders stage. The test
 * refuses a bad team list, then adds, edits and removes projects, and saves the office folder. The
 * static OfficeFolderStep flag is process-wide, so the class joins the shared collection, which
 * xUnit never runs in parallel with itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using EvleDor.Core.Ai.Config;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Wizard;
using EvleDor.Core.Tests.Engines;
using Xunit;

namespace EvleDor.Core.Tests.Wizard
{
    /// <summary>The folders step over the registry, in a temp data root.</summary>
    [Collection(ProcessStateCollection.Name)]
    public class WizardFoldersTests : IDisposable
    {
        private readonly TempDataRoot _root = new TempDataRoot();

        public WizardFoldersTests()
        {
            // Set before the test builds its machine, so the office folder is part of the step.
            WizardMachine.OfficeFolderStep = true;
        }

        public void Dispose()
        {
            // Reset before the root goes, so later tests in the collection see the step without
            // the office folder.
            WizardMachine.OfficeFolderStep = false;
            _root.Dispose();
        }

        [Fact]
        public void ProjectsTeamsAndOfficeFolderAreSaved()
        {
            WizardEngines engines = WizardEngines.CreateReal();
            // A saved engine whose folder step is still open: the wizard reopens on that step.
            Assert.True(engines.Keyless.SaveKeyless(new EngineConfig
            {
                Engine = EngineKind.Azure, Endpoint = EngineStandIn.AzureEndpoint, Deployment = "solrivel-main", Mode = EngineMode.Full,
            }).Ok);
            string tower = _root.Folder("Tower"), annex = _root.Folder("Annex"), office = _root.Folder("Office");
            using (WizardPage page = WizardPage.Over(engines))
            {
                Assert.Equal("folders", page.Send("wizard.getView").Stage());

                // The second team line is not an address, so the save is refused, the error quotes
                // that line, and the registry stays empty.
                var refused = page.Send("wizard.saveProject", new { name = "Tower", project = tower, team = "dana@office.example\nnot an address" });
                Assert.Contains("not an address", refused.GetProperty("teamBox").GetProperty("error").GetString());
                Assert.Empty(ProjectRegistry.List());

                var list = page.Send("wizard.saveProject", new { name = "Tower", project = tower, team = "dana@office.example, Avi <avi@office.example>" });
                Assert.Single(Rows(list));
                // Opens a fresh entry, so the next save makes a second row instead of replacing
                // Tower.
                page.Send("wizard.addProject");
                list = page.Send("wizard.saveProject", new { name = "Annex", project = annex, team = "" });
                Assert.Equal(2, Rows(list).Length);
                string towerId = Row(list, "Tower").GetProperty("id").GetString();
                string annexId = Row(list, "Annex").GetProperty("id").GetString();

                var editor = page.Send("wizard.editProject", new { id = towerId });
                Assert.Equal("Tower", editor.GetProperty("nameBox").GetProperty("value").GetString());
                // Saved while Tower's editor is open, this renames that row in place and cuts its
                // team to one address.
                page.Send("wizard.saveProject", new { name = "Tower B", project = tower, team = "dana@office.example" });

                // Remove first only asks: the row gains a non-empty askHe prompt, keepProject
                // clears it, and only confirmRemove after a second remove drops the row.
                Assert.NotEqual("", Row(page.Send("wizard.removeProject", new { id = annexId }), "Annex").GetProperty("askHe").GetString());
                Assert.Equal("", Row(page.Send("wizard.keepProject", new { id = annexId }), "Annex").GetProperty("askHe").GetString());
                page.Send("wizard.removeProject", new { id = annexId });
                list = page.Send("wizard.confirmRemove", new { id = annexId });
                Assert.Equal("Tower B", Assert.Single(Rows(list)).GetProperty("name").GetString());

                // Saving the office folder closes the step and moves the wizard on to connected.
                Assert.Equal("connected", page.Send("wizard.saveFolders", new { office }).Stage());
            }
            KnownProject saved = Assert.Single(ProjectRegistry.List());
            Assert.Equal("Tower B", saved.Name);
            Assert.True(ProjectRegistry.Same(tower, saved.Folder));
            Assert.Equal(new[] { "dana@office.example" }, saved.Team);
            // A registry that another run holds open is not read as empty and written over.
            using (new FileStream(ProjectRegistry.FilePath, FileMode.Open, FileAccess.Read, FileShare.None))
                ProjectRegistry.Touch(annex);
            // Annex was not added by Touch, and Tower B was kept.
            Assert.Equal("Tower B", Assert.Single(ProjectRegistry.List()).Name);
            WizardState state = new WizardStateFile().Load();
            Assert.True(state.FoldersDone);
            Assert.Equal(office, state.OfficeFolder);
        }

        private static JsonElement[] Rows(JsonElement view) => view.GetProperty("projects").EnumerateArray().ToArray();

        /// <summary>
        /// Single throws when no row, or more than one, has the name.
        /// </summary>
        private static JsonElement Row(JsonElement view, string name) => Rows(view).Single(r => r.GetProperty("name").GetString() == name);
    }
}
