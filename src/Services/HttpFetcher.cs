/*
 * Fetches crawl URLs over HTTP without following redirects, so 3xx responses return their Location
 * for the caller to handle. FetchAsync returns status, content type, X-Robots-Tag and merged
 * headers, and reads a body only for HTML, text or unlabelled responses, capped at MaxBodyBytes
 * and decoded by the declared charset. Any exception other than token cancellation becomes a
 * result with status 0 and its message. One HttpClient serves every call until Dispose.
 */
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using renronix.Models;

namespace renronix.Services;

public sealed class HttpFetcher : IDisposable
{
    private readonly HttpClient _client;

    // Cap bytes read per response so a hostile or multi-GB URL can't balloon memory.
    // HTML/text over 5 MB is unrealistic for an audit.
    private const int MaxBodyBytes = 5 * 1024 * 1024;

    public HttpFetcher(CrawlSettings settings)
    {
        // Redirects are not followed, so each hop's status and Location reach the caller.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        _client = new HttpClient(handler) { Timeout = settings.Timeout };
        // If the configured user agent cannot be parsed, the built-in one is sent instead.
        if (!_client.DefaultRequestHeaders.UserAgent.TryParseAdd(settings.UserAgent))
            _client.DefaultRequestHeaders.UserAgent.ParseAdd("RenroNix/1.0 (+AEO-GEO audit)");
    }

    public async Task<FetchResult> FetchAsync(System.Uri url, CancellationToken ct, bool forceText = false)
    {
        try
        {
            // ResponseHeadersRead returns once headers arrive, so a body can be skipped or read
            // under a cap.
            using var resp = await _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            var status = (int)resp.StatusCode;

            var ctype = resp.Content.Headers.ContentType?.ToString() ?? "";
            var location = resp.Headers.Location?.ToString();
            var xrobots = resp.Headers.TryGetValues("X-Robots-Tag", out var x) ? string.Join(",", x) : null;

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in resp.Headers) headers[h.Key] = string.Join(", ", h.Value);
            // Content headers are written second and win on a repeated name; keys match
            // case-insensitively.
            foreach (var h in resp.Content.Headers) headers[h.Key] = string.Join(", ", h.Value);

            var body = "";
            // A missing content type counts as text, and forceText reads the body whatever the
            // type.
            if (forceText || ctype.Length == 0 || ctype.Contains("html", StringComparison.OrdinalIgnoreCase)
                          || ctype.Contains("text", StringComparison.OrdinalIgnoreCase))
            {
                body = await ReadCappedAsync(resp.Content, ctype, ct);
            }

            return new FetchResult
            {
                Url = url, StatusCode = status, ContentType = ctype, Body = body,
                Location = location, XRobotsTag = xrobots, Error = null, Headers = headers,
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (System.Exception ex)
        {
            return new FetchResult { Url = url, StatusCode = 0, ContentType = "", Body = "", Location = null, XRobotsTag = null, Error = ex.Message };
        }
    }

    /// <summary>
    /// Read at most <see cref="MaxBodyBytes"/> from the content and decode it using
    /// the response's declared charset (falling back to UTF-8). Streams chunk-wise so
    /// hostile gigabyte responses never balloon memory.
    /// </summary>
    private static async Task<string> ReadCappedAsync(HttpContent content, string ctype, CancellationToken ct)
    {
        using var stream = await content.ReadAsStreamAsync(ct);
        using var ms = new System.IO.MemoryStream();
        var buf = new byte[81_920];
        while (ms.Length < MaxBodyBytes)
        {
            int read = await stream.ReadAsync(buf, ct);
            if (read <= 0) break;
            // The last write is trimmed to the cap: with 5,200,000 bytes stored, only 42,880 of an
            // 81,920-byte read are kept.
            ms.Write(buf, 0, (int)System.Math.Min(read, MaxBodyBytes - ms.Length));
        }

        System.Text.Encoding enc = System.Text.Encoding.UTF8;
        var idx = ctype.IndexOf("charset=", System.StringComparison.OrdinalIgnoreCase);
        if (idx >= 0)
        {
            // For 'text/html; charset="ISO-8859-1"; x=y' the slice is cut at ';' and stripped of
            // spaces and quotes, giving ISO-8859-1.
            var name = ctype[(idx + 8)..];
            var semi = name.IndexOf(';');
            if (semi >= 0) name = name[..semi];
            name = name.Trim().Trim('"');
            try { enc = System.Text.Encoding.GetEncoding(name); } catch { /* unknown charset; fall back to UTF-8 */ }
        }

        // GetBuffer avoids a copy, and ms.Length bounds the decode because the buffer can be
        // larger.
        return enc.GetString(ms.GetBuffer(), 0, (int)ms.Length);
    }

    /// <summary>Fetch raw bytes (for sitemap.xml.gz and other binary resources).</summary>
    public async Task<(int status, byte[]? data)> FetchBytesAsync(System.Uri url, CancellationToken ct)
    {
        try
        {
            using var resp = await _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            int status = (int)resp.StatusCode;
            // Any non-200 status, redirects included, returns that status with no data.
            if (status != 200) return (status, null);
            var data = await resp.Content.ReadAsByteArrayAsync(ct);
            return (status, data);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return (0, null); }
    }

    public void Dispose() => _client.Dispose();
}
