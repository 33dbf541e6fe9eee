/*
 * Check severity levels, with Info declared after Critical, and a trend direction defaulting to
 * Flat.
 */
namespace renronix.Models;

public enum Severity
{
    Pass,
    Warning,
    Critical,
    Info
}

public enum Trend
{
    Flat,
    Up,
    Down
}
