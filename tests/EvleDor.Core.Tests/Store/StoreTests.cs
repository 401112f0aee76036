/*
 * Exercises ProjectStore, the per-project notebook kept in a store folder under a project
 * directory. Covers creating and saving the document, snapshots, the lock file with its heartbeat
 * and takeover, newer or broken files, migration on open, model identity checks, the path registry
 * and the folder choice. Each test gets a fresh temp folder, and VsLog and XDG_DATA_HOME point
 * there until Dispose restores them. Because both are process-wide, the class joins
 * ProcessStateCollection and runs in sequence with the other classes in it. Helpers write lock and
 * store files directly, so each test can set up the state that Open must then read.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using EvleDor.Core.Fields;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;
using EvleDor.Core.Store;
using Xunit;

namespace EvleDor.Core.Tests.Store
{
    [Collection(ProcessStateCollection.Name)]
    public class StoreTests : IDisposable
    {
        private readonly TempDir _temp = new TempDir();
        private string _dir => _temp.Path;
        /// <summary>
        /// Read when the class is constructed, so Dispose can put back whatever value the process
        /// had before a test changed it.
        /// </summary>
        private readonly string _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public StoreTests()
        {
            // Points the log at this test's folder so log files land there and are deleted with
            // it.
            VsLog.DirOverride = _dir;
        }

        public void Dispose()
        {
            VsLog.DirOverride = null;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg);
            // The log and the variable are reset before the folder is deleted, so nothing is left
            // pointing at a path that no longer exists.
            _temp.Dispose();
        }

        private string StorePath(string name) => Path.Combine(_dir, VsInfo.StoreFolderName, name);

        private void WriteStoreFile(string name, string text)
        {
            Directory.CreateDirectory(Path.Combine(_dir, VsInfo.StoreFolderName));
            File.WriteAllText(StorePath(name), text);
        }

        /// <summary>
        /// The holder id doubles as the machine name suffix. A failed open fails the test with the
        /// result's Detail as the message.
        /// </summary>
        private ProjectStore Open(string holder, bool takeover = false)
        {
            var result = ProjectStore.Open(_dir, holder, "PC-" + holder, takeover);
            Assert.True(result.Ok, result.Detail);
            return result.Value;
        }

        /// <summary>
        /// Back-dating HeartbeatAt by minutesAgo lets a test create a lock that is either still
        /// live or already stale without waiting.
        /// </summary>
        private void WriteLock(string holder, double minutesAgo)
        {
            var info = new StoreLockInfo { HolderId = holder, HolderMachine = "PC", HeartbeatAt = DateTimeOffset.UtcNow.AddMinutes(-minutesAgo) };
            WriteStoreFile("store.lock", MiniJson.Serialize(info));
        }

        /// <summary>
        /// Reads the current holder straight from disk, independent of any ProjectStore instance.
        /// </summary>
        private string LockHolder() => MiniJson.Deserialize<StoreLockInfo>(File.ReadAllText(StorePath("store.lock"))).HolderId;

        [Fact]
        public void OpenCreatesTheNotebookAndSaveKeepsChangesForTheNextOpen()
        {
            // The first open creates the document file and the cache folder.
            var store = Open("a");
            Assert.Equal(StoreOpenMode.ReadWrite, store.Mode);
            Assert.True(File.Exists(store.DocPath) && Directory.Exists(store.CacheFolder));
            store.Document.Items.Add(new ScheduleItem
            {
                StableId = "s1", Number = "א-1", Discipline = Discipline.Metalwork, SheetElementId = 99,
                Variants = { new Variant { Key = "א", WidthCm = 120.5, HeightCm = 210, Count = 2, InstanceIds = { 7, 8 } } }
            });
            Assert.True(store.Save().Ok);
            store.ReleaseLock();
            // Releasing the lock deletes the lock file, which lets the next opener write.
            Assert.False(File.Exists(store.LockPath));

            var again = Open("b");
            var item = Assert.Single(again.Document.Items);
            Assert.Equal(store.Document.ProjectId, again.Document.ProjectId);
            // Hebrew numbers, the discipline, the sheet element id and the fractional width all
            // survive the save and reload.
            Assert.Equal(("א-1", Discipline.Metalwork, 99L, 120.5), (item.Number, item.Discipline, item.SheetElementId.Value, item.Variants[0].WidthCm));
            Assert.Equal(new long[] { 7, 8 }, item.Variants[0].InstanceIds);
            // UpdatedAt is read back equal, so the timestamp round-trips without losing precision.
            Assert.Equal(store.Document.UpdatedAt, again.Document.UpdatedAt);
            // A new document carries every default field set, and they are saved with it.
            Assert.Equal(DefaultFieldSets.All().Keys, again.Document.FieldSets.Keys);
        }

        [Fact]
        public void SnapshotCopiesTheDocumentInAnyMode()
        {
            var owner = Open("a");
            owner.Document.Issues.Add(new IssueRecord { Number = 3, Description = "first issue" });
            var reader = Open("b");
            // "a" still holds the lock, so a second holder opens read-only.
            Assert.Equal(StoreOpenMode.ReadOnlyOtherHolder, reader.Mode);
            // Snapshots are written in either mode. The owner's snapshot carries the issue that
            // was added in memory and never saved.
            Assert.True(owner.WriteSnapshot(3).Ok);
            Assert.True(reader.WriteSnapshot(4).Ok);

            var snapshot = MiniJson.Deserialize<StoreDocument>(File.ReadAllText(Path.Combine(owner.SnapshotsFolder, "issue-3.json")));
            Assert.Equal("first issue", Assert.Single(snapshot.Issues).Description);
            Assert.True(File.Exists(Path.Combine(owner.SnapshotsFolder, "issue-4.json")));
            // The document on disk still has no issues, so writing a snapshot does not save the
            // store.
            Assert.Empty(MiniJson.Deserialize<StoreDocument>(File.ReadAllText(owner.DocPath)).Issues);
        }

        /// <summary>
        /// A 2.5-minute-old lock counts as live and a 4-minute-old one as stale. A stale lock is
        /// taken only when takeover is asked for, and the caller's own lock is reclaimed even when
        /// stale. Save succeeds only in ReadWrite.
        /// </summary>
        [Theory]
        [InlineData("other", 2.5, true, StoreOpenMode.ReadOnlyOtherHolder)]
        [InlineData("other", 4, false, StoreOpenMode.ReadOnlyStaleLockAvailable)]
        [InlineData("other", 4, true, StoreOpenMode.ReadWrite)]
        [InlineData("me", 4, false, StoreOpenMode.ReadWrite)]
        public void ALockIsTakenOverOnlyWhenStaleAndAskedFor(string holder, double minutesAgo, bool takeover, StoreOpenMode expected)
        {
            WriteLock(holder, minutesAgo);
            var store = Open("me", takeover);
            Assert.Equal(expected, store.Mode);
            // Only a ReadWrite open rewrites the lock with the new holder; the other modes leave
            // the old holder on disk.
            Assert.Equal(expected == StoreOpenMode.ReadWrite ? "me" : holder, LockHolder());
            Assert.Equal(expected == StoreOpenMode.ReadWrite, store.Save().Ok);
        }

        [Fact]
        public void AnUnreadableLockReadsAsFreeAndATakenOverHolderCannotReleaseIt()
        {
            // A lock file that is not valid JSON is treated as no lock, so the open gets
            // ReadWrite.
            WriteStoreFile("store.lock", "{not json");
            var first = Open("a");
            Assert.Equal(StoreOpenMode.ReadWrite, first.Mode);

            // Making a's lock five minutes old lets b take it over.
            WriteLock("a", 5);
            var second = Open("b", takeover: true);
            Assert.Equal(StoreOpenMode.ReadWrite, second.Mode);
            // Releasing checks the holder on disk. "a" no longer holds the lock, so its release
            // leaves b's lock in place.
            first.ReleaseLock();
            Assert.Equal("b", LockHolder());
        }

        [Fact]
        public void HeartbeatRefreshesTheLockOncePerInterval()
        {
            var store = Open("a");
            WriteLock("a", 4);
            // The store was just opened, so the interval has not passed and this heartbeat leaves
            // the four-minute-old lock as it is.
            store.Heartbeat();
            Assert.Equal(StoreOpenMode.ReadOnlyStaleLockAvailable, Open("b").Mode);

            // The interval is a private clock; moving it back stands for 31 seconds of waiting.
            typeof(ProjectStore).GetField("_lastHeartbeat", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(store, DateTimeOffset.UtcNow.AddSeconds(-31));
            store.Heartbeat();
            // The heartbeat has now refreshed the lock, so even with takeover asked for, "b" gets
            // only read access.
            Assert.Equal(StoreOpenMode.ReadOnlyOtherHolder, Open("b", takeover: true).Mode);
        }

        [Fact]
        public void ANewerSchemaOpensReadOnlyAndABrokenFileFails()
        {
            // A schema version above the one this code writes opens read-only, and Save reports
            // store.readOnly.
            WriteStoreFile("store.json", "{\"schemaVersion\":2,\"projectId\":\"p\"}");
            var newer = Open("a");
            Assert.Equal(StoreOpenMode.ReadOnlyOtherHolder, newer.Mode);
            Assert.Equal("store.readOnly", newer.Save().ErrorCode);

            // Valid JSON that is null gives store.corrupt, while unparseable text gives
            // store.openFailed, so the two failures can be told apart.
            WriteStoreFile("store.json", "null");
            Assert.Equal("store.corrupt", ProjectStore.Open(_dir, "a", "PC").ErrorCode);
            WriteStoreFile("store.json", "{\"items\":");
            Assert.Equal("store.openFailed", ProjectStore.Open(_dir, "a", "PC").ErrorCode);
        }

        [Fact]
        public void OpenMigratesAnOlderNotebookInMemory()
        {
            // A copy, so the shared default field instances are not changed.
            var doc = MiniJson.Deserialize<StoreDocument>(MiniJson.Serialize(StoreDocument.CreateNew("p")));
            // The older-notebook state is faked by removing a field, marking location as derived,
            // and giving items curtain-wall companions plus a binding for "panel".
            var aluminum = doc.FieldSets[nameof(Discipline.Aluminum)].Fields;
            aluminum.RemoveAll(f => f.Key == "acousticRating");
            var location = aluminum.Find(f => f.Key == "location");
            location.IsDerived = true;
            location.CalvaraParamName = "Calvara_Location";
            doc.Items.Add(new ScheduleItem { StableId = "cw", IsCurtainWall = true, CompanionStableIds = { "panel", "cw2" } });
            doc.Items.Add(new ScheduleItem { StableId = "cw2", IsCurtainWall = true });
            doc.Items.Add(new ScheduleItem { StableId = "panel" });
            doc.Items.Add(new ScheduleItem { StableId = "door", CompanionStableIds = { "panel" } });
            doc.BindingMap["panel"] = "key";
            WriteStoreFile("store.json", MiniJson.Serialize(doc));

            var opened = Open("a").Document;
            // Item "panel" is named as a companion by curtain wall cw and is not itself a curtain
            // wall; it is dropped, along with every companion reference to it.
            Assert.Equal(new[] { "cw", "cw2", "door" }, opened.Items.Select(i => i.StableId));
            Assert.Equal(new[] { "cw2" }, opened.Items[0].CompanionStableIds);
            Assert.Empty(opened.Items[2].CompanionStableIds);
            // The binding map entry for the dropped item goes with it.
            Assert.Empty(opened.BindingMap);
            var fields = opened.FieldSets[nameof(Discipline.Aluminum)].Fields;
            Assert.Equal((false, ""), (fields.Find(f => f.Key == "location").IsDerived, fields.Find(f => f.Key == "location").CalvaraParamName));
            // The removed acousticRating field is restored just before notes, and location is
            // reset to not derived with no parameter name.
            Assert.Equal(fields.FindIndex(f => f.Key == "notes") - 1, fields.FindIndex(f => f.Key == "acousticRating"));
            // The file on disk still contains "panel", so migration changes only the document in
            // memory.
            Assert.Contains("\"panel\"", File.ReadAllText(StorePath("store.json")));
        }

        [Fact]
        public void AnIdentityIsBackfilledOnceAndAMismatchBlocksWrites()
        {
            var store = Open("a");
            // The first call writes the identity into an empty document. The same value then
            // matches, and a blank value also reports a match.
            Assert.Equal(StoreIdentityReconciler.Outcome.Backfilled, StoreIdentityReconciler.Reconcile(store.Document, "model-1"));
            Assert.Equal(StoreIdentityReconciler.Outcome.Match, StoreIdentityReconciler.Reconcile(store.Document, "model-1"));
            Assert.Equal(StoreIdentityReconciler.Outcome.Match, StoreIdentityReconciler.Reconcile(store.Document, " "));
            // "MODEL-1" is a mismatch, so the comparison is case-sensitive, and the stored
            // identity stays "model-1".
            Assert.Equal(StoreIdentityReconciler.Outcome.Mismatch, StoreIdentityReconciler.Reconcile(store.Document, "MODEL-1"));
            Assert.Equal("model-1", store.Document.ModelIdentity);

            // After a mismatch the store gives up its lock file and refuses to save.
            store.MarkModelMismatch();
            Assert.False(File.Exists(store.LockPath));
            Assert.Equal("store.readOnly", store.Save().ErrorCode);
        }

        [Fact]
        public void PathRegistryKeepsFoldersAcrossLoadsAndForgetsABrokenFile()
        {
            // The registry file is placed under XDG_DATA_HOME, so pointing it at the temp folder
            // keeps the test's registry separate.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
            Assert.StartsWith(_dir, ProjectPathRegistry.RegistryFilePath());
            Assert.Null(ProjectPathRegistry.Load().Get("central-1"));
            // Each Load reads from disk, so a value set on one loaded instance is visible to the
            // next Load.
            ProjectPathRegistry.Load().Set("central-1", "/projects/tower");
            Assert.Equal("/projects/tower", ProjectPathRegistry.Load().Get("central-1"));

            File.WriteAllText(ProjectPathRegistry.RegistryFilePath(), "{broken");
            // A registry file that cannot be parsed loads as empty rather than failing.
            Assert.Null(ProjectPathRegistry.Load().Get("central-1"));
        }

        [Fact]
        public void FolderDecisionPrefersTheCentralDiskFolder()
        {
            // A central model path on disk yields its own folder. When the central path is a URL,
            // the local file's folder is used. With the second argument false and a URL central
            // path, the result is NeedsPromptOrFail.
            var central = ProjectFolderDecision.Decide("/home/u/tower_local.rvt", true, true, "C:/Projects/Tower/tower.rvt");
            Assert.Equal((ProjectFolderDecision.Source.CentralFolder, "C:/Projects/Tower"), (central.Source, central.Folder));
            var cloud = ProjectFolderDecision.Decide("C:/Users/u/tower_local.rvt", true, true, "https://cloud/tower.rvt");
            Assert.Equal((ProjectFolderDecision.Source.LocalFolder, "C:/Users/u"), (cloud.Source, cloud.Folder));
            Assert.Equal(ProjectFolderDecision.Source.NeedsPromptOrFail, ProjectFolderDecision.Decide("C:/x/a.rvt", false, true, "https://cloud/a.rvt").Source);
        }
    }
}
