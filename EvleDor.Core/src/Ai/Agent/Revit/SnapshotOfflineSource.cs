/*
 * Reads a JSON snapshot of a Revit model from disk and serves its links, rooms, areas, levels,
 * sheets and schedules as completed Result tasks, without calling Revit. Every query starts with
 * Load, which under one lock walks the files from Candidates and returns the first one that
 * exists, is within the size limit and parses with the expected schema. The parsed Snap is cached
 * against path, length and last write time, so unchanged files are not re-read. Candidates uses
 * the model key, an optional key-to-folder map file, an environment variable and the project
 * folder, and caches directory listings briefly. Measurements stored in feet are converted to
 * metres, and every string is capped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using EvleDor.Core.Ai.Cards;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Agent.Revit;

/// <summary>
/// מקור נתונים אופליין מקומי — קורא את עותק הנתונים ש-RevitVitruvius שומר בתיקיית
/// המודל, ומחזיר אותו בצורת <see cref="IOfflineModelSource"/>.
/// </summary>
/// <remarks>
/// נבנה כ-<b>אדפטר קורא בלבד</b>: הוא לא כותב דבר ולא משנה דבר בקבצים שהוא קורא.
/// </remarks>
public sealed class SnapshotOfflineSource : IOfflineModelSource, IOfflineModelData, IOfflineSnapshotInfo
{
    /// <summary>
    /// When this variable is set and not blank, it overrides the project folder callback in
    /// FolderToRead, and it also wins over the map file for cloud keys in FolderOfKey.
    /// </summary>
    public const string EnvDir = "CALVARA_SNAPSHOT_DIR";
    /// <summary>
    /// ReadFile rejects any document whose Schema field differs from this value under an ordinal,
    /// case-sensitive comparison.
    /// </summary>
    public const string SchemaId = "solrivel.snapshot/1";
    public const string SubFolder = "SOLRIVEL";
    /// <summary>
    /// A file for a key is named key + Extension, directory scans match "*" + Extension, and
    /// ReadFile strips both suffix parts when the document has no Key field.
    /// </summary>
    public const string Extension = ".solrivel.json";
    /// <summary>
    /// 25 &lt;&lt; 20 is 26,214,400 bytes. Load checks it against FileInfo before reading, and
    /// ReadShared checks it again on the open stream, because the file can change between the two
    /// checks.
    /// </summary>
    public const long MaxFileBytes = 25L << 20;

    // רגל → מטר (היחידות הפנימיות של Revit).
    private const double Ft = 0.3048;
    /// <summary>
    /// For example, a Raw area of 100 square feet times 0.09290304 gives 9.290304, which ToUnit
    /// rounds to 9.2903 square metres.
    /// </summary>
    private const double Ft2 = Ft * Ft;
    private const double Ft3 = Ft * Ft * Ft;

    /// <summary>
    /// Each callback is called again on every Load, so the folder, key and map file can change
    /// between queries. Their exceptions are caught by FolderToRead, SafeKey, KeyGiven and
    /// FolderOfKey.
    /// </summary>
    private readonly Func<string?>? _projectFolder;
    private readonly Func<string?> _modelKey;
    private readonly Func<string?> _mapFile;
    private readonly Func<DateTime> _clock;
    /// <summary>
    /// How long NewestFirst reuses a listing of the same directory. The default is 2 seconds.
    /// </summary>
    private readonly TimeSpan _dirTtl;
    /// <summary>
    /// Guards the parse cache and the listing cache. Load holds it for the whole candidate walk,
    /// and NewestFirst is reached only from inside that walk.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// The parse cache is reused only when the candidate's path, length and last write time all
    /// equal these three values.
    /// </summary>
    private Snap? _cached;
    private string _cachedPath = "";
    private long _cachedLen = -1;
    private DateTime _cachedWrite = DateTime.MinValue;

    /// <summary>
    /// The listing cache is keyed by directory path and stamped with the injected clock, so tests
    /// can control expiry.
    /// </summary>
    private string _listedFor = "";
    private DateTime _listedAt = DateTime.MinValue;
    private List<string> _listed = new();

    public SnapshotOfflineSource(
        Func<string?>? projectFolder = null,
        Func<string?>? modelKey = null,
        Func<string?>? snapshotMapFile = null,
        Func<DateTime>? utcNow = null,
        TimeSpan? dirTtl = null)
    {
        // With the default null callbacks and no environment variable, there is no folder and no
        // key, so Candidates yields nothing and Available is false.
        _projectFolder = projectFolder ?? (static () => null);
        _modelKey = modelKey ?? (static () => null);
        _mapFile = snapshotMapFile ?? DefaultMapFile;
        _clock = utcNow ?? (static () => DateTime.UtcNow);
        _dirTtl = dirTtl ?? TimeSpan.FromSeconds(2);
    }

    /// <summary>
    /// מקור שמפתח המודל שלו נלקח מהחיבור החי (<c>connection.Current.ModelKey</c>).
    /// </summary>
    public static SnapshotOfflineSource ForConnection(
        IRevitConnection connection,
        Func<string?>? projectFolder = null,
        Func<string?>? snapshotMapFile = null)
    {
        if (connection == null) throw new ArgumentNullException(nameof(connection));
        // זוכרים את המפתח האחרון שאינו ריק; מפתח ריק מהחיבור לא מוחק אותו.
        string last = "";
        return new SnapshotOfflineSource(
            projectFolder,
            modelKey: () =>
            {
                // An exception while reading the connection is swallowed and leaves last
                // unchanged.
                try { var k = connection.Current.ModelKey; if (k.Length > 0) last = k; } catch { }
                return last.Length > 0 ? last : null;
            },
            snapshotMapFile: snapshotMapFile);
    }

    /// <summary>
    /// מיקום ברירת המחדל של מפת ה-snapshot ב-AppData; null אם APPDATA לא מוגדר.
    /// </summary>
    private static string? DefaultMapFile()
    {
        string appData = Environment.GetEnvironmentVariable("APPDATA") ?? "";
        // Returns null when APPDATA is unset or empty. FolderOfKey then skips the map and falls
        // back to the project folder.
        return appData.Length == 0 ? null : Path.Combine(appData, "Vitruvius", "solrivel", "snapshot-map.json");
    }

    // ── מצב ────────────────────────────────────────────────────────────────
    public bool Available => Load() != null;

    /// <summary>
    /// AsOf comes from the document's WrittenUtc when that parses, otherwise from the file's last
    /// write time.
    /// </summary>
    public DateTime? AsOfUtc => Load()?.AsOf;

    public string? ModelTitle => Load()?.Title;

    /// <summary>
    /// Each property calls Load separately, so two property reads in a row can see different
    /// snapshots if the file is replaced between them.
    /// </summary>
    public IReadOnlyList<string> TruncatedSections => Load()?.TruncatedSections ?? Array.Empty<string>();

    /// <summary>
    /// גרסת ה-Revit שצילמה את ה-snapshot.
    /// </summary>
    public string RevitVersion => Load()?.RevitVersion ?? "";

    /// <summary>מפתח המודל שה-snapshot שייך לו.</summary>
    public string Key => Load()?.Key ?? "";

    // ── קישורים ────────────────────────────────────────────────────────────

    public Task<Result<IReadOnlyList<LinkInfo>>> ScanLinks(CancellationToken ct)
    {
        var snap = Load();
        if (snap == null)
            return Task.FromResult(NoCopy<IReadOnlyList<LinkInfo>>());

        var list = new List<LinkInfo>();
        // A missing Links list counts as empty, and null entries are skipped.
        foreach (var l in snap.Doc.Links ?? new List<LinkDto>())
        {
            if (l == null)
                continue;
            // Lower-casing first lets "DWG" or "Dxf" pass the format filter.
            string fmt = (l.Format ?? "").ToLowerInvariant();
            // רק קישורי DWG/DXF; קישורי מודלים (RVT/RFA) אינם נכללים.
            if (fmt is not "dwg" and not "dxf")
                continue;
            // The path is capped before the name is derived from it, so the name fallback works on
            // the capped text.
            string path = Cap(l.Path ?? "", 400);
            // If the name is blank, it falls back to the last path segment. For example,
            // "C:\x\plan.dwg" gives "plan.dwg".
            string name = Cap(string.IsNullOrWhiteSpace(l.Name) ? NameOfPath(path) : l.Name!, 200);
            list.Add(new LinkInfo { Path = path, FileName = name, Status = StatusOf(l.Status) });
        }
        return Task.FromResult(Result<IReadOnlyList<LinkInfo>>.Success(list));
    }

    public Task<Result<string>> Status(CancellationToken ct)
    {
        var snap = Load();
        if (snap == null)
            return Task.FromResult(NoCopy<string>());
        // An empty cleaned title selects the card text without a model name. The date is shown in
        // both cases.
        string title = CardText.CleanValue(snap.Title ?? "").Trim();
        string date = RevitConnectionText.DateText(snap.AsOf);
        return Task.FromResult(Result<string>.Success(title.Length == 0
            ? CardText.Plain("solrivel.cards.tools.revit.statusOfflineNoModel",
                ("app", "Revit"), ("date", date))
            : CardText.Plain("solrivel.cards.tools.revit.statusOffline",
                ("app", "Revit"), ("model", title), ("date", date))));
    }

    // ── חדרים, אזורים ומפלסים ──────────────────────────────────────────────

    public Task<Result<IReadOnlyList<OfflineRoom>>> Rooms(CancellationToken ct)
    {
        var snap = Load();
        if (snap == null) return Task.FromResult(NoCopy<IReadOnlyList<OfflineRoom>>());
        var d = snap.Doc;
        return Task.FromResult(Result<IReadOnlyList<OfflineRoom>>.Success(
            (d.Rooms ?? new List<RoomDto>()).Where(r => r != null).Select(r => (OfflineRoom)new OfflineRoom{
                Number = Cap(r!.Number ?? "", 60), Name = Cap(r.Name ?? "", 200), Level = Cap(r.Level ?? "", 120),
                // ערך מספרי במטרים מתוך Raw, ולצידו הטקסט המעוצב כפי שנשמר.
                Area = ToUnit(r.Area, Ft2), Perimeter = ToUnit(r.Perimeter, Ft),
                Volume = VolumeOf(r.Volume), AreaText = TextOf(r.Area),
                PerimeterText = TextOf(r.Perimeter), VolumeText = TextOf(r.Volume) }).ToList()));
    }

    public Task<Result<IReadOnlyList<OfflineArea>>> Areas(CancellationToken ct)
    {
        var snap = Load();
        if (snap == null) return Task.FromResult(NoCopy<IReadOnlyList<OfflineArea>>());
        var d = snap.Doc;
        return Task.FromResult(Result<IReadOnlyList<OfflineArea>>.Success(
            (d.Areas ?? new List<AreaDto>()).Where(a => a != null).Select(a => (OfflineArea)new OfflineArea{
                // A missing Areas list gives an empty successful result, not a failure.
                Scheme = Cap(a!.Scheme ?? "", 120), Number = Cap(a.Number ?? "", 60), Name = Cap(a.Name ?? "", 200),
                Area = ToUnit(a.Area, Ft2), AreaText = TextOf(a.Area) }).ToList()));
    }

    public Task<Result<IReadOnlyList<OfflineLevel>>> Levels(CancellationToken ct)
    {
        var snap = Load();
        if (snap == null) return Task.FromResult(NoCopy<IReadOnlyList<OfflineLevel>>());
        var d = snap.Doc;
        return Task.FromResult(Result<IReadOnlyList<OfflineLevel>>.Success(
            (d.Levels ?? new List<LevelDto>()).Where(l => l != null).Select(l => (OfflineLevel)new OfflineLevel{
                // Elevation is converted with the linear factor, so an elevation of 10 feet
                // becomes 3.048.
                Name = Cap(l!.Name ?? "", 120),
                Elevation = ToUnit(l.Elevation, Ft) }).ToList()));
    }

    // ── גליונות ומפרטים ────────────────────────────────────────────────────────

    public Task<Result<IReadOnlyList<OfflineSheet>>> Sheets(CancellationToken ct)
    {
        var snap = Load();
        if (snap == null) return Task.FromResult(NoCopy<IReadOnlyList<OfflineSheet>>());
        var d = snap.Doc;
        return Task.FromResult(Result<IReadOnlyList<OfflineSheet>>.Success(
            (d.Sheets ?? new List<SheetDto>()).Where(x => x != null).Select(x => (OfflineSheet)new OfflineSheet{
                Number = Cap(x!.Number ?? "", 60), Name = Cap(x.Name ?? "", 200) }).ToList()));
    }

    public Task<Result<IReadOnlyList<OfflineScheduleInfo>>> Schedules(CancellationToken ct)
    {
        var snap = Load();
        if (snap == null) return Task.FromResult(NoCopy<IReadOnlyList<OfflineScheduleInfo>>());
        var d = snap.Doc;
        return Task.FromResult(Result<IReadOnlyList<OfflineScheduleInfo>>.Success(
            (d.Schedules ?? new List<ScheduleDto>()).Where(x => x != null).Select(x => (OfflineScheduleInfo)new OfflineScheduleInfo{
                // A negative RowCount in the file is reported as 0.
                Name = Cap(x!.Name ?? "", 200), RowCount = Math.Max(0, x.RowCount) }).ToList()));
    }

    /// <summary>טבלת מפרט — אופליין, לפי שם (ללא תלות ברישיות). מפרט שלא נמצא מחזיר
    /// שגיאה מסווגת (Failure עם קוד שגיאה).</summary>
    public Task<Result<OfflineScheduleTable>> ScheduleTable(string name, CancellationToken ct)
    {
        var snap = Load();
        if (snap == null) return Task.FromResult(NoCopy<OfflineScheduleTable>());
        // Names are compared trimmed and case-insensitively. When several schedules match, the
        // first one in file order is used.
        string want = (name ?? "").Trim();
        var s = (snap.Doc.Schedules ?? new List<ScheduleDto>()).FirstOrDefault(x =>
            x != null && string.Equals((x!.Name ?? "").Trim(), want, StringComparison.OrdinalIgnoreCase));
        if (s == null)
            return Task.FromResult(Result<OfflineScheduleTable>.Failure(
                "offline.schedule_not_found", L.T("solrivel.cards.tools.snapshot.noSchedule"), "offline.schedule_not_found"));
        var t = new OfflineScheduleTable {
            Name = Cap(s!.Name ?? "", 200),
            Truncated = s.Truncated || (s.Rows?.Count ?? 0) < s.RowCount };
        // Column names are capped but kept in order. Null columns become empty strings.
        t.Columns = (s.Columns ?? new List<string>()).Select(c => Cap(c ?? "", 200)).ToList();
        foreach (var row in s.Rows ?? new List<List<string>>())
            // תא חסר → ""; בלי Trim — רווח מוביל/נגרר הוא חלק מהתוכן.
            t.Rows.Add((row ?? new List<string>()).Select(c => Cap(c ?? "", 400)).ToList());
        return Task.FromResult(Result<OfflineScheduleTable>.Success(t));
    }

    // ── קריאת ה-snapshot ───────────────────────────────────────────────────

    private static Result<T> NoCopy<T>() => Result<T>.Failure(
        "offline.no_copy", CardText.Plain("solrivel.cards.tools.snapshot.none", ("app", "Revit")), "offline.no_copy");

    /// <summary>
    /// קורא את ה-snapshot: הקובץ הקריא והתקין הראשון מבין המועמדים בסדרם.
    /// התוצאה נשמרת במטמון לפי נתיב, גודל וזמן כתיבה.
    /// </summary>
    private Snap? Load()
    {
        // Any exception anywhere in the walk makes Load return null, which callers turn into the
        // offline.no_copy failure.
        try
        {
            lock (_lock)
            {
                // Candidates are tried in the order given. A missing, empty, oversized, unreadable
                // or wrongly shaped file is skipped in favour of the next one.
                foreach (var path in Candidates())
                {
                    FileInfo fi;
                    try
                    {
                        fi = new FileInfo(path);
                        if (!fi.Exists)
                            continue;
                    }
                    catch { continue; }
                    long len = fi.Length;
                    DateTime write = fi.LastWriteTimeUtc;
                    // The size limit is checked before the cache, so an empty or oversized file is
                    // never served even if an older parse is cached.
                    if (len <= 0 || len > MaxFileBytes)
                        continue;
                    // Rewriting the file changes its write time or length, which forces a fresh
                    // parse.
                    if (_cached != null && path == _cachedPath && len == _cachedLen && write == _cachedWrite)
                        return _cached;
                    var snap = ReadFile(path, write);
                    if (snap != null)
                    {
                        _cachedPath = path;
                        _cachedLen = len;
                        _cachedWrite = write;
                        _cached = snap;
                        return snap;
                    }
                }
                // When no candidate is usable, the parse cache is cleared, so the next good file
                // is parsed fresh.
                _cached = null;
                _cachedPath = "";
                _cachedLen = -1;
                return null;
            }
        }
        catch
        {
            return null;
        }
    }

    private Snap? ReadFile(string path, DateTime fileWriteUtc)
    {
        byte[]? bytes = ReadShared(path);
        if (bytes == null)
            return null;
        SnapshotDto? doc;
        try
        {
            // GetString does not remove a byte-order mark, so the next two lines strip a leading
            // U+FEFF by hand before parsing.
            var utf8 = new UTF8Encoding(false);
            string json = utf8.GetString(bytes);
            if (json.Length > 0 && json[0] == '\uFEFF')
                json = json.Substring(1);
            doc = MiniJson.Deserialize<SnapshotDto>(json);
        }
        catch
        {
            return null;
        }
        // A null result or a different schema id makes this file fail, and Load moves on to the
        // next candidate.
        if (doc == null || !string.Equals(doc.Schema, SchemaId, StringComparison.Ordinal))
            return null;

        DateTime asOf = fileWriteUtc;
        // AssumeUniversal treats a timestamp without an offset as UTC. AdjustToUniversal converts
        // one that has an offset to UTC. If parsing fails, the file time is kept.
        if (!string.IsNullOrEmpty(doc.WrittenUtc)
            && DateTime.TryParse(doc.WrittenUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            asOf = DateTime.SpecifyKind(parsed, DateTimeKind.Utc);

        return new Snap
        {
            Doc = doc,
            AsOf = asOf,
            Title = Cap(doc.Identity?.Title ?? "", 200),
            // המפתח מהשדה Key; אחרת שם הקובץ בלי שתי הסיומות (.solrivel.json).
            Key = Cap(doc.Key ?? System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetFileNameWithoutExtension(path)), 200),
            RevitVersion = Cap(doc.Identity?.RevitVersion ?? "", 16),
            TruncatedSections = (doc.TruncatedSections ?? new List<string>()).Where(x => !string.IsNullOrEmpty(x)).Select(x => Cap(x, 40)).ToList()
        };
    }

    /// <summary>קורא קובץ של עד <see cref="MaxFileBytes"/> בתים בשיתוף, בלי לנעול אותו.</summary>
    private static byte[]? ReadShared(string path)
    {
        try
        {
            // ReadWrite and Delete sharing let the writer keep the file open, or replace it, while
            // it is being read.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);
            long len = fs.Length;
            if (len <= 0 || len > MaxFileBytes)
                return null;
            var buf = new byte[len];
            int read = 0;
            // Read may return fewer bytes than asked for, so it loops. If the file shrinks
            // mid-read, fewer bytes arrive than expected and the method returns null.
            while (read < buf.Length)
            {
                int n = fs.Read(buf, read, buf.Length - read);
                if (n <= 0)
                    break;
                read += n;
            }
            return read == buf.Length ? buf : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// סדר הקבצים לקריאה: עם מפתח — קובץ המפתח בתיקייה מהמפה, ואם אין — בתיקיית
    /// החיבור/הפרויקט; בלי מפתח — כל קובצי ה-snapshot בתיקייה, מהחדש לישן.
    /// </summary>
    private IEnumerable<string> Candidates()
    {
        string? folder = FolderToRead();
        string? key = SafeKey();
        // נמסר מפתח שאינו בטוח ⇒ לא קוראים שום קובץ, כדי לא להציג נתונים של מודל אחר.
        if (key == null && KeyGiven())
            yield break;

        // יש מפתח: קודם התיקייה מהמפה; קובץ שנמצא שם הוא היחיד.
        if (!string.IsNullOrEmpty(key))
        {
            // If the mapped folder holds the key's file, it is the only candidate, and the project
            // folder is not consulted.
            string? mapped = FolderOfKey(key);
            if (!string.IsNullOrEmpty(mapped))
            {
                string mappedFile = KeyFile(mapped, key);
                if (mappedFile != null && File.Exists(mappedFile))
                {
                    yield return mappedFile;
                    yield break;
                }
            }
            // With a key there is no directory scan, so at most one file is offered from here.
            if (!string.IsNullOrEmpty(folder))
            {
                string file = KeyFile(folder, key);
                if (file != null && File.Exists(file))
                    yield return file;
            }
            yield break;
        }
        if (string.IsNullOrEmpty(folder))
            yield break;

        // אין מפתח: כל הקבצים בתיקייה, החדש ראשון.
        foreach (string f in NewestFirst(Path.Combine(folder!, SubFolder)))
            yield return f;
    }

    private string? FolderToRead()
    {
        // The environment variable is read on every call, so setting it takes effect on the next
        // Load.
        string? env = Environment.GetEnvironmentVariable(EnvDir);
        if (!string.IsNullOrWhiteSpace(env))
            return env;
        try { return _projectFolder?.Invoke(); }
        catch { return null; }
    }

    /// <summary>נתיב קובץ ה-snapshot של המפתח בתוך תיקיית <see cref="SubFolder"/>;
    /// null אם הנתיב יוצא מחוץ לתיקייה או שאינו תקין.</summary>
    private static string? KeyFile(string folder, string key)
    {
        try
        {
            string root = Path.GetFullPath(Path.Combine(folder, SubFolder));
            // The key is joined into a path, so a key holding separators or ".." could leave the
            // SOLRIVEL folder; the parent-folder comparison below rejects any result not directly
            // inside it.
            string full = Path.GetFullPath(Path.Combine(folder, SubFolder, key + Extension));
            // For example, a key "..\other" resolves outside SOLRIVEL, its parent folder differs
            // from root, and the method returns null.
            string? docFolderDirectly = Path.GetDirectoryName(full);
            // The comparison ignores case and trailing separators, so "C:\P\SOLRIVEL\" and
            // "c:\p\solrivel" count as the same root.
            return docFolderDirectly != null
                   && string.Equals(docFolderDirectly.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                        root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
                ? full : null;
        }
        catch { return null; }
    }

    /// <summary>האם נמסר מפתח כלשהו (גם לא תקין) — הבדל בין "אין מזהה" לבין "מזהה רע".</summary>
    private bool KeyGiven()
    {
        // Any non-blank value counts here, even one SafeKey would reject. This is what lets
        // Candidates tell "no key" apart from "bad key".
        try { return !string.IsNullOrWhiteSpace(_modelKey?.Invoke()); }
        catch { return false; }
    }

    private string? SafeKey()
    {
        try
        {
            string? key = _modelKey?.Invoke();
            if (string.IsNullOrWhiteSpace(key))
                return null;
            key = key!;
            // A key that fails RevitConnectionState.IsSafeModelKey is treated as absent. KeyGiven
            // then makes Candidates yield nothing.
            return RevitConnectionState.IsSafeModelKey(key) ? key : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// התיקייה של מפתח: מפתח שאינו <c>cloud-…</c> — תיקיית החיבור/הפרויקט; מפתח ענן —
    /// משתנה הסביבה אם הוגדר, אחרת הרשומה במפת ה-snapshot, ואם אין — תיקיית החיבור/הפרויקט.
    /// </summary>
    private string? FolderOfKey(string key)
    {
        // Only keys starting with the ordinal prefix "cloud-" consult the environment variable and
        // the map. Any other key uses FolderToRead directly.
        if (!key.StartsWith("cloud-", StringComparison.Ordinal))
            return FolderToRead();
        try
        {
            // תיקייה מפורשת במשתנה הסביבה גוברת על המפה.
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(EnvDir)))
                return Environment.GetEnvironmentVariable(EnvDir);
            string? mapFile = _mapFile?.Invoke();
            if (string.IsNullOrEmpty(mapFile) || !File.Exists(mapFile))
                return FolderToRead();
            byte[]? bytes = ReadShared(mapFile!);
            // The map is limited to 4 << 20 = 4,194,304 bytes, which is tighter than ReadShared's
            // snapshot limit.
            if (bytes == null || bytes.Length > (4 << 20))
                return FolderToRead();
            var utf8 = new UTF8Encoding(false);
            string json = utf8.GetString(bytes);
            // מבנה "models": { מפתח: תיקייה }.
            var map = MiniJson.Deserialize<MapDto>(json);
            if (map?.Models != null && map.Models.TryGetValue(key, out string? hit) && !string.IsNullOrWhiteSpace(hit))
                return hit;
            // מבנה שטוח: { מפתח: תיקייה }.
            var poly = MiniJson.Deserialize<Dictionary<string, object?>>(json);
            // Only a non-blank string value is accepted in the flat shape. Numbers or nested
            // objects under the key are ignored.
            if (poly != null && poly.TryGetValue(key, out object? ent)
                && ent is string polyPath && !string.IsNullOrWhiteSpace(polyPath))
                return polyPath;
        }
        catch
        {
            // מפה פגומה ⇒ תיקיית החיבור/הפרויקט.
        }
        return FolderToRead();
    }

    /// <summary>
    /// קובצי ה-snapshot בתיקייה (עד 500), לפי זמן כתיבה UTC מהחדש לישן ואחר כך לפי נתיב.
    /// הרשימה נשמרת במטמון לזמן קצר.
    /// </summary>
    private IEnumerable<string> NewestFirst(string dir)
    {
        DateTime now = _clock();
        // For example, with a 2-second TTL, a listing made at time t is reused at t+1.5s for the
        // same directory and rebuilt at t+2s.
        if (dir == _listedFor && now - _listedAt < _dirTtl)
            return _listed;

        var paths = new List<string>();
        try
        {
            if (Directory.Exists(dir))
            {
                var withRave = new List<KeyValuePair<DateTime, string>>();
                foreach (string f in Directory.EnumerateFiles(dir, "*" + Extension, SearchOption.TopDirectoryOnly))
                {
                    // Collection stops at 500 files in enumeration order, before sorting. The 500
                    // kept are therefore the first ones enumerated, which need not be the 500
                    // newest.
                    if (withRave.Count >= 500)
                        break;
                    // A file whose write time cannot be read is left out of the listing.
                    try { withRave.Add(new KeyValuePair<DateTime, string>(File.GetLastWriteTimeUtc(f), f)); }
                    catch { continue; }
                }
                // Ties on write time are broken by path, ignoring case, so the order is stable
                // between scans.
                paths = withRave
                    .OrderByDescending(x => x.Key)
                    .ThenBy(x => x.Value, StringComparer.OrdinalIgnoreCase)
                    .Select(x => x.Value)
                    .ToList();
            }
        }
        catch
        {
        }

        // An empty or failed listing is cached too, so a missing directory is not probed again
        // until the TTL passes.
        _listedFor = dir;
        _listedAt = now;
        _listed = paths;
        return paths;
    }

    /// <summary>
    /// The input is trimmed but compared case-sensitively. Null and any value other than the five
    /// listed become "unchecked".
    /// </summary>
    private static string StatusOf(string? s) => (s ?? "").Trim() switch
    {
        "fixed" => "fixed",
        "broken_hebrew" => "broken_hebrew",
        "clean" => "clean",
        "missing" => "missing",
        "unreadable" => "unreadable",
        _ => "unchecked"
    };

    private static double? ToUnit(MeasureDto? m, double factor)
        => m?.Raw is double ft && !double.IsNaN(ft) && !double.IsInfinity(ft) ? Math.Round(ft * factor, 4) : (double?)null;

    private static double? VolumeOf(MeasureDto? m)
    {
        if (m?.Raw is not double ft)
            return null;
        // A zero raw volume with blank text is read as "no volume", not as a real zero.
        if (ft == 0 && string.IsNullOrWhiteSpace(m.Text))
            return null;
        return ToUnit(m, Ft3);
    }

    /// <summary>
    /// Missing text becomes an empty string, capped at 60 characters.
    /// </summary>
    private static string TextOf(MeasureDto? m) => Cap(m?.Text ?? "", 60);

    /// <summary>
    /// Cuts by UTF-16 code units, so a cut can fall inside a surrogate pair.
    /// </summary>
    private static string Cap(string s, int max) => s.Length > max ? s.Substring(0, max) : s;

    private static string NameOfPath(string p)
    {
        // Both backslash and slash count as separators. A path with neither is returned unchanged.
        int i = Math.Max(p.LastIndexOf('\\'), p.LastIndexOf('/'));
        return i >= 0 ? p.Substring(i + 1) : p;
    }

    // ── פורמט הקובץ ─────────────────────────────────────────────────────────

    private sealed class Snap
    {
        /// <summary>
        /// Holds the parsed document together with values derived and capped once in ReadFile. The
        /// same instance is returned to every caller while the cache holds.
        /// </summary>
        public SnapshotDto Doc = new();
        public DateTime AsOf;
        public string Title = "";
        public string Key = "";
        public string RevitVersion = "";
        public IReadOnlyList<string> TruncatedSections = Array.Empty<string>();
    }

    public sealed class SnapshotDto
    {
        /// <summary>
        /// Compared against SchemaId. Any other value makes the whole file unusable.
        /// </summary>
        public string? Schema { get; set; }
        public string? Key { get; set; }
        /// <summary>
        /// Parsed as a UTC timestamp for AsOf. If it is missing or fails to parse, the file write
        /// time is used.
        /// </summary>
        public string? WrittenUtc { get; set; }
        public bool Truncated { get; set; }
        public List<string>? TruncatedSections { get; set; }
        public IdentityDto? Identity { get; set; }
        public List<LinkDto>? Links { get; set; }
        public List<LevelDto>? Levels { get; set; }
        public List<RoomDto>? Rooms { get; set; }
        public List<AreaDto>? Areas { get; set; }
        public List<SheetDto>? Sheets { get; set; }
        public List<ScheduleDto>? Schedules { get; set; }
    }

    public sealed class IdentityDto
    {
        public string? Title { get; set; }
        public string? RevitVersion { get; set; }
        public bool Workshared { get; set; }
    }

    public sealed class MeasureDto
    {
        /// <summary>
        /// The value in Revit's internal feet-based units, before conversion by ToUnit or VolumeOf.
        /// </summary>
        public double? Raw { get; set; }
        /// <summary>
        /// The formatted text as written in the file. It is passed through TextOf without
        /// conversion.
        /// </summary>
        public string? Text { get; set; }
    }

    public sealed class LinkDto
    {
        public string? Name { get; set; }
        public string? Path { get; set; }
        public string? Format { get; set; }
        public string? Status { get; set; }
    }

    public sealed class LevelDto
    {
        public string? Name { get; set; }
        public MeasureDto? Elevation { get; set; }
    }

    public sealed class RoomDto
    {
        public string? Number { get; set; }
        public string? Name { get; set; }
        public string? Level { get; set; }
        public MeasureDto? Area { get; set; }
        public MeasureDto? Perimeter { get; set; }
        public MeasureDto? Volume { get; set; }
    }

    public sealed class AreaDto
    {
        public string? Scheme { get; set; }
        public string? Number { get; set; }
        public string? Name { get; set; }
        public MeasureDto? Area { get; set; }
    }

    public sealed class SheetDto
    {
        public string? Number { get; set; }
        public string? Name { get; set; }
    }

    public sealed class ScheduleDto
    {
        public string? Name { get; set; }
        /// <summary>
        /// The row count claimed by the file. ScheduleTable compares it with the stored rows to set
        /// Truncated.
        /// </summary>
        public int RowCount { get; set; }
        public bool Truncated { get; set; }
        public List<string>? Columns { get; set; }
        /// <summary>
        /// Each inner list is one row. Row lengths are not checked against Columns, and missing
        /// cells become empty strings.
        /// </summary>
        public List<List<string>>? Rows { get; set; }
    }

    private sealed class MapDto
    {
        /// <summary>
        /// Maps a model key to a folder path, and is read only for cloud keys in FolderOfKey.
        /// </summary>
        public Dictionary<string, string>? Models { get; set; }
    }
}
