/*
 * Checks the page audit from fetch result to scored row: each test builds a FetchResult with
 * Fetch, runs PageAuditor over parsed robots rules at the fixed Now, and compares issues as sorted
 * Module/Category/Severity strings beside scores and labels. GoodPage raises nothing, so the
 * theory breaks one rule at a time by string replacement and expects exactly that issue.
 */
using renronix.Models;
using renronix.Services;
using Xunit;

namespace renronix.Tests;

public class AuditTests
{
    private static readonly DateTimeOffset Now = new(2025, 2, 1, 0, 0, 0, TimeSpan.Zero);
    private const string Url = "https://example.com/solar";

    /// <summary>
    /// Case-insensitive like HTTP header names; Fetch sends these four unless a test passes its own
    /// set.
    /// </summary>
    private static readonly Dictionary<string, string> SecureHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Strict-Transport-Security"] = "max-age=31536000", ["X-Content-Type-Options"] = "nosniff",
        ["Content-Security-Policy"] = "frame-ancestors 'self'", ["Referrer-Policy"] = "same-origin",
    };

    /// <summary>
    /// Five identical sentences that fill GoodPage's paragraphs with enough words.
    /// </summary>
    private static readonly string Sentences =
        string.Join(" ", Enumerable.Repeat("Solar panels turn sunlight into power for homes.", 5));

    /// <summary>A page that passes every AEO, GEO and SEO check.</summary>
    private static readonly string GoodPage = $$"""
        <!doctype html>
        <html lang="en"><head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <title>Solar Power Guide for Homeowners in 2025</title>
        <meta name="description" content="How solar panels work, what they cost and whether they pay off for your home.">
        <meta name="author" content="Jane Doe">
        <meta property="article:modified_time" content="2025-01-10T00:00:00Z">
        <link rel="canonical" href="https://www.example.com/solar">
        <script type="application/ld+json">
        {"@context":"https://schema.org","@graph":[
          {"@type":"FAQPage","mainEntity":[{"@type":"Question","name":"Is solar worth it?"}]},
          {"@type":"Organization","name":"Example","sameAs":["https://www.wikidata.org/wiki/Q1"]}]}
        </script>
        </head><body>
        <h1>Solar Power Guide</h1>
        <p>{{Sentences}}</p>
        <h2>How much does solar cost?</h2>
        <p>Costs fell 10% last year and 20 percent the year before. Output reached 3 million homes.
        Investment hit $5 in every watt. Demand grew by 4 thousand units.</p>
        <blockquote>Solar is the cheapest power in history.</blockquote>
        <ul><li>Panels</li> <li>Inverter</li></ul>
        <table><tr><td>Panel</td> <td>Price</td></tr></table>
        <img src="/panel.jpg" alt="Solar panel">
        <h2>Is solar worth it?</h2>
        {{string.Concat(Enumerable.Repeat($"<p>{Sentences}</p>\n", 20))}}
        <p>Read the <a href="https://energy.example.org/report">energy agency report</a>, the
        <a href="https://stats.example.net/data">national statistics</a> or
        <a href="mailto:info@example.com">email our team</a>.</p>
        </body></html>
        """;

    /// <summary>
    /// Defaults to a 200 HTML response at an HTTPS URL, so each test overrides only what it
    /// examines.
    /// </summary>
    private static FetchResult Fetch(string body, int status = 200, string type = "text/html; charset=utf-8",
        string url = Url, string? xRobots = null, string? error = null, string? location = null,
        Dictionary<string, string>? headers = null) => new()
    {
        Url = new Uri(url), StatusCode = status, ContentType = type, Body = body, Location = location!,
        XRobotsTag = xRobots!, Error = error!, Headers = headers ?? SecureHeaders,
    };

    private static PageRow Audit(FetchResult fetch, string robots = "", RuleThresholds? t = null) =>
        new PageAuditor(new PageParser(), t).Audit(fetch, RobotsParser.Parse(robots), Now);

    /// <summary>
    /// Sorting makes issue order irrelevant, and one string per issue keeps duplicates visible.
    /// </summary>
    private static string[] Found(PageRow row) =>
        row.Issues.Select(i => $"{i.Module}/{i.Category}/{i.Severity}").Order().ToArray();

    [Fact]
    public void Page_passing_every_check_scores_100_per_kind()
    {
        // GoodPage's canonical differs from Url only by www and raises no issue.
        var row = Audit(Fetch(GoodPage));
        Assert.Empty(Found(row));
        Assert.Equal((100, 100, 100, 100), (row.AeoScore, row.GeoScore, row.SeoScore, row.Citability));
        Assert.Equal(("Yes", "FAQPage", "Indexable", "Allowed"), (row.AnswerReady, row.SchemaState, row.Indexability, row.BotAccess));
        Assert.Equal("Solar Power Guide", row.H1);
        Assert.Equal(2, row.Links.Count);   // the mailto link is no page link
        Assert.Equal([1, 2, 2], row.Headings.Select(h => h.Level));
    }

    [Fact]
    public void Page_failing_every_check_raises_each_issue_with_its_severity()
    {
        var longSentence = string.Join(" ", Enumerable.Repeat("word", 70));
        // An H1 then an H3, a repeated H1, an image with no alt and a "Click here" link trigger
        // the H1, hierarchy, alt and anchor rules.
        var body = $"<html><head></head><body>\n<h1>One</h1>\n<h3>Three</h3>\n<h1>Two</h1>\n<p>{longSentence}</p>\n" +
                   "<img src=\"/x.png\">\n<a href=\"/next\">Click here</a>\n</body></html>";
        // Plain HTTP and a robots file disallowing everything give the HTTPS and AI Bot Access
        // Critical issues and the Blocked labels.
        var row = Audit(Fetch(body, url: "http://example.com/bad"), "User-agent: *\nDisallow: /");
        Assert.Equal(new[]
        {
            "AEO/Answer Block/Warning", "AEO/Conciseness/Warning", "AEO/Extractability/Warning",
            "AEO/Lists & Tables/Warning", "AEO/Q&A Coverage/Warning", "AEO/Structured Data/Warning",
            "GEO/AI Bot Access/Critical", "GEO/Author E-E-A-T/Warning", "GEO/Citability/Warning",
            "GEO/Depth/Warning", "GEO/Entity/Info", "GEO/Freshness/Warning", "GEO/Trust/Warning",
            "SEO/Anchor Text/Info", "SEO/Canonical/Warning", "SEO/Charset/Info", "SEO/H1/Warning",
            "SEO/HTTPS/Critical", "SEO/Heading Hierarchy/Warning", "SEO/Image Alt/Warning", "SEO/Lang/Warning",
            "SEO/Meta Description/Warning", "SEO/Thin Content/Warning", "SEO/Title/Critical", "SEO/Viewport/Warning",
            "Schema/JSON-LD/Warning",
        }.Order(), Found(row));
        // Only the H1 (6 of 12), link count (2) and, off HTTPS, the security headers (3) earn points.
        Assert.Equal(11, row.SeoScore);
        Assert.Equal(0, row.GeoScore);
        Assert.Equal(("Blocked", "Blocked", "Partial", "None"), (row.Indexability, row.BotAccess, row.AnswerReady, row.SchemaState));
    }

    /// <summary>
    /// A relative canonical warns while one on another host only informs, an http image on the
    /// https page is mixed content, a whitespace H1 counts as missing, H2 to H4 skips a level, a
    /// date after Now is ignored and one over a year behind it is stale, and an unfinished JSON-LD
    /// block is Critical.
    /// </summary>
    [Theory]
    [InlineData("https://www.example.com/solar\"", "/solar\"", "SEO/Canonical/Warning")]
    [InlineData("https://www.example.com/solar\"", "https://other.example/solar\"", "SEO/Canonical/Info")]
    [InlineData("src=\"/panel.jpg\"", "src=\"http://example.com/panel.jpg\"", "SEO/Mixed Content/Warning")]
    [InlineData(" alt=\"Solar panel\"", " alt=\"\"", null)]                      // an empty alt is present
    [InlineData("<h1>Solar Power Guide</h1>", "<h1> </h1>", "SEO/H1/Warning")]
    [InlineData("<h2>Is solar worth it?</h2>", "<h4>Is solar worth it?</h4>", "SEO/Heading Hierarchy/Warning")]
    [InlineData("email our team", "read more", "SEO/Anchor Text/Info")]
    [InlineData("2025-01-10T00:00:00Z", "2025-02-03T00:00:00Z", "GEO/Freshness/Warning")] // a future date is ignored
    [InlineData("2025-01-10T00:00:00Z", "2024-01-10T00:00:00Z", "GEO/Freshness/Warning")]
    [InlineData("<blockquote>", "<div>", "GEO/Citability/Warning")]
    [InlineData("<head>", "<head><script type=\"application/ld+json\">{\"@type\": </script>", "Schema/JSON-LD/Critical")]
    public void One_failing_rule_raises_only_its_issue(string find, string replace, string? expected)
    {
        // If find no longer occurs in GoodPage, Replace would change nothing and the case would
        // pass on the good page.
        Assert.Contains(find, GoodPage);
        var row = Audit(Fetch(GoodPage.Replace(find, replace)));
        // One issue per case, or none for the empty alt, shows that each edit touches only its own
        // rule.
        Assert.Equal(expected is null ? [] : [expected], Found(row));
    }

    [Fact]
    public void Bot_access_and_security_headers_each_raise_their_own_issue()
    {
        // Disallowing this path for a single AI crawler makes bot access Partial and costs 5 GEO
        // points without touching indexability.
        var partial = Audit(Fetch(GoodPage), "User-agent: GPTBot\nDisallow: /solar");
        Assert.Equal(["GEO/AI Bot Access/Warning"], Found(partial));
        Assert.Equal(("Partial", "Indexable", 95), (partial.BotAccess, partial.Indexability, partial.GeoScore));

        // One header with a lowercase name and uppercase value still matches; the three absent
        // headers each raise an Info issue.
        var bare = Audit(Fetch(GoodPage, headers: new(StringComparer.OrdinalIgnoreCase) { ["x-content-type-options"] = "NOSNIFF" }));
        Assert.Equal(3, Found(bare).Length);
        Assert.All(bare.Issues, i => Assert.Equal(("SEO", "Security Headers", Severity.Info), (i.Module, i.Category, i.Severity)));
        Assert.Equal(98, bare.SeoScore);   // 0.75 of 3 points
    }

    [Fact]
    public void Rule_thresholds_move_the_title_meta_h1_thin_content_and_link_rules()
    {
        // Built on threshold edges: a 20-character title, a 40-character meta description, a
        // 30-character H1, five links and 141 words, namely the 120-word paragraph, 6 H1 words and
        // 15 link words.
        var body = "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"x\">" +
                   "<title>Twenty char title ok</title><meta name=\"description\" content=\"A forty character long meta description.\">" +
                   "<link rel=\"canonical\" href=\"https://example.com/solar\"></head><body>\n" +
                   "<h1>A thirty character long H1 xxx</h1>\n<p>" + string.Join(" ", Enumerable.Repeat("word", 120)) + "</p>\n" +
                   string.Concat(Enumerable.Range(1, 5).Select(i => $"<a href=\"/p{i}\">Page number {i}</a>\n")) + "</body></html>";
        // Keeps only SEO issues so other modules' findings stay out of the comparison.
        string[] Seo(RuleThresholds? t) => Found(Audit(Fetch(body), t: t)).Where(f => f.StartsWith("SEO/")).ToArray();

        Assert.Equal(["SEO/Meta Description/Warning", "SEO/Title/Warning"], Seo(null));
        // The title's 20 fits 20 to 20 and the meta's 40 fits 10 to 40, while the H1's 30 exceeds
        // 29, 141 words fall under 142 and 5 links exceed 4.
        Assert.Equal(["SEO/H1/Info", "SEO/Link Count/Info", "SEO/Thin Content/Warning"], Seo(new RuleThresholds
        {
            TitleMin = 20, TitleMax = 20, MetaMin = 10, MetaMax = 40, H1MaxLength = 29, ThinContentWordFloor = 142, LinkCountCap = 4,
        }));
        // The mirror case: the H1, word floor and link cap now just allow the page, while a title
        // of 20 under 21 and a meta of 40 over 39 each warn.
        Assert.Equal(["SEO/Meta Description/Warning", "SEO/Title/Warning"], Seo(new RuleThresholds
        {
            TitleMin = 21, MetaMin = 10, MetaMax = 39, H1MaxLength = 30, ThinContentWordFloor = 141, LinkCountCap = 5,
        }));
    }

    [Theory]
    [InlineData(0, "", null, "Fetch Error/Critical", "Blocked")]
    [InlineData(404, "text/html", null, "HTTP Error/Critical", "Blocked")]
    [InlineData(301, "text/html", null, "Redirect/Warning", "Blocked")]
    [InlineData(204, "text/html", null, "HTTP Status/Warning", "Blocked")]
    [InlineData(200, "application/pdf", null, "Non-HTML/Info", "Indexable")]
    [InlineData(200, "application/pdf", "noindex", "Non-HTML/Info", "Noindex")]
    public void Unscored_responses_report_status_only(int status, string type, string? xRobots, string issue, string index)
    {
        // The body is always GoodPage, so zero scores and a None schema show these responses are
        // not audited as pages; status 0 carries an error and 301 a Location.
        var row = Audit(Fetch(GoodPage, status, type, xRobots: xRobots, error: status == 0 ? "refused" : null,
            location: status == 301 ? "https://example.com/new" : null));
        Assert.Equal([$"Tech/{issue}"], Found(row));
        Assert.Equal((index, 0, 0, 0, "None"), (row.Indexability, row.AeoScore, row.GeoScore, row.SeoScore, row.SchemaState));
        Assert.Equal(status == 301 ? "https://example.com/new" : null, row.RedirectTarget);
    }

    /// <summary>
    /// Directives match as whole tokens in any case: NONE means noindex and nofollow,
    /// "max-snippet:noindex" and "noindexed" count as neither while the separate nofollow still
    /// sets MetaNofollow, and the robots.txt prefix /sol blocks /solar.
    /// </summary>
    [Theory]
    [InlineData("NoIndex, follow", null, "", "Noindex", false)]
    [InlineData(null, "noarchive,  NONE", "", "Noindex", true)]
    [InlineData("max-snippet:noindex, nofollow", "noindexed", "", "Indexable", true)]
    [InlineData(null, null, "User-agent: *\nDisallow: /sol", "Blocked", false)]
    public void Indexability_reads_meta_robots_header_and_robots_txt(string? meta, string? header, string robots, string expected, bool nofollow)
    {
        var body = meta is null ? GoodPage : GoodPage.Replace("<head>", $"<head><meta name=\"robots\" content=\"{meta}\">");
        var row = Audit(Fetch(body, xRobots: header), robots);
        Assert.Equal((expected, nofollow), (row.Indexability, row.MetaNofollow));
    }

    /// <summary>
    /// The first argument is the expected SchemaState: a full Article rates by type, a bare Article
    /// beside a name-only Product is Partial, a typeless block is None, a lone broken one Invalid,
    /// FAQPage wins over Organization, a valid Recipe beside a broken block still rates, and a
    /// Product in an array is found.
    /// </summary>
    [Theory]
    [InlineData("Article", """{"@type":["Article","article"],"headline":"H","author":{"@type":"Person"}}""")]
    [InlineData("Partial", """{"@type":"Article"}""", """{"@type":["Product"],"name":"x"}""")]
    [InlineData("None", """{"@context":"https://schema.org"}""")]
    [InlineData("Invalid", """{"@type": "Article", broken}""")]
    [InlineData("FAQPage", """{"@type":"Organization"}""", """{"@type":"FAQPage","mainEntity":[]}""")]
    [InlineData("Recipe", """{"@type":"Recipe"}""", "{broken")]
    [InlineData("Product", """[{"@type":"Product","name":"x","offers":{}}]""")]
    public void Schema_state_and_blocks_for_valid_partial_and_invalid_json_ld(string state, params string[] blocks)
    {
        var scripts = string.Concat(blocks.Select(b => $"<script type=\"application/ld+json\">{b}</script>"));
        // Blocks go into head in argument order, so Schema[n] matches blocks[n].
        var row = Audit(Fetch($"<html><head>{scripts}</head><body><p>Hello</p></body></html>"));
        Assert.Equal(state, row.SchemaState);
        Assert.Equal(blocks.Length, row.Schema.Count);
        // A Critical JSON-LD issue appears exactly when some block fails to parse, and no case
        // reports missing structured data.
        Assert.Equal(blocks.Any(b => b.Contains("broken")), row.Issues.Any(i => i.Category == "JSON-LD" && i.Severity == Severity.Critical));
        Assert.DoesNotContain(row.Issues, i => i.Finding == "No structured data found.");
        for (var n = 0; n < blocks.Length; n++)
        {
            var ok = !blocks[n].Contains("broken");
            Assert.Equal(ok, row.Schema[n].ParseOk);
            if (!ok) Assert.Equal(("Invalid JSON-LD", blocks[n]), (row.Schema[n].Label, row.Schema[n].Json));
        }
        if (state == "Article")
        {
            var block = row.Schema[0];
            Assert.Equal("Article", block.Label);
            // The tree keeps property order and nests the author's @type under the author node.
            Assert.Equal(["@type", "headline", "author"], block.Root.Children.Select(c => c.Label));
            Assert.Equal("H", block.Root.Children[1].Value);
            Assert.Equal("Person", block.Root.Children[2].Children[0].Value);
            // Json is re-indented with two-space nesting rather than kept as the raw text.
            Assert.Contains("  \"headline\": \"H\"", block.Json);
        }
    }

    [Fact]
    public void Scorer_rounds_half_up_and_grades_answer_readiness()
    {
        // AEO earns 17 of 35, which is 48.6 and shown as 49; GEO and citability rest on 15.625 of
        // 25, exactly 62.5, rounded up to 63; SEO earns 7.5 of 15, which is 50, with the
        // zero-of-zero H1 entry adding nothing.
        var s = Scorer.Compute([
            new(ScoreKind.Aeo, ScoreKeys.AnswerBlock, 10, 20), new(ScoreKind.Aeo, ScoreKeys.Faq, 7, 15),
            new(ScoreKind.Geo, ScoreKeys.Citability, 15.625, 25), new(ScoreKind.Seo, ScoreKeys.SeoTitle, 7.5, 15),
            new(ScoreKind.Seo, ScoreKeys.SeoH1, 0, 0),
        ]);
        Assert.Equal(new Scores(49, 63, 63, "Partial", 50), s);
        // An empty list gives zeros and No rather than failing.
        Assert.Equal(new Scores(0, 0, 0, "No", 0), Scorer.Compute([]));
    }
}
