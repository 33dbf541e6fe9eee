/*
 * A parsed sitemap: child sitemap URLs plus page entries, each with an optional last-modified
 * time.
 */
namespace renronix.Models;

public sealed record SitemapEntry(Uri Loc, DateTimeOffset? LastMod);

public sealed record SitemapDocument(IReadOnlyList<Uri> ChildSitemaps, IReadOnlyList<SitemapEntry> Pages);
