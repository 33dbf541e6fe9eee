/*
 * Describes one activated device: its instance id, optional name and activation time.
 */
namespace renronix.Services;

public sealed record DeviceInfo(string InstanceId, string? Name, DateTime? ActivatedAt);
