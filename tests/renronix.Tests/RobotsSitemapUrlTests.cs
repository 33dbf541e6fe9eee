/*
 * Unit tests for the crawler's parsing and URL rules. They cover robots.txt groups and precedence,
 * crawl delays and declared sitemaps, per-bot access verdicts and the robots row with its
 * findings. They also cover sitemap XML parsing, sitemap discovery over HTTP through nested
 * indexes and gzip, URL normalization and include/exclude path filters. One shared robots file
 * serves many agent cases, and only the sitemap crawler test fetches anything, from a local
 * TestSite.
 */
using System.IO.Compression;
using System.Text;
using renronix.Models;
using renronix.Services;
using Xunit;

namespace renronix.Tests;

public class RobotsSitemapUrlTests
{
    /// <summary>
    /// Groups: * with a delay of 2; two agents sharing one group with a delay of 5; a lowercase
    /// googlebot-news group; and a CCBot group that starts right after a Sitemap line with no blank
    /// line, ending with an Allow and a Disallow of equal length.
    /// </summary>
    private static readonly RobotsRules Rules = RobotsParser.Parse("""
        User-agent: *
        Disallow: /private
        Allow: /private/open
        Crawl-delay: 2
        Sitemap: https://example.com/s1.xml

        User-agent: Googlebot
        User-agent: GPTBot
        Disallow: /gp   # shared by both agents
        Crawl-delay: 5

        user-agent: googlebot-news
        Disallow: /
        Allow: /news$
        Sitemap: https://example.com/s2.xml
        User-agent: CCBot
        Disallow: /*.pdf$
        Allow: /a
        Disallow: /a
        """);

    /// <summary>
    /// The Mozilla-style string must still select the Googlebot group, since its /gp rule is
    /// applied to it.
    /// </summary>
    [Theory]
    [InlineData("/private/x", "SomeBot/1.0", false)]
    [InlineData("/private/open/x", "SomeBot/1.0", true)]    // longer Allow wins
    [InlineData("/Private/x", "SomeBot/1.0", true)]         // paths are case-sensitive
    [InlineData("/public", "SomeBot/1.0", true)]
    [InlineData("/gp/x", "Mozilla/5.0 (compatible; Googlebot/2.1)", false)]
    [InlineData("/gp", "GPTBot", false)]
    [InlineData("/private/x", "GPTBot", true)]              // a named group does not inherit "*"
    [InlineData("/news", "Googlebot-News", true)]           // longest group name wins, "$" anchors
    [InlineData("/news/today", "Googlebot-News", false)]
    [InlineData("/gp/x", "Googlebot-News", false)]
    [InlineData("/docs/x.pdf", "CCBot", false)]
    [InlineData("/docs/x.pdf?v=1", "CCBot", true)]
    [InlineData("/a", "CCBot", true)]                       // equal length: Allow beats Disallow
    public void Robots_groups_precedence_and_wildcards(string path, string agent, bool allowed)
    {
        Assert.Equal(allowed, Rules.IsAllowed(path, agent));
    }

    [Fact]
    public void Robots_crawl_delay_sitemaps_and_empty_file()
    {
        // CrawlDelay is the * group's value; CrawlDelayFor gives the matching group's delay and
        // falls back to * for CCBot, whose group sets none.
        Assert.Equal(2, Rules.CrawlDelay);
        Assert.Equal(5, Rules.CrawlDelayFor("GPTBot"));
        Assert.Equal(2, Rules.CrawlDelayFor("CCBot"));
        // Sitemap lines are collected from the whole file in order, whichever group they sit in.
        Assert.Equal(["https://example.com/s1.xml", "https://example.com/s2.xml"], Rules.Sitemaps);

        // A null file allows everything, with no delay and no sitemaps.
        var none = RobotsParser.Parse(null);
        Assert.True(none.IsAllowed("/anything", "GPTBot"));
        Assert.Null(none.CrawlDelay);
        Assert.Empty(none.Sitemaps);
    }

