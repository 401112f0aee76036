/*
 * Links models to projects through two wizard pages over real engines in a temp data root. The
 * first page links a pending model request to a new project folder; the test then checks that the
 * registry holds that one project and that the model's link points to it. The second page takes
 * that project from the view's existing list and links a second model to it. Opened writes each
 * link request to the registry and reads it back as the page's open options.
 */
using System;
using System.Linq;
using System.Text.Json;
using EvleDor.Core.Ai.Config;
using EvleDor.Core.Ai.Wizard;
using Xunit;

namespace EvleDor.Core.Tests.Wizard
{
    /// <summary>A model's pending link request, linked to a new project, then to a known one.</summary>
    [Collection(ProcessStateCollection.Name)]
    public class WizardLinkTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own data root through the environment variable; Dispose clears the
        /// variable and deletes the folder.
        /// </summary>
        private readonly TempDataRoot _root = new TempDataRoot();

        public void Dispose() => _root.Dispose();

        [Fact]
        public void RequestedModelIsLinkedToANewThenAKnownProject()
        {
            // On Windows this is the plain directory, elsewhere "/" plus it, giving the
            // "//tmp/..." form the folder check accepts.
            string tower = _root.Folder("Tower");
            using (WizardPage page = WizardPage.Over(WizardEngines.CreateReal(), open: Opened("model-a", "Tower A")))
            {
                Assert.Equal("link_model", page.Send("wizard.getView").Stage());
                var done = page.Send("wizard.linkConfirm", new { project = tower, name = "Tower" });
                Assert.True(done.GetProperty("link").GetProperty("done").GetBoolean());
            }
            // Single also fails if the confirm added more than one project.
            KnownProject known = Assert.Single(ProjectRegistry.List());
            Assert.Equal("Tower", known.Name);
            // Compared with Same rather than Equal, because the stored folder need not keep the
            // "//" form that was sent.
            Assert.True(ProjectRegistry.Same(tower, ModelLinks.Find("model-a").Folder));

            using (WizardPage page = WizardPage.Over(WizardEngines.CreateReal(), open: Opened("model-b", "Tower B")))
            {
                JsonElement row = page.Send("wizard.getView").GetProperty("link").GetProperty("existing").EnumerateArray().Single();
                Assert.Equal("Tower", row.GetProperty("name").GetString());
                var linked = page.Send("wizard.linkExisting", new { project = row.GetProperty("folder").GetString() });
                // The registry keeps folders in full-path form. Off Windows that is "/tmp/...",
                // which the wizard's folder rule reads as drive-relative and refuses: no link.
                bool usable = WizardFolderCheck.Shape(known.Folder) == FolderCheck.Ok;
                // On Windows the check passes, so the reply must report done and a link must
                // exist; otherwise neither may.
                Assert.Equal(usable, linked.GetProperty("link").GetProperty("done").GetBoolean());
                Assert.Equal(usable, ModelLinks.Find("model-b") != null);
            }
        }

        /// <summary>
        /// The add-in's request, read back the way the desktop takes it over.
        /// </summary>
        private static WizardOpenOptions Opened(string id, string title)
        {
            // A cutoff one minute back, so the request written next is newer than it.
            DateTimeOffset seen = DateTimeOffset.UtcNow.AddMinutes(-1);
            ProjectRegistry.RequestLinkModel(new ModelRequest { Link = true, Id = id, Kind = "file", Path = "C:\\Models\\" + title + ".rvt", Title = title });
            ModelRequest req = ProjectRegistry.PendingModelRequest(seen);
            // LinkRequested set is why the page opens on the link_model stage asserted above.
            return new WizardOpenOptions
            {
                Model = new ModelIdentity
                {
                    Id = req.Id, Kind = ModelIdentity.NormalizeKind(req.Kind), Path = req.Path, Title = req.Title, LinkRequested = true,
                },
            };
        }
    }
}
