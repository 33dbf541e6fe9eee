using System.Text.Json;
using renronix.Models;
using renronix.Services;
using Xunit;

namespace renronix.Tests;

public class StoreDiffExportTests
{
    private static readonly DateTimeOffset T0 = new(2026, 1, 10, 9, 0, 0, TimeSpan.Zero);

    /// <summary>A row as the auditor builds it, with links, headings, images and JSON-LD.</summary>
    private static PageRow Audited(string url) => new PageAuditor(new PageParser()).Audit(new FetchResult
    {
        Url = new Uri(url), StatusCode = 200, ContentType = "text/html", Location = null!, XRobotsTag = null!, Error = null!,
        Body = TestSite.Html("Home", "<h1>Home</h1><a href=\"/a\">A</a><img src=\"/i.png\">" +
            "<script type=\"application/ld+json\">{\"@type\":\"FAQPage\",\"mainEntity\":[]}</script>"),
    }, RobotsParser.Parse(""), T0);

    private static PageRow Row(string url, int aeo, int geo, int seo, int status = 200) => new()
    {
        Url = url, Key = url, StatusCode = status, ContentType = "text/html", AeoScore = aeo, GeoScore = geo, SeoScore = seo,
        SchemaState = "None", Citability = 0, Indexability = "Indexable", BotAccess = "Allowed", AnswerReady = "No", WordCount = 0,
    };

    private static CrawlSnapshot Snap(string site, DateTimeOffset at, int aeo, int geo, int seo, params PageRow[] rows) =>
        new(3, site, at, aeo, geo, seo, rows.Length, 0, rows);

    [Fact]
    public void Store_GroupsByRegistrableDomain_SummarisesTrends_AndDropsTheProjectWithItsLastCrawl()
    {
        using var tmp = new TempDir();
        var store = new ProjectStore(tmp.Path);
        var row = Audited("https://www.example.co.uk/");
        var older = store.Save(Snap("https://www.example.co.uk/", T0, 50, 60, 70, row));
        var twin = store.Save(Snap("https://www.example.co.uk/", T0, 50, 60, 70));
        var newest = store.Save(Snap("https://shop.example.co.uk/", T0.AddHours(1), 60, 50, 70));
        store.Save(Snap("https://other.org/", T0.AddDays(-1), 10, 10, 10));

        Assert.NotEqual(older, twin);
        Assert.Equal(4, store.List().Count);
        Assert.Equal(newest, store.List()[0].FilePath);
        var projects = store.ListProjects();
        Assert.Equal(new[] { "example.co.uk", "other.org" }, projects.Select(p => p.Domain));
        Assert.Equal("127.0.0.1", ProjectKey.For("http://127.0.0.1:8080/a"));
        var s = projects[0].Summary;
        Assert.Equal((3, 60, Trend.Up, Trend.Down, Trend.Flat), (s.CrawlCount, s.AvgAeo, s.TrendAeo, s.TrendGeo, s.TrendSeo));

        var back = store.Load(older)!.Rows.Single();
        Assert.Equal((row.Key, row.Title, row.H1, row.SchemaState), (back.Key, back.Title, back.H1, back.SchemaState));
        Assert.Equal(row.Links, back.Links);
        Assert.Equal(row.Images, back.Images);
        Assert.Equal(row.Schema.Single().Json, back.Schema.Single().Json);
        Assert.Equal(row.Issues.Select(i => i.Finding), back.Issues.Select(i => i.Finding));

        store.Delete(newest);
        s = store.ListProjects()[0].Summary;
        Assert.Equal((2, 50, Trend.Flat), (s.CrawlCount, s.AvgAeo, s.TrendAeo));
        store.Delete(older);
        store.Delete(twin);
        Assert.Equal(new[] { "other.org" }, store.ListProjects().Select(p => p.Domain));
        Assert.False(Directory.Exists(Path.Combine(tmp.Path, "projects", "example.co.uk")));
    }