    /// <summary>
    /// Allowed when no bot is kept off the path, Blocked when * shuts them all out, Partial when
    /// only some are: by a named group, or by a named group with an empty Disallow opening the site
    /// back up.
    /// </summary>
    [Theory]
    [InlineData("User-agent: *\nDisallow: /x", "/y", BotVerdict.Allowed)]
    [InlineData("User-agent: *\nDisallow: /", "/y", BotVerdict.Blocked)]
    [InlineData("User-agent: GPTBot\nDisallow: /", "/y", BotVerdict.Partial)]
    [InlineData("User-agent: *\nDisallow: /\n\nUser-agent: CCBot\nDisallow:", "/y", BotVerdict.Partial)]
    public void Bot_access_verdicts(string robots, string path, BotVerdict expected)
    {
        Assert.Equal(expected, BotAccessEvaluator.Evaluate(RobotsParser.Parse(robots), path));
    }

    [Fact]
    public void Robots_row_reports_missing_file_sitemaps_and_blocked_bots()
    {
        var start = new Uri("https://www.example.com/blog/post");
        // Only the status differs between cases; the body is empty, and the parsed rules are
        // passed to Build separately.
        static FetchResult Fetch(int status) => new()
        {
            Url = new Uri("https://www.example.com/robots.txt"), StatusCode = status, ContentType = "text/plain",
            Body = "", Location = null!, XRobotsTag = null!, Error = null!,
        };
        static string Issues(PageRow r) => string.Join(" | ", r.Issues.Select(i => $"{i.Severity} {i.Finding}"));

        var missing = RobotsRowBuilder.Build(start, Fetch(404), RobotsParser.Parse(""));
        Assert.Equal("https://www.example.com/robots.txt", missing.Url);
        Assert.Equal("example.com/robots.txt", missing.Key);
        Assert.Equal("Allowed", missing.BotAccess);
        Assert.Equal("Warning No robots.txt found (HTTP 404). | Info Sitemaps declared: 0. | Pass No AI bots blocked.",
            Issues(missing));

        // ClaudeBot is only kept out of a subpath, so only GPTBot counts as blocked from the root.
        var rules = RobotsParser.Parse(
            "User-agent: GPTBot\nDisallow: /\nUser-agent: ClaudeBot\nDisallow: /private\nSitemap: https://www.example.com/s.xml");
        // A 200 response removes the missing-file warning, and the count comes from the single
        // Sitemap line.
        var partial = RobotsRowBuilder.Build(start, Fetch(200), rules);
        Assert.Equal("Partial", partial.BotAccess);
        Assert.Equal("Info Sitemaps declared: 1. | Warning AI bots blocked: GPTBot.", Issues(partial));
    }

    [Fact]
    public void Sitemap_parser_reads_urlset_index_and_survives_broken_xml()
    {
        // Spaces around a loc are trimmed, the relative and empty locs are dropped, and an
        // unparsable lastmod leaves LastMod null.
        var set = SitemapParser.Parse("""
            <?xml version="1.0" encoding="UTF-8"?>
            <urlset xmlns="http://www.sitemaps.org/schemas/sitemap/0.9">
              <url><loc> https://example.com/a </loc><lastmod>2020-01-02</lastmod></url>
              <url><loc>/relative</loc></url>
              <url><loc></loc></url>
              <url><loc>https://example.com/b</loc><lastmod>not a date</lastmod></url>
            </urlset>
            """);
        Assert.Empty(set.ChildSitemaps);
        Assert.Equal(["https://example.com/a", "https://example.com/b"], set.Pages.Select(p => p.Loc.ToString()));
        Assert.Equal(new DateTimeOffset(2020, 1, 2, 0, 0, 0, TimeSpan.Zero), set.Pages[0].LastMod);
        Assert.Null(set.Pages[1].LastMod);

        // An index yields child sitemaps and no pages; its empty sitemap entry is skipped.
        var index = SitemapParser.Parse(
            "<sitemapindex><sitemap><loc>https://example.com/s1.xml</loc></sitemap><sitemap/></sitemapindex>");
        Assert.Equal([new Uri("https://example.com/s1.xml")], index.ChildSitemaps);
        Assert.Empty(index.Pages);

        // Empty text, non-XML and an unclosed document all give an empty result instead of
        // throwing.
        foreach (var broken in new[] { "", "not xml", "<urlset><url><loc>https://example.com/a</loc></url>" })
        {
            var doc = SitemapParser.Parse(broken);
            Assert.Empty(doc.ChildSitemaps);
            Assert.Empty(doc.Pages);
        }
    }

