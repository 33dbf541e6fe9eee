/*
 * Describes one finding: severity, module, category, finding text and fix, plus an uppercase
 * severity label.
 */
namespace renronix.Models;

public sealed class PageIssue
{
    public required Severity Severity { get; init; }
    public required string Module { get; init; }
    public required string Category { get; init; }
    public required string Finding { get; init; }
    public required string Fix { get; init; }

    /// <summary>
    /// Any unmatched Severity value falls back to INFO.
    /// </summary>
    public string SeverityLabel => Severity switch
    {
        Severity.Critical => "CRITICAL",
        Severity.Warning => "WARNING",
        Severity.Pass => "PASS",
        _ => "INFO"
    };
}
