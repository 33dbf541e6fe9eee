using System.Collections.Generic;

namespace renronix.Models;

/// <summary>
/// Подмножество данных обхода (сироты, цепочки редиректов, карта сайта), нужное QA-проверкам.
/// </summary>
public sealed record CrawlSummary(
    IReadOnlySet<string> OrphanKeys,
    IReadOnlySet<string> ReverseOrphanKeys,
    IReadOnlySet<string> RedirectChainKeys,
    IReadOnlySet<string> SitemapKeys,
    int SitemapCount,
    int SitemapUrlCount,
    bool SitemapFound);
