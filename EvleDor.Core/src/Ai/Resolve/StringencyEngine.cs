using System;
using System.Collections.Generic;
using System.Linq;
using EvleDor.Core.Ai.Extract;
using EvleDor.Core.Ai.Questions;

namespace EvleDor.Core.Ai.Resolve
{
    /// <summary>Per-source detail carried on the ResolvedParameter so the explain card can show every candidate (§6.2).</summary>
    public sealed class ConsideredSource
    {
        public string RequirementId { get; set; } = "";
        public AuthorityTierRef Tier { get; set; }
        public double? CanonicalValue { get; set; }
        public string RawSnippet { get; set; } = "";
        public string ScopeText { get; set; } = "";
        public bool Chosen { get; set; }
        public bool BelowStandardFloor { get; set; }
    }

    /// <summary>A non-mandatory candidate stricter than the chosen value, awaiting developer approval (§6.2 Rule pending_developer).</summary>
    public sealed class PendingDeveloperCandidate
    {
        public string RequirementId { get; set; } = "";
        public AuthorityTierRef Tier { get; set; }
        public double? CanonicalValue { get; set; }
        public string RawSnippet { get; set; } = "";
    }

    public sealed class ResolvedParameter
    {
        public string Id { get; set; } = "";
        public string ElementTypeStableId { get; set; } = "";
        public string Axis { get; set; } = "";
        public double? ChosenValue { get; set; }       // nullable for categorical
        public string CanonicalUnit { get; set; } = "";
        public ResolutionRule RuleApplied { get; set; }
        public List<ConsideredSource> Considered { get; set; } = new List<ConsideredSource>();
        public List<string> UnconvertibleSources { get; set; } = new List<string>();
        public List<PendingDeveloperCandidate> PendingDeveloper { get; set; } = new List<PendingDeveloperCandidate>();
        public ResolvedStatus Status { get; set; }
        public bool NeedsConsultantSignoff { get; set; }
        /// <summary>A non-standard source laxer than the strictest T2 (standard) value (§6.2).</summary>
        public bool HasBelowFloorSource { get; set; }
        public bool HasUnconvertibleSources { get; set; }
    }

    /// <summary>
    /// §6.2 — the lattice engine. Deterministic for same-scope comparable sources; plans questions for
    /// candidates that can't be resolved. Caller decides how to persist the emitted questions.
    /// </summary>
    public sealed class StringencyEngine
    {
        private readonly AxisTable _axes;
        private readonly IQuestionEmitter _questions;

        public StringencyEngine(AxisTable axisTable, IQuestionEmitter questions = null)
        {
            // A null table falls back to the built-in defaults, and a null emitter drops all
            // questions silently.
            _axes = axisTable ?? AxisTable.Default();
            _questions = questions ?? new NullQuestionEmitter();
        }

