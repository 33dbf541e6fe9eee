/*
 * Tests the Preferences and Compare view models and their windows against temp-folder stores. Rule
 * thresholds saved from PreferencesViewModel must reach the next crawl, while Reset only restores
 * defaults in the editor. Compare is fed hand-built snapshots through Save and checked for score
 * deltas, row ordering, a warning across sites and a missing file. A headless test opens both
 * windows and checks that every StaticResource key in their .axaml resolves.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using renronix.Models;
using renronix.Services;
using renronix.ViewModels;
using renronix.Views;
using Xunit;

namespace renronix.Tests;

public class PreferencesCompareTests
{
    /// <summary>
    /// All three stores share one folder here, unlike the view model tests, which keep settings in
    /// a subfolder.
    /// </summary>
    private static MainWindowViewModel NewMain(string dir) =>
        new(new CrawlEngine(), a => a(), new ProjectStore(dir), new RuleThresholdsStore(dir), new AppSettingsStore(dir));

    /// <summary>
    /// A minimal HTML row whose three audit scores all equal score, so deltas between two rows are
    /// plain differences.
    /// </summary>
    private static PageRow Row(string url, int score) => new()
    {
        Url = url, StatusCode = 200, ContentType = "text/html", AeoScore = score, GeoScore = score, SeoScore = score,
        SchemaState = "None", Citability = 0, Indexability = "Indexable", BotAccess = "Allowed", AnswerReady = "No", WordCount = 0,
    };

    /// <summary>
    /// Later minutes are newer and sort first in History; avg fills all three average scores, and
    /// the page count is the number of rows.
    /// </summary>
    private static void Save(ProjectStore store, string site, int minute, int avg, params PageRow[] rows) =>
        store.Save(new CrawlSnapshot(3, site, new DateTimeOffset(2025, 1, 1, 0, minute, 0, TimeSpan.Zero),
            avg, avg, avg, rows.Length, 0, rows));

    [Fact]
    public async Task Saved_thresholds_apply_to_the_next_crawl_and_reset_stays_unsaved()
    {
        using var dir = new TempDir();
        using var site = new TestSite();
        // The title is exactly 40 characters: over the saved maximum of 35 but under the default
        // of 60, so only the saved threshold produces a finding.
        site.Pages["/"] = new(TestSite.Html("A page title of forty characters exactly", "<h1>Hello</h1><p>Some words.</p>"));
        var rules = new RuleThresholdsStore(dir.Path);
        var main = NewMain(dir.Path);
        main.Url = site.Root;
        // One page at most keeps the crawl short.
        main.MaxPages = 1;
        var prefs = new PreferencesViewModel(main, rules);

        prefs.TitleMax = 35;
        prefs.SaveCommand.Execute(null);
        main.StartCommand.Execute(null);
        // Polls up to 600 times at 100 ms, about 60 s, and stops early once the crawl ends.
        for (var i = 0; i < 600 && main.IsCrawling; i++) await Task.Delay(100, TestContext.Current.CancellationToken);
        Assert.Contains(main.AllCrawledRows.Single(r => r.Url == site.Root).Issues, i => i.Finding == "Title is 40 characters (ideal 30-35).");

        // Reset puts the editor back to the default 60 without saving; the store still holds 35.
        prefs.ResetCommand.Execute(null);
        Assert.Equal(60, prefs.TitleMax);
        Assert.Equal(35, rules.Load().TitleMax);
    }

    [Fact]
    public void Compare_shows_deltas_regressions_first_warns_across_sites_and_reports_a_missing_crawl()
    {
        using var dir = new TempDir();
        var store = new ProjectStore(dir.Path);
        const string s = "https://site.test/";
        // From minute 1 to minute 2, up rises by 10, down falls by 5, same is unchanged, gone
        // disappears and new appears; the averages go from 50 to 55.
        Save(store, s, 1, 50, Row(s + "up", 50), Row(s + "down", 50), Row(s + "same", 50), Row(s + "gone", 50));
        Save(store, s, 2, 55, Row(s + "up", 60), Row(s + "down", 45), Row(s + "same", 50), Row(s + "new", 70));
        Save(store, "https://other.test/", 3, 90, Row("https://other.test/", 90));
        var vm = new CompareViewModel(store);   // History is newest first

        // History is newest first, so index 2 is minute 1 and index 1 is minute 2 of the same
        // site.
        vm.SelectedBaseline = vm.History[2];
        vm.SelectedCurrent = vm.History[1];
        vm.CompareCommand.Execute(null);
        Assert.Equal((5, 5, 5, 0), (vm.AeoDelta, vm.GeoDelta, vm.SeoDelta, vm.PageCountDelta));
        // The regression comes first, then the added and removed pages, then the gain, with the
        // unchanged page last.
        Assert.Equal(["down", "new", "gone", "up", "same"], vm.DiffRows.Select(r => r.Url[s.Length..]));
        Assert.Null(vm.WarningText);
        Assert.True(vm.HasChanges);

        // Index 0 belongs to the other site, so the comparison carries a warning.
        vm.SelectedCurrent = vm.History[0];
        vm.CompareCommand.Execute(null);
        Assert.Contains("different sites", vm.WarningText);

        // With the baseline's file deleted the next compare cannot load, and the view falls back
        // to the pick prompt.
        File.Delete(vm.SelectedBaseline!.FilePath);
        vm.CompareCommand.Execute(null);
        Assert.Equal("Could not load one of the crawls.", vm.StatusText);
        Assert.True(vm.ShowPickPrompt);
    }

    /// <summary>Every {StaticResource} key an .axaml uses (a miss on a control property fails silently).</summary>
    private static IEnumerable<string> ResourceKeys(string view, [CallerFilePath] string here = "") =>
        Regex.Matches(File.ReadAllText(Path.Combine(Path.GetDirectoryName(here)!, "../../src/Views", view)),
            @"StaticResource (\w+)").Select(m => m.Groups[1].Value);

    [AvaloniaFact]
    public void Preferences_and_compare_windows_open_with_every_resource_found()
    {
        using var dir = new TempDir();
        var store = new ProjectStore(dir.Path);
        Save(store, "https://site.test/", 1, 50, Row("https://site.test/a", 50));
        Save(store, "https://site.test/", 2, 60, Row("https://site.test/a", 60));
        // Scoped to the site's project key, the view model has both crawls to compare, so it has
        // changes once compared.
        var compare = new CompareViewModel(store, ProjectKey.For("https://site.test/"));
        compare.CompareCommand.Execute(null);

        foreach (var (w, view) in new (Window, string)[]
                 {
                     (new PreferencesWindow { DataContext = new PreferencesViewModel(NewMain(dir.Path), new RuleThresholdsStore(dir.Path)) }, "PreferencesWindow.axaml"),
                     (new CompareWindow { DataContext = compare }, "CompareWindow.axaml"),
                 })
        {
            w.Show();
            // Every key used in the view's .axaml must resolve from the shown window; the key is
            // the failure message.
            Assert.All(ResourceKeys(view), k => Assert.True(w.TryFindResource(k, out _), k));
            w.Close();
        }
        Assert.True(compare.HasChanges);
    }
}
