/*
 * Tests StringencyEngine.Resolve over AxisTable.Default(). The engine compares the requirements
 * for one parameter by how strict each value is and which scope it covers. Cases it cannot decide
 * become questions on a QuestionQueue. Req builds Office-tier requirements whose anchor chunk is
 * the requirement id.
 */
using System.Collections.Generic;
using EvleDor.Core.Ai.Extract;
using EvleDor.Core.Ai.Questions;
using EvleDor.Core.Ai.Resolve;
using Xunit;

namespace EvleDor.Core.Tests.Extraction
{
    public class ResolveTests
    {
        [Fact]
        public void StricterValueWinsAtACommonScopeAndAScopeConflictBecomesOneQuestion()
        {
            // The engine here is given this queue to post questions to; the second test builds its
            // engine without one.
            var queue = new QuestionQueue();
            var engine = new StringencyEngine(AxisTable.Default(), queue);

            // Lower U is stricter; "כל החלונות" and "חלונות" are one scope, "W/m²K" the canonical unit.
            ResolvedParameter thermal = engine.Resolve("type-1", "thermal_u", new List<Requirement>
            {
                Req("r1", "thermal_u", 1.6, "W/m2K", "כל החלונות"),
                Req("r2", "thermal_u", 1.2, "W/m²K", "חלונות"),
            });
            // The units are spelled "W/m2K" and "W/m²K" but are treated as one unit, and the two
            // scopes count as one scope. So 1.6 and 1.2 are compared directly, and the lower U,
            // 1.2, wins.
            Assert.Equal(1.2, thermal.ChosenValue);
            Assert.Equal(ResolutionRule.StricterAtCommonScope, thermal.RuleApplied);
            Assert.Empty(queue.Items);

            // Different values for different scopes are no lattice: the operator is asked, once,
            // however often the same parameter is resolved.
            var conflict = new List<Requirement>
            {
                Req("a1", "acoustic_rw", 35, "dB", "חלונות צד"),
                Req("a2", "acoustic_rw", 40, "dB", "פתחי אקוסטית"),
            };
            ResolvedParameter acoustic = engine.Resolve("type-2", "acoustic_rw", conflict);
            // Resolving the same conflict a second time adds no further question.
            engine.Resolve("type-2", "acoustic_rw", conflict);
            Assert.Equal(ResolutionRule.LatticeIncomparable, acoustic.RuleApplied);
            Assert.Null(acoustic.ChosenValue);
            QuestionItem question = Assert.Single(queue.Items);
            Assert.Equal(QuestionKind.IncomparableStringency, question.Kind);
            // The question is keyed to the resolved parameter's Id, which is what lets a repeated
            // resolve find it and skip adding it again.
            Assert.Equal(acoustic.Id, question.SubjectHash);
        }

        [Fact]
        public void AStandardStricterThanTheOfficeValueGovernsAsAConflict()
        {
            var engine = new StringencyEngine(AxisTable.Default());
            Requirement standard = Req("s1", "acoustic_rw", 40, "dB", "חלונות");
            standard.AuthorityTier = AuthorityTier.Standard;
            standard.Mandatory = false;

            // The office gives 35 dB and the standard gives 40 dB for the same scope. A higher Rw
            // is stricter, so 40 governs. The result is marked Conflict with a source below the
            // floor, even though the standard is not mandatory.
            ResolvedParameter rp = engine.Resolve("type-3", "acoustic_rw", new List<Requirement>
            {
                Req("o1", "acoustic_rw", 35, "dB", "חלונות"), standard,
            });

            Assert.Equal(40, rp.ChosenValue);
            Assert.Equal(ResolutionRule.Conflict, rp.RuleApplied);
            Assert.True(rp.HasBelowFloorSource);
        }

        /// <summary>
        /// Mandatory is left at its default. RawSnippet is just the axis and the value, for example
        /// "acoustic_rw 35".
        /// </summary>
        internal static Requirement Req(string id, string axis, double value, string unit, string scope)
        {
            return new Requirement
            {
                Id = id, Axis = axis, Value = value, Unit = unit, ScopeText = scope,
                RawSnippet = axis + " " + value, AuthorityTier = AuthorityTier.Office,
                Anchor = new RequirementAnchor { DocHash = "doc", ChunkId = id },
            };
        }
    }
}
