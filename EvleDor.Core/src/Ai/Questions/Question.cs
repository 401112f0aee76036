using System;
using System.Collections.Generic;

namespace EvleDor.Core.Ai.Questions
{
    public sealed class QuestionItem
    {
        public string Id { get; set; } = "";                  // qst-<uuid>
        public QuestionKind Kind { get; set; }
        public string SubjectHash { get; set; } = "";           // e.g., req-<axis-ish>-<scope>
        public string PromptHe { get; set; } = "";
        /// <summary>
        /// Starts at 1 for a newly raised question and grows as duplicate questions merge into it.
        /// </summary>
        public int AffectedCount { get; set; } = 1;             // merge-counter per §5
        public bool Answered { get; set; }
        /// <summary>
        /// Answered can be true while Answer stays null, which records a refusal rather than a
        /// missing answer.
        /// </summary>
        public string Answer { get; set; }                      // nullable: REFUSE answer (FN-11.03)
        public List<string> AnswerHistory { get; set; } = new List<string>();
        public DateTimeOffset FirstSeenUtc { get; set; }
    }

    /// <summary>questions.json envelope (§5). Kept small so MVP ships without a general-purpose JSON library.</summary>
    public sealed class QuestionFile
    {
        public int SchemaVersion { get; set; } = 1;
        public DateTimeOffset UpdatedAt { get; set; }
        public List<QuestionItem> Questions { get; set; } = new List<QuestionItem>();
    }
}
