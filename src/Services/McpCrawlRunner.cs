/*
 * Runs one crawl of a site from option values, gathers what the crawl engine reports through its
 * events, adds site-wide findings once the crawl ends, and saves the result as a snapshot.
 * RunAsync checks the root URL and, in deep mode, the Lighthouse CLI and Chrome. It then wires
 * engine events into collections guarded by one lock and awaits the engine. Afterwards it copies
 * the collected data and adds orphan, sitemap, redirect-chain and duplicate-text findings to the
 * rows. It then builds the summary that feeds the saved snapshot. The static Summarize overloads
 * and ToPageResult reshape stored rows into result records.
 */
using renronix.Models;

namespace renronix.Services;

public sealed class McpCrawlRunner
{
    private readonly Func<ICrawlEngine> _engineFactory;
    private readonly ProjectStore _store;
    private readonly RuleThresholdsStore _rulesStore;

    /// <summary>
    /// Every dependency is optional, and a null argument falls back to a default instance built
    /// with null.
    /// </summary>
    public McpCrawlRunner(Func<ICrawlEngine>? engineFactory = null,
        ProjectStore? store = null,
        RuleThresholdsStore? rulesStore = null)
    {
        _engineFactory = engineFactory ?? (() => new CrawlEngine(null));
        _store = store ?? new ProjectStore(null);
        _rulesStore = rulesStore ?? new RuleThresholdsStore(null);
    }

    public async Task<(CrawlSnapshot Snapshot, string FilePath)> RunAsync(McpCrawlOptions options,
        CancellationToken ct = default)
    {
        // An address that UrlNormalizer returns null for is rejected before any engine is created.
        var root = UrlNormalizer.Normalize(options.Url)
            ?? throw new ArgumentException("url must be an absolute http(s) address.", nameof(options));
        // Deep mode checks its external tools up front, so a missing tool fails the call before
        // any page is fetched.
        if (options.Mode == CrawlMode.Advanced)
        {
            var cli = LighthouseRuntimeResolver.Resolve(options.LighthouseCliPath, AppContext.BaseDirectory);
            if (!cli.Exists())
                throw new InvalidOperationException("Deep scan needs Lighthouse, but it could not be found.");
            if (ChromeLocator.Find() == null)
                throw new InvalidOperationException("Deep scan needs Google Chrome.");
        }

        // Engine events may arrive from several worker threads, so all three collections share
        // this single lock.
        var gate = new object();
        var rows = new List<PageRow>();
        var reports = new Dictionary<string, LighthouseReport>();
        var renderedLinks = new Dictionary<string, IReadOnlyList<PageLink>>();
        CrawlSummary? completion = null;

        var engine = _engineFactory();
        engine.PageCompleted += row =>
        {
            lock (gate) rows.Add(row);
        };
        engine.PageRendered += result =>
        {
            lock (gate)
            {
                // Indexer assignment means a second render of the same key replaces the earlier
                // report and links rather than throwing.
                reports[result.Key] = result.Report;
                renderedLinks[result.Key] = result.Links;
            }
        };
        // If the engine never raises CrawlCompleted, completion stays null, so site-wide findings
        // are skipped and the snapshot gets no sitemap keys.
        engine.CrawlCompleted += summary => completion = summary;

        // Options are clamped here. A MaxPages of 0 becomes 1, a Concurrency of 50 becomes 20 and
        // one of 0 becomes 1, and a TimeoutSeconds of 0 becomes one second. A blank user agent or
        // CLI path gets a default.
        var settings = new CrawlSettings
        {
            MaxPages = Math.Max(1, options.MaxPages),
            Concurrency = Math.Clamp(options.Concurrency, 1, 20),
            Timeout = TimeSpan.FromSeconds(Math.Max(1, options.TimeoutSeconds)),
            UserAgent = string.IsNullOrWhiteSpace(options.UserAgent) ? "RenroNix/1.0 (+AEO-GEO audit)" : options.UserAgent.Trim(),
            IncludePatterns = options.IncludePatterns ?? Array.Empty<string>(),
            ExcludePatterns = options.ExcludePatterns ?? Array.Empty<string>(),
            Thresholds = _rulesStore.Load(),
            Mode = options.Mode,
            LighthouseCliPath = string.IsNullOrWhiteSpace(options.LighthouseCliPath) ? "lighthouse" : options.LighthouseCliPath.Trim()
        };

        // A fresh pause token is passed, and nothing in this method ever pauses it.
        await engine.RunAsync(root, settings, new PauseTokenSource().Token, ct).ConfigureAwait(false);

        List<PageRow> orderedRows;
        Dictionary<string, LighthouseReport> finalReports;
        Dictionary<string, IReadOnlyList<PageLink>> finalRenderedLinks;
        // The collections are copied under the lock, so later steps work on their own lists and
        // dictionaries.
        lock (gate)
        {
            orderedRows = rows.ToList();
            finalReports = new Dictionary<string, LighthouseReport>(reports);
            finalRenderedLinks = new Dictionary<string, IReadOnlyList<PageLink>>(renderedLinks);
        }
        if (completion != null) ApplyCompletionFindings(orderedRows, completion);

        // The summary is built after completion findings were added, so its issue counts include
        // them, and its SavedAt and averages are reused by the snapshot.
        var summary = Summarize(root.ToString(), DateTimeOffset.Now, options.Mode, orderedRows);
        var snapshot = new CrawlSnapshot(CrawlSnapshot.CurrentVersion, root.ToString(), summary.SavedAt,
            summary.AvgAeo, summary.AvgGeo, summary.AvgSeo, orderedRows.Count, summary.CriticalCount, orderedRows,
            options.Mode, finalReports, finalRenderedLinks, completion?.SitemapKeys.ToList());
        var path = _store.Save(snapshot);
        return (snapshot, path);
    }

