/*
 * Carries an activation's status, with an instance id on success or an optional error text on
 * failure.
 */
namespace renronix.Services;

/// <summary>Outcome of an activate call.</summary>
public readonly record struct ActivateResult(
    ActivateStatus Status,
    string? InstanceId,
    string? Error)
{
    public static ActivateResult Ok(string instanceId) => new(ActivateStatus.Success, instanceId, null);
    /// <summary>
    /// A failure never carries an instance id.
    /// </summary>
    public static ActivateResult Fail(ActivateStatus status, string? error = null) => new(status, null, error);
}
