using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EvleDor.Core.Ai.Index
{
    /// <summary>
    /// When a document was *written*, as distinct from when it is being read.
    ///
    /// A date the text labels is used first, because the text is what the
    /// author wrote; then the file's own metadata, then any date in the
    /// text, then a date in the file name.
    /// </summary>
    internal static class DocumentDates
    {
        internal const string Unknown = "date unknown";

        /// <summary>The dates a document labels about itself.</summary>
        private static readonly Regex Labelled = new Regex(
            @"(?:תאריך|עדכון|date|rev\.?\s*date)\s*[:\-]?\s*(\d{1,2})[./](\d{1,2})[./](\d{2}|\d{4})(?!\d)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// Metadata entries are usually written in this shape.
        private static readonly Regex PdfDate =
            new Regex(@"/CreationDate\s*\(\s*D:(\d{4})(\d{2})(\d{2})", RegexOptions.Compiled);
        private static readonly Regex OoxmlDate =
            new Regex(@"<dcterms:created[^>]*>(\d{4})-(\d{2})-(\d{2})", RegexOptions.Compiled);

        /// File names in this corpus are usually written day.month.year,
        /// sometimes year-month-day.
        private static readonly Regex NameDmy = new Regex(
            @"(?<!\d)(\d{1,2})[.\-_](\d{1,2})[.\-_](\d{4}|\d{2})(?!\d)", RegexOptions.Compiled);
        private static readonly Regex NameYmd =
            new Regex(@"(?<!\d)(\d{4})[.\-_](\d{2})[.\-_](\d{2})(?!\d)", RegexOptions.Compiled);

        private static readonly string[] Months = NavigationVocabulary.Months;

        internal static DateTime? FromLabel(string text)
        {
            foreach (Match m in Labelled.Matches(text ?? ""))
            {
                int y = Int(m, 3);
                // Two-digit years become 20xx, so 11/07/08 is 11 July 2008.
                if (y < 100) y += 2000;
                var d = Make(y, Int(m, 2), Int(m, 1));
                // An issue date is never in the future, so a future-dated
                // label is skipped.
                if (d.HasValue && d.Value <= DateTime.UtcNow.Date) return d;
            }
            return null;
        }

        private static DateTime? Make(int y, int mo, int d)
        {
            // Years outside 1990 to 2100 are rejected here; the DateTime constructor then rejects
            // days beyond the month, such as 31 April.
            if (y < 1990 || y > 2100 || mo < 1 || mo > 12 || d < 1 || d > 31) return null;
            try { return new DateTime(y, mo, d); }
            catch (ArgumentOutOfRangeException) { return null; }
        }

        /// <summary>
        /// The date a document carries in its *name*.  A named month followed
        /// by a year means the first of that month; otherwise a numeric date
        /// in the name is used.
        /// </summary>
        internal static DateTime? FromName(string fileName)
        {
            string stem = Path.GetFileNameWithoutExtension(fileName ?? "") ?? "";
            // Month i of the vocabulary is month i + 1; the names are put into the pattern
            // unescaped, so they are used as regex text.
            for (int i = 0; i < Months.Length; i++)
            {
                var m = Regex.Match(stem,
                    @"(?<![\p{L}])" + Months[i] + @"\s*(\d{4}|\d{2})(?!\d)");
                if (!m.Success) continue;
                int y = Int(m, 1);
                if (y < 100) y += 2000;
                var d = Make(y, i + 1, 1);
                if (d != null) return d;
            }
            // Year-month-day is tried before day-month-year so 2011-05-06 is not read as day 20,
            // month 11.
            var ymd = NameYmd.Match(stem);
            if (ymd.Success)
            {
                var d = Make(Int(ymd, 1), Int(ymd, 2), Int(ymd, 3));
                if (d != null) return d;
            }
            // Every day-month-year candidate is tried in order until one makes a real date, so an
            // earlier number run such as 45.12.2020 does not block a later valid one.
            foreach (Match m in NameDmy.Matches(stem))
            {
                int y = Int(m, 3);
                if (y < 100) y += 2000;
                var d = Make(y, Int(m, 2), Int(m, 1));
                if (d != null) return d;
            }
            return null;
        }

        private static int Int(Match m, int g)
        {
            return DateRefs.Int(m.Groups[g].Value);
        }

        /// <summary>
        /// Full-document writers keep their date somewhere a reader never
        /// looks: PDF's `/CreationDate`, OOXML's `docProps/core.xml`.
        /// </summary>
        internal static DateTime? FromMetadata(string path)
        {
            try
            {
                string ext = (Path.GetExtension(path ?? "") ?? "").ToLowerInvariant();
                if (ext == ".pdf")
                {
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete))
                    {
                        long n = fs.Length;
                        // Only the first 16 KB are searched, and the last 64 KB when not found
                        // there, since the info dictionary usually sits near either end.
                        var head = new byte[Math.Min(n, 16384L)];
                        int r = fs.Read(head, 0, head.Length);
                        var found = Pdf(Encoding.ASCII.GetString(head, 0, r));
                        // A file no larger than the head was read entirely, so there is no tail to
                        // search.
                        if (found != null || n <= head.Length) return found;
                        // The tail may overlap the head when the file is under 80 KB; that only
                        // repeats a search.
                        long take = Math.Min(n - head.Length, 65536L);
                        fs.Seek(n - take, SeekOrigin.Begin);
                        var tail = new byte[take];
                        r = fs.Read(tail, 0, tail.Length);
                        return Pdf(Encoding.ASCII.GetString(tail, 0, r));
                    }
                }
                if (ext == ".docx" || ext == ".xlsx" || ext == ".pptx")
                {
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete))
                    using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
                    {
                        var entry = zip.GetEntry("docProps/core.xml");
                        if (entry == null) return null;
                        using (var reader = new StreamReader(entry.Open(), Encoding.UTF8))
                        {
                            var m = OoxmlDate.Match(reader.ReadToEnd());
                            return m.Success ? Make(Int(m, 1), Int(m, 2), Int(m, 3)) : null;
                        }
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        private static DateTime? Pdf(string s)
        {
            var m = PdfDate.Match(s);
            return m.Success ? Make(Int(m, 1), Int(m, 2), Int(m, 3)) : null;
        }

        /// <summary>
        /// Order: labelled date, file metadata, latest date in the text, then the file name; the
        /// first non-null wins.
        /// </summary>
        internal static DateTime? Of(string path, string firstText)
        {
            var text = FromLabel(firstText);
            if (text != null) return text;
            var meta = FromMetadata(path);
            if (meta != null) return meta;
            // A date written in the body means a document whose heading
            // says `1/01/2011` is indexed as 2011 rather than as whenever
            // somebody last copied it.
            var latest = DocumentVersions.LatestDate(firstText ?? "");
            // The name is used only when the text holds no usable past date at all.
            return latest ?? FromName(path);
        }

        internal static string Show(DateTime? d)
        {
            return !d.HasValue ? Unknown : d.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
