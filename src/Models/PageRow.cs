using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace renronix.Models;

// One crawled page in a snapshot: scores, optimization signals, status, and attached
// issues/links/images/headings/schema. Plain DTO — fields are required via object initializer.
public sealed class PageRow
{
    /// <summary>
    /// Empty string by default, so rows built without a key all share the same value; anything that
    /// dedupes on Key must set it.
    /// </summary>
    public string Key { get; init; } = "";     // dedupe key
    public required string Url { get; init; }
    public required int StatusCode { get; init; }
    public string? RedirectTarget { get; init; }
    public required string ContentType { get; init; }
    public required int AeoScore { get; init; }
    public required int GeoScore { get; init; }
    public required string SchemaState { get; init; }   // "FAQPage"/"QAPage"/"Multiple"/"Partial"/"None"/"Invalid"/"Unknown"
    public required int Citability { get; init; }
    public required string Indexability { get; init; }  // "Indexable"/"Noindex"/"Blocked"/"Error"/"Redirect"
    public required string BotAccess { get; init; }      // "Allowed"/"Partial"/"Blocked"/"Error"
    public required string AnswerReady { get; init; }   // "Yes"/"Partial"/"No"/"Unknown"
    public required int WordCount { get; init; }
    public bool MetaNofollow { get; init; }              // <meta name="robots" content="nofollow">
    /// <summary>
    /// Not required, so a row deserialized without this field reads 0 and shows a Critical band if
    /// the page is scored.
    /// </summary>
    public int SeoScore { get; init; }                  // 0–100 page-level onpage SEO score; not required — older snapshots default to 0
    // Page metadata + structure + links for the SERP preview and the per-page Structure &
    // Links tabs. Optional with defaults so older saved snapshots model cleanly.
    public string? Title { get; init; }
    public string? MetaDescription { get; init; }
    public string? H1 { get; init; }
    /// <summary>
    /// Collections default to empty arrays rather than null, so views can enumerate them without
    /// null checks even when a saved row omits them.
    /// </summary>
    public IReadOnlyList<PageLink> Links { get; init; } = Array.Empty<PageLink>();
    // Image alt detail for the Alt Text Audit tab. Optional.
    public IReadOnlyList<PageImage> Images { get; init; } = Array.Empty<PageImage>();
    // Heading detail for the Heading Structure tab. Optional.
    public IReadOnlyList<PageHeading> Headings { get; init; } = Array.Empty<PageHeading>();
    // Structured-data detail for the schema signals; the SchemaState string remains the
    // summary. Optional with defaults so older saved snapshots model cleanly.
    public IReadOnlyList<SchemaBlock> Schema { get; init; } = Array.Empty<SchemaBlock>();
    /// <summary>
    /// Every Issues-derived property below is computed on each read and marked JsonIgnore, so only
    /// this list is persisted and the counts cannot disagree with it.
    /// </summary>
    public List<PageIssue> Issues { get; init; } = new();    // SEO, AEO, and GEO issues
    [JsonIgnore]
    public int IssueCount => Issues.Count;                 // derived, so it can't drift from Issues
    [JsonIgnore]
    public int CriticalCount => Issues.Count(i => i.Severity == Severity.Critical);
    [JsonIgnore]
    public int WarningCount => Issues.Count(i => i.Severity == Severity.Warning);
    // Issues in consistent severity order for the detail panel.
    [JsonIgnore]
    public IEnumerable<PageIssue> OrderedIssues => Issues.OrderBy(i => i.Severity switch
    {
        Severity.Critical => 0,
        Severity.Warning => 1,
        Severity.Info => 2,
        _ => 3,
    });

    // All findings in severity order — the same issue data already on the row.
    [JsonIgnore]
    public IEnumerable<PageIssue> AllIssues => OrderedIssues;

    // AEO findings (issue.module == "AEO") in severity order, for the per-page AEO Issues tab.
    [JsonIgnore]
    public IEnumerable<PageIssue> AeoIssues => OrderedIssues.Where(i => i.Module == "AEO");

    // GEO (generative-engine optimization) findings (issue.module == "GEO") in severity order,
    // for the per-page GEO Issues tab.
    [JsonIgnore]
    public IEnumerable<PageIssue> GeoIssues => OrderedIssues.Where(i => i.Module == "GEO");

    // SEO findings (issue.module == "SEO") in severity order, for the per-page SEO Issues tab.
    [JsonIgnore]
    public IEnumerable<PageIssue> SeoIssues => OrderedIssues.Where(i => i.Module == "SEO");

    // Title findings (issue.category == "Title") in severity order, for the per-page Title tab.
    [JsonIgnore]
    public IEnumerable<PageIssue> TitleIssues => OrderedIssues.Where(i => i.Category == "Title");

    // Meta-description findings (issue.category == "Meta Description") in severity order, for
    // the per-page Meta Description tab.
    [JsonIgnore]
    public IEnumerable<PageIssue> MetaIssues => OrderedIssues.Where(i => i.Category == "Meta Description");

    // Heading findings (H1 / Heading Hierarchy categories) in severity order, for the per-page Heading Structure tab.
    [JsonIgnore]
    public IEnumerable<PageIssue> HeadingIssues => OrderedIssues.Where(i => i.Category is "H1" or "Heading Hierarchy");

    // Tech findings (Tech / Schema / Bots modules) in severity order, for the per-page
    // Technical Issues tab.
    [JsonIgnore]
    public IEnumerable<PageIssue> TechIssues => OrderedIssues.Where(i => i.Module is "Tech" or "Schema" or "Bots");

