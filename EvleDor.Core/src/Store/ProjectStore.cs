using System;
using System.IO;
using EvleDor.Core.Contracts;
using EvleDor.Core.Fields;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;

namespace EvleDor.Core.Store
{
    /// <summary>
    /// One holder owns the advisory lock per notebook at a time. A lock whose holder
    /// heartbeat is older than the stale window reads as abandoned (machine crashed)
    /// and may be taken over explicitly. While the owning process is ALIVE the heartbeat keeps it
    /// fresh. The lock is a sidecar file (store.lock) that NEVER affects the central model file.
    /// </summary>
    public sealed class StoreLockInfo
    {
        public string HolderId { get; set; } = "";
        public string HolderMachine { get; set; } = "";
        /// <summary>UTC instant of the last heartbeat from this holder.</summary>
        public DateTimeOffset HeartbeatAt { get; set; }
    }

    /// <summary>
    /// The working handle for one project's .evledor notebook:
    /// the opened document, the open mode (read/write vs degraded read-only — e.g. another
    /// holder owns the lock, or the notebook belongs to a different model), and this session's
    /// holder identity. A store adapter: it knows the file paths, NOT Revit and NOT curation.
    ///
    /// OPEN (see <see cref="Open"/>):
    ///   folder + 3 subfolders (snapshots/, cache/, docs/) and the lock file.
    ///   a. no lock, our own lock, or an explicit takeover of a stale lock → ReadWrite.
    ///   b. live heartbeat from another holder                            → ReadOnlyOtherHolder.
    ///   c. stale lock of another holder without explicit takeover        → ReadOnlyStaleLockAvailable.
    ///   Store document: read store.json; missing → empty doc + first save; schemaVersion newer
    ///   than the plugin → read-only (never silently rewritten).
    ///
    /// WRITES (Save): blocked unless ReadWrite. Atomic writes (temp + swap); stamps UpdatedAt
    /// and refreshes this session's heartbeat.
    ///
    /// SNAPSHOTS (<see cref="WriteSnapshot"/>): issue-NNN.json copies of the document.
    ///
    /// MODEL MISMATCH (<see cref="MarkModelMismatch"/>): downgrade to read-only, never touch the data.
    /// </summary>
    public sealed class ProjectStore
    {
        /// <summary>Minutes of silence after which a held store lock is treated as abandoned.</summary>
        private const int StaleLockMinutes = 3;
        /// <summary>Seconds between lock-file heartbeat refreshes while this session holds the lock.</summary>
        private const int HeartbeatIntervalSeconds = 30;
        /// <summary>The newest store.json schema version this plugin can write.</summary>
        private const int SupportedSchemaVersion = 1;

        private DateTimeOffset _lastHeartbeat;

        /// <summary>The project folder this notebook belongs to (where the central/linked model lives).</summary>
        public string ProjectFolder { get; }
        /// <summary>The .evledor folder itself.</summary>
        public string StoreFolder { get; }
        /// <summary>The path to store.json, the main notebook document.</summary>
        public string DocPath { get; }
        /// <summary>The path to store.lock, the advisory write lock. Separate from any Revit lock.</summary>
        public string LockPath { get; }
        /// <summary>The subfolder holding issue-NNN.json snapshots (see <see cref="WriteSnapshot"/>).</summary>
        public string SnapshotsFolder { get; }
        /// <summary>The cache subfolder. Created at open but never written here.</summary>
        public string CacheFolder { get; }
        /// <summary>The docs/index.json path. Its folder is created at open; never written here.</summary>
        public string DocsIndexPath { get; }

        /// <summary>The in-memory notebook document. Mutate it, then <see cref="Save"/> to persist.</summary>
        public StoreDocument Document { get; private set; }
        /// <summary>Whether the notebook opened as a normal writable store or degraded (see <see cref="StoreOpenMode"/> and the class-level doc comment).</summary>
        public StoreOpenMode Mode { get; private set; }
        /// <summary>This session's holder id — every lock takeover and heartbeat is stamped with it.</summary>
        public string HolderId { get; }

        private ProjectStore(string projectFolder, StoreDocument doc, StoreOpenMode mode, string holderId)
        {
            ProjectFolder = projectFolder;
            StoreFolder = VsInfo.StoreFolderFor(projectFolder);
            DocPath = Path.Combine(StoreFolder, "store.json");
            LockPath = Path.Combine(StoreFolder, "store.lock");
            SnapshotsFolder = Path.Combine(StoreFolder, "snapshots");
            CacheFolder = Path.Combine(StoreFolder, "cache");
            DocsIndexPath = Path.Combine(StoreFolder, "docs", "index.json");
            Document = doc;
            Mode = mode;
            HolderId = holderId;
            // The heartbeat clock starts at construction, so the first Heartbeat call within 30
            // seconds of Open is a no-op. Open has just written the lock when ReadWrite.
            _lastHeartbeat = DateTimeOffset.UtcNow;
        }

