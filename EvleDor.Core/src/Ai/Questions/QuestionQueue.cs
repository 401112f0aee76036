using System;
using System.Collections.Generic;

namespace EvleDor.Core.Ai.Questions
{
    /// <summary>
    /// The operator's open questions, kept as <see cref="QuestionFile"/>. A question raised again
    /// for the same subject and kind merges into the one already there instead of stacking up.
    /// </summary>
    public sealed class QuestionQueue : IQuestionEmitter
    {
        private readonly List<QuestionItem> _items;

        public QuestionQueue() : this(null) { }

        public QuestionQueue(QuestionFile file)
        {
            _items = new List<QuestionItem>(file?.Questions ?? new List<QuestionItem>());
        }

        public IReadOnlyList<QuestionItem> Items { get { return _items; } }

        /// <summary>
        /// A new question, or one more count on the question already raised for this subject and
        /// kind. An answered question stays answered: raising it again changes nothing.
        /// </summary>
        public void Emit(QuestionKind kind, string subjectHash, string promptHe)
        {
            string subject = subjectHash ?? "";
            QuestionItem existing = _items.Find(q => q.Kind == kind && q.SubjectHash == subject);
            if (existing != null)
            {
                if (!existing.Answered) existing.AffectedCount++;
                return;
            }

            _items.Add(new QuestionItem
            {
                Id = "qst-" + Guid.NewGuid().ToString("N"),
                Kind = kind,
                SubjectHash = subject,
                PromptHe = promptHe ?? "",
                FirstSeenUtc = DateTimeOffset.UtcNow,
            });
        }

        /// <summary>Removes the open (unanswered) questions that match; answered ones are kept.</summary>
        public int DropOpen(Func<QuestionItem, bool> predicate)
        {
            return _items.RemoveAll(q => !q.Answered && predicate(q));
        }

        public QuestionFile ToFile()
        {
            return new QuestionFile { UpdatedAt = DateTimeOffset.UtcNow, Questions = new List<QuestionItem>(_items) };
        }
    }
}
