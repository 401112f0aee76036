/*
 * Tracks the desktop app's active project through the shared ProjectRegistry and reports when it
 * changes. Refresh rereads the registry selection and compares a fingerprint of id, upper-cased
 * folder and display name with the last one seen. SwitchTo and Open select a project and then go
 * through Refresh, so they too return whether the visible project changed. Open first resolves a
 * model's project folder with ProjectFolderFor and may register that folder as a new project.
 */
using System;
using System.IO;
using System.Linq;
using EvleDor.Core.Ai.Config;
using EvleDor.Core.Ai.Pane;

namespace EvleDor.Core.Ai.Wizard
{
    // Proyecto activo en el escritorio, con el mismo registro que usa el panel de Revit.
    public sealed class DesktopProjects
    {
        /// <summary>
        /// Fingerprint built by Mark at construction or at the last Refresh; an empty string stands
        /// for no project.
        /// </summary>
        private string _seen;

        public DesktopProjects()
        {
            // No id is held yet, so a selected project is passed to Select again.
            Current = Pin(ProjectRegistry.Selected(), held: null);
            _seen = Mark(Current);
        }

        public KnownProject Current { get; private set; }

        public bool Refresh()
        {
            Current = Pin(ProjectRegistry.Selected(), Current?.Id);
            string now = Mark(Current);
            // A rename or folder change under the same id also counts as a change, because Mark
            // covers both.
            bool changed = now != _seen;
            _seen = now;
            return changed;
        }

        public bool SwitchTo(string id)
        {
            // An unknown id leaves the selection untouched and returns false.
            if (ProjectRegistry.Find(id) == null)
            {
                return false;
            }

            ProjectRegistry.Select(id);
            return Refresh();
        }

        public bool Open(string folder, ModelIdentity model, bool add)
        {
            string project = ProjectFolderFor(folder, model);
            if (project.Length == 0)
            {
                return false;
            }

            KnownProject known = Listed(project);
            // A folder that is not listed yet is registered only when add is true and
            // PaneProjectFolder.IsTooBroad does not reject it. After Touch, the list is searched
            // again.
            if (known == null && add && !PaneProjectFolder.IsTooBroad(project))
            {
                ProjectRegistry.Touch(project);
                known = Listed(project);
            }

            return known != null && SwitchTo(known.Id);
        }

        // Carpeta de proyecto de un modelo: la de su enlace registrado si la hay;
        // si no, la de un proyecto conocido igual a la carpeta o el antecesor
        // conocido mas largo; si no, la carpeta misma.
        public static string ProjectFolderFor(string folder, ModelIdentity model = null)
        {
            try
            {
                // A registered model link wins. Errors during the lookup fall through to the
                // folder search.
                ModelLink linked = ModelLinks.Find(model?.Id, model?.Path);
                if (linked != null && linked.Folder.Length > 0)
                {
                    return ProjectRegistry.Normalize(linked.Folder);
                }
            }
            catch (Exception) { }

            string wanted = ProjectRegistry.Normalize(folder);
            if (wanted.Length == 0)
            {
                return "";
            }

            string ancestor = null;
            try
            {
                foreach (KnownProject project in ProjectRegistry.List())
                {
                    string folderValue = ProjectRegistry.Normalize(project.Folder);
                    if (ProjectRegistry.Same(folderValue, wanted))
                    {
                        return folderValue;
                    }

                    // A too-broad known folder can still match exactly, but it is never used as an
                    // ancestor.
                    if (PaneProjectFolder.IsTooBroad(folderValue))
                    {
                        continue;
                    }

                    // The added separator makes C:\Jobs\A an ancestor of C:\Jobs\A\Sub but not of
                    // C:\Jobs\AB. When several known folders are ancestors, the longest one wins.
                    string prefix = folderValue.TrimEnd('\\', '/') + "\\";
                    if (wanted.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                        && (ancestor == null || folderValue.Length > ancestor.Length))
                    {
                        ancestor = folderValue;
                    }
                }
            }
            catch (Exception) { }

            // With no exact match and no ancestor, the normalized input folder itself is returned.
            return ancestor ?? wanted;
        }

        private static KnownProject Listed(string folder)
        {
            return ProjectRegistry.List().FirstOrDefault(
                p => ProjectRegistry.Same(p.Folder, folder));
        }

        // Vuelve a seleccionar el proyecto solo cuando cambia respecto del retenido.
        private static KnownProject Pin(KnownProject selected, string held)
        {
            // Select is called only when the selected id differs from the held one, so a Refresh
            // with no change repeats no selection.
            if (selected != null && selected.Id != held)
            {
                ProjectRegistry.Select(selected.Id);
            }

            return selected;
        }

        private static string Mark(KnownProject project)
        {
            if (project == null)
            {
                return "";
            }

            return project.Id + "|" + project.Folder.ToUpperInvariant() + "|" + ProjectRegistry.DisplayName(project);
        }
    }
}
