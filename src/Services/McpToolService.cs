using System.Text.Json;
using renronix.Models;

namespace renronix.Services;

public sealed record McpServerStatus(
    bool Running,
    string? Url,
    int Port);

public sealed record McpToolResult(
    object StructuredContent,
    string Text);

/// <summary>
/// Defaults match the advertised tool schema (50 pages, concurrency 5, 15 second timeout). A null
/// IncludePatterns or ExcludePatterns means no patterns were given.
/// </summary>
public sealed record McpCrawlOptions(
    string Url,
    int MaxPages = 50,
    CrawlMode Mode = CrawlMode.Simple,
    int Concurrency = 5,
    int TimeoutSeconds = 15,
    string UserAgent = "RenroNix/1.0 (+AEO-GEO audit)",
    IReadOnlyList<string>? IncludePatterns = null,
    IReadOnlyList<string>? ExcludePatterns = null,
    string LighthouseCliPath = "lighthouse");