    [Fact]
    public async Task Sitemap_crawler_follows_index_gzip_and_skips_bad_documents()
    {
        using var site = new TestSite();
        var r = site.Root;
        static string UrlSet(params string[] locs) =>
            "<urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">" +
            string.Concat(locs.Select(l => $"<url><loc>{l}</loc></url>")) + "</urlset>";
        static string Index(params string[] locs) =>
            "<sitemapindex>" + string.Concat(locs.Select(l => $"<sitemap><loc>{l}</loc></sitemap>")) + "</sitemapindex>";
        var xml = "application/xml";
        // The index lists itself, a plain urlset, a gzip file, a 404 and a truncated document, so
        // loops, failures and compression are covered in one pass.
        site.Pages["/index.xml"] = new(Index($"{r}pages.xml", $"{r}more.xml.gz", $"{r}index.xml", $"{r}missing.xml", $"{r}broken.xml"), xml);
        // A leading byte-order mark must be tolerated; a and a/ collapse to one key, the utm_
        // parameter is stripped, and the other host's URL is dropped.
        site.Pages["/pages.xml"] = new("\uFEFF" + UrlSet($"{r}a", $"{r}a/", $"{r}b?utm_source=x&amp;z=1", "http://other.example/x"), xml);
        site.Pages["/broken.xml"] = new("<urlset><url><loc>", xml);
        // /sitemap.xml is only an index pointing at a missing file, for the fallback case below.
        site.Pages["/sitemap.xml"] = new(Index($"{r}missing.xml"), xml);

        // The test site serves text only, so the gzip body is handed over by the fetch function.
        var gz = new MemoryStream();
        // The GZipStream must be disposed before gz.ToArray so its final block is written; ToArray
        // still works on the MemoryStream after it is closed.
        using (var z = new GZipStream(gz, CompressionLevel.Fastest)) z.Write(Encoding.UTF8.GetBytes(UrlSet($"{r}c")));
        using var fetcher = new HttpFetcher(new CrawlSettings());
        // Serves the gzip bytes for one path and forwards every other request to a real
        // HttpFetcher.
        Task<(int, byte[]?)> Fetch(Uri u, CancellationToken ct) => u.AbsolutePath == "/more.xml.gz"
            ? Task.FromResult<(int, byte[]?)>((200, gz.ToArray())) : fetcher.FetchBytesAsync(u, ct);

        var start = new Uri($"{r}blog/post");
        // The unparsable seed is ignored, and index.xml, though it lists itself, is fetched only
        // once, as the hit count confirms.
        var found = await new SitemapCrawler(start, Fetch).DiscoverAsync([$"{r}index.xml", "not a url"], CancellationToken.None);
        Assert.Equal(["127.0.0.1/a", "127.0.0.1/b?z=1", "127.0.0.1/c"], found.Pages.Keys.Order());
        Assert.Equal(4, found.SitemapDocsFetched);   // index, pages, gzip, broken; the 404 does not count
        Assert.True(found.Found);
        Assert.Equal(1, site.Hits["/index.xml"]);

        // Robots named no sitemap: /sitemap.xml at the host root is read; an index alone finds no pages.
        var fallback = await new SitemapCrawler(start, Fetch).DiscoverAsync([], CancellationToken.None);
        // The index counts as one fetched document; its only child is a 404, so there are no pages
        // and Found is false.
        Assert.Equal(1, fallback.SitemapDocsFetched);
        Assert.False(fallback.Found);
        Assert.Empty(fallback.Pages);
    }

