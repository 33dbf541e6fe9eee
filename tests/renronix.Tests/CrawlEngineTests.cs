/*
 * Drives CrawlEngine end to end against a local TestSite, checking what it publishes through
 * PageCompleted and CrawlCompleted. Run wires those events into a queue and a summary field before
 * each run starts. Tests then compare row URLs, the server's hit counts and the summary's sitemap,
 * orphan and redirect keys. The pause and cancel tests flip a PauseTokenSource or cancel the token
 * from inside an event handler, so they act at a known point in the crawl.
 */
using System.Collections.Concurrent;
using renronix.Models;
using renronix.Services;
using Xunit;

namespace renronix.Tests;

public class CrawlEngineTests
{
    /// <summary>
    /// Upper bound on each awaited run, so a stalled crawl fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Long = TimeSpan.FromSeconds(60);

    /// <summary>One engine run over a site, with every row and the summary it published.</summary>
    private sealed class Run
    {
        public readonly CrawlEngine Engine = new();
        /// <summary>
        /// A ConcurrentQueue, since PageCompleted may be raised on other threads.
        /// </summary>
        public readonly ConcurrentQueue<PageRow> Rows = new();
        public volatile CrawlSummary? Summary;
        /// <summary>
        /// Handlers are attached in the constructor, before Start, so the first row is never
        /// missed.
        /// </summary>
        public Run() { Engine.PageCompleted += Rows.Enqueue; Engine.CrawlCompleted += s => Summary = s; }

        public Task Start(TestSite site, CrawlSettings? settings = null, PauseTokenSource? pause = null,
            CancellationToken ct = default) =>
            Engine.RunAsync(new Uri(site.Root), settings ?? new CrawlSettings(), (pause ?? new()).Token, ct);

        /// <summary>
        /// Root ends in a slash, so paths are passed without one; Single also fails if a URL was
        /// reported twice.
        /// </summary>
        public PageRow Row(TestSite site, string path) => Rows.Single(r => r.Url == site.Root + path);
    }

    private static TestSite.Page Redirect(string to, int status = 301) =>
        new("moved", Status: status, Headers: new Dictionary<string, string> { ["Location"] = to });

    private static string Sitemap(TestSite site, params string[] paths) =>
        "<?xml version=\"1.0\"?><urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">" +
        string.Concat(paths.Select(p => $"<url><loc>{site.Root}{p}</loc></url>")) + "</urlset>";

    [Fact]
    public async Task Crawl_ReportsRobotsFirst_SkipsDisallowed_AndFlagsOrphansAndPagesOutsideTheSitemap()
    {
        using var site = new TestSite();
        // The robots file both blocks /private and names the sitemap, which is how the crawl finds
        // it.
        site.Pages["/robots.txt"] = new($"User-agent: *\nDisallow: /private\nSitemap: {site.Root}sitemap.xml", "text/plain");
        site.Pages["/sitemap.xml"] = new(Sitemap(site, "", "a", "orphan"), "application/xml");
        site.Pages["/"] = new(TestSite.Html("Home", "<a href=\"/a\">A</a><a href=\"/b\">B</a><a href=\"/private/secret\">S</a>"));
        foreach (var p in new[] { "a", "b", "orphan", "private/secret" })
            site.Pages["/" + p] = new(TestSite.Html(p, "<p>Page.</p>"));

        var run = new Run();
        await run.Start(site).WaitAsync(Long);

        // robots.txt is reported before any page.
        Assert.Equal(site.Root + "robots.txt", run.Rows.First().Url);
        Assert.Equal(new[] { "", "a", "b", "orphan", "private/secret", "robots.txt" }.Select(p => site.Root + p),
            run.Rows.Select(r => r.Url).Order(StringComparer.Ordinal));
        var blocked = run.Row(site, "private/secret");
        Assert.Equal((0, "Blocked"), (blocked.StatusCode, blocked.Indexability));
        Assert.Contains(blocked.Issues, i => i.Finding == "Disallowed by robots.txt; not fetched.");
        // No request reached the server for the disallowed page.
        Assert.False(site.Hits.ContainsKey("/private/secret"));

        var s = run.Summary!;
        // Keys are host plus path without scheme or port: an orphan is listed in the sitemap but
        // linked from nowhere, while the reverse list holds crawled pages that the sitemap omits.
        Assert.Equal(new[] { "127.0.0.1/orphan" }, s.OrphanKeys);
        Assert.Equal(new[] { "127.0.0.1/b", "127.0.0.1/private/secret" }, s.ReverseOrphanKeys.Order(StringComparer.Ordinal));
        Assert.Equal((true, 1, 3), (s.SitemapFound, s.SitemapCount, s.SitemapUrlCount));
        Assert.Empty(s.RedirectChainKeys);
    }

