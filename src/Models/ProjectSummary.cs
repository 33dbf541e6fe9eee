/*
 * Condenses crawl snapshots, ordered newest first, into one summary: the crawl count, the newest
 * crawl's save time and average AEO, GEO and SEO scores, and trends against the crawl before it.
 */
using System;
using System.Collections.Generic;

namespace renronix.Models;

public sealed record ProjectSummary(
    int CrawlCount,
    DateTimeOffset LastCrawledAt,
    int AvgAeo,
    int AvgGeo,
    int AvgSeo,
    Trend TrendAeo,
    Trend TrendGeo,
    Trend TrendSeo)
{
    public static readonly ProjectSummary Empty = new(0, default, 0, 0, 0, Trend.Flat, Trend.Flat, Trend.Flat);

    public static ProjectSummary From(IReadOnlyList<SnapshotInfo> crawlsNewestFirst)
    {
        if (crawlsNewestFirst.Count == 0) return Empty;

        var latest   = crawlsNewestFirst[0];
        // With only one crawl there is nothing to compare, so every trend comes out Flat.
        var previous = crawlsNewestFirst.Count > 1 ? crawlsNewestFirst[1] : null;

        return new ProjectSummary(
            crawlsNewestFirst.Count,
            latest.SavedAt,
            latest.AvgAeo,
            latest.AvgGeo,
            latest.AvgSeo,
            TrendOf(latest.AvgAeo, previous?.AvgAeo),
            TrendOf(latest.AvgGeo, previous?.AvgGeo),
            TrendOf(latest.AvgSeo, previous?.AvgSeo));
    }

    /// <summary>
    /// Example: latest 72 after 65 gives Up, 60 gives Down; an equal or missing previous gives
    /// Flat.
    /// </summary>
    private static Trend TrendOf(int latest, int? previous) =>
        previous is not { } p || latest == p ? Trend.Flat
        : latest > p ? Trend.Up
        : Trend.Down;
}