    [Fact]
    public void Url_normalize_key_resolve_and_same_host()
    {
        // Normalize trims and keeps only absolute http and https URLs; relative URLs and other
        // schemes give null.
        Assert.Equal(new Uri("https://example.com/a"), UrlNormalizer.Normalize(" https://example.com/a "));
        foreach (var bad in new[] { "", "mailto:a@example.com", "ftp://example.com/f", "example.com/a", "/a" })
            Assert.Null(UrlNormalizer.Normalize(bad));

        // The key lowercases the host and drops www, the scheme, the trailing slash, the fragment
        // and utm_ parameters in any case, then sorts the rest: utm_source=x&b=2&UTM_Medium=y&a=1
        // becomes a=1&b=2. The path keeps its case.
        Assert.Equal("example.com/Blog?a=1&b=2",
            UrlNormalizer.Key(new Uri("https://WWW.Example.com/Blog/?utm_source=x&b=2&UTM_Medium=y&a=1#top")));
        // A bare host gets / as its path.
        Assert.Equal("example.com/", UrlNormalizer.Key(new Uri("http://example.com")));
        // gclid is dropped too, and scheme, www and parameter order are ignored, so these two keys
        // are equal.
        Assert.Equal(UrlNormalizer.Key(new Uri("https://example.com/p?b=1&a=2")),
            UrlNormalizer.Key(new Uri("http://www.example.com/p?a=2&b=1&gclid=9")));

        var b = new Uri("https://example.com/x/y/");
        // Resolve trims, applies .. against the base and drops the fragment; a protocol-relative
        // link takes the base's scheme.
        Assert.Equal("https://example.com/x/a", UrlNormalizer.Resolve(b, " ../a#top ")?.ToString());
        Assert.Equal("https://cdn.example.com/i.png", UrlNormalizer.Resolve(b, "//cdn.example.com/i.png")?.ToString());
        foreach (var bad in new[] { "", "mailto:a@example.com", "javascript:void(0)", "tel:123" })
            Assert.Null(UrlNormalizer.Resolve(b, bad));

        // SameHost ignores scheme, case and a leading www, but a different subdomain counts as a
        // different host.
        Assert.True(UrlNormalizer.SameHost(new Uri("https://www.Example.com/a"), new Uri("http://example.com/b")));
        Assert.False(UrlNormalizer.SameHost(new Uri("https://blog.example.com/"), new Uri("https://example.com/")));
    }

    /// <summary>
    /// Patterns match the URL's path and query case-insensitively, with * as a wildcard; an exclude
    /// match rejects even an included URL, and the whitespace-only include pattern matches nothing.
    /// </summary>
    [Theory]
    [InlineData("https://example.com/blog/post", true, false)]
    [InlineData("https://example.com/BLOG/Post", true, false)]     // case-insensitive
    [InlineData("https://example.com/about", false, true)]         // not included
    [InlineData("https://example.com/blog/draft-1", false, false)] // exclude wins over include
    [InlineData("https://example.com/blog/x?page=2", false, false)]
    public void Path_filter_include_and_exclude(string url, bool allowed, bool allowedByExcludeOnly)
    {
        var filter = new UrlPathFilter(["/blog/*", " "], ["*/draft*", "?page="]);
        Assert.Equal(allowed, filter.Allows(new Uri(url)));
        // With no include list, everything passes unless an exclude matches; /blog/ has no
        // wildcard yet rejects /blog/post, so a pattern can match part of the URL.
        Assert.Equal(allowedByExcludeOnly, new UrlPathFilter([], ["/blog/"]).Allows(new Uri(url)));
    }
}
