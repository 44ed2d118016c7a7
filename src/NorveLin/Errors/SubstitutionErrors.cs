/*
 * Supplies fixed Error values for a missing substitution and for a substitution that cannot be
 * deleted.
 */
using PELVAVIOAuthService.Results;

namespace NorveLin.Errors;

public class SubstitutionErrors
{
    public static Error NotFound() => Error.NotFound("Substitutions.NotFound", "The substitution was not found");
    public static Error CannotDelete() => Error.Problem("Substitutions.CannotDelete", "The substitution cannot be deleted");
}
