/*
 * Scores one parsed page on seven GEO signals and returns per-signal contributions plus issues.
 * Analyze computes each signal from the page's text, anchors, DOM and JSON-LD types and fields. It
 * records every signal through Contribute and adds a Miss issue whenever the earned points fall
 * below that signal's weight. NewestDate supplies the freshness input by picking the latest
 * plausible date found on the page.
 */
namespace renronix.Services;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using renronix.Models;
using AngleSharp.Dom;

/// Scores the GEO signals.
/// Weights: citability 25, authorship 15, freshness 15, entity 15, trust 10, depth 10, bot 10 = 100.
public static class GeoAnalyzer
{
    /// <summary>
    /// Matches currency-prefixed numbers such as "$1,200" or numbers followed by %, percent,
    /// million, billion or thousand, such as "35%".
    /// </summary>
    private static readonly Regex StatRegex = new Regex(
        @"([$€£]\s?\d[\d,.]*)|(\b\d[\d,.]*\s*(%|percent\b|million\b|billion\b|thousand\b))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static AnalysisResult Analyze(PageData page, BotVerdict botAccess, DateTimeOffset now)
    {
        var r = new AnalysisResult();
        var doc = page.Document;

        // Types and fields are matched case-insensitively across all JSON-LD blocks.
        var types = page.JsonLd.SelectMany(b => b.Types).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var fields = page.JsonLd.SelectMany(b => b.Fields).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // 1) Citability
        int stats = StatRegex.Matches(page.VisibleText).Count;
        // Counts distinct absolute off-host link targets. Hrefs that fail to resolve are dropped
        // by OfType.
        int sources = page.Anchors
            .Select(a => UrlNormalizer.Resolve(page.Url, a.GetAttribute("href") ?? ""))
            .OfType<Uri>()
            .Where(u => !UrlNormalizer.SameHost(u, page.Url))
            .Select(u => u.ToString())
            .Distinct(StringComparer.Ordinal)
            .Count();
        int quotes = doc.QuerySelectorAll("blockquote").Length;
        // Statistics scale linearly up to 10 at five matches, sources give 4 or 8, and any
        // blockquote gives 7. For example, 3 stats, 1 source and no quote give 6 + 4 = 10. The sum
        // is capped at the citability weight.
        double citability = Math.Min(ScoreWeights.Citability,
            (stats >= 5 ? 10 : stats / 5.0 * 10) +
            (sources >= 2 ? 8 : sources >= 1 ? 4 : 0) +
            (quotes >= 1 ? 7 : 0));
        Contribute(r, ScoreKeys.Citability, Math.Round(citability, 2), ScoreWeights.Citability);
        if (citability < ScoreWeights.Citability)
            Miss(r, Severity.Warning, "Citability", "Fewer than two statistics, quotes, or sourced citations found in the body text.", "Add sourced data points and outbound citations engines can attribute.");

        // 2) Authorship / E-E-A-T
        bool hasAuthor = doc.QuerySelector("meta[name='author']") != null
            || doc.QuerySelector("[rel~='author']") != null
            || doc.QuerySelector("[class*='author']") != null
            || fields.Contains("author")
            || types.Contains("Person");
        double authorScore = hasAuthor ? 15 : 0;
        Contribute(r, ScoreKeys.Author, authorScore, ScoreWeights.Author);
        if (authorScore == 0)
            Miss(r, Severity.Warning, "Author E-E-A-T", "No author byline or author schema.", "Add a visible byline and Person/author schema with credentials.");

        // 3) Freshness
        DateTimeOffset? newest = NewestDate(page, doc, now);
        // Days since the newest date choose the score: 180 or fewer gives 15, 540 or fewer gives
        // 8, and anything older gives 3. For example, 300 days gives 8, and no date at all gives
        // 0.
        double freshness = newest is null ? 0 :
            (now - newest.Value).TotalDays <= 180 ? 15 :
            (now - newest.Value).TotalDays <= 540 ? 8 : 3;
        Contribute(r, ScoreKeys.Freshness, freshness, ScoreWeights.Freshness);
        if (freshness < ScoreWeights.Freshness)
            Miss(r, Severity.Warning, "Freshness", "No published/modified date found or content is stale.", "Add or update datePublished/dateModified so content is within ~180 days.");

        // 4) Entity clarity
        double entity = (types.Contains("Organization") || types.Contains("Person") ? 8 : 0)
                      + (fields.Contains("sameAs") ? 7 : 0);
        Contribute(r, ScoreKeys.Entity, entity, ScoreWeights.Entity);
        if (entity < ScoreWeights.Entity)
            Miss(r, Severity.Info, "Entity", "The brand is not linked to authoritative profiles (no sameAs or organization markup found).", "Add Organization/Person schema with sameAs to Wikidata/LinkedIn.");

        // 5) Trust
        bool hasContact = page.Anchors.Any(a =>
                (a.GetAttribute("href") ?? "").StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            || page.Anchors.Any(a =>
                (a.GetAttribute("href") ?? "").StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
            || page.Anchors.Any(a => a.TextContent.Contains("contact", StringComparison.OrdinalIgnoreCase));
        // HTTPS gives 4, at least one JSON-LD block that parsed gives 3, and a contact link gives
        // 3.
        double trust = (page.IsHttps ? 4 : 0)
                     + (page.JsonLd.Any(b => b.ParseOk) ? 3 : 0)
                     + (hasContact ? 3 : 0);
        Contribute(r, ScoreKeys.Trust, trust, ScoreWeights.Trust);
        if (trust < ScoreWeights.Trust)
            Miss(r, Severity.Warning, "Trust", "One or more trust signals are missing: HTTPS, structured data, or visible contact info.", "Serve over HTTPS, add valid schema, and expose contact info.");

        // 6) Depth
        double depth = page.WordCount >= 800 ? 10 : page.WordCount >= 400 ? 6 : page.WordCount >= 150 ? 3 : 0;
        Contribute(r, ScoreKeys.Depth, depth, ScoreWeights.Depth);
        if (depth < ScoreWeights.Depth)
            Miss(r, Severity.Warning, "Depth", "Body content is too thin to demonstrate depth on this topic.", "Expand the page with substantive, original content.");

        // 7) AI bot access
        double bot = botAccess switch { BotVerdict.Allowed => 10, BotVerdict.Partial => 5, _ => 0 };
        Contribute(r, ScoreKeys.BotAccess, bot, ScoreWeights.BotAccess);
        if (botAccess != BotVerdict.Allowed)
            Miss(r, botAccess == BotVerdict.Blocked ? Severity.Critical : Severity.Warning, "AI Bot Access", "One or more AI crawlers are blocked from this page.", "Allow major AI user-agents in robots.txt unless intentionally withheld.");

        return r;
    }

    /// <summary>
    /// Collects dates from article meta tags, time elements and JSON-LD, and returns the latest one
    /// that parses. Dates with no offset are read as UTC. Anything more than one day after now is
    /// ignored, so future-dated markup cannot inflate freshness.
    /// </summary>
    private static DateTimeOffset? NewestDate(PageData page, AngleSharp.Dom.IDocument doc, DateTimeOffset now)
    {
        var candidates = new List<string?>
        {
            doc.QuerySelector("meta[property='article:modified_time']")?.GetAttribute("content"),
            doc.QuerySelector("meta[property='article:published_time']")?.GetAttribute("content"),
        };
        foreach (var t in doc.QuerySelectorAll("time[datetime]"))
            candidates.Add(t.GetAttribute("datetime"));
        foreach (var b in page.JsonLd)
            if (b.Dates != null) candidates.AddRange(b.Dates);

        DateTimeOffset? newest = null;
        foreach (var c in candidates)
        {
            if (string.IsNullOrWhiteSpace(c)) continue;
            if (DateTimeOffset.TryParse(c, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) && d <= now.AddDays(1))
            {
                if (newest is null || d > newest.Value) newest = d;
            }
        }
        return newest;
    }

    /// <summary>
    /// Records the earned points against the maximum as a Geo contribution.
    /// </summary>
    private static void Contribute(AnalysisResult r, string key, double earned, double max)
        => r.Contributions.Add(new SignalContribution(ScoreKind.Geo, key, earned, max));

    /// <summary>
    /// Adds an issue tagged with the GEO module.
    /// </summary>
    private static void Miss(AnalysisResult r, Severity sev, string cat, string finding, string fix)
        => r.Issues.Add(new PageIssue { Severity = sev, Module = "GEO", Category = cat, Finding = finding, Fix = fix });
}