        /// <summary>
        /// Open (or bootstrap) a project's ProjectStore. Never throws: any IO/parse failure
        /// comes back as a failed Result (store.corrupt, store.openFailed) for the caller to
        /// show. A missing notebook is created and saved when opened read-write.
        /// </summary>
        public static Result<ProjectStore> Open(string projectFolder, string holderId, string holderMachine, bool allowTakeover = false)
        {
            try
            {
                var storeFolder = VsInfo.StoreFolderFor(projectFolder);
                Directory.CreateDirectory(storeFolder);
                Directory.CreateDirectory(Path.Combine(storeFolder, "snapshots"));
                Directory.CreateDirectory(Path.Combine(storeFolder, "cache"));
                Directory.CreateDirectory(Path.Combine(storeFolder, "docs"));
                var lockPath = Path.Combine(storeFolder, "store.lock");

                // --- lock determination ---
                var existingLock = ReadLock(lockPath);
                // Three minutes of silence makes a lock stale, which leaves room for six 30-second
                // heartbeats. A lock stamped in the future never goes stale.
                var heartbeatStale = existingLock != null &&
                                     (DateTimeOffset.UtcNow - existingLock.HeartbeatAt).TotalMinutes > StaleLockMinutes;

                StoreOpenMode mode;
                // Order matters: a live foreign lock is handled first, so allowTakeover can never
                // claim a fresh lock.
                if (existingLock != null && existingLock.HolderId != holderId && !heartbeatStale)
                {
                    // A fresh heartbeat from ANOTHER holder = a live concurrent session.
                    // Read-only — without touching the lock.
                    mode = StoreOpenMode.ReadOnlyOtherHolder;
                }
                else if (existingLock != null && heartbeatStale && existingLock.HolderId != holderId && !allowTakeover)
                {
                    // Another holder's lock whose heartbeat is silent: only an EXPLICIT
                    // takeover may claim it.
                    mode = StoreOpenMode.ReadOnlyStaleLockAvailable;
                }
                else
                {
                    // No holder, we already hold it, or an explicit takeover of a stale lock.
                    WriteLock(lockPath, holderId, holderMachine);
                    mode = StoreOpenMode.ReadWrite;
                }

                var docPath = Path.Combine(storeFolder, "store.json");
                StoreDocument doc;
                if (File.Exists(docPath))
                {
                    // A corrupt file fails the open, but the lock written above stays in place
                    // until its heartbeat ages out.
                    var deserialized = MiniJson.Deserialize<StoreDocument>(File.ReadAllText(docPath));
                    if (deserialized == null)
                        return Result<ProjectStore>.Failure("store.corrupt", "קובץ הרשימות פגום — לא ניתן לקרוא אותו.", docPath);
                    if (deserialized.SchemaVersion > SupportedSchemaVersion)
                    {
                        // A newer schema reuses the ReadOnlyOtherHolder mode, and migrations are
                        // skipped so the unknown format is never rewritten. A lock taken above is
                        // not released here.
                        var readOnlySchemaVersion = new ProjectStore(projectFolder, deserialized, StoreOpenMode.ReadOnlyOtherHolder, holderId);
                        VsLog.Write($"store.open: schema {deserialized.SchemaVersion} newer than plugin ({SupportedSchemaVersion}) — read-only");
                        return Result<ProjectStore>.Success(readOnlySchemaVersion);
                    }
                    {

                        // Only-if-present migration: a store whose catalog carries the
                        // retired curtain-wall-exploded seed items (0075) is migrated away
                        // on open. A clean store is left untouched.
                        doc = deserialized;
                        // The migrations below change only the in-memory document; nothing is
                        // saved here, so they reach disk only when the next Save runs.
                        var migrated = Curation.CurationSeeder.MigrateLegacyCurtainWallExplosion(doc);
                        if (migrated > 0)
                            VsLog.Write($"store.open: migrated away {migrated} legacy curtain-wall seed item(s) (0075)");

                        // Only-if-present FIELD patch (0076): a derived `location` field
                        // definition is switched to editable and its Revit parameter name
                        // cleared. A store without such a definition is left untouched.
                        int fieldsPatched = 0;
                        // Assumes FieldSets is non-null after deserialization.
                        foreach (var setDef in doc.FieldSets.Values)
                            foreach (var fieldDef in setDef.Fields)
                                if (fieldDef.Key == "location" && fieldDef.IsDerived)
                                {
                                    fieldDef.IsDerived = false;
                                    fieldDef.CalvaraParamName = "";
                                    fieldsPatched++;
                                }
                        if (fieldsPatched > 0)
                            VsLog.Write($"store.open: patched 'location' field to editable in {fieldsPatched} field set(s) (0076)");

                        // acousticRating column (0073): an aluminum field set without it
                        // gets the definition inserted right before notes (or at the end).
                        if (doc.FieldSets.TryGetValue(Discipline.Aluminum.ToString(), out var aluminumSet)
                            && !aluminumSet.Fields.Exists(f => f.Key == "acousticRating"))
                        {
                            // If there is no notes field, FindIndex returns -1 and the column is
                            // appended at the end.
                            var notesIndex = aluminumSet.Fields.FindIndex(f => f.Key == "notes");
                            aluminumSet.Fields.Insert(notesIndex >= 0 ? notesIndex : aluminumSet.Fields.Count,
                                                      DefaultFieldSets.AcousticRating());
                            VsLog.Write("store.open: added the acoustic column to the aluminum field set");
                        }
                    }
                }
                else
                {
                    // A new notebook gets a fresh random id. In read-only modes it stays in memory
                    // only and is never saved.
                    doc = StoreDocument.CreateNew(Guid.NewGuid().ToString("N"));
                    if (mode == StoreOpenMode.ReadWrite)
                        SaveInternal(docPath, doc);
                }

                var store = new ProjectStore(projectFolder, doc, mode, holderId);
                VsLog.Write($"store.open: {projectFolder} mode={mode}");
                return Result<ProjectStore>.Success(store);
            }
            catch (Exception ex)
            {
                VsLog.Exception("ProjectStore.Open", ex);
                return Result<ProjectStore>.Failure("store.openFailed", "לא ניתן היה לפתוח את קובץ הרשימות של הפרויקט.", ex.Message);
            }
        }

