namespace EvleDor.Core.Ai.Questions
{
    /// <summary>
    /// Why a question was raised for the operator.
    /// </summary>
    public enum QuestionKind
    {
        UncertainExtraction,
        AnchoringFailure,
        OperatorUnsafe,
        UnevaluablePredicate,
        ZeroMatch,
        IncomparableStringency
    }

    /// <summary>
    /// Receives questions raised during extraction and resolution; the caller decides how they are
    /// kept.
    /// </summary>
    public interface IQuestionEmitter
    {
        void Emit(QuestionKind kind, string subjectHash, string promptHe);
    }
}
