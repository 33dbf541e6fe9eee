/*
 * Groups one domain's crawl snapshots for display. It pairs a summary line, computed once at
 * construction, with the supplied crawl collection and an expand flag that starts true.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using renronix.Models;

namespace renronix.ViewModels;

public sealed partial class ProjectGroup : ObservableObject
{
    public string Domain { get; }
    public string SummaryLine { get; }
    public ObservableCollection<SnapshotInfo> Crawls { get; }

    [ObservableProperty] private bool _isExpanded = true;

    public ProjectGroup(string domain, ProjectSummary summary, ObservableCollection<SnapshotInfo> crawls)
    {
        Domain = domain;
        SummaryLine = FormatSummary(summary);
        Crawls = crawls;
    }

    public static string FormatSummary(ProjectSummary s)
    {
        // For example, 3 crawls with averages 80, 70, 90 and trends Up, other, Down give "3 crawls
        // · AEO 80 ↑ · GEO 70 → · SEO 90 ↓".
        var crawls = s.CrawlCount == 1 ? "1 crawl" : $"{s.CrawlCount} crawls";
        return $"{crawls} · AEO {s.AvgAeo} {Arrow(s.TrendAeo)} · " +
               $"GEO {s.AvgGeo} {Arrow(s.TrendGeo)} · SEO {s.AvgSeo} {Arrow(s.TrendSeo)}";
    }

    private static string Arrow(Trend t) => t switch { Trend.Up => "↑", Trend.Down => "↓", _ => "→" };
}