        /// <summary>
        /// Persist the in-memory <see cref="Document"/> to store.json. Stamps <c>UpdatedAt = now</c>,
        /// writes atomically (unique temp + swap), then <see cref="Heartbeat"/>s the lock.
        /// Read-only mode is an explicit domain failure, not an IO failure.
        /// </summary>
        public Result<Unit> Save()
        {
            // Any degraded mode, including model mismatch, blocks writes before UpdatedAt is
            // stamped.
            if (Mode != StoreOpenMode.ReadWrite)
                return Result.Failure("store.readOnly", "הפרויקט פתוח לקריאה בלבד — עדכון חסום.", null);
            try
            {
                // UpdatedAt is stamped before the write, so a failed save still leaves the new
                // timestamp in memory.
                Document.UpdatedAt = DateTimeOffset.UtcNow;
                SaveInternal(DocPath, Document);
                // The lock is refreshed after a successful save only, and is still throttled by
                // the heartbeat interval.
                Heartbeat();
                return Result.Success();
            }
            catch (Exception ex)
            {
                VsLog.Exception("ProjectStore.Save", ex);
                return Result.Failure("store.saveFailed", "שמירת קובץ הרשימות נכשלה.", ex.Message);
            }
        }

        /// <summary>
        /// Write a copy of the current document as <c>snapshots/issue-NNN.json</c>, using the same
        /// unique temp name and atomic swap as <see cref="Save"/>.
        /// </summary>
        public Result<Unit> WriteSnapshot(int issueNumber)
        {
            try
            {
                // Unlike Save, this writes in any mode and does not stamp UpdatedAt. An existing
                // snapshot with the same number is replaced; the number is written without zero
                // padding.
                SaveInternal(Path.Combine(SnapshotsFolder, $"issue-{issueNumber}.json"), Document);
                return Result.Success();
            }
            catch (Exception ex)
            {
                VsLog.Exception("ProjectStore.WriteSnapshot", ex);
                return Result.Failure("store.snapshotFailed", "שמירת מהדורה נכשלה.", ex.Message);
            }
        }

        /// <summary>The loaded store belongs to a different model. Writes are blocked, data untouched.</summary>
        public void MarkModelMismatch()
        {
            // Must run before Mode changes, because ReleaseLock does nothing unless Mode is
            // ReadWrite.
            ReleaseLock(); // don't hold another model's lock, and don't heartbeat it
            Mode = StoreOpenMode.ReadOnlyModelMismatch;
            VsLog.Write($"store.identity: MISMATCH — store at '{StoreFolder}' belongs to another model; downgraded to read-only (no data touched).");
        }

