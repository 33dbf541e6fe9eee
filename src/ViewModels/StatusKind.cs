/*
 * Names the four states a status can show: idle, progress, success and warning.
 */
namespace renronix.ViewModels;

public enum StatusKind
{
    Idle,
    Progress,
    Success,
    Warning
}
