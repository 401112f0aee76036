/*
 * Tags golden evaluation cases by routing and trap kind; an unset GoldenTrap defaults to None.
 */
namespace EvleDor.Core.Ai.Eval
{
    public enum GoldenRouting { AutoExtract, OperatorUnsafeQuestion }

    public enum GoldenTrap
    {
        None, ReversedHebrew, FlippedOperator, Disjunction, UValueSign,
        VisualOrderWithComparator, LambdaIsNotU
    }
}
