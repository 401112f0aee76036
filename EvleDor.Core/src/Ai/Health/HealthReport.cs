/*
 * Turns a list of AI health probe outcomes into a report of user-facing findings. Classify copies
 * the probes and, in dev mode or when nothing failed, returns a single all-green finding.
 * Otherwise it asks FindingFor for one finding per failing class. FindingFor holds the Hebrew
 * title, detail line and suggested host action for each class, and Fallback lets a probe's own
 * detail text replace the canned line. Actions are only named by a kind string, and carrying them
 * out is left to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvleDor.Core.Ai.Health
{
    /// <summary>Pure health-report types + the failure classifier.</summary>
    public sealed class AiHealthReport
    {
        public bool AllOk { get; set; }
        public bool DevMode { get; set; }
        public string ProviderLabel { get; set; } = "";
        public string PrivacyNoteHe { get; set; } = "";
        public bool TrainsOnData { get; set; }
        public List<HealthProbe> Probes { get; set; } = new List<HealthProbe>();
        public List<HealthFinding> Findings { get; set; } = new List<HealthFinding>();
    }

    public static class HealthClassifier
    {
        /// <summary>Classify a report from its probe outcomes — exactly one
        /// finding per failing class (from the first failing probe of that
        /// class), ordered by class so the card stack is deterministic.
        /// Empty/all-ok → the OK finding.</summary>
        public static AiHealthReport Classify(
            string providerLabel, bool devMode, IReadOnlyList<HealthProbe> probes,
            bool trainsOnData = false, string privacyNoteHe = "")
        {
            // A null label, note or probe list becomes an empty value. The probes are copied into
            // a new list by ToList, so later changes to the caller's list do not reach the report.
            var report = new AiHealthReport
            {
                ProviderLabel = providerLabel ?? "", DevMode = devMode,
                TrainsOnData = trainsOnData, PrivacyNoteHe = privacyNoteHe ?? "",
                Probes = (probes ?? new List<HealthProbe>()).ToList()
            };
            // Dev mode takes priority over probe results: even when probes fail, the report is
            // AllOk with only the dev-mode finding. The probes are kept in the report but never
            // classified.
            if (devMode)
            {
                report.AllOk = true;
                report.Findings.Add(new HealthFinding
                {
                    Class = HealthFailureClass.DevMode,
                    TitleHe = "מצב פיתוח",
                    DetailHe = "כל הבדיקות ירוקות — ספק מדומה מקומי, ללא מפתח וללא חיוב."
                });
                return report;
            }
            var failing = report.Probes.Where(p => !p.Ok).ToList();
            // Covers both an empty probe list and a list where every probe passed; either way
            // AllOk is true and there is one OK finding.
            if (failing.Count == 0)
            {
                report.AllOk = true;
                report.Findings.Add(new HealthFinding
                {
                    Class = HealthFailureClass.Ok,
                    TitleHe = "הכול תקין",
                    DetailHe = "כל הבדיקות עברו בהצלחה."
                });
                return report;
            }
            // GroupBy keeps probes in input order within each group, so First picks the earliest
            // failing probe of each class, and that probe's DetailHe is the one shown. For
            // example, failing probes Network(a), Quota(b), Network(c) give two findings, Network
            // with detail a and Quota with detail b. They are sorted by the numeric value of the
            // class, not by input order. AllOk stays false on this path.
            foreach (var p in failing.GroupBy(f => f.FailureClass)
                                     .Select(g => g.First())
                                     .OrderBy(f => (int)f.FailureClass))
            {
                report.Findings.Add(FindingFor(p.FailureClass, p.DetailHe));
            }
            return report;
        }

        /// <summary>Single finding for a failure class (copy + hebrew action).
        /// detailHe, when given, overrides the canned detail line.</summary>
        public static HealthFinding FindingFor(HealthFailureClass cls, string detailHe = "")
        {
            // Every case builds a fresh finding with a title, a detail line and, except for
            // DevMode and the default, an action whose Kind string the host dispatches on.
            switch (cls)
            {
                case HealthFailureClass.Quota:
                    return new HealthFinding
                    {
                        Class = cls,
                        TitleHe = "מכסה או הגבלת קצב (429)",
                        DetailHe = Fallback(detailHe, "השירות עמוס או שהמכסה נוצלה. נסה שוב בעוד מספר דקות."),
                        Action = new HealthAction { Kind = "retry", LabelHe = "נסה שוב" }
                    };
                case HealthFailureClass.Network:
                    return new HealthFinding
                    {
                        Class = cls,
                        TitleHe = "בעיית רשת / השרת לא נגיש",
                        DetailHe = Fallback(detailHe, "לא ניתן היה להגיע לשרת ה-AI. בדוק את חיבור האינטרנט ונסה שוב."),
                        Action = new HealthAction { Kind = "retry", LabelHe = "נסה שוב" }
                    };
                // The detail line can come from the probe, but the title and the IT-email action
                // are fixed for this class.
                case HealthFailureClass.MissingGroupMembership:
                    // The remedy is an IT email; this classifier only NAMES
                    // the class and the action.
                    return new HealthFinding
                    {
                        Class = cls,
                        TitleHe = "חסר בקבוצת ההרשאות",
                        DetailHe = Fallback(detailHe, "המשתמש אינו בקבוצת \"Garvavel AI Users\" או חסרה לו הרשאת התפקיד."),
                        Action = new HealthAction { Kind = "emailIt", LabelHe = "מייל מוכן למנהל ה-IT" }
                    };
                case HealthFailureClass.ConditionalAccess:
                    return new HealthFinding
                    {
                        Class = cls,
                        TitleHe = "חסימת Conditional Access",
                        DetailHe = Fallback(detailHe, "מדיניות גישה מותנית חוסמת את הלקוח. פנה למנהל ה-IT עם קוד השגיאה."),
                        Action = new HealthAction { Kind = "emailIt", LabelHe = "מייל מוכן למנהל ה-IT" }
                    };
                case HealthFailureClass.DeploymentMissing:
                    // The deployment upgrade action lives in the host; the
                    // report only names it.
                    return new HealthFinding
                    {
                        Class = cls,
                        TitleHe = "פריסת מודל חסרה או הוצאה משימוש",
                        DetailHe = Fallback(detailHe, "פריסת המודל ב-Azure חסרה או הוצאה משימוש."),
                        Action = new HealthAction { Kind = "upgradeDeployment", LabelHe = "שדרג פריסה (בכניסת אדמין)" }
                    };
                case HealthFailureClass.SubscriptionSuspended:
                    // The billing link lives in the host; the report only
                    // names the action.
                    return new HealthFinding
                    {
                        Class = cls,
                        TitleHe = "כרטיס או מנוי מושעה",
                        DetailHe = Fallback(detailHe, "המנוי או אמצעי התשלום מושעה. יש לחדש כדי להמשיך."),
                        Action = new HealthAction { Kind = "openBilling", LabelHe = "פתח את דף החיוב" }
                    };
                // This is the only class whose action kind is runWizard; every other action here
                // is retry, emailIt, upgradeDeployment or openBilling.
                case HealthFailureClass.NotConfigured:
                    return new HealthFinding
                    {
                        Class = cls,
                        TitleHe = "שכבת ה-AI לא הוגדרה",
                        DetailHe = Fallback(detailHe, "עדיין לא חובר ספק AI. הפעל את אשף ההתחברות של Microsoft."),
                        // Primary action — the host launches the install wizard.
                        Action = new HealthAction { Kind = "runWizard", LabelHe = "הפעל אשף התחברות" }
                    };
                // Sets no Action, unlike every failure class above, so the card shows only text.
                case HealthFailureClass.DevMode:
                    return new HealthFinding
                    {
                        Class = cls,
                        TitleHe = "מצב פיתוח",
                        DetailHe = Fallback(detailHe, "ספק מדומה מקומי — הכול ירוק.")
                    };
                // Ok, and any class without its own case, end here and produce an Ok-classed
                // finding with no action.
                default:
                    return new HealthFinding
                    {
                        Class = HealthFailureClass.Ok,
                        TitleHe = "הכול תקין",
                        DetailHe = Fallback(detailHe, "כל הבדיקות עברו.")
                    };
            }
        }

        /// <summary>
        /// A null, empty or whitespace-only detail counts as absent and the canned text is used
        /// instead. For example, Fallback("  ", d) returns d, while any other text is returned
        /// unchanged.
        /// </summary>
        private static string Fallback(string s, string dflt)
            => string.IsNullOrWhiteSpace(s) ? dflt : s;
    }
}
