namespace renronix.Models;

/// <summary>
/// Earned is points gained out of Max for one signal key under one score kind.
/// </summary>
public sealed record SignalContribution(ScoreKind Kind, string Key, double Earned, double Max);

public sealed class AnalysisResult
{
    public List<SignalContribution> Contributions { get; } = [];

    public List<PageIssue> Issues { get; } = [];
}

/// <summary>
/// AnswerReady is a label, not a number, so it takes no score banding.
/// </summary>
public sealed record Scores(int Aeo, int Geo, int Citability, string AnswerReady, int Seo);

internal static class Band
{
    /// <summary>Score health banding: non-negative integer -> P/W/C (80-100 / 60-79 / 0-59).</summary>
    public static Severity Score(int s) => s >= 80 ? Severity.Pass : s >= 60 ? Severity.Warning : Severity.Critical;

    /// <summary>HTTP status-code banding; a status is categorical, never scored.</summary>
    public static Severity Status(int code) => code >= 400 ? Severity.Critical : code >= 300 ? Severity.Warning : Severity.Pass;
}