    [Fact]
    public void Migrate_MovesTheLegacyHistory_AndThePartialSavesLoadsAndClears()
    {
        using var tmp = new TempDir();
        var legacy = tmp.Sub("history");
        var snap = Snap("https://blog.example.co.uk/", T0, 40, 40, 40, Audited("https://blog.example.co.uk/"));
        File.WriteAllText(Path.Combine(legacy, "blog-20260110-090000.json"), JsonSerializer.Serialize(snap));
        File.WriteAllText(Path.Combine(legacy, "_active.crawlpartial"), JsonSerializer.Serialize(snap with { IsPartial = true }));
        var store = new ProjectStore(tmp.Path);

        store.Migrate();

        Assert.False(Directory.Exists(legacy));
        Assert.Equal(Path.Combine(tmp.Path, "projects", "example.co.uk", "crawls", "blog-20260110-090000.json"),
            Assert.Single(store.List()).FilePath);
        Assert.Equal(1, Assert.Single(store.ListProjects()).Summary.CrawlCount);
        Assert.Equal(snap.SiteUrl, store.LoadPartial()!.SiteUrl);

        store.SavePartial(snap with { SiteUrl = "https://new.example/" });
        var partial = store.LoadPartial()!;
        Assert.Equal((true, "https://new.example/", 1), (partial.IsPartial, partial.SiteUrl, partial.Rows.Count));
        store.ClearPartial();
        Assert.False(store.HasPartial);
        Assert.Null(store.LoadPartial());
    }

    [Fact]
    public void Differ_KeysRowsByUrl_PrefersScoredDuplicates_AndOrdersRegressionsFirst()
    {
        var baseline = new CrawlSnapshot(3, "https://x.test/", T0, 50, 50, 50, 4, 2, new[]
        {
            Row("https://x.test/a", 50, 50, 50), Row("https://x.test/b", 60, 60, 60),
            Row("https://x.test/same", 50, 50, 50), Row("https://x.test/gone", 40, 40, 40),
        });
        var current = new CrawlSnapshot(3, "https://x.test/", T0.AddDays(1), 52, 48, 51, 5, 1, new[]
        {
            Row("https://x.test/a", 55, 50, 50), Row("https://x.test/b/", 0, 0, 0, status: 301),
            Row("https://x.test/b", 50, 60, 60), Row("https://x.test/same", 55, 50, 45), Row("https://x.test/c", 70, 70, 70),
        });

        var d = CrawlDiffer.Compute(baseline, current);

        Assert.Equal((2, -2, 1, 1, -1), (d.AeoDelta, d.GeoDelta, d.SeoDelta, d.PageCountDelta, d.CriticalDelta));
        Assert.Equal(new[]
        {
            ("https://x.test/b", ChangeKind.Regressed, (int?)-10), ("https://x.test/same", ChangeKind.Unchanged, 5),
            ("https://x.test/a", ChangeKind.Improved, 5),
        }, d.Rows.Take(3).Select(r => (r.Url, r.Kind, r.AeoDelta)));
        Assert.Equal(new[] { ("https://x.test/c", ChangeKind.Added), ("https://x.test/gone", ChangeKind.Removed) },
            d.Rows.Skip(3).Select(r => (r.Url, r.Kind)).OrderBy(r => r.Kind));
        Assert.All(d.Rows.Skip(3), r => Assert.Null(r.AeoDelta));
    }

    [Fact]
    public void Exporters_EscapeCsvFields_AndWriteEveryJsonField()
    {
        var row = Row("https://x.test/a?q=\"hi\",there", 50, 60, 70);
        row.Issues.Add(new PageIssue { Severity = Severity.Warning, Module = "SEO", Category = "Title", Finding = "Short, \"bad\".", Fix = "Lengthen." });

        Assert.Equal("URL,Status,Type,AEO,GEO,SEO,Schema,Cite,Answer,AI Bot,Index,Words,Issues\r\n" +
                     "\"https://x.test/a?q=\"\"hi\"\",there\",200,text/html,50,60,70,None,0,No,Allowed,Indexable,0,1\r\n",
            CsvExporter.ToCsv(new[] { row }));

        var page = JsonDocument.Parse(JsonExporter.ToJson(new[] { row })).RootElement.EnumerateArray().Single();
        Assert.Equal(new[] { "url", "status", "contentType", "aeoScore", "geoScore", "seoScore", "schemaState", "citability",
            "answerReady", "botAccess", "indexability", "wordCount", "issueCount", "issues" }, page.EnumerateObject().Select(p => p.Name));
        Assert.Equal((row.Url, 200, 70, 1), (page.GetProperty("url").GetString(), page.GetProperty("status").GetInt32(),
            page.GetProperty("seoScore").GetInt32(), page.GetProperty("issueCount").GetInt32()));
        var issue = page.GetProperty("issues")[0];
        Assert.Equal(("Warning", "Title", "Short, \"bad\"."), (issue.GetProperty("severity").GetString(),
            issue.GetProperty("category").GetString(), issue.GetProperty("finding").GetString()));
    }
}
