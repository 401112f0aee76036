using System.Collections.Generic;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Contracts;

namespace EvleDor.Core.Ai.Memory
{
    /// <summary>
    /// The project's recorded decisions: read by subject or by free-text query, and written from
    /// an approved draft.
    /// </summary>
    public interface IDecisionStore
    {
        IReadOnlyList<DecisionRecord> OnSubject(string subject);

        IReadOnlyList<DecisionRecord> Find(string query, int max);

        Result<DecisionRecord> Write(DecisionDraft draft);
    }
}
