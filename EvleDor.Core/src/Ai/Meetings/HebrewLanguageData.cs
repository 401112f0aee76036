/*
 * Supplies the word lists and character tests used to match Hebrew and English meeting text, and
 * loads a local speech-model catalogue from JSON. It also downloads that model's files and builds
 * a transcription engine from them, and defines the data shapes for meeting summaries and the
 * rules for matching a summary line's words against transcript segments. The path runs from
 * LocalModelCatalog.Load, which returns a catalogue only if every entry passes validation, into
 * LocalModelInstaller. DownloadAsync fetches each missing file through DownloadOne into a ".part"
 * file, checks its size and SHA-256, and then moves it into place. CreateEngine succeeds only once
 * State reports every file present at its exact size.
 */
using System.IO;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Meetings
{
    /// <summary>
    /// Static lists shared across the meetings code; in what is shown, StopwordList seeds
    /// ContentWordRules.Stopwords, OneLetterPrefixes drives prefix stripping and matching, and
    /// LabelWordList seeds LabelWords.
    /// </summary>
    public static class HebrewLanguageData
    {
        /// <summary>
        /// Mixed Hebrew and English entries, with the English ones all lower case; ContentWordRules
        /// copies them into a HashSet with the default case-sensitive comparer, so a word only
        /// matches an entry written in exactly the same form.
        /// </summary>
        public static readonly string[] StopwordList = {"את","של","על","עם","אל","מן","אני","אתה","אתם","אנחנו","אנו","הוא","היא","הם","הן","זה","זאת","זו","אלה","אלו","כל","גם","אבל","או","כי","אם","לא","כן","יש","אין","היה","הייתה","היו","יהיה","להיות","מה","מי","איך","למה","כאן","שם","עוד","רק","אז","כבר","מאוד","אולי","כמו","לפי","לגבי","אחרי","לפני","בין","עד","מול","ללא","בלי","כך","ככה","הזה","הזאת","אותו","אותה","אותם","שלנו","שלי","שלו","שלה","שלהם","צריך","בסדר","אוקיי","טוב","נכון","אחד","אחת","the","and","for","that","with","this","have","are","was","were","will","would","not","you","our","from","they","their","there","been","has","had","but","can","all","any","its","into","than","then","them","these","those","what","when","which","who","how","also","just","about","should","could","okay"};
        public static readonly string[] PolarityWordList = { "לא","לאו","אין","אינו","אינה","אינם","אינן","איננו","אינני","אינך","אינכם","בלי","ללא","בלתי","אל","אי","כן","אסור","אסורה","אסורים","אסורות","מותר","מותרת","מותרים","מותרות","אפשר","אפשרי","אפשרית","נגד","בעד","אושר","אושרה","אושרו","מאושר","מאושרת","מאושרים","מאושרות","נדחה","נדחתה","נדחו","נדחים","נדחות","דחוי","דחויה","נפסל","נפסלה","נפסלו","בוטל","בוטלה","בוטלו","מבוטל","מבוטלת","התקבל","התקבלה","התקבלו","סורב","סורבה","סורבו","נכון","שגוי","חייב","חייבת","חייבים","חובה","רשאי","רשאית","מעולם","אף","שלילי","חיובי","הסכים","הסכימה","הסכימו","סירב","סירבה","סירבו","מסכים","מסכימה","מסכימים","מתנגד","מתנגדת","מתנגדים","אשר","אשרה","אשרו","לאשר","לדחות","לבטל","אישור","דחייה","ביטול","תקין","פסול","כשר","no","not","never","none","nor","neither","nothing","nowhere","nobody","cannot","cant","dont","doesnt","didnt","wont","wouldnt","shouldnt","couldnt","isnt","arent","wasnt","werent","hasnt","havent","hadnt","without","yes","yeah","yep","nope","approved","approve","approves","rejected","reject","rejects","denied","deny","denies","declined","decline","allowed","allow","forbidden","prohibited","must","mustnt","cancelled","canceled","cancel","accepted","accept","agreed","agree","disagree","disagreed","against","refused","refuse","passed","failed","true","false","correct","incorrect","wrong","right","unapproved","unless" };
        public static readonly string[] NumberWordList = { "אחד","אחת","שניים","שנים","שתיים","שתים","שני","שתי","שלוש","שלושה","שלושת","ארבע","ארבעה","ארבעת","חמש","חמישה","חמשת","שש","שישה","ששת","שבע","שבעה","שבעת","שמונה","שמונת","תשע","תשעה","תשעת","עשר","עשרה","עשרת","עשרים","שלושים","ארבעים","חמישים","שישים","שבעים","שמונים","תשעים","מאה","מאתיים","מאות","אלף","אלפיים","אלפים","מיליון","מיליארד","חצי","רבע","שליש","אפס","ראשון","ראשונה","שנייה","שניה","שלישי","שלישית","רביעי","רביעית","חמישי","חמישית","שישי","שישית","שביעי","שביעית","שמיני","שמינית","תשיעי","תשיעית","עשירי","עשירית","כפול","כפליים","זוג","תריסר","zero","one","two","three","four","five","six","seven","eight","nine","ten","eleven","twelve","thirteen","fourteen","fifteen","sixteen","seventeen","eighteen","nineteen","twenty","thirty","forty","fifty","sixty","seventy","eighty","ninety","hundred","thousand","million","billion","half","quarter","third","first","second","fourth","fifth","sixth","seventh","eighth","ninth","tenth","twice","double","triple","dozen","once","eleventh","twelfth","thirteenth","fourteenth","fifteenth","sixteenth","seventeenth","eighteenth","nineteenth","twentieth","thirtieth","fortieth","fiftieth","sixtieth","seventieth","eightieth","ninetieth","hundredth","thousandth","millionth","twenties","thirties","forties","fifties","sixties","seventies","eighties","nineties","firstly","secondly","thirdly","ראשונים","ראשונות","שניים","שניות","שלישיים","שלישיות","רביעיים","רביעיות","חמישיים","חמישיות","שישיים","שישיות","שביעיים","שביעיות","שמיניים","שמיניות","תשיעיים","תשיעיות","עשיריים","עשיריות","עשרות","ראשית","שנית","שלישית" };
        public static readonly string[] UnitWordList = { "אחוז","אחוזים","מר","סמ","מק","קג","ממ","קמ","מטר","מטרים","סנטימטר","מילימטר","קילומטר","גרם","קילו","ליטר","טון","טונות","דקה","דקות","שעה","שעות","שקל","שקלים","שח","דולר","דולרים","יורו","אגורות","רבוע","מרובע","קוב","percent","percentage","meter","meters","metre","metres","sqm","cm","mm","km","kg","inch","inches","feet","foot","liter","liters","litre","gram","grams","kilo","ton","tons","minute","minutes","hour","hours","dollar","dollars","euro","euros","shekel","shekels","nis" };
        public static readonly string[] CalendarWordList = { "ינואר","פברואר","מרץ","מרס","אפריל","מאי","יוני","יולי","אוגוסט","ספטמבר","אוקטובר","נובמבר","דצמבר","תשרי","חשוון","חשון","מרחשוון","כסלו","טבת","שבט","אדר","ניסן","אייר","סיוון","סיון","תמוז","אב","אלול","שבת","יום","ימים","שבוע","שבועות","חודש","חודשים","שנה","רבעון","מחר","אתמול","היום","january","february","march","april","may","june","july","august","september","october","november","december","monday","tuesday","wednesday","thursday","friday","saturday","sunday","today","tomorrow","yesterday","week","month","year","quarter" };
        public static readonly string[] NegatingPrefixList = { "un","in","im","non","dis","il","ir","mis","anti","counter","אי","בלתי","לא"};
        public static readonly string[] NegatingHyphenPrefixList = { "a","de","חוסר","ללא","נטול" };
        public static readonly string[] CommonWordList = { "אתרים","היתרים","מחשבים","מחסנים","עלויות","מעליות","מחסום","אחסון","משותף","משותפת","חיצוני","חיצונית","פנימי","פנימית","הפרויקט","פרויקט","פרויקטים","הפגישה","פגישה","פגישות","החלטה","החלטות","תוכנית","תוכניות","התוכנית","תכנון","מסמכים","מסמך","אדריכל","אדריכלים","אדריכלות","הנדסה","מהנדס","מהנדסים","קבלן","קבלנים","בניין","בניינים","מבנים","קומות","קומה","חניה","חניון","מרפסת","מרפסות","דירות","דירה","חדרים","מטבח","מקלט","גינה","גג","חזית","חזיתות","קירות","תקרה","תקרות","יסודות","עמודים","בטון","פלדה","אלומיניום","זכוכית","חלונות","דלתות","מעלית","מדרגות","מערכת","מערכות","חשמל","אינסטלציה","מיזוג","אוורור","ביטחון","בטיחות","אישורים","אישור","בקשה","בקשות","היתר","רישוי","ועדה","עירייה","מועצה","מנהל","מנהלת","לקוח","לקוחות","ספקים","ספק","תקציב","תשלום","תשלומים","חשבון","חשבונות","הצעה","הצעות","מחיר","מחירים","עלות","עלויות","חוזה","הסכם","לוחות","זמנים","מועד","מועדים","דיווח","דוחות","שינוי","שינויים","תיקון","תיקונים","בדיקה","בדיקות","ביקורת","סקירה","אחראי","אחראית","משימה","משימות","משתתפים","נוכחים","שאלות","תשובה","תשובות","נושא","נושאים","סיכום","המשך","התחלה","השבוע","בשבוע","הבא","הקודם","בבוקר","בערב","אחרון","אחרונה","ראשי","ראשית","יותר","פחות","מלבד","בלבד","טרם","שום","חסר","מעט","הרבה","כולל","כלול","חיצוניים","פנימיים","גדול","גדולה","קטן","קטנה","חדש","חדשה","ישן","ישנה","מהיר","איטי","מיכאל","מיכל","אברהם","אבירם","רונית","רונן","יוסף","יעקב","משה","דוד","שלמה","דניאל","גבריאל","רפאל","אליהו","יהודה","שמעון","נועה","תמר","רחל","לאה","שרה","רבקה","דינה","אביגיל","אלכסנדר","ירדן","עידן","עומר","אורי","אורית","שירה","מירב","minimum","maximum","include","exclude","included","excluded","increase","decrease","pending","spending","shared","storage","project","projects","meeting","meetings","decision","decisions","approval","approved","rejected","contract","contractor","architect","engineer","building","buildings","drawing","drawings","schedule","schedules","document","documents","request","requests","because","another","between","through","before","after","during","should","would","could","people","company","customer","customers","supplier","suppliers","payment","payments","invoice","budget","design","designs","update","updates","review","version","versions","problem","problems","solution","question","questions","answer","answers","report","reports","system","systems","service","services","product","products","process","number","numbers","change","changes","current","previous","michael","michelle","daniel","david","joseph","jacob","abraham","rachel","sarah","alexander","gabriel","rafael","jonathan","nathan","andrew","steven","stephen","matthew","william","richard","thomas","robert","patrick","charles","joshua","anthony" };
        /// <summary>
        /// Each entry is a two-letter string naming a pair of letters.
        /// </summary>
        public static readonly string[] PhoneticNeighbourPairs = { "כק","תט","חכ","עא","סז","בו","פב","צס","דת","גק","שס"  };
        public static readonly char[] HyphenChars = { '-', '־' };
        public static readonly char[] WordJoinerChars = { '-', '־', '–', '—', '/', '_' };
        /// <summary>
        /// The seven letters Stem, Forms and HasPrefix treat as removable one-letter prefixes; a
        /// word may shed at most two of them.
        /// </summary>
        public static readonly char[] OneLetterPrefixes = { 'ו', 'ה', 'ב', 'ל', 'מ', 'ש', 'כ' };
        /// <summary>
        /// Each entry holds a final letter form followed by its ordinary form, the same five pairs
        /// that FoldFinal maps.
        /// </summary>
        public static readonly string[] FinalLetterFolds = { "ךכ", "םמ", "ןנ", "ףפ", "ץצ" };
        public const int Cp1255PointsBase = 0x05B0;
        public const int Cp1255LigaturesBase = 0x05F0;
        public const int Cp1255LettersBase = 0x05D0;
        public const char DefiniteArticle = 'ה';
        public const string VowelLetters = "אהוי";//alef he vav yod

      /// <summary>
      /// Tests a single UTF-16 char, so a character outside the Basic Multilingual Plane is never
      /// seen as one unit; for example 'א' (U+05D0) is inside the first range and returns true.
      /// </summary>
      public static bool IsRightToLeft(char c)
        {
            // Hebrew, Arabic and related scripts: 0590-08FF;
            // presentation forms FB1D-FDFF, FE70-FEFF.
            return (c >= 0x0590 && c <= 0x08FF)
                || (c >= 0xFB1D && c <= 0xFDFF)
                || (c >= 0xFE70 && c <= 0xFEFF);
        }

        public static bool IsHebrewLetter(char c)
        {
            // U+05D0 to U+05EA spans the 27 letters, final forms included, so points, maqaf and
            // geresh fall outside and are handled by IsHebrewMark instead.
            return c >= Cp1255LettersBase && c <= 0x05EA;
        }

        public static bool IsHebrewMark(char c)
        {
            // 0591-05C7: cantillation and points;
            // 05F3/05F4: geresh and gershayim.
            return (c >= 0x0591 && c <= 0x05C7) || c == 0x05F3 || c == 0x05F4;
        }

        /// <summary>
        /// Maps each of the five final letter forms to its ordinary form so words compare equal
        /// wherever the letter falls; any other char, Hebrew or not, is returned unchanged.
        /// </summary>
        public static char FoldFinal(char c)
        {
            switch (c)
            {
                case 'ך': return 'כ';
                case 'ם': return 'מ';
                case 'ן': return 'נ';
                case 'ף': return 'פ';
                case 'ץ': return 'צ';
                default: return c;
            }
        }

        public static readonly string[] LabelWordList =
        {
            "הערה","הערות","החלטה","החלטות","משימה","משימות","נושא","נושאים",
            "סיכום","פעולה","פעולות","תזכורת","מסקנה","מסקנות","סטטוס",
            "תאריך","מיקום","משתתפים","נוכחים","אחראי","יעד","דחוף","לביצוע",
            "note","notes","action","actions","decision","decisions","task","tasks","todo",
            "re","fw","fwd","subject","summary","agenda","topic","topics","item","items",
            "ps","nb","update","status","owner","deadline","due","date","time","location",
            "attendees","present","absent","next","steps","http","https"
        };
        /// <summary>
        /// Built once from LabelWordList with the default case-sensitive comparer, so "Note" would
        /// not match the entry "note".
        /// </summary>
        public static readonly HashSet<string> LabelWords =
            new HashSet<string>(LabelWordList);
    }

    /// <summary>
    /// Shape of the local-engine.json catalogue; Load hands out an instance only after IsUsable has
    /// accepted the ids, the argument template and every file entry.
    /// </summary>
    public sealed class LocalModelCatalog
    {
        public const string FileName = "local-engine.json";

        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Licence { get; set; } = "";
        public string Attribution { get; set; } = "";
        public string Language { get; set; } = "";
        public string Arguments { get; set; } = "";
        public double MaxChunkSec { get; set; }       // <= 0: not suggested
        public List<LocalModelFile> Files { get; set; } = new List<LocalModelFile>();

        /// <summary>
        /// Negative sizes count as zero; files of 100 and 300 bytes give 400, which DownloadAsync
        /// uses as its progress total.
        /// </summary>
        public long SizeBytes => Files.Sum(f => Math.Max(0, f.Size));

        public static LocalModelCatalog Load(string path)
        {
            try
            {
                // A missing file, unreadable text, a parse failure or a failed check all come back
                // as null, so callers cannot tell these cases apart.
                if (!File.Exists(path)) return null;
                var c = MiniJson.Deserialize<LocalModelCatalog>(
                    File.ReadAllText(path, Encoding.UTF8));
                return c != null && c.IsUsable() ? c : null;
            }
            catch (Exception) { return null; }
        }

        internal bool IsUsable()
        {
            // Id later becomes the model's folder name under the models root, so it must be a
            // single plain name; Arguments must carry the exact, case-sensitive "{audio}"
            // placeholder.
            if (!SafeName(Id) || Arguments.IndexOf("{audio}", StringComparison.Ordinal) < 0)
                return false;
            // An empty file list is refused here, because State would otherwise report such a
            // model as Ready with nothing installed.
            if (Files == null || Files.Count == 0) return false;
            foreach (var f in Files)
            {
                // Name is joined directly to the model folder, so it must be a plain file name;
                // only the digest's length (64) is checked here, and its hex value is compared
                // later in DownloadOne.
                if (!SafeName(f.Name) || f.Size <= 0 || (f.Sha256 ?? "").Length != 64)
                    return false;
                // Path feeds the download URL, so it must stay relative; the built Url must also
                // parse as an absolute HTTPS address.
                if (!SafeRelative(f.Path) || !Uri.TryCreate(f.Url, UriKind.Absolute, out var u) ||
                    u.Scheme != Uri.UriSchemeHttps)
                    return false;
            }
            return true;
        }

        private static bool SafeRelative(string s)
        {
            // Refuses blanks, any "..", colons, backslashes and a leading slash; "a/b.bin" passes,
            // while "../b.bin" and "/b.bin" fail.
            return !string.IsNullOrWhiteSpace(s) && !s.Contains("..") &&
                   !s.Contains(":") && !s.Contains("\\") && !s.StartsWith("/", StringComparison.Ordinal);
        }

        private static bool SafeName(string s)
        {
            // Path.GetInvalidFileNameChars includes '/' on every platform, so a name cannot point
            // into a subfolder; "." and ".." are refused separately because they are valid
            // characters but not real names.
            return !string.IsNullOrWhiteSpace(s) && s.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                   && s != "." && s != "..";
        }
    }

    public sealed class LocalModelFile
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";      // relative path
        public long Size { get; set; }
        public string Sha256 { get; set; } = "";    // lower hex

        /// <summary>
        /// The URL is a fixed HTTPS host followed by Path with any leading slashes trimmed; Path is
        /// therefore the remote location, while Name is the local file name.
        /// </summary>
        public string Url => "https://huggingface.co/" + (Path ?? "").TrimStart('/');
    }

    /// <summary>
    /// Installs one catalogue's files into its own folder and reports progress and results as
    /// LocalDownloadResult values instead of throwing.
    /// </summary>
    public sealed class LocalModelInstaller
    {
        private readonly LocalModelCatalog _cat;
        private readonly Func<HttpMessageHandler> _handler;

        public LocalModelInstaller(LocalModelCatalog catalog, string modelsRoot,
                                   Func<HttpMessageHandler> handler = null)
        {
            _cat = catalog ?? throw new ArgumentNullException(nameof(catalog));
            ModelFolder = Path.Combine(modelsRoot, catalog.Id);
            // The default handler follows redirects, and DownloadOne rechecks the scheme of the
            // final address; HttpClient is created with disposeHandler true, so each download
            // disposes the handler it got.
            _handler = handler ?? (() => new HttpClientHandler { AllowAutoRedirect = true });
        }

        public static string DefaultModelsRoot =>
            Path.Combine(Frozen.StoragePaths.LocalRoot, "models");

        public string ModelFolder { get; }
        public LocalModelCatalog Catalog => _cat;

        /// <summary>Ready only when every file is present at the exact size.</summary>
        public LocalModelState State
        {
            // Only existence and exact length are checked here, not the hash; a file's digest is
            // verified only while it is being downloaded.
            get
            {
                try
                {
                    foreach (var f in _cat.Files)
                    {
                        var p = Path.Combine(ModelFolder, f.Name);
                        var info = new FileInfo(p);
                        if (!info.Exists || info.Length != f.Size) return LocalModelState.Missing;
                    }
                    return LocalModelState.Ready;
                }
                catch (Exception) { return LocalModelState.Missing; }
            }
        }

        /// <summary>
        /// Downloads each missing file in catalogue order, stops at the first failure and returns
        /// that file's result; files finished earlier stay in place, so a later call resumes from
        /// them.
        /// </summary>
        public async Task<LocalDownloadResult> DownloadAsync(IProgress<int> progress = null,
            CancellationToken ct = default)
        {
            // A folder that cannot be created fails the call as DiskError before any network
            // request is made.
            try { Directory.CreateDirectory(ModelFolder); }
            catch (Exception) { return LocalDownloadResult.DiskError; }

            // Clamped to at least 1 so the percentage never divides by zero; with files of 600 and
            // 400 bytes, finishing the first reports 60.
            var total = Math.Max(1L, _cat.SizeBytes);
            long done = 0;
            // One client serves every file, with a 30-minute timeout per request.
            using (var http = new HttpClient(_handler(), true) { Timeout = TimeSpan.FromMinutes(30) })
            {
                foreach (var f in _cat.Files)
                {
                    var final = Path.Combine(ModelFolder, f.Name);
                    // A file already complete at the exact size is kept as-is (resume).
                    if (File.Exists(final) && new FileInfo(final).Length == f.Size)
                    {
                        // A skipped file still counts towards done, so percentages stay correct
                        // when a download resumes.
                        done += f.Size; progress?.Report((int)(100 * done / total)); continue;
                    }
                    // Bytes go to a ".part" file and reach the final name only after size and hash
                    // pass, so State never sees a partial file at the expected size.
                    var part = final + ".part";
                    var r = await DownloadOne(http, f, part, final, b =>
                    {
                        // Progress is the completed files plus bytes of the current one; with a
                        // total of 1000, done 600 and b 200, it reports 80.
                        progress?.Report((int)(100 * (done + b) / total));
                    }, ct).ConfigureAwait(false);
                    if (r != LocalDownloadResult.Ok)
                    {
                        // Also runs on cancellation, so an interrupted file always starts again
                        // from zero on the next call.
                        TryDelete(part);
                        return r;
                    }
                    done += f.Size;
                }
            }
            progress?.Report(100);
            // Final check through State, so the call reports Ok only if every file is present at
            // its exact size.
            return State == LocalModelState.Ready ? LocalDownloadResult.Ok : LocalDownloadResult.BadFile;
        }

        /// <summary>
        /// Streams one file while hashing it, then replaces final with part; each failure maps to a
        /// LocalDownloadResult, and an exception of any other type propagates to the caller.
        /// </summary>
        private static async Task<LocalDownloadResult> DownloadOne(HttpClient http, LocalModelFile f,
            string part, string final, Action<long> onBytes, CancellationToken ct)
        {
            try
            {
                // ResponseHeadersRead returns once headers arrive, so the body is streamed in
                // 81920-byte chunks instead of being held in memory.
                using (var resp = await http.GetAsync(f.Url, HttpCompletionOption.ResponseHeadersRead, ct)
                                            .ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return LocalDownloadResult.NetworkError;
                    // A redirect that leaves HTTPS fails the file.
                    if (resp.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
                        return LocalDownloadResult.NetworkError;
                    using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write,
                                                    FileShare.None, 81920))
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    {
                        var buf = new byte[81920];
                        long got = 0;
                        int n;
                        while ((n = await src.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                        {
                            got += n;
                            // Stops as soon as the body grows past the declared size, so the part
                            // file never holds more than one buffer beyond Size; the caller
                            // deletes it.
                            if (got > f.Size) return LocalDownloadResult.BadFile;
                            // The digest is built incrementally over exactly the bytes being
                            // written, so no second read of the file is needed.
                            sha.TransformBlock(buf, 0, n, null, 0);
                            await dst.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                            onBytes(got);
                        }
                        // TransformFinalBlock must run before sha.Hash can be read; an empty block
                        // just completes the digest.
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        var hex = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                        // A body shorter than Size fails too, even when the stream ended without
                        // error.
                        if (got != f.Size || !string.Equals(hex, f.Sha256, StringComparison.OrdinalIgnoreCase))
                            return LocalDownloadResult.BadFile;
                    }
                }
                // Runs after the using blocks have closed the part stream; a leftover final file,
                // such as one at the wrong size, is removed first because File.Move does not
                // overwrite.
                TryDelete(final);
                File.Move(part, final);
                return LocalDownloadResult.Ok;
            }
            catch (OperationCanceledException) { return LocalDownloadResult.Cancelled; }
            catch (HttpRequestException) { return LocalDownloadResult.NetworkError; }
            catch (IOException) { return LocalDownloadResult.DiskError; }
            catch (UnauthorizedAccessException) { return LocalDownloadResult.DiskError; }
        }

        /// <summary>
        /// Cleanup that must not mask the result being returned, so every failure here is ignored.
        /// </summary>
        private static void TryDelete(string p)
        {
            try { if (File.Exists(p)) File.Delete(p); } catch (Exception) { }
        }

        /// <summary>A process engine pointed at the catalogued command and this install.</summary>
        public ITranscriptionEngine CreateEngine(string helperExe)
        {
            // Returns null instead of throwing when the model is not fully installed or the helper
            // executable is missing.
            if (State != LocalModelState.Ready || string.IsNullOrEmpty(helperExe) || !File.Exists(helperExe))
                return null;
            var cfg = new ProcessEngineConfig
            {
                Name = _cat.Name, ExecutablePath = helperExe,
                ArgumentsTemplate = _cat.Arguments,
                ModelPath = ModelFolder, LanguageTag = _cat.Language
            };
            // A MaxChunkSec of zero or below means no suggested size, so the engine gets null
            // instead.
            cfg.PreferredMaxChunkSec = _cat.MaxChunkSec > 0 ? _cat.MaxChunkSec : (double?)null;
            return new ProcessTranscriptionEngine(cfg);
        }
    }

    public sealed class MeetingSummary
    {
        public SummaryState State { get; set; }
        public string ErrorCode { get; set; }
        public string TopLine { get; set; } = "";
        public List<SummaryLine> Lines { get; set; } = new List<SummaryLine>();
        public List<DroppedLine> Dropped { get; set; } = new List<DroppedLine>();
        public bool AnchorsChecked { get; set; }
        public int TokensIn { get; set; }
        public int TokensOut { get; set; }
        public int TaskFieldsRemoved { get; set; }
        public int AnchorsMoved { get; set; }

        /// <summary>True when a valid summary holds no lines.</summary>
        public bool NoDecisionsIdentified => State == SummaryState.Valid && Lines.Count == 0;

        /// <summary>Key of the plainly-stated message for the Decisions section when it is
        /// empty; null when there is something to show.  The caller owns the wording.</summary>
        public const string NoDecisionsKey = "meetings.summary.no-decisions";
        /// <summary>
        /// A Valid summary with zero lines yields NoDecisionsKey; any other state, or a Valid one
        /// with lines, yields null.
        /// </summary>
        public string EmptySectionKey => NoDecisionsIdentified ? NoDecisionsKey : null;
    }

    public sealed class SummaryLine
    {
        public SummaryKind Kind { get; set; }
        public string Owner { get; set; } = "";     // never inferred
        public string Due { get; set; } = "";       // never inferred
        public string Text { get; set; } = "";
        public List<int> AnchorSeconds { get; set; } = new List<int>();
        public bool AnchorVerified { get; set; }
    }

    public sealed class DroppedLine
    {
        public DropReason Reason { get; set; }
        public string Text { get; set; } = "";
        public List<int> AnchorSeconds { get; set; } = new List<int>();
    }

    /// <summary>The cost of one hosted summary, worked out before the call.</summary>
    public sealed class SummaryCostEstimate
    {
        public int EstimatedTokensIn { get; set; }
        public int EstimatedTokensOut { get; set; }
        /// <summary>0 when the model has no price in the catalogue.</summary>
        public double EstimatedCostIls { get; set; }
        public bool HasPrice { get; set; }
        public bool FitsContext { get; set; } = true;
        public int ProviderMaxContext { get; set; }
    }

    public sealed class SummaryOptions
    {
        public int PromptOverheadTokens { get; set; } = 350;
        public ContentWordRules Words { get; set; } = new ContentWordRules();
    }

    /// <summary>
    /// Settings and helpers for deciding whether a summary line is backed by transcript text, using
    /// content words, one-letter prefixes and shared-word thresholds.
    /// </summary>
    public sealed class ContentWordRules
    {
        /// <summary>At least this many letters.</summary>
        public int MinLength { get; set; } = 3;
        /// <summary>A line is confirmed by this many shared content stems or by a share
        /// of its own content words, whichever is larger, but never more than the line has.</summary>
        public int MinSharedStems { get; set; } = 2;
        public double WindowBeforeSec { get; set; } = 10;
        public double WindowAfterSec { get; set; } = 45;
        /// <summary>Share of a line's content words that the segments must contain.</summary>
        public double MinSharedShare { get; set; } = 0.34;
        /// <summary>
        /// Each instance gets its own set copied from StopwordList, so adding to one rules object
        /// leaves the shared list and other instances unchanged.
        /// </summary>
        public HashSet<string> Stopwords { get; set; } = new HashSet<string>(HebrewLanguageData.StopwordList);

        /// <summary>
        /// For 9 line words: ceil(9 × 0.34) = 4, max(2, 4) = 4, min(9, 4) = 4. For 1 word, max
        /// gives 2 but min caps it at 1; for 0 words the result is 0.
        /// </summary>
        public int Needed(int lineWords) =>
            Math.Min(lineWords, Math.Max(MinSharedStems,
                (int)Math.Ceiling(lineWords * MinSharedShare)));

        /// <summary>Strip at most two leading one-letter prefixes (ה,ב,ל,מ,ש,ו,כ).</summary>
        public string Stem(string key)
        {
            // "והבית" (5 letters) sheds 'ו' to give "הבית", then 'ה' to give "בית"; stripping
            // happens only while the word is longer than MinLength, so a stem never drops below
            // MinLength letters.
            var s = key;
            for (int pass = 0; pass < 2; pass++)
            {
                if (s.Length <= MinLength) break;
                if (Array.IndexOf(HebrewLanguageData.OneLetterPrefixes, s[0]) >= 0)
                    s = s.Substring(1);
                else break;
            }
            return s;
        }

        public HashSet<string> ContentStems(string text)
        {
            var result = new HashSet<string>();
            foreach (var word in TextTokens.Keys(text))
            {
                if (Stopwords.Contains(word)) continue;
                // Catches a stopword hidden behind prefixes, for example "והיא" whose forms
                // include "היא"; a three-letter word such as "ולא" is never stripped, so it is not
                // caught here.
                if (Forms(word).Any(Stopwords.Contains)) continue;
                if (Stem(word).Length < MinLength) continue;
                // Keep the word itself; matching compares both ends, so a glued
                // one-letter prefix even inside the line's own words still matches.
                result.Add(word);
            }
            return result;
        }

        /// <summary>The word followed by every form it takes as up to two leading
        /// one-letter prefixes are shed.</summary>
        public List<string> Forms(string key)
        {
            // "והבית" yields ["והבית", "הבית", "בית"]; the original word always comes first, even
            // when nothing can be shed.
            var result = new List<string> { key };
            var s = key;
            for (int pass = 0; pass < 2; pass++)
            {
                if (s.Length <= MinLength) break;
                if (Array.IndexOf(HebrewLanguageData.OneLetterPrefixes, s[0]) < 0) break;
                s = s.Substring(1);
                result.Add(s);
            }
            return result;
        }

        public bool SameWord(string x, string y)
        {
            // Symmetric, so argument order does not matter; "בבית" and "בית" match because the
            // extra leading 'ב' is a listed prefix.
            if (x == y) return true;
            return HasPrefix(x, y) || HasPrefix(y, x);
        }

        private bool HasPrefix(string longer, string shorter)
        {
            int extra = longer.Length - shorter.Length;
            // The longer word may carry only one or two extra letters, and the shorter one needs
            // at least MinLength letters, so short words never match through prefixes.
            if (extra < 1 || extra > 2 || shorter.Length < MinLength) return false;
            if (!longer.EndsWith(shorter, StringComparison.Ordinal)) return false;
            for (int i = 0; i < extra; i++)
            {
                if (Array.IndexOf(HebrewLanguageData.OneLetterPrefixes, longer[i]) < 0) return false;
            }
            return true;
        }

        public int SharedCount(HashSet<string> line, HashSet<string> segment)
        {
            // Each line word counts once, however many segment words it matches, so the result
            // never exceeds line.Count; every pair is compared, so the cost grows with the product
            // of the two set sizes.
            return line.Count(w => segment.Any(s => SameWord(w, s)));
        }
    }

    public static class TimeFmt
    {
        /// <summary>
        /// Negative input gives "00:00", fractions are floored, and minutes are not wrapped into
        /// hours: 125.9 gives "02:05" and 3725 gives "62:05".
        /// </summary>
        public static string Mmss(double sec)
        {
            int s = (int)Math.Max(0d, Math.Floor(sec));
            return (s / 60).ToString("00", CultureInfo.InvariantCulture) + ":" +
                   (s % 60).ToString("00", CultureInfo.InvariantCulture);
        }
    }
}
