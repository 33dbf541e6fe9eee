/*
 * Covers the Advanced crawl mode, which renders pages with Lighthouse, and the helpers that locate
 * and run that tool. The crawl, PATH and failed-run checks expect a lighthouse command on PATH.
 * The resolver test lays out files in a temporary app directory to steer which source it picks.
 */
using System.Collections.Concurrent;
using renronix.Models;
using renronix.Services;
using Xunit;

namespace renronix.Tests;

public class DeepScanTests
{
    [Fact]
    public async Task Deep_scan_renders_scores_and_crawls_a_page_linked_only_by_script()
    {
        using var site = new TestSite();
        // The /js-only link exists only after the script runs, so reaching it shows that rendered
        // links feed the crawl queue.
        site.Pages["/"] = new(TestSite.Html("Home", "<h1>Home</h1><script>var a = document.createElement('a');" +
            "a.href = '/js-only'; a.textContent = 'JS link'; document.body.appendChild(a);</script>"));
        site.Pages["/js-only"] = new(TestSite.Html("JS only", "<p>Reached by script.</p>"));
        var engine = new CrawlEngine();
        var rendered = new ConcurrentBag<RenderedPageResult>();
        var rows = new ConcurrentBag<PageRow>();
        engine.PageRendered += rendered.Add;
        engine.PageCompleted += rows.Add;
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));

        await engine.RunAsync(new Uri(site.Root), new CrawlSettings { Mode = CrawlMode.Advanced, MaxPages = 5 },
            new PauseTokenSource().Token, cts.Token);

        // Rendered results are keyed by the same normalized key as crawl rows.
        var home = Assert.Single(rendered, r => r.Key == UrlNormalizer.Key(new Uri(site.Root)));
        Assert.Null(home.Report!.Error);
        Assert.Contains(home.Report.Categories, c => c.Id == "seo" && c.Score > 0);
        Assert.Contains(home.Links, l => l.Href == site.Root + "js-only" && l.Anchor == "JS link" && l.IsInternal);
        Assert.Contains(rows, r => r.Key == UrlNormalizer.Key(new Uri(site.Root + "js-only")));
    }

    [Fact]
    public void Resolver_finds_a_file_a_name_on_PATH_the_bundled_copy_or_nothing()
    {
        using var app = new TempDir();
        File.WriteAllText(Path.Combine(app.Sub("tools"), "lh.js"), "");
        // A relative path to an existing file under the app directory runs through node, with the
        // script's full path as the first argument.
        var js = LighthouseRuntimeResolver.Resolve("tools/lh.js", app.Path);
        Assert.Equal("node", Path.GetFileName(js.Executable));
        Assert.Equal([Path.Combine(app.Path, "tools/lh.js")], js.PrefixArgs);

        // Before the bundled copy exists, a bare name resolves from PATH, outside the app
        // directory.
        var onPath = LighthouseRuntimeResolver.Resolve("lighthouse", app.Path);
        Assert.True(onPath.Exists());
        Assert.DoesNotContain(app.Path, onPath.Executable);
        Assert.False(LighthouseRuntimeResolver.Resolve("no-such-lighthouse", app.Path).Exists());

        var bundled = Path.Combine(app.Sub("node_modules/.bin"), "lighthouse");
        File.WriteAllText(bundled, "");
        // A blank name falls back to the node_modules/.bin copy inside the app directory.
        Assert.Equal(bundled, LighthouseRuntimeResolver.Resolve(" ", app.Path).Executable);
    }

    [Fact]
    public async Task Gatherer_maps_a_failed_run_and_a_missing_cli()
    {
        using var site = new TestSite();
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        var runtime = LighthouseRuntimeResolver.Resolve("lighthouse", AppContext.BaseDirectory);

        // A 404 target leaves no categories or links and puts the status into Error; CliMissing
        // stays false because the tool did run.
        var failed = await new LighthouseGatherer(runtime, ChromeLocator.Find()).RenderAsync(new Uri(site.Root + "gone"), cts.Token);
        Assert.False(failed.CliMissing);
        Assert.Empty(failed.Scores.Categories);
        Assert.Contains("Status code: 404", failed.Scores.Error);
        Assert.Empty(failed.Links);

        // An executable that does not exist sets CliMissing, still with an error text, and needs
        // no browser path.
        var missing = await new LighthouseGatherer(new LighthouseRuntime("/no/such/lighthouse", []), null)
            .RenderAsync(new Uri(site.Root), cts.Token);
        Assert.True(missing.CliMissing);
        Assert.NotNull(missing.Scores.Error);
    }
}
