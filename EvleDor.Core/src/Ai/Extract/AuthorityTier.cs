/*
 * Seven members whose values follow declaration order, from Office = 0 to Standard = 6.
 */
namespace EvleDor.Core.Ai.Extract
{
    public enum AuthorityTier
    {
        Office,
        Developer,
        Contractor,
        Fabricator,
        Consultant,
        Authority,
        Standard
    }
}
