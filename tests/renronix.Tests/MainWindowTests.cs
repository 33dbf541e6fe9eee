/*
 * Headless UI tests that drive a real MainWindow over a view model wired to temp-folder stores and
 * a local test site. CrawledWindow serves robots, a sitemap and two linked pages, shows the window
 * and starts a simple crawl. It then pumps the Avalonia dispatcher until IsCrawling turns false,
 * so bindings and late row updates have landed before any assertion. The tests check resource
 * keys, grid columns per tab and the detail panes. They also check that window placement survives
 * a close and reopen, and that the project list buttons raise their commands and confirmation
 * dialogs.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using renronix.Models;
using renronix.Services;
using renronix.ViewModels;
using renronix.Views;

namespace renronix.Tests;

public class MainWindowTests
{
    /// <summary>A crawled window; the sitemap leaves out /a, so /a gets its finding when the crawl completes.</summary>
    private static (MainWindow, MainWindowViewModel) CrawledWindow(TempDir tmp, TestSite site, string? selectOnArrival = null)
    {
        // Robots names the sitemap, and the sitemap lists only the root, so /a is reached by link
        // alone; that is why its Sitemap finding arrives at completion.
        site.Pages["/robots.txt"] = new($"User-agent: *\nAllow: /\nSitemap: {site.Root}sitemap.xml", "text/plain");
        site.Pages["/sitemap.xml"] = new("<?xml version=\"1.0\"?><urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">" +
            $"<url><loc>{site.Root}</loc></url></urlset>", "application/xml");
        // The home page carries what the detail tabs are checked for: a second heading, an
        // internal link, a nofollow link to a port that is not served, an image and a JSON-LD
        // block.
        site.Pages["/"] = new(TestSite.Html("Home", "<h1>Welcome</h1><h2>More</h2><p>Text.</p><a href=\"/a\">A</a>" +
            "<a href=\"http://localhost:1/x\" rel=\"nofollow\">Out</a><img src=\"/i.png\">" +
            "<script type=\"application/ld+json\">{\"@context\":\"https://schema.org\",\"@type\":\"Organization\",\"name\":\"T\"}</script>"));
        site.Pages["/a"] = new(TestSite.Html("Alpha", "<h1>Alpha</h1><a href=\"/\">Home</a>"));
        // Thresholds and app settings share the settings subfolder of the temp dir; projects are
        // stored at its root.
        var vm = new MainWindowViewModel(new CrawlEngine(), null, new ProjectStore(tmp.Path),
            new RuleThresholdsStore(tmp.Sub("settings")), new AppSettingsStore(tmp.Sub("settings"))) { Url = site.Root };
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // Selecting inside CollectionChanged picks the row the moment it is added, while the crawl
        // is still running; when selectOnArrival is null no crawled row matches, so nothing is
        // selected.
        vm.Rows.CollectionChanged += (_, a) =>
        {
            if (a.NewItems?.OfType<PageRow>().FirstOrDefault(r => r.Url == selectOnArrival) is { } row) vm.SelectedRow = row;
        };
        vm.StartSimpleCommand.Execute(null);
        var sw = Stopwatch.StartNew();
        // Runs dispatcher jobs every 20 ms and fails after 60 s, so a hung crawl ends the test
        // instead of blocking it.
        while (vm.IsCrawling)
        {
            Assert.True(sw.Elapsed < TimeSpan.FromSeconds(60), "the crawl did not finish");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
        // One more pump after IsCrawling drops runs the jobs queued at completion, such as the
        // late finding for /a.
        Dispatcher.UIThread.RunJobs();
        return (window, vm);
    }

    /// <summary>
    /// Looks a control up by its name; the null-forgiving operator means a missing name surfaces as
    /// a NullReferenceException where the control is used.
    /// </summary>
    private static T Named<T>(Window w, string name) where T : Control => w.FindControl<T>(name)!;

    /// <summary>
    /// Collects the Text of every TextBlock under a visual; this is how the tests read what is on
    /// screen.
    /// </summary>
    private static IEnumerable<string?> Texts(Visual v) =>
        v.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text);

    [AvaloniaFact]
    public void Crawl_fills_the_grid_tabs_switch_columns_and_a_selected_row_fills_the_detail()
    {
        using var tmp = new TempDir();
        using var site = new TestSite();
        var (window, vm) = CrawledWindow(tmp, site, selectOnArrival: site.Root + "a");

        // Each key must resolve through the window's resource lookup; the key doubles as the
        // failure message, naming the one that is missing.
        foreach (var key in new[] { "Sev", "Count", "HeadingIndent", "ChevronGlyph", "PctWidth", "Cover", "Mono", "TextSec",
                     "TextPri", "Accent", "AccentBg", "AccentDeep", "AccentEdge", "Hairline", "Chrome", "Chrome2",
                     "IconClose", "IconCompare", "CritBg", "CritFg", "Score", "HasItems" })
            Assert.True(window.TryFindResource(key, out _), key);

        var grid = Named<DataGrid>(window, "RowsGrid");
        // Column Tags are the stable column ids; the selected tab changes which columns are
        // visible, not which exist.
        string[] Visible() => grid.Columns.Where(c => c.IsVisible).Select(c => (string)c.Tag!).ToArray();
        // /a, selected while crawled, gets its Sitemap finding at completion: its cell and the detail show it.
        var late = vm.SelectedRow!;
        Assert.Equal(site.Root + "a", late.Url);
        // Finds the realized DataGridRow bound to the late row, so the Issues cell text can be
        // compared with the view model's count after the late finding.
        var lateRow = grid.GetVisualDescendants().OfType<DataGridRow>().Single(r => r.DataContext == late);
        var issuesCell = grid.Columns.Single(c => (string)c.Tag! == "Issues").GetCellContent(lateRow)!;
        Assert.Equal(late.IssueCount.ToString(), Texts(issuesCell).Single());
        Assert.Contains(Assert.Single(late.Issues, i => i.Category == "Sitemap").Finding, Texts(window));
        // Three rows: robots.txt, the root and /a; the nofollow link to another host adds none.
        Assert.Equal(3, vm.Rows.Count);
        Assert.Equal(["Url", "Status", "AEO", "GEO", "SEO", "Schema", "Issues"], Visible());
        // Tab 0 shows the audit scores; tab 3 swaps them for the Bot and Index columns, while Url,
        // Status and Issues stay.
        vm.SelectedTabIndex = 3;
        Assert.Equal(["Url", "Status", "Bot", "Index", "Issues"], Visible());

        // Setting the grid's selection must flow back to vm.SelectedRow as the very same object.
        grid.SelectedItem = vm.Rows.Single(r => r.Url == site.Root);
        Assert.Same(grid.SelectedItem, vm.SelectedRow);
        var shown = new List<string?>();
        // Each of the six detail tabs is selected, its jobs run and layout updated before its
        // TextBlocks are read, so the texts of all tabs end up in one list.
        for (var tab = 0; tab < 6; tab++)
        {
            vm.DetailTabIndex = tab;
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            shown.AddRange(Texts(window));
        }
        // The expected texts come from different tabs: the first issue, the link to /a, the
        // nofollow mark, the second heading and the placeholder for a URL without a report.
        Assert.Contains(vm.SelectedRow!.Issues[0].Finding, shown);
        Assert.Contains(site.Root + "a", shown);
        Assert.Contains("nofollow", shown);
        Assert.Contains("More", shown);
        Assert.Contains("missing", shown);
        Assert.Contains("No Lighthouse report for this URL; a Deep scan makes one.", shown);
        window.Close();
    }

    [AvaloniaFact]
    public void A_closed_windows_size_and_position_come_back_and_a_position_off_every_screen_is_centred()
    {
        // All three windows share one AppSettingsStore, so the placement one window leaves on
        // close is read by the next.
        using var tmp = new TempDir();
        var settings = new AppSettingsStore(tmp.Sub("settings"));
        MainWindow Open() => new()
        {
            DataContext = new MainWindowViewModel(new CrawlEngine(), null, new ProjectStore(tmp.Path),
                new RuleThresholdsStore(tmp.Sub("settings")), settings),
        };

        var first = Open();
        first.Show();
        (first.Width, first.Height, first.Position) = (1200, 700, new PixelPoint(40, 30));
        Dispatcher.UIThread.RunJobs();
        first.Close();
        var second = Open();
        second.Show();
        Assert.Equal((1200d, 700d, new PixelPoint(40, 30)), (second.Width, second.Height, second.Position));

        // Moves the window far off every screen before closing; the next open must centre it
        // instead of restoring this position.
        second.Position = new PixelPoint(-5000, -5000);
        second.Close();
        var third = Open();
        third.Show();
        var screen = third.Screens.Primary!;
        // Width and height are device-independent units while Center takes pixels, so both are
        // multiplied by the screen's Scaling; at 1.5, 1200 becomes 1800.
        Assert.Equal(WindowPlacement.Center(screen.WorkingArea, (int)(1200 * screen.Scaling), (int)(700 * screen.Scaling)),
            third.Position);
        third.Close();
    }

    [AvaloniaFact]
    public void Project_buttons_reach_their_commands_and_deletes_ask_first()
    {
        using var tmp = new TempDir();
        using var site = new TestSite();
        var (window, vm) = CrawledWindow(tmp, site);
        // One crawl of one site makes exactly one project group.
        var group = Assert.Single(vm.Projects);
        Button Find(Func<Button, bool> match) =>
            Named<ItemsControl>(window, "ProjectList").GetVisualDescendants().OfType<Button>().Single(match);
        // Raising ClickEvent goes through the button's own click handling, unlike the Load check,
        // which calls the command directly.
        void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Icon buttons without text are told apart by their tooltip string.
        Button Tip(string tip) => Find(b => ToolTip.GetTip(b) as string == tip);

        var recrawl = Tip("Crawl this domain again");
        Assert.Same(vm.ReCrawlProjectCommand, recrawl.Command);
        Assert.Equal(group.Domain, recrawl.CommandParameter);
        var load = Find(b => b.Content as string == "Load");
        // Executing Load's command with its own parameter switches the view model to the saved
        // crawl.
        load.Command!.Execute(load.CommandParameter);
        Assert.True(vm.ViewingSaved);

        // Delete opens a ConfirmDialog owned by the window; closing it with false cancels, so the
        // crawl stays in History.
        Click(Tip("Delete this saved crawl"));
        Assert.IsType<ConfirmDialog>(Assert.Single(window.OwnedWindows)).Close(false);
        Dispatcher.UIThread.RunJobs();
        Assert.Single(vm.History);
        // The ▾ button toggles the group, which starts expanded.
        Click(Find(b => b.Content as string == "▾"));
        Assert.False(group.IsExpanded);

        // Confirming with true removes the project and every one of its crawls from History.
        Click(Tip("Delete this project and all its crawls"));
        Assert.Single(window.OwnedWindows).Close(true);
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(vm.Projects);
        Assert.Empty(vm.History);
    }
}
