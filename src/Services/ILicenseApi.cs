/*
 * License service contract: activation returns a result object, validation one of three outcomes,
 * deactivation and trial email capture a bool, and license info may come back null.
 */
using renronix.Models;

namespace renronix.Services;

public enum ActivateStatus
{
    Success,
    Invalid,
    DeviceLimit,
    Network
}

public interface ILicenseApi
{
    Task<ActivateResult> ActivateAsync(string key, string deviceName, CancellationToken ct);
    Task<ValidateOutcome> ValidateAsync(string key, CancellationToken ct);
    Task<bool> DeactivateAsync(string key, string instanceId, CancellationToken ct);
    Task<LicenseInfo?> GetLicenseInfoAsync(string key, CancellationToken ct);
    Task<bool> CaptureTrialEmailAsync(string email, CancellationToken ct);
}
