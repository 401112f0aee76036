/*
 * Filters model items against a scope predicate and either returns the matches with a Hebrew
 * confirmation prompt or emits a question through the emitter. A room-function request is checked
 * first. If no item carries a room function, evaluation stops as Unevaluable and no filtering is
 * done. Otherwise an item is kept only if it passes every criterion the predicate sets. Empty
 * strings, empty floor lists and null flags all mean "no constraint". Room names on both sides go
 * through the normalizer, so synonyms compare equal. An empty result emits a zero-match question
 * instead of returning quietly.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using EvleDor.Core.Ai.Questions;

namespace EvleDor.Core.Ai.Scope
{
    /// <summary>
    /// הערכת דרישת scope מול פריטי המודל: דרישה שלא תואמת אף פריט
    /// מעלה שאלה ולא נכשלת בשקט.
    /// </summary>
    public sealed class PredicateEvaluator
    {
        private readonly RoomFunctionNormalizer _rooms;
        private readonly IQuestionEmitter _questions;

        /// <summary>
        /// Both dependencies are optional. Without a normalizer the built-in synonym table is used.
        /// Without an emitter, questions are dropped and callers see the result only through
        /// MatchResult.
        /// </summary>
        public PredicateEvaluator(RoomFunctionNormalizer? rooms = null, IQuestionEmitter? questions = null)
        {
            _rooms = rooms ?? RoomFunctionNormalizer.Default();
            _questions = questions ?? new NullQuestionEmitter();
        }

        /// <summary>
        /// subjectHash is passed unchanged to every question this call emits. At most one question
        /// is emitted per call, and only on the Unevaluable or ZeroMatch paths.
        /// </summary>
        public MatchResult Evaluate(ScopePredicate predicate, IReadOnlyList<ScopeItem> items, string subjectHash)
        {
            bool roomFunctionRequested = !string.IsNullOrEmpty(predicate.RoomFunction);
            if (roomFunctionRequested)
            {
                // מודל ללא חדרים: שואלים את המשתמש במקום להחזיר ריק או שגיאה.
                bool anyRoomFunction = items.Any(i => i.RoomFunction != null);
                // One item with a room function is enough to pass this gate. Items lacking one are
                // then dropped individually in the loop below.
                if (!anyRoomFunction)
                {
                    _questions.Emit(QuestionKind.UnevaluablePredicate, subjectHash,
                        "הדרישה חלה על חדרים לפי תפקיד, אך אין חדרים (Rooms) במודל — סמן ידנית את תפקיד החדרים כדי לשייך.");
                    return new MatchResult { Outcome = MatchOutcome.Unevaluable, Reason = "roomFunction-no-rooms" };
                }
            }

            // The wanted room is normalized once, outside the loop. It stays "" when no room
            // function was requested, and it is never compared in that case.
            string wantedRoom = roomFunctionRequested ? _rooms.Normalize(predicate.RoomFunction!) : "";
            List<ScopeItem> matched = new List<ScopeItem>();
            foreach (ScopeItem item in items)
            {
                // The checks are cheap filters applied in sequence. The first failing check skips
                // the item, so their order affects only speed, not the result.
                if (!MatchesCategory(predicate, item)) continue;
                if (!MatchesFacade(predicate, item)) continue;
                if (!MatchesFloors(predicate, item)) continue;
                // A nullable flag constrains only when set. For example, IsMamad = false keeps
                // only items whose IsMamad is false, while null keeps both.
                if (predicate.IsMamad.HasValue && item.IsMamad != predicate.IsMamad.Value) continue;
                if (predicate.IsEntrance.HasValue && item.IsEntrance != predicate.IsEntrance.Value) continue;
                if (predicate.IsWetRoom.HasValue && item.IsWetRoom != predicate.IsWetRoom.Value) continue;
                if (!MatchesAdjacency(predicate, item)) continue;
                if (!MatchesCustom(predicate, item)) continue;
                if (roomFunctionRequested)
                {
                    // When a room function is requested, an item without one never matches. An
                    // unknown room is not treated as a match.
                    if (item.RoomFunction == null) continue;
                    // Both sides are normalized, so "ממ\"ד" on the predicate and "safe room" on
                    // the item both become "mamad" and match.
                    if (!string.Equals(_rooms.Normalize(item.RoomFunction), wantedRoom, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }
                matched.Add(item);
            }

            if (matched.Count == 0)
            {
                _questions.Emit(QuestionKind.ZeroMatch, subjectHash,
                    "דרישה ללא אלמנט תואם במודל — ייתכן שחסר מידול או שהניסוח לא תואם.");
                return new MatchResult { Outcome = MatchOutcome.ZeroMatch };
            }

            return new MatchResult
            {
                Outcome = MatchOutcome.Matched,
                Items = matched,
                ConfirmPromptHe = BuildConfirmPrompt(matched),
            };
        }

        private static bool MatchesCategory(ScopePredicate p, ScopeItem i)
        {
            // This is an exact, case-insensitive category comparison. An empty predicate category
            // accepts every item.
            return string.IsNullOrEmpty(p.Category) || string.Equals(p.Category, i.Category, StringComparison.OrdinalIgnoreCase);
        }

        private static bool MatchesFacade(ScopePredicate p, ScopeItem i)
        {
            return string.IsNullOrEmpty(p.FacadeOrientation) || string.Equals(p.FacadeOrientation, i.Facade, StringComparison.OrdinalIgnoreCase);
        }

        private static bool MatchesFloors(ScopePredicate p, ScopeItem i)
        {
            // Floors match if any requested floor equals any item level, ignoring case. For
            // example, Floors ["1","2"] and Levels ["2"] match. An item with no levels fails
            // whenever floors are requested.
            if (p.Floors == null || p.Floors.Count == 0) return true;
            if (i.Levels == null || i.Levels.Count == 0) return false;
            foreach (string wanted in p.Floors)
            {
                foreach (string level in i.Levels)
                {
                    if (string.Equals(wanted, level, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }

        private static bool MatchesAdjacency(ScopePredicate p, ScopeItem i)
        {
            // Adjacency is a case-insensitive substring test, not equality. For example,
            // "corridor" matches an item adjacency of "North Corridor". An item with null
            // adjacency fails when adjacency is requested.
            return string.IsNullOrEmpty(p.Adjacency) ||
                   (i.Adjacency != null && i.Adjacency.IndexOf(p.Adjacency, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static bool MatchesCustom(ScopePredicate p, ScopeItem i)
        {
            // The item passes if any of its custom tags equals the requested value, ignoring case.
            // A null tag list fails.
            if (string.IsNullOrEmpty(p.Custom)) return true;
            if (i.CustomTags == null) return false;
            foreach (string tag in i.CustomTags)
            {
                if (string.Equals(tag, p.Custom, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static string BuildConfirmPrompt(List<ScopeItem> matched)
        {
            int total = matched.Count;
            // Rooms are counted as distinct raw RoomFunction strings, without normalizing and with
            // case-sensitive comparison. For example, 5 matched items with "kitchen", "kitchen",
            // "Kitchen", null and null give total 5 and rooms 2.
            int rooms = matched.Where(m => m.RoomFunction != null).Select(m => m.RoomFunction!).Distinct().Count();
            if (rooms > 0)
            {
                return $"התאים ל-{total} פריטים ב-{rooms} חדרים — אשר את השיוך.";
            }
            return $"התאים ל-{total} פריטים — אשר את השיוך.";
        }

        public enum MatchOutcome
        {
            Matched,
            Unevaluable,
            ZeroMatch,
        }

        public sealed class MatchResult
        {
            public MatchOutcome Outcome { get; set; }
            public List<ScopeItem> Items { get; set; } = new List<ScopeItem>();
            public string? Reason { get; set; }
            public string? ConfirmPromptHe { get; set; }
        }

        /// <summary>
        /// Ignores every question, so the evaluator can always call Emit without a null check.
        /// </summary>
        private sealed class NullQuestionEmitter : IQuestionEmitter
        {
            public void Emit(QuestionKind kind, string subjectHash, string promptHe) { /* null object */ }
        }
    }
}
