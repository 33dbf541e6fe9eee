/*
 * Records whole-crawl deltas plus one row per URL holding old and new AEO, GEO, SEO and issue
 * counts, any of which may be null.
 */
using System.Collections.Generic;

namespace renronix.Models;

public sealed record RowDiff(
    string Url,
    ChangeKind Kind,
    int? AeoOld,
    int? AeoNew,
    int? GeoOld,
    int? GeoNew,
    int? SeoOld,
    int? SeoNew,
    int? IssuesOld,
    int? IssuesNew)
{
    /// <summary>
    /// Example: an old value of 60 and a new value of 72 give 12; a missing side gives null, not a
    /// delta from zero.
    /// </summary>
    public int? AeoDelta => AeoOld.HasValue && AeoNew.HasValue ? AeoNew - AeoOld : null;
    public int? GeoDelta => GeoOld.HasValue && GeoNew.HasValue ? GeoNew - GeoOld : null;
    public int? SeoDelta => SeoOld.HasValue && SeoNew.HasValue ? SeoNew - SeoOld : null;
    public int? IssuesDelta => IssuesOld.HasValue && IssuesNew.HasValue ? IssuesNew - IssuesOld : null;
}

public sealed record CrawlDiff(
    int AeoDelta,
    int GeoDelta,
    int SeoDelta,
    int PageCountDelta,
    int CriticalDelta,
    IReadOnlyList<RowDiff> Rows);
