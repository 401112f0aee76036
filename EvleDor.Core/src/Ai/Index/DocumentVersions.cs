using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Memory;

namespace EvleDor.Core.Ai.Index
{
    /// <summary>
    /// Which of several copies is the document, and which are what it was.
    ///
    /// Copies are grouped by a key built from the file name, and within a
    /// group the current copy is chosen by the revision the text states,
    /// then the revision in the name, then the printed date, and last the
    /// file's write time.
    /// </summary>
    public static class DocumentVersions
    {
        /// <summary>
        /// A revision marker: a revision word followed by its number.
        /// </summary>
        private static readonly Regex RevWord = new Regex(
            @"(?:מהדורה|מהד['׳’]?|גרסה|revision|rev\.?|version|(?<!\p{L})(?:ver\.?|v))\s*[:\-]?\s*(\d{1,3})\b",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private static readonly Regex DateRx = new Regex(
            @"\b(\d{1,2})[./](\d{1,2})[./](\d{2}|\d{4})\b", RegexOptions.Compiled);

        /// <summary>
        /// The highest revision number a text says it is, or null when it
        /// names none.
        /// </summary>
        internal static int? HighestRevision(string text)
        {
            int? best = null;
            foreach (Match m in RevWord.Matches(text ?? ""))
            {
                int n;
                // Only 1 to 199 counts, so a zero or a larger number after a word such as v is not
                // taken as a revision.
                if (int.TryParse(m.Groups[1].Value, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out n) && n > 0 && n < 200)
                    best = best == null ? n : Math.Max(best.Value, n);
            }
            return best;
        }

        internal static DateTime? LatestDate(string text)
        {
            DateTime? best = null;
            foreach (Match m in DateRx.Matches(text ?? ""))
            {
                int d = DateRefs.Int(m.Groups[1].Value);
                int mo = DateRefs.Int(m.Groups[2].Value);
                int y = DateRefs.Int(m.Groups[3].Value);
                if (y < 100) y += 2000;
                // The same range as DocumentDates: two-digit years are 20xx, years outside 1990 to
                // 2100 are skipped.
                if (y < 1990 || y > 2100 || mo < 1 || mo > 12 || d < 1 || d > 31) continue;
                try
                {
                    var dt = new DateTime(y, mo, d);
                    // A date written in the *future* is a drawing number, not
                    // a date, and is not used for recency.
                    if (dt > DateTime.UtcNow.Date) continue;
                    // The newest past date wins, e.g. 1/3/2010 and 5/6/2012 give 5 June 2012.
                    if (best == null || dt > best) best = dt;
                }
                catch (ArgumentOutOfRangeException) { }
            }
            return best;
        }

        /// <summary>
        /// The name two copies of one document share: the stem with revision
        /// markers, copy markers and dates removed, folded to lower-case
        /// letters and digits, followed by the extension.
        /// </summary>
        internal static string GroupKey(string path)
        {
            string stem = Path.GetFileNameWithoutExtension(path ?? "") ?? "";
            string voucher = "";

            // Where the stem is a meeting record, its date is its identity
            // and stays in the key; two meetings on different days are two
            // documents.
            if (NavigationVocabulary.MeetingRecordWords.Any(w =>
                stem.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                // Only the first date in a meeting-record stem is kept, and it is added back after
                // StemNoise removes dates.
                var dated = Regex.Match(stem, @"\d{1,2}[.\-_]\d{1,2}[.\-_]\d{2,4}|\d{4}[-_]\d{2}[-_]\d{2}");
                if (dated.Success) voucher = dated.Value;
            }

            // The kept date is appended after cleaning, then punctuation is folded to spaces, so
            // 3.4.21 becomes "3 4 21" in the key.
            stem = StemNoise.Replace(stem, " ") + (voucher.Length > 0 ? " " + voucher : "");

            var sb = new StringBuilder();
            foreach (char ch in stem)
                sb.Append(char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : ' ');

            // The plural and singular of "list" name the same register.
            return string.Join(" ", sb.ToString().Replace("רשימות", "רשימת")
                    .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                + "|" + (Path.GetExtension(path ?? "") ?? "").ToLowerInvariant();
        }

        // =========================================================
        // Within a document cluster
        // =========================================================

        private static readonly Regex StemNoise = new Regex(
            @"(?:מהדורה|מהד['׳’]?|גרסה|revision|rev\.?|version|ver\.?|v)\s*[:\-_]?\s*\d{1,3}" +
            @"|\(\d+\)" +
            // `yyyy-mm-dd` and `dd.mm.yy` are both removed: the same
            // register, keyed differently.
            @"|[-_ ]copy\b|\d{1,2}[.\-_]\d{1,2}[.\-_]\d{2,4}|\d{4}[-_]\d{2}[-_]\d{2}",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>A file we could not see still belongs to a group.</summary>
        internal sealed class Candidate
        {
            public string Path = "", FirstText = "";
            public DateTime LastWriteUtc;
            public DateTime? DocDate;
        }

        internal sealed class Ranked
        {
            public Candidate Doc;
            public int? Revision, NameRevision;
            public DateTime? PrintedDate;
            public DateTime? Date { get { return PrintedDate; } }
            public bool Current;
            public string Basis = "";
        }

        internal static List<List<Ranked>> Resolve(IEnumerable<Candidate> docs)
        {
            var groups = new List<List<Ranked>>();
            foreach (var g in docs.GroupBy(d => GroupKey(d.Path)))
            {
                // PrintedDate prefers the date Of gave, which may come from metadata or the name,
                // over the latest date in the text.
                var rows = g.Select(d => new Ranked
                {
                    Doc = d,
                    Revision = HighestRevision(d.FirstText),
                    // A revision written in the file's own name counts as
                    // much as one written in its text.
                    NameRevision = HighestRevision(Path.GetFileNameWithoutExtension(d.Path ?? "") ?? ""),
                    PrintedDate = d.DocDate ?? LatestDate(d.FirstText),
                }).ToList();

                // Each group comes from GroupBy, so it has at least one row and rows[0] exists.
                var best = rows[0];
                for (int i = 1; i < rows.Count; i++)
                {
                    string why;
                    // Only a strictly greater row replaces best, so on a full tie the earliest row
                    // in input order stays current.
                    if (Compare(rows[i], best, out why) > 0) best = rows[i];
                }
                // The rule that decided *between* the winner and the first
                // other version is what is reported.
                string decisive = "file-date";
                foreach (var r in rows)
                    if (r != best) { string why; Compare(best, r, out why); decisive = why; break; }

                foreach (var r in rows) r.Basis = decisive;

                // A copy whose printed date and revisions equal the winner's
                // is not a superseded copy but the same edition.
                best.Current = true;
                // Copies with no printed date never share current status, even if revisions match.
                foreach (var r in rows)
                    if (r != best && r.PrintedDate != null && r.PrintedDate == best.PrintedDate
                        && r.Revision == best.Revision && r.NameRevision == best.NameRevision)
                        r.Current = true;

                // Current first, then the revision within each, so a
                // listing reads "current, r02, r01" rather than in the
                // order the search happened to return the files.
                groups.Add(rows.OrderByDescending(r => r.Current)
                    .ThenByDescending(r => r.Revision ?? r.NameRevision ?? 0).ToList());
            }
            return groups;
        }

        /// <summary>
        /// Decides which of two versions of one document is the later, and
        /// says which rule did it.
        ///
        /// Revision comes first and the printed date second.  A superseded
        /// copy often has the *newer* timestamp, because somebody copied it
        /// later, so the file date is only the final tiebreak: two files that
        /// say the same thing about the same date really are two copies, and
        /// then the more recent copy is the one to hand out.
        /// </summary>
        private static int Compare(Ranked a, Ranked b, out string why)
        {
            // A rule applies only when both sides have the value and they differ; otherwise the
            // next rule is tried.
            if (a.Revision != null && b.Revision != null && a.Revision != b.Revision)
                { why = "content-revision"; return a.Revision.Value.CompareTo(b.Revision.Value); }
            // The revision the file *announces about itself* in its name.
            if (a.NameRevision != null && b.NameRevision != null && a.NameRevision != b.NameRevision)
                { why = "name-revision"; return a.NameRevision.Value.CompareTo(b.NameRevision.Value); }
            // A later *date* beats a copier's timestamp whether or not the
            // revision was written.
            if (a.PrintedDate != null && b.PrintedDate != null && a.PrintedDate != b.PrintedDate)
                { why = "content-date"; return a.PrintedDate.Value.CompareTo(b.PrintedDate.Value); }
            // Where a date is missing, a file with *any* version marker beats
            // one without.
            bool aRev = a.Revision != null || a.NameRevision != null;
            bool bRev = b.Revision != null || b.NameRevision != null;
            // This fires only when a date is missing on either side, since two dates that differ
            // were settled above and equal dates fall to the file time.
            if (aRev != bRev && (a.PrintedDate == null || b.PrintedDate == null))
                { why = "content-revision"; return aRev ? 1 : -1; }
            // An unreadable write time is MinValue, so that copy loses the tiebreak.
            why = "file-date";
            return a.Doc.LastWriteUtc.CompareTo(b.Doc.LastWriteUtc);
        }

        /// <summary>
        /// A versions section for the evidence a caller is about to see, or
        /// the empty string when none of it is a version of anything.
        /// `firstText` defaults to what is on disk; a failed text read falls
        /// through to the file date rather than aborting the whole report.
        /// </summary>
        public static string Report(IEnumerable<SearchHit> hits, Func<string, string> firstText = null)
        {
            var docs = new List<Candidate>();
            // Paths are deduplicated ignoring case, so one file returned by several hits is ranked
            // once.
            foreach (var path in hits.Select(h => h.Path).Where(p => !string.IsNullOrEmpty(p))
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string text = "";
                // A failing reader leaves the text empty; the file still gets a date from metadata
                // or name and a write time.
                try { text = firstText != null ? firstText(path) : First(path); }
                catch (Exception) { }

                var ts = DateTime.MinValue;
                try { ts = File.GetLastWriteTimeUtc(path); }
                catch (Exception) { }

                docs.Add(new Candidate
                {
                    Path = path,
                    FirstText = text,
                    LastWriteUtc = ts,
                    DocDate = DocumentDates.Of(path, text),
                });
            }

            var sb = new StringBuilder();
            // Groups of one are left out, so a search with no shared documents yields the empty
            // string.
            foreach (var group in Resolve(docs).Where(g => g.Count > 1))
            {
                // Basis is set the same on every row, so the first row's value stands for the
                // group.
                sb.AppendLine("Versions of one document (current chosen by "
                    + group[0].Basis + "):");
                foreach (var d in group)
                    sb.AppendLine((d.Current ? "  CURRENT  " : "  superseded ") + Path.GetFileName(d.Doc.Path)
                        + (d.Revision != null ? " | revision " + d.Revision : "")
                        + " | date " + DocumentDates.Show(d.PrintedDate));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The first page of a file's indexed text, capped at 2,500
        /// characters: a version marker, date and label on the heading sit on
        /// that page.
        /// </summary>
        private static string First(string path)
        {
            var read = IndexTextReader.Read(path);
            if (!read.Ok) return "";
            string text = read.Text;

            // Page zero is everything up to the form feed.
            int ff = text.IndexOf('\u000C');
            // A form feed at position 0 is ignored, so the text is then cut only by length.
            if (ff > 0) text = text.Substring(0, ff);
            if (text.Length <= 2500) return text;

            return text.Substring(0, 2500);
        }
    }
}
