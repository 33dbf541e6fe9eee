/*
 * Extracts deduplicated links and images, plus the heading outline, from a parsed document for the
 * page row. Links and Images resolve attributes against the document's base URI, or against the
 * page URL when that base is not absolute http(s). They skip entries that UrlNormalizer cannot
 * resolve or that repeat an earlier resolved URL. Headings keeps document order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AngleSharp.Dom;
using renronix.Models;

namespace renronix.Services;

public static class PageContentExtractor
{
    /// <summary>
    /// A base URI that is relative, invalid, or uses another scheme falls back to the page URL.
    /// </summary>
    private static Uri BaseFor(IDocument doc, Uri pageUrl) =>
        Uri.TryCreate(doc.BaseUri, UriKind.Absolute, out var b) && (b.Scheme == Uri.UriSchemeHttp || b.Scheme == Uri.UriSchemeHttps) ? b : pageUrl;

    public static IReadOnlyList<PageLink> Links(IDocument doc, Uri pageUrl)
    {
        var baseUri = BaseFor(doc, pageUrl);
        // Deduplication uses the resolved string with ordinal comparison, so the first anchor to a
        // URL wins, keeping its text and rel. Later anchors to the same URL are dropped.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<PageLink>();
        foreach (var el in doc.QuerySelectorAll("a[href]"))
        {
            var href = el.GetAttribute("href");
            if (href == null) continue;
            var target = UrlNormalizer.Resolve(baseUri, href);
            if (target == null) continue;
            var key = target.ToString();
            if (!seen.Add(key)) continue;
            var rel = el.GetAttribute("rel") ?? "";
            // rel is split on whitespace, and any "nofollow" token counts regardless of case. For
            // example, "noopener NoFollow" gives true.
            var nofollow = rel.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                              .Any(t => t.Equals("nofollow", StringComparison.OrdinalIgnoreCase));
            // The same-host flag compares the target with the page URL, not with the base URI.
            list.Add(new PageLink(key, el.TextContent.Trim(), nofollow, UrlNormalizer.SameHost(target, pageUrl)));
        }
        return list;
    }

    public static IReadOnlyList<PageImage> Images(IDocument doc, Uri pageUrl)
    {
        var baseUri = BaseFor(doc, pageUrl);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<PageImage>();
        foreach (var el in doc.QuerySelectorAll("img"))
        {
            var src = el.GetAttribute("src");
            if (src == null) continue;
            var target = UrlNormalizer.Resolve(baseUri, src);
            if (target == null) continue;
            var key = target.ToString();
            if (!seen.Add(key)) continue;
            // Only a missing alt attribute is flagged; alt="" counts as present.
            var alt = el.GetAttribute("alt");
            list.Add(new PageImage(key, alt, alt == null));
        }
        return list;
    }

    public static IReadOnlyList<PageHeading> Headings(IDocument doc)
    {
        var list = new List<PageHeading>();
        foreach (var el in doc.QuerySelectorAll("h1,h2,h3,h4,h5,h6"))
        {
            var tag = el.TagName;
            // A TagName such as "H3" gives level 3. Any tag that is not a two-character name
            // ending in a digit gives 0 and is skipped.
            var level = tag.Length == 2 && char.IsDigit(tag[1]) ? tag[1] - '0' : 0;
            if (level is < 1 or > 6) continue;
            list.Add(new PageHeading(level, el.TextContent.Trim()));
        }
        return list;
    }
}
