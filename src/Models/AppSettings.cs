namespace renronix.Models;

/// <summary>
/// Persisted user settings; Version lets a stored file be told apart from the current layout.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Bump when the stored shape changes so older saved settings can be recognised.
    /// </summary>
    public const int CurrentVersion = 1;

    public int Version { get; init; } = CurrentVersion;
    public string Url { get; init; } = "https://www.example.com/";
    public int MaxPages { get; init; } = 200;
    public int Concurrency { get; init; } = 5;
    public int TimeoutSeconds { get; init; } = 15;
    public string UserAgent { get; init; } = "RenroNix/1.0 (+AEO-GEO audit)";
    public bool ScanAllPages { get; init; }
    /// <summary>Newline / comma separated glob patterns. `*` is the only wildcard.</summary>
    public string IncludePatterns { get; init; } = "";
    /// <summary>Newline / comma separated glob patterns. Excludes win over includes.</summary>
    public string ExcludePatterns { get; init; } = "";

    /// <summary>Lighthouse CLI invocation.</summary>
    public string LighthouseCliPath { get; init; } = "lighthouse";

    /// <summary>Last window geometry in physical pixels + maximized flag, for restore across launches.</summary>
    public int? WindowWidth { get; init; }
    /// <summary>
    /// Null when no geometry was saved, in which case the window falls back to default placement.
    /// </summary>
    public int? WindowHeight { get; init; }
    public int? WindowX { get; init; }
    public int? WindowY { get; init; }
    /// <summary>
    /// Stored apart from the size so the restored bounds can be the un-maximized ones.
    /// </summary>
    public bool WindowMaximized { get; init; }
}
