using renronix.Models;

namespace renronix.Services;

/// <summary>
/// One rendered page-load's output: the Lighthouse scores, the links found on the
/// page, and whether the render command-line tool was missing.
/// </summary>
public sealed record RenderedPage(
    LighthouseReport Scores,
    IReadOnlyList<PageLink> Links,
    bool CliMissing = false);
