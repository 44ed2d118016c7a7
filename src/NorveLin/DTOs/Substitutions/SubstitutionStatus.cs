/*
 * Defines two substitution states stored as integers starting at 1, so 0 matches neither of them.
 */
namespace NorveLin.DTOs.Substitutions
{
    public enum SubstitutionStatus
    {
        Nerepartizata = 1,
        Repartizata = 2
    }
}
