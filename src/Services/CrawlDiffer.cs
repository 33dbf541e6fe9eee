using System.Collections.Generic;
using System.Linq;
using renronix.Models;

namespace renronix.Services;

/// <summary>
/// Set-differences two crawl snapshots by normalized URL (same Key the crawler
/// stamps on PageRow), producing added/removed/changed/unchanged + deltas.
/// NOTE: Key() represents scheme://. So https://x and http://x are distinct — audit one
/// scheme per target.
/// </summary>
public static class CrawlDiffer
{
    /// <summary>
    /// The persisted PageRow.Key uses UrlNormalizer.Key, but BuildDict must re-derive
    /// the exact-match key the SAME way. Recompute UrlNormalizer.Key(parsedUrl)
    /// from PageRow.Url (UrlNormalizer.Key takes a Uri, NOT a string), falling
    /// back to the stored Key if the URL doesn't parse.
    /// </summary>
    private static string ReKey(PageRow r) =>
        System.Uri.TryCreate(r.Url, System.UriKind.Absolute, out var u)
            ? UrlNormalizer.Key(u)
            : r.Key;

    /// <summary>
    /// Dedup by score. Unlike Dictionary's `indexer=` (which SILENTLY overwrites),
    /// TryAdd keeps the first; on a collision keep whichever row is scored
    /// (IsScoredPage).
    /// </summary>
    private static Dictionary<string, PageRow> BuildDict(IReadOnlyList<PageRow> rows)
    {
        var d = new Dictionary<string, PageRow>();
        foreach (var r in rows)
        {
            var k = ReKey(r);
            // A later scored row replaces an earlier NON-scored duplicate; TryAdd
            // alone keeps the FIRST, which would discard a scored retry.
            if (!d.TryAdd(k, r) && r.IsScoredPage && !d[k].IsScoredPage) d[k] = r;
        }

        return d;
    }

    public static CrawlDiff Compute(CrawlSnapshot baseline, CrawlSnapshot current)
    {
        var b = BuildDict(baseline.Rows);
        var c = BuildDict(current.Rows);

        var keys = new HashSet<string>(b.Keys);
        keys.UnionWith(c.Keys);

        var diffs = new List<RowDiff>();
        foreach (var key in keys)
        {
            // A missing key leaves the out value null, which the checks below use to classify rows
            // as added or removed.
            b.TryGetValue(key, out var ro);
            c.TryGetValue(key, out var rn);
            if (ro is not null && rn is not null)
            {
                // Equal sums count as Unchanged even if the individual scores moved, e.g. AEO +5
                // and SEO -5.
                int delta = (rn.AeoScore + rn.GeoScore + rn.SeoScore) - (ro.AeoScore + ro.GeoScore + ro.SeoScore);
                // The score-sum `delta` alone decides the change kind.
                var kind = delta > 0 ? ChangeKind.Improved : delta < 0 ? ChangeKind.Regressed : ChangeKind.Unchanged;
                diffs.Add(new RowDiff(rn.Url, kind,
                    ro.AeoScore, rn.AeoScore, ro.GeoScore, rn.GeoScore, ro.SeoScore, rn.SeoScore,
                    ro.IssueCount, rn.IssueCount));
            }
            else if (rn is not null)
            {
                diffs.Add(new RowDiff(rn.Url, ChangeKind.Added, null, rn.AeoScore, null, rn.GeoScore, null, rn.SeoScore, null, rn.IssueCount));
            }
            else
            {
                // At least one side must exist because every key comes from the union of both
                // dictionaries.
                diffs.Add(new RowDiff(ro!.Url, ChangeKind.Removed, ro.AeoScore, null, ro.GeoScore, null, ro.SeoScore, null, ro.IssueCount, null));
            }
        }

        var ordered = diffs.OrderBy(SortKey).ToList();
        // Summary deltas come from the snapshot totals, not from the deduplicated rows, so they
        // can differ from the sum of the row diffs.
        return new CrawlDiff(
            current.AvgAeo - baseline.AvgAeo,
            current.AvgGeo - baseline.AvgGeo,
            current.AvgSeo - baseline.AvgSeo,
            current.PageCount - baseline.PageCount,
            current.CriticalCount - baseline.CriticalCount,
            ordered);
    }

    /// <summary>
    /// Largest regressions sort first; added and removed rows lack a delta and go last, in
    /// dictionary order.
    /// </summary>
    private static int SortKey(RowDiff r) =>
        r.AeoDelta is int a && r.GeoDelta is int g && r.SeoDelta is int s
            ? a + g + s
            : int.MaxValue;
}
