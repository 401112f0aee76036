using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using EvleDor.Core.Ai.Catalog;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Cards
{
    /// <summary>
    /// The per-tool card budget, kept in a file. Two turns may not race: the lock file is opened
    /// exclusively and every read and write happens while it is held. A file that cannot be read
    /// is copied to .corrupt and restarts with every counter at zero and every shown date at now,
    /// so a torn write can neither unlock a 3-dismissal cap nor let a card be shown out of nowhere.
    /// </summary>
    public sealed class RecoBudget : IRecoBudget
    {
        /// <summary>
        /// Each budget call waits at most 2 seconds for the lock, retrying every 50 ms, about 40
        /// tries.
        /// </summary>
        private static readonly TimeSpan LockWait = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan LockRetry = TimeSpan.FromMilliseconds(50);

        private readonly string _path;
        private readonly IClock _clock;

        public RecoBudget(string filePath, IClock clock)
        {
            _path = filePath ?? throw new ArgumentNullException("filePath");
            _clock = clock ?? throw new ArgumentNullException("clock");
        }

        public string FilePath { get { return _path; } }

        /// <summary>
        /// Creates the budget file if it does not exist; without it MayShowSalesCard allows
        /// nothing. False means the file could not be created.
        /// </summary>
        public bool EnsureCreated()
        {
            try
            {
                if (File.Exists(_path)) return true;
                // GetFullPath makes a bare file name resolve to the current directory instead of a
                // null directory name.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
                using (FileStream held = AcquireLock())
                {
                    // When the lock times out, the answer rests on whether another turn created
                    // the file meanwhile.
                    if (held == null) return File.Exists(_path);
                    // Checked again under the lock so two turns do not both write a fresh file.
                    if (!File.Exists(_path))
                        Write(new RecoBudgetFile { V = 1, LastSeenUtc = Iso(_clock.UtcNow), Tools = new Dictionary<string, RecoToolBudget>() });
                }
                return File.Exists(_path);
            }
            catch (Exception ex) when (IsIo(ex)) { return false; }
        }

        /// <summary>
        /// May this product's card be shown, read from the file under the lock? A card the user
        /// asked for is always allowed; otherwise three dismissals, a dismissal within the last
        /// 14 days or a show in the same conversation hold it back. A missing, locked or
        /// unreadable file allows nothing.
        /// </summary>
        public bool MayShowSalesCard(string toolId, string conversationId, bool userAsked)
        {
            try
            {
                // A missing file is not created here; it allows nothing until EnsureCreated or a
                // Mutate writes it.
                if (!File.Exists(_path)) return false;
                using (FileStream held = AcquireLock())
                {
                    if (held == null) return false;
                    // It can vanish between the check above and the lock.
                    if (!File.Exists(_path)) return false;
                    bool corrupt;
                    RecoBudgetFile f = TryRead(out corrupt);
                    if (corrupt || f == null)
                    {
                        // Repair marks every known tool as shown in this conversation, so no card
                        // follows a torn file in this conversation.
                        Repair(conversationId);
                        return false;
                    }
                    // The asked check comes after the read on purpose: a corrupt file blocks even
                    // an asked card.
                    if (userAsked) return true;
                    DateTime now = Now(f);
                    RecoToolBudget t;
                    // A tool with no entry has never been shown or dismissed, so it is allowed.
                    if (!f.Tools.TryGetValue(toolId, out t) || t == null) return true;
                    if (t.Dismissals >= 3) return false;
                    DateTime? last = Parse(t.LastDismissUtc);
                    // Example: dismissed on day 0, blocked until day 14 exactly; a clock set back
                    // is handled by Now.
                    if (last != null && now - last.Value < TimeSpan.FromDays(14)) return false;
                    // Ordinal match against the last shown conversation allows at most one unasked
                    // show per conversation.
                    if (string.Equals(t.LastShownConversation, conversationId, StringComparison.Ordinal))
                        return false;
                    return true;
                }
            }
            catch (Exception ex) when (IsIo(ex)) { return false; }
        }

        public void NoteShown(string toolId, string conversationId)
        {
            Mutate(toolId, (RecoToolBudget t, DateTime now) =>
            {
                t.LastShownUtc = Iso(now);
                t.LastShownConversation = conversationId ?? "";
            });
        }

        public void NoteDismissed(string toolId) { TryNoteDismissed(toolId); }

        /// <summary>
        /// The same write as NoteDismissed, reporting whether it reached the disk.
        /// </summary>
        public bool TryNoteDismissed(string toolId)
        {
            return Mutate(toolId, (RecoToolBudget t, DateTime now) =>
            {
                t.Dismissals += 1;
                t.LastDismissUtc = Iso(now);
            });
        }

        public static bool RecordDismissed(IRecoBudget budget, string toolId)
        {
            try
            {
                RecoBudget disk = budget as RecoBudget;
                // The file-backed budget reports disk failure; any other implementation counts as
                // success unless it throws.
                if (disk != null) return disk.TryNoteDismissed(toolId);
                budget.NoteDismissed(toolId);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Adds three dismissals at once, which MayShowSalesCard already treats as a permanent
        /// block for prompted shows.
        /// </summary>
        public void NoteStop(string toolId) { TryNoteStop(toolId); }

        /// <summary>The same write as NoteStop, reporting whether it reached the disk.</summary>
        public bool TryNoteStop(string toolId)
        {
            return Mutate(toolId, (RecoToolBudget t, DateTime now) =>
            {
                // Adding three reaches the cap of 3 in one write, even from zero dismissals.
                t.Dismissals += 3;
                t.LastDismissUtc = Iso(now);
            });
        }

        public static bool RecordStop(IRecoBudget budget, string toolId)
        {
            try
            {
                RecoBudget disk = budget as RecoBudget;
                if (disk != null) return disk.TryNoteStop(toolId);
                budget.NoteStop(toolId);
                return true;
            }
            catch (Exception) { return false; }
        }

        // ------------------------------------------------------------------------------------

        private bool Mutate(string toolId, Action<RecoToolBudget, DateTime> change)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
                using (FileStream held = AcquireLock())
                {
                    if (held == null) return false;
                    // Unlike MayShowSalesCard, a corrupt file is not copied aside here: it is
                    // replaced by a fresh file holding only this tool's entry.
                    RecoBudgetFile f = File.Exists(_path) ? TryRead(out _) : null;
                    if (f == null) f = new RecoBudgetFile { V = 1, Tools = new Dictionary<string, RecoToolBudget>() };
                    DateTime now = Now(f);
                    RecoToolBudget t;
                    if (!f.Tools.TryGetValue(toolId, out t) || t == null)
                    {
                        t = new RecoToolBudget();
                        f.Tools[toolId] = t;
                    }
                    change(t, now);
                    // LastSeenUtc only moves forward because now is at least the stored value.
                    f.LastSeenUtc = Iso(now);
                    Write(f);
                    return true;
                }
            }
            catch (Exception ex) when (IsIo(ex)) { return false; }
        }

        /// <summary>
        /// Copies a corrupt file aside and restarts it at now. The counters are zero and every
        /// known tool is marked as shown now in this conversation.
        /// </summary>
        private void Repair(string conversationId)
        {
            // Overwrites an earlier .corrupt copy; a failed copy does not stop the reset.
            try { File.Copy(_path, _path + ".corrupt", true); }
            catch (Exception ex) when (IsIo(ex)) { /* the restart still happens */ }
            DateTime now = _clock.UtcNow;
            RecoBudgetFile f = new RecoBudgetFile
            {
                V = 1,
                LastSeenUtc = Iso(now),
                Tools = new Dictionary<string, RecoToolBudget>(),
            };
            // Only ids in ToolIds.All are seeded; other tools start with no entry and are allowed.
            foreach (string id in ToolIds.All)
                f.Tools[id] = new RecoToolBudget { LastShownUtc = Iso(now), LastShownConversation = conversationId ?? "" };
            Write(f);
        }

        /// <summary>
        /// The clock never runs backwards for the budget: if LastSeenUtc is later than now, dates
        /// are measured from LastSeenUtc, so a set-back clock cannot release a 14-day cooldown early.
        /// </summary>
        private DateTime Now(RecoBudgetFile file)
        {
            // A clock that reports a Local or Unspecified kind is converted, so comparisons always
            // happen in UTC.
            DateTime now = _clock.UtcNow.Kind == DateTimeKind.Utc ? _clock.UtcNow : _clock.UtcNow.ToUniversalTime();
            DateTime? seen = Parse(file.LastSeenUtc);
            // Example: file last seen on day 20, clock now says day 10; dates are measured from
            // day 20.
            if (seen != null && seen.Value > now) return seen.Value;
            return now;
        }

        private RecoBudgetFile TryRead(out bool corrupt)
        {
            corrupt = false;
            try
            {
                RecoBudgetFile f = MiniJson.Deserialize<RecoBudgetFile>(File.ReadAllText(_path));
                // Only version 1 with a tools map is accepted; anything else is treated as
                // corrupt.
                if (f == null || f.V != 1 || f.Tools == null) { corrupt = true; return null; }
                return f;
            }
            catch (Exception ex) when (IsIo(ex)) { throw; }
            catch (Exception) { corrupt = true; return null; }
        }

        private void Write(RecoBudgetFile file)
        {
            // Whole-file replace: a crash mid-write leaves the old file or the new one, never half.
            string tmp = _path + ".tmp";
            File.WriteAllText(tmp, MiniJson.Serialize(file));
            // File.Replace swaps an existing file in one step; Move is used for the first write.
            if (File.Exists(_path)) File.Replace(tmp, _path, null);
            else File.Move(tmp, _path);
        }

        /// <summary>
        /// Opens the .lock file with no sharing, so exactly one turn at a time holds the budget.
        /// Returns null when the lock was held past the wait.
        /// </summary>
        private FileStream AcquireLock()
        {
            string lockPath = _path + ".lock";
            DateTime deadline = DateTime.UtcNow + LockWait;
            while (true)
            {
                try
                {
                    // OpenOrCreate means the lock file stays on disk; the lock is the open handle,
                    // released on dispose.
                    return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    if (DateTime.UtcNow >= deadline) return null;
                    Thread.Sleep(LockRetry);
                }
                catch (UnauthorizedAccessException)
                {
                    if (DateTime.UtcNow >= deadline) return null;
                    Thread.Sleep(LockRetry);
                }
            }
        }

        private static string Iso(DateTime t)
        {
            // An Unspecified kind is taken as UTC as it stands, not converted.
            return DateTime.SpecifyKind(t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : t, DateTimeKind.Utc)
                .ToString("o", CultureInfo.InvariantCulture);
        }

        private static DateTime? Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            DateTime t;
            if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t)) return null;
            // RoundtripKind keeps the "Z" suffix written by Iso, so stored dates return as UTC.
            return t.Kind == DateTimeKind.Utc ? t : t.ToUniversalTime();
        }

        private static bool IsIo(Exception e) { return e is IOException || e is UnauthorizedAccessException; }
    }
}
