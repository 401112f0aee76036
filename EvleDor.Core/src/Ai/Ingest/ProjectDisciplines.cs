using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Ingest
{
    // Which consultant each project folder belongs to, so the drawing tag and the search
    // scope are determined from the folder name rather than asked for. Folder names are
    // in English or Hebrew. The matcher works on word boundaries, not plain substrings.
    //
    // Architecture and interior are included by default; the archive is not.
    public static class ProjectDisciplines
    {
        // Upper bound on the document count reported for one folder.
        public const int CountCap = 999;
        // Upper bound on the number of project subfolders examined.
        private const int MaxFolders = 200;

        /// <summary>
        /// Kept equal to the list in ProjectScope, or counts shown in the checkboxes and the
        /// searched documents disagree.
        /// </summary>
        private static readonly HashSet<string> Supported = new HashSet<string>(new[] { ".pdf", ".docx", ".xlsx", ".pptx" }, System.StringComparer.OrdinalIgnoreCase);

        private static ConsultantField D(string id, string he, bool include, params string[] words)
        {
            // Words are normalised once here, so they compare directly with normalised folder
            // tokens.
            return new ConsultantField { Id = id, NameHe = he, IncludeByDefault = include, Words = words.Select(Normalize).ToArray() };
        }

        /// <summary>
        /// Order matters: Classify returns the first field with a matching word, so archive comes
        /// first and "old interior" is filed as archive, not interior.
        /// </summary>
        public static readonly IReadOnlyList<ConsultantField> All = new List<ConsultantField>
        {
            D("archive",      "ארכיון וגיבוי",   false, "ארכיון","ישן","ישנים","גיבוי","גיבויים","מבוטל","archive","old","backup","obsolete","superseded"),
            D("interior",     "עיצוב פנים",      true,  "עיצוב פנים","אדריכלות פנים","interior"),
            D("architecture", "אדריכלות",        true,  "אדריכלות","אדריכל","אדריכלי","אדריכלית","ארכיטקטורה","architecture","architect","arch"),
            D("structure",    "קונסטרוקציה",     true,  "קונסטרוקציה","קונסטרוקטור","שלד","structure","structural","struct"),
            D("electrical",   "חשמל",            true,  "חשמל","electrical","electric","elec"),
            D("plumbing",     "אינסטלציה",       true,  "אינסטלציה","אינסטלטור","תברואה","plumbing","plumb","sanitary"),
            D("hvac",         "מיזוג אוויר",      true,  "מיזוג","מיזוג אוויר","אוורור","hvac","mechanical","ventilation"),
            D("mep",          "מערכות",          true,  "מערכות","mep"),
            D("fire",         "בטיחות ואש",      true,  "בטיחות","כיבוי","כיבוי אש","אש","ספרינקלרים","fire","safety","sprinkler"),
            D("accessibility","נגישות",          true,  "נגישות","accessibility","accessib"),
            D("traffic",      "תנועה וחניה",     true,  "תנועה","תחבורה","חניה","חנייה","traffic","transport","parking"),
            D("landscape",    "נוף ופיתוח",      true,  "נוף","פיתוח","גינון","landscape"),
            D("drainage",     "ניקוז והידרולוגיה", true, "ניקוז","הידרולוגיה","drainage","hydrolog"),
            D("acoustics",    "אקוסטיקה",        true,  "אקוסטיקה","אקוסטי","רעש","acoustic","noise"),
            D("energy",       "תרמי ובנייה ירוקה", true, "תרמי","תרמית","אנרגיה","בנייה ירוקה","בניה ירוקה","thermal","energy","green"),
            D("geotech",      "קרקע וביסוס",     true,  "קרקע","ביסוס","גאוטכני","גאוטכניקה","geotech","soil"),
            D("waterproofing","איטום",           true,  "איטום","waterproof","sealing"),
            D("facade",       "אלומיניום וחזיתות", true, "אלומיניום","חלונות","חזיתות","חזית","aluminum","aluminium","glazing","facade","curtain"),
            D("elevators",    "מעליות",          true,  "מעליות","מעלית","elevator","lift"),
            D("lighting",     "תאורה",           true,  "תאורה","lighting"),
            D("shelter",      "מיגון",           true,  "מיגון","ממד","ממ\"ד","מקלט","פיקוד העורף","פקער","shelter"),
            D("permit",       "רישוי והיתר",     true,  "רישוי","היתר","היתרים","הגשה","ועדה","permit","licens"),
            D("survey",       "מדידה",           true,  "מדידה","מדידות","מודד","survey"),
            D("review",       "מכון בקרה",       true,  "בקרה","מכון בקרה","בקרת תכנון","inspection"),
            D("kitchen",      "מטבחים",          true,  "מטבחים","מטבח","kitchen"),
            D("quantities",   "כמויות ואומדן",   true,  "כמויות","כמאי","אומדן","quantities","boq"),
            D("tender",       "מכרזים וחוזים",   true,  "מכרז","מכרזים","חוזה","חוזים","tender","contract"),
        };

        /// <summary>
        /// Fallback for names no field matches, including empty ones; not in All, so it is never
        /// matched by a word.
        /// </summary>
        public static readonly ConsultantField Other = new ConsultantField { Id = "other", NameHe = "אחר", IncludeByDefault = false };

        public static ConsultantField Classify(string folderName)
        {
            string s = Normalize(folderName);
            // An empty or all-punctuation name would otherwise split into one empty token.
            if (s.Length == 0) return Other;
            string[] tokens = s.Split(' ');
            // Padding with spaces lets a phrase match at the start or end of the name, e.g. "עיצוב
            // פנים" in " עיצוב פנים קומה ".
            string padded = " " + s + " ";
            foreach (ConsultantField c in All)
                foreach (string w in c.Words)
                    if (Matches(w, tokens, padded)) return c;
            return Other;
        }

        // A multi-word phrase must appear as a bounded run of tokens. A Latin word matches
        // the start of a token. A Hebrew word matches a whole token, or a token that is the
        // word behind a single prefix letter. Plain substring matching is never used.
        private const string HebrewPrefixes = "הובלמש";

        private static bool Matches(string word, string[] tokens, string padded)
        {
            if (word.Length == 0) return false;
            // A phrase is compared against the whole padded name, bounded by spaces, so "כיבוי אש"
            // never matches inside "כיבוי אשר".
            if (word.IndexOf(' ') >= 0) return padded.Contains(" " + word + " ");
            // Anything below the Hebrew block counts as Latin; the test uses only the first
            // character.
            bool ascii = word[0] < 0x0590;
            foreach (string t in tokens)
            {
                // Prefix match lets short stems like "arch", "licens" or "hydrolog" cover
                // "architectural", "licensing", "hydrology"; it also means "old" matches "older".
                if (ascii) { if (t.StartsWith(word, System.StringComparison.Ordinal)) return true; continue; }
                if (t == word) return true;
                // The token must be at least three letters, so a two-letter token is never read as
                // prefix plus word, e.g. "בש" is not "ב" + "ש". A single prefix letter only:
                // "ובאדריכלות" does not match.
                if (t.Length > word.Length && t.Length >= 3
                    && HebrewPrefixes.IndexOf(t[0]) >= 0 && t.Substring(1) == word) return true;
            }
            return false;
        }

        // Everything that is not a letter becomes a boundary — underscores, dots, digits,
        // dashes. Quote marks and the Hebrew geresh/gershayim are dropped, so an
        // abbreviation like ממ"ד stays one word.
        internal static string Normalize(string s)
        {
            var sb = new StringBuilder();
            string lower = (s ?? "").ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char ch = lower[i];
                // U+05F4 is gershayim and U+05F3 is geresh.
                if (ch == '"' || ch == '\'' || ch == '\u05F4' || ch == '\u05F3') continue;
                // Digits and symbols turn into spaces, so "03_Electrical-v2" normalises to
                // "electrical v".
                sb.Append(char.IsLetter(ch) ? ch : ' ');
            }
            // Collapses runs of spaces and trims the ends, so tokens are never empty.
            return string.Join(" ", sb.ToString().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>Immediate subfolders of a project, classified, with their document
        /// counts — the list the configure step draws its checkboxes from. No files are
        /// read, only directory entries; the count is capped so a huge folder stays cheap.</summary>
        public static List<FolderCandidate> Suggest(string projectFolder)
        {
            var all = new List<FolderCandidate>();
            try
            {
                // Enumerated lazily, so only the first MaxFolders entries are visited.
                foreach (string dir in System.IO.Directory.EnumerateDirectories(projectFolder).Take(MaxFolders))
                {
                    var candidate = CandidateFromDirectory(dir);
                    if (candidate != null) all.Add(candidate);
                }
            }
            catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException || ex is SecurityException)
            {
                VsLog.Write("disciplines.suggest unreadable: " + ex.GetType().Name);
            }
            // The checkbox list is sorted by folder name in the user's culture, not by discipline.
            return all.OrderBy(c => c.Name, System.StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        private static FolderCandidate CandidateFromDirectory(string dir)
        {
            var d = new DirectoryInfo(dir);
            // Hidden and system folders are left out of the list.
            if ((d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) return null;
            // Dot-folders, including the app's own .vitruvius data folder, are never offered.
            if (d.Name.StartsWith(".", System.StringComparison.Ordinal) || string.Equals(d.Name, ".vitruvius", System.StringComparison.OrdinalIgnoreCase)) return null;
            ConsultantField field = Classify(d.Name);
            return new FolderCandidate
            {
                Path = d.FullName,
                Name = d.Name,
                DisciplineId = field.Id,
                DisciplineHe = field.NameHe,
                Include = field.IncludeByDefault,
                Documents = CountDocuments(d.FullName),
            };
        }

        private static int CountDocuments(string folder)
        {
            try
            {
                // Take stops the walk once 999 supported files are found, so a deep tree is not
                // scanned fully.
                return ProjectScope.FilesUnder(folder)
                    .Where(p => Supported.Contains(System.IO.Path.GetExtension(p))).Take(CountCap).Count();
            }
            catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException || ex is SecurityException) { return 0; }
        }
        public static bool IsUnder(string root, string path)
        {
            try
            {
                // Trailing separators are removed so "C:\p\" and "C:\p" compare equal.
                string r = System.IO.Path.GetFullPath(root).TrimEnd('\\', '/');
                string p = System.IO.Path.GetFullPath(path).TrimEnd('\\', '/');
                // Adding the separator stops "C:\proj2" passing as under "C:\proj". Comparison
                // ignores case, as Windows paths do.
                return string.Equals(p, r, System.StringComparison.OrdinalIgnoreCase)
                    || p.StartsWith(r + System.IO.Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase);
            }
            catch (System.Exception ex) when (ex is System.ArgumentException || ex is System.NotSupportedException || ex is System.IO.PathTooLongException) { return false; }
        }
    }
}
