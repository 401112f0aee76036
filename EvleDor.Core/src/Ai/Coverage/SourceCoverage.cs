using System;
using System.Collections.Generic;
using System.Linq;
using EvleDor.Core.Ai.Model;

namespace EvleDor.Core.Ai.Coverage
{
    /// <summary>Per-document coverage row.</summary>
    public sealed class CoverageDocRow
    {
        public string DocHash { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Kind { get; set; } = "";
        /// <summary>Pages carrying extracted text.</summary>
        public int PagesRead { get; set; }
        /// <summary>Pages read this session via vision OCR.</summary>
        public int PagesOcrd { get; set; }
        /// <summary>Pages still waiting for an OCR run (or paused reader).</summary>
        public int PagesNeedsOcr { get; set; }
        /// <summary>Pages with no usable text and no OCR done — surfaced honestly.</summary>
        public int PagesSkipped { get; set; }
        public List<string> SkipReasons { get; set; } = new List<string>();
        public bool Superseded { get; set; }
        /// <summary>No recorded path of this file still exists on disk.</summary>
        public bool PathUnavailable { get; set; }
        /// <summary>Obligation candidates the legal-clause pre-filter picked out of it.</summary>
        public int CandidatesFound { get; set; }
        /// <summary>Requirements banked from it so far.</summary>
        public int RequirementsExtracted { get; set; }
    }

    public sealed class CoverageReport
    {
        public int DocumentsRead { get; set; }
        public int DocumentsTotal { get; set; }
        public int PagesSkippedTotal { get; set; }
        public List<CoverageDocRow> Rows { get; set; } = new List<CoverageDocRow>();
        /// <summary>"Read 6 of 8 documents · 23 pages skipped" — one line, always on screen.</summary>
        public string BannerHe { get; set; } = "";
        public string NoRequirementPhraseHe { get; set; } = "";
    }

    /// <summary>
    /// Makes what the engine did NOT read visible — the system's sharpest general
    /// failure mode is confidently-extracted-slightly-wrong; the second-worst is a
    /// requirement nobody noticed was never found.
    /// </summary>
    public static class SourceCoverage
    {
        public static CoverageReport Build(AiRegistry registry)
        {
            var report = new CoverageReport();
            // With no registry, the report still gets its banner and phrase, showing 0 of 0.
            if (registry?.Documents == null) { Finish(report); return report; }

            var pagesByDoc = (registry.Pages ?? new List<AiPageRecord>())
                .GroupBy(p => p.DocHash)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var doc in registry.Documents)
            {
                var row = new CoverageDocRow
                {
                    DocHash = doc.ContentHash,
                    DisplayName = FirstName(doc),
                    Kind = doc.Kind ?? "",
                    Superseded = doc.Superseded,
                    PathUnavailable = AllPathsMissing(doc),
                };
                // A document with no page records keeps all page counts at zero, so it is counted
                // in the total but not as read.
                if (pagesByDoc.TryGetValue(doc.ContentHash, out var pages))
                {
                    // Skip reasons are reported ONCE per document: a scanned book
                    // repeats the same reason on every page, and the signal is which
                    // USABLE categories exist, not the count of broken pages.
                    var reasons = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var p in pages)
                    {
                        switch (p.State)
                        {
                            case AiPageState.ExtractedText: row.PagesRead++; break;
                            case AiPageState.Ocrd: row.PagesOcrd++; break;
                            case AiPageState.NeedsOcr:
                            // Low-confidence OCR pages are counted as still needing OCR, not as
                            // read.
                            case AiPageState.OcrdLow: row.PagesNeedsOcr++; break;
                            default: row.PagesSkipped++; break;
                        }
                        if (!string.IsNullOrEmpty(p.Reason)) reasons.Add(p.Reason);
                    }
                    row.SkipReasons = reasons.ToList();
                }
                report.Rows.Add(row);

                report.PagesSkippedTotal += row.PagesSkipped;
                // Superseded documents still get a row and add skipped pages, but they are left
                // out of both document counts.
                if (!doc.Superseded) report.DocumentsTotal++;
                // A document counts as read once a single page has text or OCR output.
                if (!doc.Superseded && (row.PagesRead + row.PagesOcrd) > 0)
                    report.DocumentsRead++;
            }

            Finish(report);
            return report;
        }

        static void Finish(CoverageReport report)
        {
            report.BannerHe =
                string.Format("נקראו {0} מתוך {1} מסמכים · {2} עמודים דולגו",
                              report.DocumentsRead, report.DocumentsTotal,
                              report.PagesSkippedTotal);
            report.NoRequirementPhraseHe =
                NoRequirementPhrase(report.DocumentsRead, report.DocumentsTotal);
        }

        /// <summary>
        /// The merge-gate phrase. Never "the documents have no requirement" — that
        /// statement is ungrounded unless every page was read.
        /// </summary>
        public static string NoRequirementPhrase(int documentsRead, int documentsTotal)
        {
            // When nothing has been read, the phrase asks the operator to scan. It never claims
            // the documents lack a requirement.
            if (documentsTotal <= 0 || documentsRead <= 0)
                return "לא נקראו מסמכים עדיין — הוסף תיקיית מסמכים והפעל \"סרוק מסמכים\".";
            return string.Format("לא נמצאה דרישה ב-{0} מתוך {1} מסמכים שנקראו.",
                                 documentsRead, documentsTotal);
        }

        static string FirstName(AiDocEntry doc)
        {
            if (doc.Paths != null && doc.Paths.Count > 0)
            {
                try { return System.IO.Path.GetFileName(doc.Paths[0]); }
                catch { return doc.Paths[0]; }
            }
            // With no path, the name falls back to the first 8 characters of the content hash.
            return doc.ContentHash.Length > 8 ? doc.ContentHash.Substring(0, 8) : doc.ContentHash;
        }

        static bool AllPathsMissing(AiDocEntry doc)
        {
            // A document with no recorded path counts as unavailable.
            if (doc.Paths == null || doc.Paths.Count == 0) return true;
            foreach (var p in doc.Paths)
            {
                // A path that throws on the existence check is treated as missing.
                try { if (System.IO.File.Exists(p)) return false; } catch { }
            }
            return true;
        }
    }
}