    // Semantic severity of each metric/status value (thresholds via Band); the grid uses
    // the *CellSeverity properties instead.
    [JsonIgnore] public Severity StatusSeverity => Band.Status(StatusCode);
    /// <summary>
    /// These *Severity properties ignore IsScoredPage; an unreadable page with AeoScore 0 still
    /// gets the band for 0 here.
    /// </summary>
    [JsonIgnore] public Severity AeoSeverity => Band.Score(AeoScore);
    [JsonIgnore] public Severity GeoSeverity => Band.Score(GeoScore);
    [JsonIgnore] public Severity SeoSeverity => Band.Score(SeoScore);
    [JsonIgnore] public Severity CiteSeverity => Band.Score(Citability);
    /// <summary>
    /// Only "None", "Invalid" and "Partial" lower the severity; "Unknown", "Multiple" and any
    /// unlisted value fall through to Pass.
    /// </summary>
    [JsonIgnore] public Severity SchemaSeverity => SchemaState switch
    {
        "None" or "Invalid" => Severity.Critical,
        "Partial" => Severity.Warning,
        _ => Severity.Pass,
    };
    /// <summary>
    /// Any value other than "Indexable" or "Noindex", including unexpected strings, is treated as
    /// Critical.
    /// </summary>
    [JsonIgnore] public Severity IndexSeverity => Indexability switch
    {
        "Indexable" => Severity.Pass,
        "Noindex" => Severity.Warning,
        _ => Severity.Critical,   // Blocked / Error / Redirect
    };
    /// <summary>
    /// Unrecognized values land on Critical, the same as "Blocked" and "Error".
    /// </summary>
    [JsonIgnore] public Severity BotSeverity => BotAccess switch
    {
        "Allowed" => Severity.Pass,
        "Partial" => Severity.Warning,
        _ => Severity.Critical,   // Blocked / Error
    };
    /// <summary>
    /// "Unknown" and any unlisted value map to Critical along with "No".
    /// </summary>
    [JsonIgnore] public Severity AnswerSeverity => AnswerReady switch
    {
        "Yes" => Severity.Pass,
        "Partial" => Severity.Warning,
        _ => Severity.Critical,   // No
    };
    /// <summary>
    /// A single Critical issue outranks any number of warnings; Info issues never raise this above
    /// Pass.
    /// </summary>
    [JsonIgnore] public Severity IssueSeverity => CriticalCount > 0 ? Severity.Critical : WarningCount > 0 ? Severity.Warning : Severity.Pass;

    // Rows that were never readable content (timeouts, 4xx/5xx, redirect hops, non-HTML
    // resources) carry genuinely-absent scores. They must render as "—", not a fabricated
    // red "0/100".
    [JsonIgnore] public bool IsScoredPage => StatusCode == 200 && ContentType.Contains("html", StringComparison.OrdinalIgnoreCase);
    // Display text for the grid columns.
    [JsonIgnore] public string AeoDisplay => IsScoredPage ? AeoScore.ToString() : "—";
    /// <summary>
    /// Same rule as AeoDisplay: a 404 row with GeoScore 0 shows "—" rather than "0".
    /// </summary>
    [JsonIgnore] public string GeoDisplay => IsScoredPage ? GeoScore.ToString() : "—";
    [JsonIgnore] public string SeoDisplay => IsScoredPage ? SeoScore.ToString() : "—";
    [JsonIgnore] public string CiteDisplay => IsScoredPage ? Citability.ToString() : "—";
    /// <summary>
    /// Status strings are hidden as well, so a redirect hop shows "—" instead of "Redirect" in this
    /// column.
    /// </summary>
    [JsonIgnore] public string AnswerDisplay => IsScoredPage ? AnswerReady : "—";
    [JsonIgnore] public string IndexDisplay => IsScoredPage ? Indexability : "—";
    /// <summary>
    /// "N0" adds group separators using the current culture, e.g. 12345 shows as "12,345" under
    /// en-US.
    /// </summary>
    [JsonIgnore] public string WordsDisplay => IsScoredPage ? WordCount.ToString("N0") : "—";
    // Expand the schema-type token to the words users search for (FAQ/Q&A/...).
    [JsonIgnore] public string SchemaDisplay => IsScoredPage ? SchemaState switch
    {
        "FAQPage" => "FAQ",
        "QAPage" => "Q&A",
        _ => SchemaState,
    } : "—";
    // Severity for the grid representation; unscored pages report Info.
    [JsonIgnore] public Severity AeoCellSeverity => IsScoredPage ? Band.Score(AeoScore) : Severity.Info;
    /// <summary>
    /// Info, not a score band, marks unscored cells so the grid does not colour absent values as
    /// failures.
    /// </summary>
    [JsonIgnore] public Severity GeoCellSeverity => IsScoredPage ? Band.Score(GeoScore) : Severity.Info;
    [JsonIgnore] public Severity SeoCellSeverity => IsScoredPage ? Band.Score(SeoScore) : Severity.Info;
    [JsonIgnore] public Severity CiteCellSeverity => IsScoredPage ? Band.Score(Citability) : Severity.Info;
    [JsonIgnore] public Severity SchemaCellSeverity => IsScoredPage ? SchemaSeverity : Severity.Info;
    [JsonIgnore] public Severity AnswerCellSeverity => IsScoredPage ? AnswerSeverity : Severity.Info;
    [JsonIgnore] public Severity IndexCellSeverity => IsScoredPage ? IndexSeverity : Severity.Info;
}
