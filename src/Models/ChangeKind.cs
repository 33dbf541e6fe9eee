/*
 * Five change kinds, Added through Unchanged, with underlying values 0 to 4.
 */
namespace renronix.Models;

public enum ChangeKind
{
    Added,
    Removed,
    Improved,
    Regressed,
    Unchanged
}
