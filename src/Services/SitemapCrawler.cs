using System.IO.Compression;
using System.Text;
using renronix.Models;

namespace renronix.Services;

/// <summary>Discovers a site's full URL set by following its sitemap tree and sitemap-index files.
/// Capped at <see cref="MaxDocs"/> sitemap documents and <see cref="MaxUrls"/> collected URLs so a
/// site with a huge or self-referential sitemap tree can never run unbounded. The network read
/// returns raw bytes so a <c>.gz</c>-compressed sitemap can be gunzipped before XML parsing.</summary>
public sealed class SitemapCrawler
{
    private const int MaxDocs = 50;
    private const int MaxUrls = 50000;
    private const int MaxUncompressedBytes = 52428800;

    private readonly Uri _start;
    private readonly Func<Uri, CancellationToken, Task<(int Status, byte[]? Body)>> _fetchBytes;

    public SitemapCrawler(Uri start, Func<Uri, CancellationToken, Task<(int Status, byte[]? Body)>> fetchBytes)
    {
        _start = start;
        _fetchBytes = fetchBytes;
    }

    /// <summary>Starts from the sitemaps named in robots.txt, falling back to
    /// <c>{scheme}://{host}/sitemap.xml</c> when robots named none. Only same-host URLs from sitemaps
    /// returned on a 200 response are collected.</summary>
    public async Task<SitemapResult> DiscoverAsync(IReadOnlyList<string> robotsSitemaps, CancellationToken ct)
    {
        // Keyed by the normalized URL, so a later duplicate entry overwrites an earlier one.
        var pages = new Dictionary<string, SitemapEntry>();
        var seen = new HashSet<string>();
        var queue = new Queue<Uri>();

        foreach (var raw in robotsSitemaps)
        {
            if (Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var sitemapUri) && !sitemapUri.IsFile) Enqueue(sitemapUri);
        }

        // The relative path "/sitemap.xml" resolves against the root of _start's host.
        if (queue.Count == 0) Enqueue(new Uri(_start, "/sitemap.xml"));

        var docs = 0;
        var anyUrlset = false;
        while (queue.Count > 0 && docs < MaxDocs && pages.Count < MaxUrls)
        {
            var sitemapUri = queue.Dequeue();
            var (status, body) = await _fetchBytes(sitemapUri, ct);
            // Failed fetches do not count toward MaxDocs.
            if (status != 200 || body is null) continue;
            docs++;

            // A corrupt or oversized gzip sitemap is skipped; the other sitemaps still count.
            string xml;
            try { xml = Decompress(body); }
            catch (InvalidDataException) { continue; }
            var parsed = SitemapParser.Parse(xml);
            // The urlset flag is set from any parsed pages, even if all of them are off-host.
            if (parsed.Pages.Count > 0) anyUrlset = true;
            foreach (var child in parsed.ChildSitemaps) Enqueue(child);
            foreach (var entry in parsed.Pages)
            {
                if (pages.Count >= MaxUrls) break;
                if (UrlNormalizer.SameHost(entry.Loc, _start)) pages[UrlNormalizer.Key(entry.Loc)] = entry;
            }
        }

        return new SitemapResult(pages, docs, anyUrlset);

        void Enqueue(Uri uri)
        {
            // Deduplication by normalized key stops a sitemap index that references itself or its
            // ancestors from looping.
            if (seen.Add(UrlNormalizer.Key(uri))) queue.Enqueue(uri);
        }
    }

    private static string Decompress(byte[] body)
    {
        // These are the two gzip magic bytes; detection goes by content, not by a .gz extension.
        if (body.Length >= 2 && body[0] == 0x1F && body[1] == 0x8B)
        {
            using var ms = new MemoryStream(body);
            using var gz = new GZipStream(ms, CompressionMode.Decompress);
            using var output = new MemoryStream();
            var buffer = new byte[81920];
            int read;
            while ((read = gz.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The check runs before each write, so output never grows past the cap.
                if (output.Length + read > MaxUncompressedBytes)
                {
                    throw new InvalidDataException("Sitemap exceeds the 50 MB uncompressed size limit.");
                }
                output.Write(buffer, 0, read);
            }
            output.Position = 0;
            using var reader = new StreamReader(output);
            return reader.ReadToEnd();
        }
        var text = Encoding.UTF8.GetString(body);
        // A leading byte-order mark is stripped so that XML parsing sees "<" first.
        return text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
    }
}
