/*
 * Builds the not-found Error for a time-off configuration, naming the requested id in its message.
 */
using PELVAVIOAuthService.Results;

namespace NorveLin.Errors;

public static class TimeOffConfigurationErrors
{
    public static Error NotFound(int id) => Error.NotFound(
        code: "TimeOffConfiguration.NotFound",
        description: $"Time Off Configuration with id {id} not found");
}
