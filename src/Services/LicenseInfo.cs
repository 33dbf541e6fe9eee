/*
 * Summarizes a license: optional expiry, activation limit and count, and its devices.
 */
namespace renronix.Services;

public sealed record LicenseInfo(
    DateTime? ExpiresAtUtc,
    int ActivationsLimit,
    int ActivationsUsed,
    IReadOnlyList<DeviceInfo> Devices);
