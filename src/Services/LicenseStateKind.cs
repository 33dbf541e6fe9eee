/*
 * Nine license states; trial and licensed each have active, grace and expired stages.
 */
namespace renronix.Services;

public enum LicenseStateKind
{
    Unactivated,
    Trial,
    TrialGrace,
    TrialExpired,
    Licensed,
    LicensedGrace,
    LicensedExpired,
    Revoked,
    OfflineStale
}
