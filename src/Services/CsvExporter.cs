/*
 * Turns audit rows into CSV text with a fixed header, one CRLF-terminated line per row and RFC
 * 4180-style quoting.
 */
namespace renronix.Services;
using renronix.Models;

public static class CsvExporter
{
    public static string ToCsv(IEnumerable<PageRow> rows)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(string.Join(",", Headers)).Append("\r\n");
        foreach (var r in rows)
        {
            // These 13 fields must stay in the same order as the 13 Headers entries.
            var fields = new[]
            {
                r.Url, r.StatusCode.ToString(), r.ContentType,
                r.AeoScore.ToString(), r.GeoScore.ToString(), r.SeoScore.ToString(),
                r.SchemaState, r.Citability.ToString(), r.AnswerReady,
                r.BotAccess, r.Indexability, r.WordCount.ToString(), r.IssueCount.ToString(),
            };
            for (var i = 0; i < fields.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Escape(fields[i]));
            }
            sb.Append("\r\n");
        }
        return sb.ToString();
    }
    /// <summary>
    /// Quotes a field only when it contains a comma, a quote or a line break, doubling any inner
    /// quotes. For example, a"b becomes "a""b".
    /// </summary>
    private static string Escape(string field)
        => field.Contains(',') || field.Contains('"') || field.Contains('\n') || field.Contains('\r')
            ? "\"" + field.Replace("\"", "\"\"") + "\""
            : field;
    /// <summary>
    /// Headers are written without escaping, so none of them may contain a comma or a quote.
    /// </summary>
    private static readonly string[] Headers =
        {
            "URL","Status","Type","AEO","GEO","SEO","Schema","Cite","Answer",
            "AI Bot","Index","Words","Issues",
        };
}