    [Fact]
    public async Task Crawl_FollowsRedirects_FlagsChainsAndOffSiteTargets_AndRefetchesASelfRedirectOnce()
    {
        using var site = new TestSite();
        site.Pages["/"] = new(TestSite.Html("Home", "<a href=\"/old\">O</a><a href=\"/away\">W</a><a href=\"/self\">S</a>"));
        site.Pages["/old"] = Redirect("/mid");
        site.Pages["/mid"] = Redirect("/new");
        site.Pages["/new"] = new(TestSite.Html("New", "<p>Final.</p>"));
        // The target names the local machine by a different host name than the root, so the
        // redirect counts as off-site even on the same port.
        site.Pages["/away"] = Redirect($"http://localhost:{site.Port}/elsewhere", 302);
        site.Pages["/self"] = Redirect("/self");

        var run = new Run();
        await run.Start(site).WaitAsync(Long);

        Assert.Equal((301, "/mid"), (run.Row(site, "old").StatusCode, run.Row(site, "old").RedirectTarget));
        Assert.Equal(301, run.Row(site, "mid").StatusCode);
        Assert.Equal(200, run.Row(site, "new").StatusCode);
        // Only the start of the two-hop chain, old to mid to new, is keyed.
        Assert.Equal(new[] { "127.0.0.1/old" }, run.Summary!.RedirectChainKeys);
        Assert.Contains(run.Row(site, "away").Issues, i => i.Category == "Off-site Redirect");
        Assert.DoesNotContain(run.Rows, r => r.Url.Contains("localhost"));
        // The self-redirect is fetched exactly twice, each time producing a row, so the loop stops
        // after one repeat.
        Assert.Equal(2, site.Hits["/self"]);
        Assert.Equal(2, run.Rows.Count(r => r.Url == site.Root + "self"));
    }

    [Fact]
    public async Task Crawl_StopsAtMaxPages_AndThenSkipsTheOrphanCheck()
    {
        using var site = new TestSite();
        site.Pages["/sitemap.xml"] = new(Sitemap(site, "", "p1", "p2", "p3", "p4"), "application/xml");
        site.Pages["/"] = new(TestSite.Html("Home", "<p>No links.</p>"));
        for (var i = 1; i <= 4; i++) site.Pages[$"/p{i}"] = new(TestSite.Html($"P{i}", "<p>Page.</p>"));

        var run = new Run();
        await run.Start(site, new CrawlSettings { MaxPages = 2, Concurrency = 1 }).WaitAsync(Long);

        // robots.txt does not count toward MaxPages.
        Assert.Equal(2, run.Rows.Count(r => !r.Url.EndsWith("robots.txt")));
        Assert.Equal(2, site.Hits.Where(h => h.Key == "/" || h.Key.StartsWith("/p")).Sum(h => h.Value));
        // With the sitemap only partly crawled, no orphans are reported.
        Assert.Empty(run.Summary!.OrphanKeys);
    }

    [Fact]
    public async Task Pause_HoldsTheCrawlUntilResumed()
    {
        using var site = new TestSite();
        site.Pages["/"] = new(TestSite.Html("Home", "<a href=\"/a\">A</a>"));
        site.Pages["/a"] = new(TestSite.Html("A", "<p>Page.</p>"));
        var pause = new PauseTokenSource { IsPaused = true };
        var run = new Run();
        var robotsSeen = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Fires on the robots row, which arrives even while the crawl is paused.
        run.Engine.PageCompleted += _ => robotsSeen.TrySetResult();

        var task = run.Start(site, new CrawlSettings { Concurrency = 1 }, pause);
        await robotsSeen.Task.WaitAsync(Long);
        // Leaves half a second for any fetch to slip through before checking that the home page
        // was never requested.
        await Task.Delay(500);
        Assert.False(task.IsCompleted);
        Assert.False(site.Hits.ContainsKey("/"));

        pause.IsPaused = false;
        await task.WaitAsync(Long);
        Assert.NotNull(run.Summary);
        Assert.Equal(200, run.Row(site, "a").StatusCode);
    }

    [Fact]
    public async Task Cancel_EndsThePausedCrawlWithoutASummary()
    {
        using var site = new TestSite();
        site.Pages["/"] = new(TestSite.Html("Home", "<a href=\"/a\">A</a><a href=\"/b\">B</a>"));
        var pause = new PauseTokenSource();
        using var cts = new CancellationTokenSource();
        var run = new Run();
        var homeSeen = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Pauses from inside the home page's handler so the crawl halts right after the home row;
        // cancellation then arrives while it waits.
        run.Engine.PageCompleted += r =>
        {
            if (r.Url != site.Root) return;
            pause.IsPaused = true;
            homeSeen.TrySetResult();
        };

        var task = run.Start(site, new CrawlSettings { Concurrency = 1 }, pause, cts.Token);
        await homeSeen.Task.WaitAsync(Long);
        cts.Cancel();
        // Awaiting completes without throwing, so cancellation ends RunAsync normally.
        await task.WaitAsync(Long);

        // A cancelled run publishes no summary, and only the rows finished before the pause
        // remain.
        Assert.Null(run.Summary);
        Assert.Equal(new[] { site.Root + "robots.txt", site.Root }, run.Rows.Select(r => r.Url));
    }
}
