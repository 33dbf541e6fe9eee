/*
 * Runs the four MCP tools by name, turning a JSON arguments element into calls on a crawl runner
 * and a project store. CallAsync picks the tool, reads loosely typed arguments through Arg, Int
 * and Strings, and returns the result object along with its JSON text. Crawling and fetching a
 * saved crawl both end in Result, which trims the rows to a limit; listing reads only the store.
 */
using System.Text.Json;
using renronix.Models;

namespace renronix.Services;

public sealed record McpServerStatus(
    bool Running,
    string? Url,
    int Port);

public sealed record McpToolResult(
    object StructuredContent,
    string Text);

/// <summary>
/// Tool arguments set only Url, MaxPages, Mode, Concurrency, TimeoutSeconds and the two pattern
/// lists; UserAgent and LighthouseCliPath keep these defaults.
/// </summary>
public sealed record McpCrawlOptions(
    string Url,
    int MaxPages = 50,
    CrawlMode Mode = CrawlMode.Simple,
    int Concurrency = 5,
    int TimeoutSeconds = 15,
    string UserAgent = "RenroNix/1.0 (+AEO-GEO audit)",
    IReadOnlyList<string>? IncludePatterns = null,
    IReadOnlyList<string>? ExcludePatterns = null,
    string LighthouseCliPath = "lighthouse");

/// <summary>
/// Runs the tools McpJsonRpcHandler advertises. Every failure is an exception, which the handler
/// turns into a JSON-RPC error.
/// </summary>
public sealed class McpToolService
{
    /// <summary>camelCase names, for the HTTP replies as well as each tool's text.</summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly McpServerHost _host;
    private readonly ProjectStore _store;
    private readonly McpCrawlRunner _runner;

    /// <summary>
    /// Without a store, a default ProjectStore is built. The runner gets the same instance that
    /// listing and get read from.
    /// </summary>
    public McpToolService(McpServerHost host, ProjectStore? store = null)
    {
        _host = host;
        _store = store ?? new ProjectStore(null);
        _runner = new McpCrawlRunner(store: _store);
    }

    /// <summary>
    /// An absent or non-number limit falls back to 20 for listing and 50 for get. An unknown name
    /// throws, and the handler turns it into -32000 with that message.
    /// </summary>
    public async Task<McpToolResult> CallAsync(string name, JsonElement args, CancellationToken ct)
    {
        object content = name switch
        {
            "renronix_server_status" => new McpServerStatus(_host.IsRunning, _host.Url, _host.Port),
            "renronix_crawl_url" => await CrawlAsync(args, ct),
            "renronix_list_crawls" => ListCrawls(Arg(args, "domain")?.GetString(), Int(args, "limit") ?? 20),
            "renronix_get_crawl" => GetCrawl(Arg(args, "id")?.GetString(), Arg(args, "domain")?.GetString(), Int(args, "limit") ?? 50),
            _ => throw new ArgumentException($"Unknown tool: {name}")
        };
        return new McpToolResult(content, JsonSerializer.Serialize(content, Json));
    }

    private async Task<McpCrawlResult> CrawlAsync(JsonElement args, CancellationToken ct)
    {
        // A url that is absent or not a string throws. Only the exact mode "deep" selects
        // Advanced; "Deep" or a missing mode gives Simple.
        var options = new McpCrawlOptions(Arg(args, "url")?.GetString() ?? throw new ArgumentException("url is required."));
        options = options with
        {
            MaxPages = Int(args, "maxPages") ?? options.MaxPages,
            Mode = Arg(args, "mode")?.GetString() == "deep" ? CrawlMode.Advanced : CrawlMode.Simple,
            Concurrency = Int(args, "concurrency") ?? options.Concurrency,
            TimeoutSeconds = Int(args, "timeoutSeconds") ?? options.TimeoutSeconds,
            IncludePatterns = Strings(args, "includePatterns"),
            ExcludePatterns = Strings(args, "excludePatterns")
        };
        var (snapshot, path) = await _runner.RunAsync(options, ct);
        // Crawl replies carry at most 50 rows, and this tool takes no limit argument.
        return Result(snapshot, path, 50);
    }

    /// <summary>
    /// The id is the file name without its extension, so abc.json lists as abc, which is what
    /// GetCrawl matches. Advanced maps back to "deep" and every other mode to "quick".
    /// </summary>
    private IReadOnlyList<McpCrawlListItem> ListCrawls(string? domain, int limit)
        => (domain is null ? _store.List() : _store.ListCrawls(domain))
            .Take(limit)
            .Select(i => new McpCrawlListItem(Path.GetFileNameWithoutExtension(i.FilePath), i.SiteUrl, i.SavedAt,
                i.Mode == CrawlMode.Advanced ? "deep" : "quick", i.PageCount, i.AvgAeo, i.AvgGeo, i.AvgSeo))
            .ToList();

    private McpCrawlResult GetCrawl(string? id, string? domain, int limit)
    {
        // An id names one crawl file in any project; without one the newest crawl (of the domain) is used.
        var info = id is not null
            ? _store.List().FirstOrDefault(i => Path.GetFileNameWithoutExtension(i.FilePath) == id)
              ?? throw new ArgumentException($"Unknown crawl id: {id}")
            : (domain is null ? _store.List() : _store.ListCrawls(domain)).FirstOrDefault()
              ?? throw new InvalidOperationException("No saved crawls.");
        // A listed file that fails to load raises an error instead of passing a null snapshot on.
        var snapshot = _store.Load(info.FilePath) ?? throw new InvalidOperationException($"Cannot read crawl: {info.FilePath}");
        return Result(snapshot, info.FilePath, limit);
    }

    /// <summary>
    /// With 120 saved rows and limit 50, the reply holds 50 rows, a returned count of 50 and a
    /// total of 120.
    /// </summary>
    private static McpCrawlResult Result(CrawlSnapshot snapshot, string path, int limit)
    {
        var rows = snapshot.Rows.Take(limit).Select(McpCrawlRunner.ToPageResult).ToList();
        return new McpCrawlResult(McpCrawlRunner.Summarize(snapshot, path), rows, rows.Count, snapshot.Rows.Count);
    }

    /// <summary>The named argument when args is an object holding it with the given kind, else null.</summary>
    private static JsonElement? Arg(JsonElement args, string name, JsonValueKind kind = JsonValueKind.String)
        => args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var v) && v.ValueKind == kind ? v : null;

    /// <summary>
    /// GetInt32 throws on a non-integral or out-of-range number such as 2.5, and that ends up as an
    /// error reply.
    /// </summary>
    private static int? Int(JsonElement args, string name) => Arg(args, name, JsonValueKind.Number)?.GetInt32();

    /// <summary>
    /// A null element inside the array becomes an empty string, and an absent array yields null
    /// rather than an empty list.
    /// </summary>
    private static IReadOnlyList<string>? Strings(JsonElement args, string name)
        => Arg(args, name, JsonValueKind.Array)?.EnumerateArray().Select(e => e.GetString() ?? "").ToList();
}
