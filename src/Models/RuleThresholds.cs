/*
 * Immutable length and count limits with defaults; any single value can be overridden through init
 * or a with expression.
 */
namespace renronix.Models;

public sealed record RuleThresholds
{
    public const int CurrentVersion = 1;
    public int TitleMin { get; init; } = 30;
    public int TitleMax { get; init; } = 60;
    public int MetaMin { get; init; } = 50;
    public int MetaMax { get; init; } = 160;
    public int H1MaxLength { get; init; } = 70;
    public int ThinContentWordFloor { get; init; } = 100;
    public int LinkCountCap { get; init; } = 100;
    /// <summary>
    /// Left unset, it takes CurrentVersion, which is 1.
    /// </summary>
    public int Version { get; init; } = CurrentVersion;
}
