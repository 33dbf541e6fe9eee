using System;
using System.Collections.Generic;
using System.Linq;

namespace renronix.Models;

/// <summary>
/// A persisted crawl. <see cref="Reports"/> is keyed by input URL, exactly as in
/// <see cref="CrawlResult.Reports"/>.
///
/// Version 3 adds <see cref="RenderedLinks"/>: the browser-resolved hrefs, which cannot be
/// recovered from any stored page (the page carries only static-HTML links). Snapshots
/// written before version 3 replay without it.
/// </summary>
public sealed record CrawlSnapshot(
    int SchemaVersion,
    string SiteUrl,
    DateTimeOffset SavedAt,
    int AvgAeo,
    int AvgGeo,
    int AvgSeo,
    int PageCount,
    int CriticalCount,
    IReadOnlyList<PageRow> Rows,
    CrawlMode Mode = CrawlMode.Simple,
    IReadOnlyDictionary<string, LighthouseReport>? Reports = null,
    IReadOnlyDictionary<string, IReadOnlyList<PageLink>>? RenderedLinks = null,
    IReadOnlyList<string>? SitemapKeys = null)
{
    /// <summary>
    /// Snapshots whose SchemaVersion is below this lack RenderedLinks; bump it whenever a field is
    /// added that older files cannot supply.
    /// </summary>
    public const int CurrentVersion = 3;
    /// <summary>
    /// Set outside the positional parameters, so it is not part of the constructor and defaults to
    /// false unless a caller sets it in an initializer.
    /// </summary>
    public bool IsPartial { get; init; }
}

/// <summary>
/// One saved crawl as it appears in the picker (a listing, not a full load).
/// </summary>
public sealed record SnapshotInfo(
    string FilePath,
    string SiteUrl,
    DateTimeOffset SavedAt,
    int PageCount,
    int AvgAeo,
    int AvgGeo,
    int AvgSeo,
    CrawlMode Mode = CrawlMode.Simple)
{
    public string Label => $"{SiteUrl} — {SavedAt.LocalDateTime:g}";
    /// <summary>
    /// Mode is shown as "Deep" for Advanced and "Quick" for anything else, so a new CrawlMode value
    /// would display as "Quick".
    /// </summary>
    public string Details => $"{SavedAt.LocalDateTime:g} · {(Mode == CrawlMode.Advanced ? "Deep" : "Quick")} · " +
                             $"AEO {AvgAeo} · GEO {AvgGeo} · SEO {AvgSeo}";
}

/// <summary>
/// The browser-side result for one page: Lighthouse's full report plus this page's
/// rendered links, computed in one visit and kept together.
/// </summary>
public sealed record RenderedPageResult(
    string Key,
    LighthouseReport? Report,
    IReadOnlyList<PageLink> Links);

public sealed class FetchResult
{
    public required Uri Url { get; init; }
    public required int StatusCode { get; init; }
    public required string ContentType { get; init; }
    public required string Body { get; init; }
    public required string Location { get; init; }
    public required string XRobotsTag { get; init; }
    public required string Error { get; init; }

    /// <summary>
    /// Every response header, keyed case-insensitively. Defaults to empty.
    /// </summary>
    public IReadOnlyDictionary<string, string> Headers { get; init; } = EmptyHeaders;

    /// <summary>
    /// One shared empty instance backs every FetchResult that sets no headers; it is
    /// case-insensitive so lookups behave the same as on a populated header map.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyHeaders =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

public sealed class CrawlSettings
{
    public int MaxPages { get; init; } = 200;
    public int Concurrency { get; init; } = 5;
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(15);
    public string UserAgent { get; init; } = "RenroNix/1.0 (+AEO-GEO audit)";
    public CrawlMode Mode { get; init; } = CrawlMode.Simple;

    /// <summary>
    /// Wildcard patterns (* and ? only) matched against each URL's path+query. Empty include
    /// list includes everything; exclude always wins.
    /// </summary>
    public IReadOnlyList<string> IncludePatterns { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Checked after the include list and overrides it, so a URL matching both is skipped.
    /// </summary>
    public IReadOnlyList<string> ExcludePatterns { get; init; } = Array.Empty<string>();
    public RuleThresholds Thresholds { get; init; } = new();

    /// <summary>Path to the `lighthouse` executable (global npm package or repo-local node_modules/.bin).</summary>
    public string LighthouseCliPath { get; init; } = "lighthouse";
}

/// <summary>
/// Discovered counts URLs found so far, so it can exceed Crawled while the crawl runs.
/// </summary>
public sealed record CrawlProgress(int Crawled, int Discovered, double UrlsPerSecond);
