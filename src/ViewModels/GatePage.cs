/*
 * Five gate pages; Welcome is value 0 and so the default.
 */
namespace renronix.ViewModels;

public enum GatePage
{
    Welcome,
    Activate,
    Locked,
    Revoked,
    OfflineStale
}