    public static McpCrawlSummary Summarize(CrawlSnapshot snapshot, string? filePath = null)
        => Summarize(snapshot.SiteUrl, snapshot.SavedAt, snapshot.Mode, snapshot.Rows, filePath);

    public static McpCrawlSummary Summarize(string siteUrl, DateTimeOffset savedAt, CrawlMode mode,
        IReadOnlyList<PageRow> rows, string? filePath = null)
    {
        // Only rows flagged IsScoredPage feed the score averages, while every row feeds the issue
        // totals.
        var scored = rows.Where(r => r.IsScoredPage).ToList();
        // Issues are grouped by category and each group keeps its count. Groups are sorted by
        // count, with ties broken by ordinal category order, and the first ten are kept; for
        // example, two groups of three put "Broken Link" before "Duplicate Title".
        var topIssues = rows
            .SelectMany(r => r.Issues)
            .GroupBy(i => i.Category)
            .Select(g =>
            {
                // OrderByDescending is stable, so among equally severe issues the first one in row
                // order supplies the finding and fix.
                var representative = g.OrderByDescending(i => SeverityRank(i.Severity)).First();
                return new McpIssueSummary(g.Key, representative.SeverityLabel, g.Count(), representative.Finding, representative.Fix);
            })
            .OrderByDescending(i => i.Count)
            .ThenBy(i => i.Category, StringComparer.Ordinal)
            .Take(10)
            .ToList();

        // Math.Round uses banker's rounding by default, so an average of 72.5 becomes 72. With no
        // scored pages, all three averages are zero.
        return new McpCrawlSummary(
            siteUrl, savedAt, mode == CrawlMode.Advanced ? "deep" : "quick",
            rows.Count, scored.Count,
            scored.Count == 0 ? 0 : (int)Math.Round(scored.Average(r => r.AeoScore)),
            scored.Count == 0 ? 0 : (int)Math.Round(scored.Average(r => r.GeoScore)),
            scored.Count == 0 ? 0 : (int)Math.Round(scored.Average(r => r.SeoScore)),
            rows.Sum(r => r.CriticalCount),
            rows.Sum(r => r.WarningCount),
            rows.SelectMany(r => r.Issues).Count(i => i.Severity == Severity.Info),
            topIssues, filePath);
    }