        public ResolvedParameter Resolve(string elementTypeStableId, string axis, IReadOnlyList<Requirement> requirements)
        {
            // Disputed requirements and those for other axes are excluded before any counting, so
            // they never affect the chosen value or the sign-off count.
            var applicable = requirements
                .Where(r => string.Equals(r.Axis, axis, StringComparison.OrdinalIgnoreCase))
                .Where(r => r.DisputedReason == null)
                .ToList();

            var rp = new ResolvedParameter
            {
                Id = Contracts.Ids.ResolvedParameterId(elementTypeStableId, axis),
                ElementTypeStableId = elementTypeStableId,
                Axis = axis,
                Status = ResolvedStatus.Proposed
            };

            // With no applicable sources the value stays null and the rule is reported as
            // SingleSource, with no question emitted.
            if (applicable.Count == 0)
            {
                rp.RuleApplied = ResolutionRule.SingleSource;
                rp.ChosenValue = null;
                return rp;
            }

            var def = _axes.Get(axis);
            // Every source must be Single or Range with a non-null Value; a single categorical or
            // valueless source makes the whole set incomparable.
            bool allComparableForm =
                applicable.All(r => r.ValueKind == RequirementValueKind.Single || r.ValueKind == RequirementValueKind.Range)
                && applicable.All(r => r.Value != null);
            if (def == null || !allComparableForm)
            {
                BuildIncomparable(rp, applicable);
                _questions.Emit(QuestionKind.IncomparableStringency, rp.Id,
                    "לא ניתן לקבוע ערך אוטומטית — יש מקורות שאינם ניתנים להשוואה. בחר ידנית מבין המקורות המוצגים.");
                return rp;
            }

            // A measurable lattice assumes the sources constrain the SAME element instances. Sources
            // with different values AND different scopes (arch §9.5.3 canonical case: "חלונות צד
            // נדרשים STC 35" vs "כל פתחי אקוסטית STC 40") don't form a partial order — collapsing with
            // a global max re-routes the model and floors the standard window (v0.15.3 GZ-33.34/.37).
            // Same values across scopes stay deterministic; no scope info → global (conservative) max.
            if (ValuesDifferAcrossScopes(applicable))
            {
                BuildIncomparable(rp, applicable);
                _questions.Emit(QuestionKind.IncomparableStringency, rp.Id,
                    "המקורות קובעים ערכים שונים עבור היקפים שונים — בחר ידנית לכל קבוצת פריטים.");
                return rp;
            }

            ResolveMeasurable(rp, applicable, def);
            return rp;
        }

        // Distinct scope keys — each distinct scope = a distinct element set.
        // Sources without scope info are left out of the scope count,
        // so un-scoped disagreement still collapses; disagreement across several scopes never does.
        private static bool ValuesDifferAcrossScopes(List<Requirement> applicable)
        {
            // Sources that agree on value and raw unit never count as a conflict, however many
            // scopes they name.
            if (applicable.Select(r => (value: r.Value.Value, unit: r.Unit ?? "")).Distinct().Count() <= 1)
                return false;
            // Empty scope keys are ignored, so a set with one real scope plus unscoped sources
            // still collapses to a single value.
            return applicable.Select(r => ScopeKey(r.ScopeText)).Where(k => k.Length > 0).Distinct().Count() > 1;
        }

