/*
 * Tests MainWindowViewModel without a window. Each test builds it over temp-folder stores with a
 * poster that runs actions inline, points it at a local TestSite and polls IsCrawling until the
 * crawl ends. They cover the rows and status text of a finished crawl, filter counts and duplicate
 * findings, and sorting by the selected tab while rows arrive. Stop and clear during a crawl and
 * recovery of an autosaved partial crawl are covered too. Several tests hook CrawlEngine events to
 * act at an exact point in the crawl.
 */
using System.Diagnostics;
using renronix.Models;
using renronix.Services;
using renronix.ViewModels;
using Xunit;

namespace renronix.Tests;

public class MainWindowViewModelTests
{
    /// <summary>The view model as App builds it, over temp-folder stores, posting synchronously.</summary>
    private static MainWindowViewModel Vm(TempDir tmp, TestSite site, CrawlEngine? engine = null) =>
        new(engine ?? new CrawlEngine(), a => a(), new ProjectStore(tmp.Path),
            new RuleThresholdsStore(tmp.Sub("settings")), new AppSettingsStore(tmp.Sub("settings")))
        { Url = site.Root, Concurrency = 1 };

    /// <summary>
    /// Starts a simple crawl and yields every 20 ms until IsCrawling is false, failing after 60 s;
    /// no dispatcher needs pumping because the poster runs actions inline.
    /// </summary>
    private static async Task Crawl(MainWindowViewModel vm)
    {
        vm.StartSimpleCommand.Execute(null);
        var sw = Stopwatch.StartNew();
        while (vm.IsCrawling)
        {
            Assert.True(sw.Elapsed < TimeSpan.FromSeconds(60), "the crawl did not finish");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Every site built here has a robots.txt naming sitemap.xml; tests that want a sitemap add
    /// one, and the others leave it unserved.
    /// </summary>
    private static TestSite Site(params (string Path, string Title, string Body)[] pages)
    {
        var site = new TestSite();
        site.Pages["/robots.txt"] = new($"User-agent: *\nAllow: /\nSitemap: {site.Root}sitemap.xml", "text/plain");
        foreach (var (path, title, body) in pages) site.Pages[path] = new(TestSite.Html(title, body));
        return site;
    }

    /// <summary>
    /// Finds a filter leaf by label across all visible groups; Single fails if the label is missing
    /// or appears twice.
    /// </summary>
    private static FilterNode Leaf(MainWindowViewModel vm, string label) =>
        vm.VisibleFilters.SelectMany(g => g.Children).Single(n => n.Label == label);

    [Fact]
    public async Task QuickScan_ListsTheRows_AndSavesTheCrawlToHistory()
    {
        using var tmp = new TempDir();
        // Vm sets Concurrency to 1, and the row order asserted below is robots.txt, root, a, b.
        using var site = Site(("/", "Home", "<a href=\"/a\">A</a> <a href=\"/b\">B</a>"),
            ("/a", "Alpha", "<h1>Alpha</h1><p>Alpha page.</p>"), ("/b", "Beta", "<h1>Beta</h1><p>Beta page.</p>"));
        site.Pages["/sitemap.xml"] = new("<?xml version=\"1.0\"?><urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">" +
            $"<url><loc>{site.Root}</loc></url><url><loc>{site.Root}a</loc></url><url><loc>{site.Root}b</loc></url></urlset>",
            "application/xml");
        var vm = Vm(tmp, site);

        await Crawl(vm);

        // robots.txt is a row of its own, so four URLs are reported although the sitemap lists
        // three; every crawled page is in the sitemap, giving 0 orphans.
        Assert.Equal(new[] { "robots.txt", "", "a", "b" }.Select(p => site.Root + p), vm.Rows.Select(r => r.Url));
        Assert.Equal("Completed — 4 URLs · 3 sitemap URLs · 0 orphans · saved to History.", vm.StatusText);
        var saved = Assert.Single(vm.History);
        Assert.Equal((site.Root, 4, CrawlMode.Simple), (saved.SiteUrl, saved.PageCount, saved.Mode));
        // Reloading through a fresh ProjectStore shows the crawl was written to disk, not only
        // kept in memory.
        Assert.Equal(4, new ProjectStore(tmp.Path).Load(saved.FilePath)!.Rows.Count);
    }

    [Fact]
    public async Task Filters_CountAndNarrowTheRows_DuplicatesAreFlagged_AndClearEmptiesAll()
    {
        using var tmp = new TempDir();
        // /b's title and H1 differ from /a's only in case and spacing, yet must count as
        // duplicates; /missing is linked but has no page.
        using var site = Site(
            ("/", "Home", "<a href=\"/a\">A</a><a href=\"/b\">B</a><a href=\"/c\">C</a><a href=\"/missing\">M</a>"),
            ("/a", "Same Title", "<h1>Hello</h1><p>First.</p>"),
            ("/b", "  same   TITLE ", "<h1> hello </h1><p>Second.</p>"),
            ("/c", "Other", "<h1>Other</h1><p>Third.</p>"));
        var vm = Vm(tmp, site);

        await Crawl(vm);

        // Six rows: robots.txt, root, a, b, c and missing; the one error is /missing, and the
        // duplicate-title pair is /a and /b.
        Assert.Equal((6, 1, 2), (Leaf(vm, "All crawled URLs").Count, Leaf(vm, "Errors (4xx / 5xx)").Count,
            Leaf(vm, "Duplicate title").Count));
        // Categories are sorted ordinally, so the comparison does not depend on the order the
        // findings were added.
        string[] Dups(string path) => vm.AllCrawledRows.Single(r => r.Url == site.Root + path).Issues
            .Select(i => i.Category).Where(c => c.StartsWith("Duplicate")).Order(StringComparer.Ordinal).ToArray();
        // Neither page sets a meta description, yet both are expected to carry Duplicate Meta as
        // well.
        Assert.Equal(new[] { "Duplicate H1", "Duplicate Meta", "Duplicate Title" }, Dups("a"));
        Assert.Equal(Dups("a"), Dups("b"));
        Assert.Empty(Dups("c"));
        Assert.Empty(Dups(""));

        // A filter narrows Rows while AllCrawledRows keeps all six, which the banner reports as 1
        // of 6.
        vm.SelectedFilter = Leaf(vm, "Errors (4xx / 5xx)");
        Assert.Equal(site.Root + "missing", Assert.Single(vm.Rows).Url);
        Assert.True(vm.IsFiltered);
        Assert.Equal("Filtered: Errors (4xx / 5xx) — 1 of 6 URLs", vm.FilterBannerText);
        vm.ClearFilterCommand.Execute(null);
        Assert.False(vm.IsFiltered);
        Assert.Equal(6, vm.Rows.Count);

        // Clear resets the rows, counters and every filter count, but the saved crawl stays in
        // History.
        vm.ClearCommand.Execute(null);
        Assert.Empty(vm.Rows);
        Assert.Equal(0, vm.PagesCrawled);
        Assert.All(vm.VisibleFilters.SelectMany(g => g.Children.Append(g)), n => Assert.Equal(0, n.Count));
        Assert.Equal("Enter a URL to crawl.", vm.StatusText);
        Assert.Single(vm.History);
    }

    [Fact]
    public async Task TabSort_HoldsForLiveInserts_AndResortsOnTabChange()
    {
        using var tmp = new TempDir();
        using var site = Site(
            ("/", "Home", "<a href=\"/missing\">M</a><a href=\"/rich\">R</a><a href=\"/thin\">T</a>"),
            ("/rich", "A page about widgets and how to choose one",
                "<h1>Widgets</h1><p>" + string.Concat(Enumerable.Repeat("Widgets are small parts used in many machines. ", 60)) + "</p>"),
            ("/thin", "Thin", "<p>Short.</p>"));
        var engine = new CrawlEngine();
        var vm = Vm(tmp, site, engine);
        // Tab 5 sorts by issue count, most first; the PageCompleted check counts every moment a
        // live insert breaks that order.
        vm.SelectedTabIndex = 5;   // Issues: most issues first
        var outOfOrder = 0;
        engine.PageCompleted += _ =>
        {
            // OrderByDescending is stable, so rows with equal issue counts must also keep their
            // order from AllCrawledRows.
            if (!vm.Rows.SequenceEqual(vm.AllCrawledRows.OrderByDescending(r => r.IssueCount))) outOfOrder++;
        };

        await Crawl(vm);

        Assert.Equal(0, outOfOrder);
        // Five rows: robots.txt, root, missing, rich and thin.
        Assert.Equal(5, vm.Rows.Count);
        // Switching tabs re-sorts the rows already present, without a new crawl.
        vm.SelectedTabIndex = 1;   // AEO Audit: lowest AEO first
        Assert.Equal(vm.AllCrawledRows.OrderBy(r => r.AeoScore), vm.Rows);
    }

    [Fact]
    public async Task Stop_SavesTheCrawlSoFarToHistory_WithoutReportingAFailure()
    {
        using var tmp = new TempDir();
        using var site = Site(("/", "Home", "<a href=\"/a\">A</a>"), ("/a", "A", "<p>Page.</p>"));
        var engine = new CrawlEngine();
        var vm = Vm(tmp, site, engine);
        // Stops as soon as the robots.txt row completes, so only that one URL is saved.
        engine.PageCompleted += r => { if (r.Url.EndsWith("robots.txt")) vm.StopCommand.Execute(null); };

        await Crawl(vm);

        Assert.Equal(1, Assert.Single(vm.History).PageCount);
        Assert.Equal("Stopped — 1 URLs saved to History (partial).", vm.StatusText);
        Assert.Null(vm.ErrorText);
        // A user stop writes a normal History entry and leaves no recovery file.
        Assert.False(new ProjectStore(tmp.Path).HasPartial);
    }

    [Fact]
    public async Task ClearMidCrawl_ThenANewCrawl_StaysRunningUntilItsOwnEnd()
    {
        using var tmp = new TempDir();
        using var site = Site(("/", "Home", "<a href=\"/a\">A</a>"), ("/a", "A", "<p>Page.</p>"));
        var engine = new CrawlEngine();
        var vm = Vm(tmp, site, engine);
        var restarted = false;
        var completed = new TaskCompletionSource<bool>();
        // On the first completed page, clears and starts a new crawl while the first run is still
        // going; the flag stops the handler from restarting twice.
        engine.PageCompleted += _ =>
        {
            if (restarted) return;
            restarted = true;
            vm.ClearCommand.Execute(null);
            vm.StartSimpleCommand.Execute(null);
        };
        // Records IsCrawling at the first CrawlCompleted; true means the first run's end did not
        // mark the second run as finished.
        engine.CrawlCompleted += _ => completed.TrySetResult(vm.IsCrawling);

        await Crawl(vm);

        Assert.True(await completed.Task.WaitAsync(TimeSpan.FromSeconds(60)), "the first run's end stopped the second");
        // Only the second run is saved, with all three URLs: robots.txt, root and /a.
        Assert.Equal(3, Assert.Single(vm.History).PageCount);
    }

    [Fact]
    public async Task AutosavedPartial_IsOfferedAtStart_AndDiscardedOrReopened()
    {
        using var tmp = new TempDir();
        using var site = Site(("/", "Home", "<a href=\"/a\">A</a>"), ("/a", "A", "<p>Page.</p>"));
        var engine = new CrawlEngine();
        var interrupted = Vm(tmp, site, engine);
        // CancelForShutdown once the root page completes leaves an autosaved partial and no
        // History entry.
        engine.PageCompleted += r => { if (r.Url == site.Root) interrupted.CancelForShutdown(); };
        await Crawl(interrupted);
        var store = new ProjectStore(tmp.Path);
        var partial = store.LoadPartial()!;
        Assert.Empty(store.List());

        // A new view model over the same folder finds the partial when constructed and offers it
        // with its URL count.
        var vm = Vm(tmp, site);
        Assert.True(vm.HasRecoverablePartial);
        Assert.Equal($"Recover interrupted crawl of {site.Root} — {partial.Rows.Count} URLs?", vm.RecoverablePartialText);
        // Discarding deletes the recovery file, so the next view model offers nothing.
        vm.DiscardPartialCommand.Execute(null);
        Assert.False(store.HasPartial);
        Assert.False(Vm(tmp, site).HasRecoverablePartial);

        store.SavePartial(partial);
        // A plain file where the site's project folder would go makes the History save fail;
        // reopening must then keep the recovery file instead of losing the crawl.
        var blocker = Path.Combine(tmp.Path, "projects", "127.0.0.1");
        File.WriteAllText(blocker, "");   // History can't be written: the recovery file stays
        Vm(tmp, site).ReopenPartialCommand.Execute(null);
        Assert.True(store.HasPartial);
        File.Delete(blocker);
        vm = Vm(tmp, site);
        // With the blocker gone, reopening shows the rows as a saved view, stores them in History
        // as a full crawl and removes the recovery file.
        vm.ReopenPartialCommand.Execute(null);
        Assert.Equal(partial.Rows.Select(r => r.Url), vm.Rows.Select(r => r.Url));
        Assert.True(vm.ViewingSaved);
        Assert.False(vm.HasRecoverablePartial);
        Assert.False(store.HasPartial);
        Assert.False(store.Load(Assert.Single(vm.History).FilePath)!.IsPartial);
    }
}