        /// <summary>
        /// Refresh this session's heartbeat inside store.lock (time-throttled, every
        /// <c>HeartbeatIntervalSeconds</c> seconds). Cheap and safe to call often:
        /// no-op unless ReadWrite, no-op if the interval hasn't elapsed, swallows errors to the log.
        /// Keeps a long session from aging past the stale window.
        /// </summary>
        public void Heartbeat()
        {
            if (Mode != StoreOpenMode.ReadWrite)
                return;
            // The throttle runs from the last successful write, so after failures every later call
            // retries.
            if ((DateTimeOffset.UtcNow - _lastHeartbeat).TotalSeconds < HeartbeatIntervalSeconds)
                return;
            try
            {
                // The machine name comes from the current environment, not from the value given to
                // Open.
                WriteLock(LockPath, HolderId, Environment.MachineName);
                _lastHeartbeat = DateTimeOffset.UtcNow;
            }
            catch (Exception ex)
            {
                // Logged so it's diagnosable; never thrown.
                VsLog.Exception("ProjectStore.Heartbeat", ex);
            }
        }

        /// <summary>
        /// Clean up this session's lock (delete store.lock) if this process still holds it. Best-effort,
        /// errors are logged. No-op unless we're in ReadWrite mode (a read-only session never held it).
        /// Never deletes another holder's lock.
        /// </summary>
        public void ReleaseLock()
        {
            if (Mode != StoreOpenMode.ReadWrite)
                return;
            try
            {
                var lockInfo = ReadLock(LockPath);
                // The lock is read back first, so a lock that another holder has since taken over
                // is left alone.
                if (lockInfo != null && lockInfo.HolderId == HolderId)
                    File.Delete(LockPath);
            }
            catch (Exception ex)
            {
                // Logged so it's diagnosable; never thrown.
                VsLog.Exception("ProjectStore.ReleaseLock", ex);
            }
        }

        // ---------------- private IO helpers ----------------

        private static void SaveInternal(string path, StoreDocument doc)
        {
            var directory = Path.GetDirectoryName(path);
            Directory.CreateDirectory(directory);
            // Each call uses its own temp name, so two writers never share a half-written temp
            // file.
            var tmpPath = path + ".tmp-" + Guid.NewGuid().ToString("N"); // unique — see WriteLock (C1 v20.3)

            var json = MiniJson.Serialize(doc);
            File.WriteAllText(tmpPath, json);

            AtomicSwap(tmpPath, path);
        }

        /// <summary>
        /// Put the temp file in place of <paramref name="path"/>: File.Replace when the target exists,
        /// a move otherwise. If that fails, fall back to delete + move; if that fails too, remove the
        /// temp file and rethrow.
        /// </summary>
        private static void AtomicSwap(string tmpPath, string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Replace(tmpPath, path, null);
                else
                    File.Move(tmpPath, path);
            }
            catch (Exception)
            {
                try
                {
                    // This fallback is not atomic: if the move after the delete fails, the target
                    // file is gone.
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(tmpPath, path);
                }
                catch
                {
                    try
                    {
                        if (File.Exists(tmpPath)) File.Delete(tmpPath);
                    }
                    catch
                    {
                        // best-effort cleanup
                    }
                    // Rethrows the fallback's exception, not the first one.
                    throw;
                }
            }
        }

        private static StoreLockInfo ReadLock(string lockPath)
        {
            try
            {
                if (!File.Exists(lockPath)) return null;
                return MiniJson.Deserialize<StoreLockInfo>(File.ReadAllText(lockPath));
            }
            catch
            {
                // A lock that cannot be read reads as "no holder", so the next Open takes it over
                // as ReadWrite.
                return null; // unparseable or unreadable lock → treat as no live holder
            }
        }

        private static void WriteLock(string lockPath, string holderId, string holderMachine)
        {
            // The heartbeat is stamped in UTC, and staleness is compared against UtcNow.
            var info = new StoreLockInfo { HolderId = holderId, HolderMachine = holderMachine, HeartbeatAt = DateTimeOffset.UtcNow };
            var json = MiniJson.Serialize(info);
            var tmpPath = lockPath + ".tmp-" + Guid.NewGuid().ToString("N"); // unique — two sessions can't collide on one temp file (C1 v20.3)
            File.WriteAllText(tmpPath, json);
            // Between the delete and the move the lock file is absent, so a concurrent Open in
            // that gap sees no holder.
            if (File.Exists(lockPath)) File.Delete(lockPath);
            File.Move(tmpPath, lockPath);
        }
    }
}
