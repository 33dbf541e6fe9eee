namespace renronix.Services;

/// <summary>
/// Summary of a saved crawl returned by MCP tools.
/// </summary>
/// <param name="SiteUrl">Start URL that seeded the crawl.</param>
/// <param name="SavedAt">Timestamp the crawl was persisted.</param>
/// <param name="Mode">Crawl mode.</param>
/// <param name="PageCount">Total pages visited.</param>
/// <param name="ScoredPageCount">Pages that received scores.</param>
/// <param name="AvgAeo">Average AEO score across scored pages.</param>
/// <param name="AvgGeo">Average GEO score across scored pages.</param>
/// <param name="AvgSeo">Average SEO score across scored pages.</param>
/// <param name="CriticalCount">Total critical findings across the crawl.</param>
/// <param name="WarningCount">Total warning findings across the crawl.</param>
/// <param name="InfoCount">Total info findings across the crawl.</param>
/// <param name="TopIssues">Most common issues grouped by category and severity.</param>
/// <param name="FilePath">Path to the saved crawl file on disk.</param>
public sealed record McpCrawlSummary(
    string SiteUrl,
    DateTimeOffset SavedAt,
    string Mode,
    int PageCount,
    int ScoredPageCount,
    int AvgAeo,
    int AvgGeo,
    int AvgSeo,
    int CriticalCount,
    int WarningCount,
    int InfoCount,
    IReadOnlyList<McpIssueSummary> TopIssues,
    string? FilePath = null);

/// <summary>
/// Top-issue bucket (category × severity × example finding) in a crawl summary.
/// </summary>
/// <param name="Category">Issue category.</param>
/// <param name="Severity">Severity label.</param>
/// <param name="Count">Number of occurrences across the crawl.</param>
/// <param name="ExampleFinding">Representative finding.</param>
/// <param name="ExampleFix">Representative suggested fix accompanying <see cref="ExampleFinding"/>.</param>
public sealed record McpIssueSummary(
    string Category,
    string Severity,
    int Count,
    string ExampleFinding,
    string ExampleFix);

/// <summary>
/// One stored crawl in a list of past crawls.
/// </summary>
/// <param name="Id">Identifier of the stored crawl.</param>
/// <param name="SiteUrl">Root URL the crawl started from.</param>
/// <param name="SavedAt">Timestamp the crawl was persisted.</param>
/// <param name="Mode">Crawl mode.</param>
/// <param name="PageCount">Total pages visited.</param>
/// <param name="AvgAeo">Average AEO score across scored pages.</param>
/// <param name="AvgGeo">Average GEO score across scored pages.</param>
/// <param name="AvgSeo">Average SEO score across scored pages.</param>
public sealed record McpCrawlListItem(
    string Id,
    string SiteUrl,
    DateTimeOffset SavedAt,
    string Mode,
    int PageCount,
    int AvgAeo,
    int AvgGeo,
    int AvgSeo);

/// <summary>
/// Summary block plus a page of per-page results from a stored crawl.
/// </summary>
/// <param name="Summary">Crawl-level rollup (scores, counts, top issues).</param>
/// <param name="Rows">Per-page rows.</param>
/// <param name="ReturnedRows">Rows included in this response.</param>
/// <param name="TotalRows">Total rows in the underlying crawl.</param>
public sealed record McpCrawlResult(
    McpCrawlSummary Summary,
    IReadOnlyList<McpPageResult> Rows,
    int ReturnedRows,
    int TotalRows);

/// <summary>
/// One crawled page in a crawl result.
/// </summary>
/// <param name="Url">Page URL.</param>
/// <param name="StatusCode">HTTP status code.</param>
/// <param name="ContentType">Response content type.</param>
/// <param name="AeoScore">AEO score.</param>
/// <param name="GeoScore">GEO score.</param>
/// <param name="SeoScore">SEO score.</param>
/// <param name="SchemaState">Detected Q&amp;A schema state.</param>
/// <param name="Indexability">Indexability verdict.</param>
/// <param name="BotAccess">AI-bot access verdict.</param>
/// <param name="AnswerReady">Answer-readiness verdict.</param>
/// <param name="WordCount">Words of main content.</param>
/// <param name="Issues">The page's findings, most severe first.</param>
public sealed record McpPageResult(
    string Url,
    int StatusCode,
    string ContentType,
    int AeoScore,
    int GeoScore,
    int SeoScore,
    string SchemaState,
    string Indexability,
    string BotAccess,
    string AnswerReady,
    int WordCount,
    IReadOnlyList<McpPageIssueResult> Issues);

/// <summary>
/// One finding on a page in a crawl result.
/// </summary>
/// <param name="Severity">Severity label.</param>
/// <param name="Module">Module that raised it.</param>
/// <param name="Category">Issue category.</param>
/// <param name="Finding">What was found.</param>
/// <param name="Fix">Suggested fix.</param>
public sealed record McpPageIssueResult(
    string Severity,
    string Module,
    string Category,
    string Finding,
    string Fix);
