/*
 * Tests two scope mechanisms. ProposalScopeMatcher.Match turns an axis and a Hebrew scope phrase
 * into confirmed and unverified target items. RefusedTargets then checks proposed changes against
 * the proposal resolved for each change's axis, and CommitLabel names the resulting commit.
 * PredicateEvaluator uses a room-function normalizer and a QuestionQueue: a match adds nothing to
 * the queue, while an unevaluable or zero-match outcome each adds a question under the requirement
 * id it was given.
 */
using System.Collections.Generic;
using System.Linq;
using EvleDor.Core.Ai.Questions;
using EvleDor.Core.Ai.Scope;
using EvleDor.Core.Fields;
using Xunit;

namespace EvleDor.Core.Tests.Extraction
{
    public class ScopeTests
    {
        [Fact]
        public void AProposalReachesTheItemsItsScopeNamesAndRefusesChangesOutsideIt()
        {
            // Each item differs from w1 in one way (discipline, category or curtain wall), so the
            // expected matches show which of these the phrase filters on.
            var items = new[]
            {
                new ScopeTargetItem { StableId = "w1", Category = "Windows", Discipline = Discipline.Aluminum, Included = true },
                new ScopeTargetItem { StableId = "w2", Category = "Windows", Discipline = Discipline.Carpentry, Included = true },
                new ScopeTargetItem { StableId = "d1", Category = "Doors", Discipline = Discipline.Aluminum, Included = true },
                new ScopeTargetItem { StableId = "cw", Category = "Windows", Discipline = Discipline.Aluminum, Included = true, IsCurtainWall = true },
            };

            ProposalScopeMatch named = ProposalScopeMatcher.Match("thermal_u", "כל חלונות האלומיניום", items);
            // The test expects only w1 here, with the carpentry window, the door and the curtain
            // wall all left out.
            Assert.Equal(new[] { "w1" }, named.Confirmed);
            Assert.Empty(named.Unverified);

            // A qualifier the vocabulary cannot check leaves the matches unverified.
            ProposalScopeMatch qualified = ProposalScopeMatcher.Match("thermal_u", "חלונות בחזית הצפונית", items);
            Assert.Empty(qualified.Confirmed);
            // Without the aluminium word both plain windows match, but they are not confirmed; the
            // curtain wall stays out even so.
            Assert.Equal(new[] { "w1", "w2" }, qualified.Unverified);
            Assert.Equal("בחזית הצפונית", qualified.Qualifier);

            var proposal = new ResolvedProposal { ChosenValue = 1.2, CanonicalUnit = "W/m2K", Match = named };
            var changes = new List<ProposalChange>
            {
                new ProposalChange { Axis = "thermal_u", StableId = "w1", Parameter = "thermalUValue", Value = "1.2 W/m²K" },
                new ProposalChange { Axis = "thermal_u", StableId = "w2", Parameter = "thermalUValue", Value = "1.2" },
                new ProposalChange { Axis = "THERMAL_U", StableId = "w1", Parameter = "thermalUValue", Value = "1.4" },
                new ProposalChange { StableId = "d1", Parameter = "frame", Value = "x" },
            };
            // The expected refusals are w2, which lies outside the named match, then w1 from the
            // upper-case-axis change whose 1.4 differs from the chosen 1.2. The first w1 change,
            // 1.2 with a unit, and d1's change, which has no axis, are not refused.
            Assert.Equal(new[] { "w2", "w1" }, ProposalScopeMatcher.RefusedTargets(changes, axis => proposal));
            // The label names thermal_u once, though it appears in two casings, and adds the
            // manual-edit part for the axis-less change.
            Assert.Equal("הצעת SOLRIVEL — thermal_u + עריכה ידנית", ProposalScopeMatcher.CommitLabel(changes, "ידני"));

            // A railing height change sets the dimensions field, shown in centimetres.
            var railing = new ScopeTargetItem { StableId = "r1", Category = "Railings", Discipline = Discipline.Metalwork, Included = true };
            var height = new ResolvedProposal { ChosenValue = 110, CanonicalUnit = "cm", Match = ProposalScopeMatcher.Match("railing_height", "מעקות", new[] { railing }) };
            // The value 110 with the Hebrew centimetre unit agrees with the chosen 110 cm, so
            // nothing is refused.
            Assert.Empty(ProposalScopeMatcher.RefusedTargets(
                new[] { new ProposalChange { Axis = "railing_height", StableId = "r1", Parameter = "dims", Value = "110 ס\"מ" } }, axis => height));
        }

        [Fact]
        public void ARoomPredicateMatchesSynonymsAndAsksWhenNothingCanAnswerIt()
        {
            var queue = new QuestionQueue();
            var evaluator = new PredicateEvaluator(RoomFunctionNormalizer.Default(), queue);
            var items = new List<ScopeItem>
            {
                new ScopeItem { StableId = "a", Category = "Windows", RoomFunction = "מרחב מוגן" },
                new ScopeItem { StableId = "b", Category = "Windows", RoomFunction = "מטבח" },
                new ScopeItem { StableId = "c", Category = "Doors", RoomFunction = "ממ\"ד" },
            };

            // The lower-case category and the romanized room name still match "מרחב מוגן"; c has
            // the synonym ממ"ד but is a door.
            PredicateEvaluator.MatchResult mamad = evaluator.Evaluate(
                new ScopePredicate { Category = "windows", RoomFunction = "mamad" }, items, "req-1");
            Assert.Equal(PredicateEvaluator.MatchOutcome.Matched, mamad.Outcome);
            Assert.Equal(new[] { "a" }, mamad.Items.Select(i => i.StableId));
            Assert.Empty(queue.Items);

            // An item with no room function gives the predicate nothing to test it against.
            var noRooms = new List<ScopeItem> { new ScopeItem { StableId = "x", Category = "Windows" } };
            Assert.Equal(PredicateEvaluator.MatchOutcome.Unevaluable,
                evaluator.Evaluate(new ScopePredicate { RoomFunction = "ממד" }, noRooms, "req-2").Outcome);
            Assert.Equal(PredicateEvaluator.MatchOutcome.ZeroMatch,
                evaluator.Evaluate(new ScopePredicate { Category = "Railings" }, items, "req-3").Outcome);

            // The questions are queued in evaluation order, and each subject hash is the
            // requirement id passed to Evaluate.
            Assert.Equal(new[] { (QuestionKind.UnevaluablePredicate, "req-2"), (QuestionKind.ZeroMatch, "req-3") },
                queue.Items.Select(q => (q.Kind, q.SubjectHash)));
        }
    }
}
