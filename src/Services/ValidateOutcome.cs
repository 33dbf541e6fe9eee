/*
 * Validation result, with Unreachable a third case beside Valid and Invalid.
 */
namespace renronix.Services;

public enum ValidateOutcome
{
    Valid,
    Invalid,
    Unreachable
}