        // Canonicalisation of scope strings for set comparison (NOT grouping — no bucketing happens).
        // Drops the word "כל", strips a leading Hebrew prefix ה from words longer than two letters,
        // and sorts the words ordinally.
        private static string ScopeKey(string scope)
        {
            // Word order and separators do not matter: "פתחי כל החלונות" and "החלונות, פתחי" give
            // the same key.
            var words = (scope ?? "").Split(new[] { ' ', '\t', ',', '.', ';', ':' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w != "כל")
                .Select(w => (w.Length > 2 && w[0] == '\u05D4') ? w.Substring(1) : w)
                .OrderBy(w => w, StringComparer.Ordinal);
            return string.Join(" ", words);
        }

        // FN-11.01 counting is EXACT (BTFN-11.1): distinct by Id only — no scope/value/unit heuristic.
        private static int DistinctRequirementCount(IEnumerable<Requirement> applicable)
        {
            // A null Id counts as the empty string, so several requirements with null Ids count as
            // one.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in applicable) seen.Add(r.Id ?? "");
            return seen.Count;
        }

        private void ResolveMeasurable(ResolvedParameter rp, List<Requirement> applicable, AxisDefinition def)
        {
            rp.CanonicalUnit = def.CanonicalUnit;
            var converted = new List<(Requirement Req, double Canonical)>();
            var unconvertibleList = new List<Requirement>();

            foreach (var r in applicable)
            {
                // The caller already ensures Value is non-null here.
                double v = r.Value.Value;
                // Conversion uses each requirement's own axis string, which matched the requested
                // axis case-insensitively.
                var canon = _axes.ToCanonical(r.Axis, v, r.Unit);
                if (canon == null) { unconvertibleList.Add(r); continue; }
                converted.Add((r, canon.Value));
            }

            // Only when every source fails to convert is the whole set incomparable; otherwise
            // unconvertible sources are reported and left out.
            if (converted.Count == 0)
            {
                BuildIncomparable(rp, applicable);
                _questions.Emit(QuestionKind.IncomparableStringency, rp.Id, "יחידות המדידה אינן ניתנות להמרה — בחר ידנית.");
                return;
            }

            if (unconvertibleList.Count > 0)
            {
                rp.HasUnconvertibleSources = true;
                foreach (var u in unconvertibleList) rp.UnconvertibleSources.Add(u.RawSnippet + " [" + (string.IsNullOrWhiteSpace(u.Unit) ? "ללא יחידה" : u.Unit) + "]");
                _questions.Emit(QuestionKind.IncomparableStringency, rp.Id,
                    $"{unconvertibleList.Count} מקור/ות בעלי יחידה שאינה ניתנת להמרה לציר זה " +
                    $"({def.CanonicalUnit}) לא נכללו בהשוואה — בדוק ידנית. " +
                    "יחידת מוליכות-חומר (W/m·K) אינה יחידת מעבר-חום של מכלול (W/m²·K).");
            }

            bool lower = def.StrictDirection == StrictDirection.LowerIsStricter;

            // ---- Governing value selection ----
            // The strictest mandatory value governs; without mandatory sources, the strictest of all.
            // Ties prefer the higher authority tier.

            System.Func<IEnumerable<(Requirement Req, double Canonical)>, (Requirement Req, double Canonical)> strictest = src =>
            {
                // Ties on value go to the higher AuthorityTier number; if tiers also tie, the sort
                // keeps source order and the first one wins.
                if (!lower) return src.OrderByDescending(c => c.Canonical).ThenByDescending(c => (int)c.Req.AuthorityTier).First();
                return src.OrderBy(c => c.Canonical).ThenByDescending(c => (int)c.Req.AuthorityTier).First();
            };

            var mandatorySet = converted.Where(c => c.Req.Mandatory).ToList();
            bool hasMandatory = mandatorySet.Count > 0;
            // Mandatory sources form their own pool, so a stricter optional source never displaces
            // a laxer mandatory one here.
            var chosenTuple = hasMandatory ? strictest(mandatorySet) : strictest(converted);
            bool belowFloorDetected = false;

            // A T2 standard candidate stricter than the chosen value becomes the governing value.
            // A governing standard with laxer non-standard sources beside it is flagged as well.
            var standardCandidates = converted.Where(c => c.Req.AuthorityTier == AuthorityTier.Standard).ToList();
            (Requirement Req, double Canonical)? strictestStandard = null;
            if (standardCandidates.Count > 0)
            {
                // The standard floor ignores the Mandatory flag and tier tie-break; it is the
                // strictest Standard value of all.
                strictestStandard = lower ? standardCandidates.OrderBy(c => c.Canonical).First()
                                          : standardCandidates.OrderByDescending(c => c.Canonical).First();

                // Example for a higher-is-stricter axis: a mandatory 35 against a standard 40
                // raises the chosen value to 40 and marks a conflict.
                if (lower ? chosenTuple.Canonical > strictestStandard.Value.Canonical : chosenTuple.Canonical < strictestStandard.Value.Canonical)
                {
                    chosenTuple = strictestStandard.Value;
                    belowFloorDetected = true;
                }

                bool laxerNonStandard = converted.Any(c => c.Req.AuthorityTier != AuthorityTier.Standard
                    && (lower ? c.Canonical > strictestStandard.Value.Canonical : c.Canonical < strictestStandard.Value.Canonical));
                // Even when the standard was picked without being raised, a laxer non-standard
                // source beside it still marks a conflict.
                if (chosenTuple.Req.AuthorityTier == AuthorityTier.Standard && laxerNonStandard)
                    belowFloorDetected = true;
            }

            rp.ChosenValue = chosenTuple.Canonical;
            // SingleSource needs exactly one converted source and no unconvertible ones; any
            // below-floor finding overrides both other rules.
            rp.RuleApplied = belowFloorDetected
                ? ResolutionRule.Conflict
                : (converted.Count == 1 && unconvertibleList.Count == 0 ? ResolutionRule.SingleSource : ResolutionRule.StricterAtCommonScope);

            // ---- Considered-list for explain card (§6.2) ----
            foreach (var c in converted)
            {
                bool stricterStandardMandatoryBelowFloor = false;

                // A non-standard source laxer than the strictest standard value sits below the standard floor.
                if (strictestStandard.HasValue && c.Req.AuthorityTier != AuthorityTier.Standard)
                {
                    stricterStandardMandatoryBelowFloor = lower ? c.Canonical > strictestStandard.Value.Canonical : c.Canonical < strictestStandard.Value.Canonical;
                }

                if (stricterStandardMandatoryBelowFloor) rp.HasBelowFloorSource = true;

                rp.Considered.Add(new ConsideredSource
                {
                    RequirementId = c.Req.Id,
                    Tier = (AuthorityTierRef)c.Req.AuthorityTier,
                    CanonicalValue = c.Canonical,
                    RawSnippet = c.Req.RawSnippet,
                    ScopeText = c.Req.ScopeText,
                    Chosen = ReferenceEquals(c.Req, chosenTuple.Req),
                    BelowStandardFloor = stricterStandardMandatoryBelowFloor
                });
            }

            // Developer-optional candidates → pending_developer (Rule pending_developer, §6.2):
            // non-mandatory, cost-impacting candidates stricter than the chosen value.
            foreach (var c in converted)
            {
                // Only stricter sources that are both optional and cost-impacting are proposed to
                // the developer; equal values are not.
                if ((lower ? c.Canonical < chosenTuple.Canonical : c.Canonical > chosenTuple.Canonical) && !c.Req.Mandatory && c.Req.CostImpact)
                {
                    rp.PendingDeveloper.Add(new PendingDeveloperCandidate
                    {
                        RequirementId = c.Req.Id,
                        Tier = (AuthorityTierRef)c.Req.AuthorityTier,
                        CanonicalValue = c.Canonical,
                        RawSnippet = c.Req.RawSnippet
                    });
                }
            }

            // Without any mandatory source the status becomes PendingDeveloper even when no
            // pending candidate was found.
            rp.Status = hasMandatory ? rp.Status : ResolvedStatus.PendingDeveloper;
            // The count covers all applicable sources, including unconvertible ones, not only
            // those compared.
            if (DistinctRequirementCount(applicable) >= 3) rp.NeedsConsultantSignoff = true; // >=3 distinct requirements (§17.11)
        }

        private static void BuildIncomparable(ResolvedParameter rp, List<Requirement> applicable)
        {
            rp.RuleApplied = ResolutionRule.LatticeIncomparable;
            rp.ChosenValue = null;
            foreach (var r in applicable)
            {
                rp.Considered.Add(new ConsideredSource
                {
                    RequirementId = r.Id,
                    Tier = (AuthorityTierRef)r.AuthorityTier,
                    CanonicalValue = r.Value,
                    RawSnippet = r.RawSnippet,
                    ScopeText = r.ScopeText,
                    Chosen = false
                });
            }
            // Incomparable results apply the same three-source sign-off rule as resolved ones.
            if (DistinctRequirementCount(applicable) >= 3) rp.NeedsConsultantSignoff = true;
        }

        private sealed class NullQuestionEmitter : IQuestionEmitter
        {
            public void Emit(QuestionKind kind, string subjectHash, string promptHe) { /* no-op; callers that care pass a real emitter */ }
        }
    }
}
