/*
 * Turns crawled page rows into an indented JSON array with one flat object per page, including its
 * list of issues.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using renronix.Models;

namespace renronix.Services;

/// <summary>Serialize the crawl to a flat JSON object per page for other tools.</summary>
public static class JsonExporter
{
    public static string ToJson(IEnumerable<PageRow> rows)
    {
        // Anonymous objects set the camel-case key names and their order; each issue's severity is
        // written as its enum name string rather than a number.
        return JsonSerializer.Serialize(rows.Select(r => new
        {
            url = r.Url,
            status = r.StatusCode,
            contentType = r.ContentType,
            aeoScore = r.AeoScore,
            geoScore = r.GeoScore,
            seoScore = r.SeoScore,
            schemaState = r.SchemaState,
            citability = r.Citability,
            answerReady = r.AnswerReady,
            botAccess = r.BotAccess,
            indexability = r.Indexability,
            wordCount = r.WordCount,
            issueCount = r.IssueCount,
            issues = r.Issues.Select(i => new { severity = i.Severity.ToString(), module = i.Module,
                category = i.Category, finding = i.Finding, fix = i.Fix }),
        }), Opts);
    }

    /// <summary>
    /// The options are built once and reused by every call.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };
}
