/*
 * Three-way verdict declared Allowed, Partial, Blocked, with underlying values 0 to 2.
 */
namespace renronix.Models;

public enum BotVerdict
{
    Allowed,
    Partial,
    Blocked
}