    public static McpPageResult ToPageResult(PageRow row)
        => new(row.Url, row.StatusCode, row.ContentType, row.AeoScore, row.GeoScore, row.SeoScore,
            row.SchemaState, row.Indexability, row.BotAccess, row.AnswerReady, row.WordCount,
            row.OrderedIssues.Select(i => new McpPageIssueResult(i.SeverityLabel, i.Module, i.Category, i.Finding, i.Fix)).ToList());

    private static void ApplyCompletionFindings(IReadOnlyList<PageRow> rows, CrawlSummary summary)
    {
        foreach (var row in rows)
        {
            // Each check adds its issue only when the row has none of that category yet, so one
            // category appears at most once per row.
            if (summary.OrphanKeys.Contains(row.Key) && row.Issues.All(i => i.Category != "Orphan"))
                row.Issues.Add(new PageIssue { Severity = Severity.Warning, Module = "Tech", Category = "Orphan", Finding = "In sitemap but no internal links point to it.", Fix = "Add an internal link from a relevant page so crawlers and readers can reach it." });
            if (summary.ReverseOrphanKeys.Contains(row.Key) && row.Issues.All(i => i.Category != "Sitemap"))
                row.Issues.Add(new PageIssue { Severity = Severity.Info, Module = "Tech", Category = "Sitemap", Finding = "Linked internally but missing from the sitemap.", Fix = "Add this URL to your XML sitemap." });
            if (summary.RedirectChainKeys.Contains(row.Key) && row.Issues.All(i => i.Category != "Redirect Chain"))
                row.Issues.Add(new PageIssue { Severity = Severity.Warning, Module = "Tech", Category = "Redirect Chain", Finding = "Redirects through another redirect (multi-hop).", Fix = "Point the link at the final URL to remove the extra hop." });
        }
        FlagDuplicates(rows, r => r.Title, "Duplicate Title", Severity.Warning, "This title is used on more than one page.", "Give each page a unique title that describes its specific content.");
        FlagDuplicates(rows, r => r.MetaDescription, "Duplicate Meta", Severity.Warning, "This meta description is used on more than one page.", "Write a unique meta description per page.");
        FlagDuplicates(rows, r => r.H1, "Duplicate H1", Severity.Info, "This H1 is used on more than one page.", "Differentiate each page's H1 to reflect its unique topic.");
    }

    private static void FlagDuplicates(IReadOnlyList<PageRow> rows, Func<PageRow, string?> selector,
        string category, Severity severity, string finding, string fix)
    {
        // Values are normalized before grouping, so "Home  Page" and "home page" count as
        // duplicates. Blank values map to a null key and are never flagged.
        foreach (var group in rows.Where(r => r.IsScoredPage)
                                  .GroupBy(r => NormalizeText(selector(r)))
                                  .Where(g => g.Key != null && g.Count() >= 2))
        {
            foreach (var row in group)
            {
                if (row.Issues.All(i => i.Category != category))
                    row.Issues.Add(new PageIssue { Severity = severity, Module = "SEO", Category = category, Finding = finding, Fix = fix });
            }
        }
    }

    /// <summary>
    /// The text is trimmed and lower-cased invariantly. A null separator array splits on any
    /// whitespace, so runs of spaces, tabs or newlines collapse to single spaces.
    /// </summary>
    private static string? NormalizeText(string? s)
        => string.IsNullOrWhiteSpace(s)
            ? null
            : string.Join(' ', s.Trim().ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Any severity outside the three known values ranks 0, below Info.
    /// </summary>
    private static int SeverityRank(Severity severity) => severity switch
    {
        Severity.Critical => 3,
        Severity.Warning => 2,
        Severity.Info => 1,
        _ => 0
    };
}
