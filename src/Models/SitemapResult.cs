namespace renronix.Models;

/// <summary>Pages read from a sitemap.</summary>
/// <param name="Pages">url -> sitemap entry.</param>
/// <param name="SitemapDocsFetched"># of sitemap documents fetched.</param>
/// <param name="Found">whether the sitemap was found.</param>
public sealed record SitemapResult(IReadOnlyDictionary<string, SitemapEntry> Pages, int SitemapDocsFetched, bool Found);
