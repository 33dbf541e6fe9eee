/*
 * Turns one fetched response into a PageRow with its list of issues. Audit first checks robots
 * access for the request path, parses the response, and works out indexability, a short content
 * type and a normalized key. A response that is not HTML with status 200 returns early with zero
 * scores and one issue saying why. For HTML 200 pages, three analyzers each produce score
 * contributions and issues, and all the contributions go into a single Scorer call. The row is
 * then filled with the extracted links, images, headings and schema, and the module issues and
 * JSON-LD checks are added to it.
 */
using System;
using System.Linq;
using renronix.Models;

namespace renronix.Services;

/// <summary>
/// Composes parsed page data, module analyzers, and robots evaluation into a
/// PageRow + PageIssue list.
/// </summary>
public sealed class PageAuditor
{
    private readonly PageParser _parser;
    private readonly RuleThresholds _thresholds;

    public PageAuditor(PageParser parser, RuleThresholds? thresholds = null)
    {
        _parser = parser;
        // A null thresholds argument falls back to a default RuleThresholds, so the AEO and SEO
        // analyzers always receive one.
        _thresholds = thresholds ?? new RuleThresholds();
    }

    public PageRow Audit(FetchResult fetch, RobotsRules robots, DateTimeOffset now)
    {
        // Robots rules are matched against the path plus the query, so the scheme and host play no
        // part in the match.
        var path = fetch.Url.PathAndQuery;
        // The generic "*" verdict feeds indexability, while botAccess holds the per-bot evaluation
        // that goes into the row and the GEO analyzer.
        var botGeneric = robots.IsAllowed(path, "*");
        var botAccess = BotAccessEvaluator.Evaluate(robots, path);

        // Parse (non-HTML and error responses parse to a null-document PageData).
        var page = _parser.Parse(fetch);
        // Indexability is computed before the early return, so error, redirect and non-HTML rows
        // still report it.
        var indexability = IndexabilityEvaluator.Evaluate(
            fetch.StatusCode, page.MetaRobots, page.XRobotsTag, botGeneric);

        var contentType = ShortContentType(fetch.ContentType);
        var key = UrlNormalizer.Key(fetch.Url);

        // Non-200 or non-HTML responses: no scoring, but still report status.
        if (fetch.StatusCode != 200 || !page.IsHtml)
        {
            // RedirectTarget is filled only for 3xx statuses and copies the Location value as
            // given.
            var empty = new PageRow
            {
                Url = fetch.Url.ToString(), StatusCode = fetch.StatusCode, ContentType = contentType,
                AeoScore = 0, GeoScore = 0, SchemaState = "None", Citability = 0,
                Indexability = indexability, BotAccess = botAccess.ToString(), AnswerReady = "No",
                WordCount = 0, Key = key, SeoScore = 0,
                RedirectTarget = fetch.StatusCode is >= 300 and < 400 ? fetch.Location : null,
            };
            // The order of checks decides which single issue is reported. A transport failure
            // (status 0 or an Error) comes first, then 4xx/5xx, then 3xx, then non-HTML. So a 404
            // HTML page gets "HTTP Error", and a 301 to a PDF gets "Redirect". The last branch
            // catches HTML responses with any other status, such as 204.
            if (fetch.StatusCode == 0 || fetch.Error != null)
                empty.Issues.Add(new PageIssue { Severity = Severity.Critical, Module = "Tech", Category = "Fetch Error", Finding = $"Request failed: {fetch.Error ?? "no response"}.", Fix = "Verify the URL is reachable and returns HTML." });
            else if (fetch.StatusCode >= 400)
                empty.Issues.Add(new PageIssue { Severity = Severity.Critical, Module = "Tech", Category = "HTTP Error", Finding = $"Server returned {fetch.StatusCode}.", Fix = "Fix the error or 301 the URL to a live equivalent." });
            else if (fetch.StatusCode >= 300)
                empty.Issues.Add(new PageIssue { Severity = Severity.Warning, Module = "Tech", Category = "Redirect", Finding = $"Redirect ({fetch.StatusCode}) to {fetch.Location}.", Fix = "Point internal links at the final URL." });
            else if (!page.IsHtml)
                empty.Issues.Add(new PageIssue { Severity = Severity.Info, Module = "Tech", Category = "Non-HTML", Finding = $"Non-HTML resource ({contentType}); not scored.", Fix = "No action — informational." });
            else
                empty.Issues.Add(new PageIssue { Severity = Severity.Warning, Module = "Tech", Category = "HTTP Status", Finding = $"Unexpected status {fetch.StatusCode}.", Fix = "Investigate the server response for this URL." });
            return empty;
        }

        // HTML 200: run all three modules and compose scores.
        var aeo = AeoAnalyzer.Analyze(page, _thresholds);
        // GEO takes the per-bot access and the caller's audit time instead of thresholds, so its
        // result can depend on the clock passed in.
        var geo = GeoAnalyzer.Analyze(page, botAccess, now);
        var seo = SeoAnalyzer.Analyze(page, fetch, _thresholds);
        // All three modules' contributions are pooled into one list, so every score, citability
        // and AnswerReady come from the same set.
        var scores = Scorer.Compute(aeo.Contributions.Concat(geo.Contributions).Concat(seo.Contributions).ToList());

        var schemaState = SchemaDetector.Detect(page.JsonLd);
        // This is non-null because PageParser builds a document for every HTML 200 response, and
        // other responses have already returned above.
        var doc = page.Document!;

        // H1 is the trimmed text of the first h1, or null when there is none. MetaNofollow is true
        // if either the meta robots tag or the X-Robots-Tag header forbids following.
        var row = new PageRow
        {
            Url = fetch.Url.ToString(), StatusCode = 200, ContentType = contentType,
            AeoScore = scores.Aeo, GeoScore = scores.Geo, SeoScore = scores.Seo,
            SchemaState = schemaState, Citability = scores.Citability,
            Indexability = indexability, BotAccess = botAccess.ToString(),
            AnswerReady = scores.AnswerReady, WordCount = page.WordCount, Key = key,
            Title = page.Title,
            MetaDescription = page.MetaDescription,
            H1 = doc.QuerySelector("h1")?.TextContent.Trim(),
            Links = PageContentExtractor.Links(doc, fetch.Url),
            Images = PageContentExtractor.Images(doc, fetch.Url),
            Headings = PageContentExtractor.Headings(doc),
            Schema = SchemaBlockBuilder.Build(page.JsonLd),
            MetaNofollow = HasNofollow(page.MetaRobots) || HasNofollow(page.XRobotsTag),
        };

        // Issues are added in module order (AEO, GEO, SEO), followed by the schema checks.
        foreach (var issue in aeo.Issues) row.Issues.Add(issue);
        foreach (var issue in geo.Issues) row.Issues.Add(issue);
        foreach (var issue in seo.Issues) row.Issues.Add(issue);

        // The two schema checks are independent. A malformed block still counts toward
        // JsonLd.Count, so "No structured data" fires only when no ld+json script had content.
        if (page.JsonLd.Any(b => !b.ParseOk))
            row.Issues.Add(new PageIssue { Severity = Severity.Critical, Module = "Schema", Category = "JSON-LD", Finding = "Malformed JSON-LD failed to parse.", Fix = "Fix the JSON-LD syntax error." });

        if (page.JsonLd.Count == 0)
            row.Issues.Add(new PageIssue { Severity = Severity.Warning, Module = "Schema", Category = "JSON-LD", Finding = "No structured data found.", Fix = "Add JSON-LD appropriate to the page type." });

        return row;
    }

    /// <summary>
    /// Directives are comma-separated, and "none" also implies nofollow. For example, "noindex,
    /// NOFOLLOW" gives true, while "nofollowx" gives false.
    /// </summary>
    private static bool HasNofollow(string? s) =>
        s != null && s.Split(',').Select(t => t.Trim()).Any(t => t.Equals("nofollow", StringComparison.OrdinalIgnoreCase) || t.Equals("none", StringComparison.OrdinalIgnoreCase));

    private static string ShortContentType(string ct)
    {
        // Drops parameters, so "text/html; charset=utf-8" becomes "text/html". A value with no
        // semicolon is only trimmed.
        var semi = ct.IndexOf(';');
        return semi < 0 ? ct.Trim() : ct[..semi].Trim();
    }
}
