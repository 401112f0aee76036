using System;
using System.Collections.Generic;
using System.Linq;
using EvleDor.Core.Ai.Config;

namespace EvleDor.Core.Ai.Wizard
{
    /// <summary>
    /// The wizard's saved-project list and its folder probe — the one door for every
    /// folder-touching wizard action, so a test build and a live build can take
    /// different bodies.
    /// </summary>
    public interface IWizardFolders
    {
        /// <summary>Every saved project, most recently used first.</summary>
        IReadOnlyList<KnownProject> Projects();

        /// <summary>The selected saved project, or "".</summary>
        string SelectedId();

        /// <summary>
        /// Adds or updates one saved project. A successful save names the written id in
        /// <paramref name="savedId"/>.
        /// </summary>
        ProjectSaveStatus SaveProject(string id, string name, string folder, IReadOnlyList<string> team, out string savedId);

        /// <summary>Removes one saved project. False when nothing was removed.</summary>
        bool RemoveProject(string id);

        /// <summary>The read-only folder probe.</summary>
        FolderCheck Check(string path);
    }

    /// <summary>
    /// The picker's "what is in this folder" look. Null means "could not look" and
    /// is never a fact about the folder.
    /// </summary>
    public interface IFolderGlance
    {
        /// <summary>
        /// Implementations must return null, not an empty result, when the folder could not be
        /// read, so the caller can tell the two apart.
        /// </summary>
        FolderGlanceResult Glance(string folder);
    }

    /// <summary>
    /// The test wizard's double: an in-memory registry, a settable probe and glance, and
    /// a switch that makes saves fail. Its saved list starts EMPTY.
    /// </summary>
    public sealed class MemoryWizardFolders : IWizardFolders, IFolderGlance
    {
        /// <summary>The saved list, in the registry's own shape.</summary>
        public ProjectRegistryFile List { get; } = new ProjectRegistryFile();

        /// <summary>What Check answers for a path.</summary>
        public Func<string, FolderCheck> Checker { get; set; } = WizardFolderCheck.Check;

        /// <summary>When false SaveProject fails and RemoveProject removes nothing.</summary>
        public bool SaveOk { get; set; } = true;

        /// <summary>What Glance returns — null by default.</summary>
        public FolderGlanceResult GlanceResult { get; set; }
        /// <summary>
        /// The folder argument is ignored; every path gets the same settable answer.
        /// </summary>
        public FolderGlanceResult Glance(string folder) => GlanceResult;

        /// <summary>How many saves the double completed — proof a failed save writes
        /// nothing.</summary>
        public int Saves { get; private set; }

        // Each save is a minute later, so the newest save is the visibly newest.
        DateTimeOffset _clock = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// A fresh sorted copy each call, so callers never see or change the stored order. Equal
        /// stamps keep their stored order, since the sort is stable.
        /// </summary>
        public IReadOnlyList<KnownProject> Projects() =>
            List.Projects.OrderByDescending(p => p.LastUsedUtc).ToList();

        /// <summary>
        /// A Selected id that no longer matches any project falls back to the most recently used
        /// one, and to "" when the list is empty.
        /// </summary>
        public string SelectedId() =>
            List.Projects.Any(p => p.Id == List.Selected)
                ? List.Selected
                : (Projects().Select(p => p.Id).FirstOrDefault() ?? "");

        public ProjectSaveStatus SaveProject(string id, string name, string folder, IReadOnlyList<string> team, out string savedId)
        {
            // Assigned first, so a path that fails leaves `out` set.
            savedId = "";
            if (!SaveOk) return ProjectSaveStatus.Failed;

            // The folder is normalized before the clock moves, so a rejected folder costs no
            // minute and no save count.
            var normalized = ProjectRegistry.Normalize(folder);
            if (normalized.Length == 0) return ProjectSaveStatus.NoFolder;

            // Advanced before SaveInto, so even a save that returns a non-Ok status consumes a
            // minute; with two saves the stamps are 00:01 and 00:02.
            _clock = _clock.AddMinutes(1);
            var status = ProjectRegistry.SaveInto(List,
                (id ?? "").Trim(), (name ?? "").Trim(), normalized,
                ProjectRegistry.CleanTeam(team), _clock, out savedId);

            // Only an Ok status counts, so tests can assert that a failed or rejected save wrote
            // nothing.
            if (status == ProjectSaveStatus.Ok) Saves++;
            return status;
        }

        public bool RemoveProject(string id)
        {
            // Fails when SaveOk is false, mirroring a failing registry, and when the id is absent,
            // so the false return means nothing was removed.
            if (!SaveOk || !List.Projects.Any(p => p.Id == id)) return false;
            ProjectRegistry.Drop(List, p => p.Id == id);
            return true;
        }

        public FolderCheck Check(string path) => Checker(path);
    }

    /// <summary>
    /// The implementation of the saved-project list that touches the disk. Every read
    /// degrades to empty and every save to Failed when the registry throws.
    /// </summary>
    public sealed class RegistryWizardFolders : IWizardFolders, IFolderGlance
    {
        /// <summary>
        /// An empty list here can mean either no saved projects or an unreadable registry; callers
        /// cannot tell which.
        /// </summary>
        public IReadOnlyList<KnownProject> Projects()
        {
            try { return ProjectRegistry.List(); }
            catch (Exception) { return new List<KnownProject>(); }
        }

        public string SelectedId()
        {
            try { return ProjectRegistry.Selected()?.Id ?? ""; }
            catch (Exception) { return ""; }
        }

        public ProjectSaveStatus SaveProject(string id, string name, string folder, IReadOnlyList<string> team, out string savedId)
        {
            // Set before the call so the caller's out value is "" when the registry throws.
            savedId = "";
            try { return ProjectRegistry.Save(id, name, folder, team, out savedId); }
            catch (Exception)
            {
                return ProjectSaveStatus.Failed;
            }
        }

        public bool RemoveProject(string id)
        {
            try { return ProjectRegistry.Remove(id); }
            catch (Exception) { return false; }
        }

        public FolderCheck Check(string path) => WizardFolderCheck.Check(path);
        public FolderGlanceResult Glance(string folder) => FolderGlance.Scan(folder);
    }
}
