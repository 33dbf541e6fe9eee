/*
 * Crawls one site from a start URL and reports each page through events. RunAsync first reads the
 * root robots.txt and the sitemaps, then seeds an unbounded channel with the start URL and the
 * sitemap locations. A pool of local Worker tasks drains that channel: for each URL it checks the
 * host's robots rules, fetches and audits the page, follows on-site redirects and links, and in
 * Advanced mode also renders the page through a Lighthouse gatherer. The workers share concurrent
 * key sets and a pending counter that closes the channel when it falls to zero. Unless the run is
 * cancelled, the key sets are then compared with the sitemap to build the summary raised through
 * CrawlCompleted.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Channels;
using renronix.Models;

namespace renronix.Services;

public sealed class CrawlEngine : ICrawlEngine
{
    /// <summary>
    /// Builds one gatherer per run from the resolved Lighthouse runtime. It is only called in
    /// Advanced mode.
    /// </summary>
    private readonly Func<LighthouseRuntime, ILighthouseGatherer> _gathererFactory;

    /// <summary>
    /// A null factory falls back to a LighthouseGatherer that uses ChromeLocator.Find(). Passing a
    /// factory lets callers supply another gatherer.
    /// </summary>
    public CrawlEngine(Func<LighthouseRuntime, ILighthouseGatherer>? gathererFactory = null)
    {
        _gathererFactory = gathererFactory
            ?? (rt => new LighthouseGatherer(rt, ChromeLocator.Find()));
    }

    /// <summary>
    /// These events are raised from worker threads, so several handlers can run at the same time.
    /// </summary>
    public event Action<PageRow>? PageCompleted;
    public event Action<CrawlProgress>? ProgressChanged;
    public event Action<CrawlSummary>? CrawlCompleted;
    public event Action<RenderedPageResult>? PageRendered;

    /// <summary>
    /// Takes the text before the first '/' or space, for example "Mozilla/5.0 (X)" gives "Mozilla".
    /// If the trimmed string starts with either character, slash is 0 and the whole string is
    /// returned.
    /// </summary>
    private static string ProductToken(string ua)
    {
        var s = ua.Trim();
        var slash = s.IndexOfAny(new[] { '/', ' ' });
        return slash > 0 ? s[..slash] : s;
    }

    public async Task RunAsync(Uri start, CrawlSettings settings, PauseToken pause, CancellationToken ct)
    {
        using var fetcher = new HttpFetcher(settings);

        var robotsUri = new Uri(start, "/robots.txt");
        // forceText makes the fetcher return the body as text. A non-200 status falls back to
        // rules parsed from an empty string.
        var robotsFetch = await fetcher.FetchAsync(robotsUri, ct, forceText: true);
        RobotsRules rootRobots = robotsFetch.StatusCode == 200 ? RobotsParser.Parse(robotsFetch.Body) : RobotsParser.Parse("");
        // The robots.txt result is reported as a row of its own before any page row.
        PageCompleted?.Invoke(RobotsRowBuilder.Build(start, robotsFetch, rootRobots));
        var sitemap = await new SitemapCrawler(start, fetcher.FetchBytesAsync).DiscoverAsync(rootRobots.Sitemaps, ct);
        // Copied into a plain set so the summary can query sitemap keys after the crawl.
        var sitemapKeys = new HashSet<string>(sitemap.Pages.Keys);

        var auditor = new PageAuditor(new PageParser(), settings.Thresholds);

        ILighthouseGatherer? gatherer = null;
        if (settings.Mode == CrawlMode.Advanced)
        {
            var runtime = LighthouseRuntimeResolver.Resolve(settings.LighthouseCliPath, AppContext.BaseDirectory);
            gatherer = _gathererFactory(runtime);
        }
        // Robots allow and crawl-delay checks use this short product token rather than the full
        // user-agent string.
        var uaToken = ProductToken(settings.UserAgent);

        var seen = new ConcurrentDictionary<string, byte>();
        var linkedKeys = new ConcurrentDictionary<string, byte>();   // pages on the site actually linked in HTML
        var crawledKeys = new ConcurrentDictionary<string, byte>();
        // Only redirects that stay on-site and whose target key differs from the source key are
        // recorded here. The summary uses this map to find redirect chains.
        var redirectTargets = new ConcurrentDictionary<string, string>(); // crawled redirect source key → its internal target key
        // Lets a URL that redirects to its own key be queued again at most once, even though seen
        // already holds that key.
        var refetched = new ConcurrentDictionary<string, byte>();
        var robotsCache = new ConcurrentDictionary<string, RobotsRules>();
        var robotsLocks = new ConcurrentDictionary<string, SemaphoreSlim>();
        // The root rules are stored in advance so RobotsForAsync never fetches robots.txt again
        // for the start host.
        robotsCache[start.Host] = rootRobots;
        var startKey = UrlNormalizer.Key(start);
        var channel = Channel.CreateUnbounded<Uri>();
        // `pending` counts queued OR in-flight URLs; when it reaches zero the queue is
        // closed. This avoids workers parking forever on WaitToReadAsync.
        int pending = 0, discovered = 0, crawled = 0;
        // Set to 1 once the gatherer reports that the CLI is missing. After that, no later page
        // tries to render.
        int gathererBroken = 0;
        // Each render gets its own 120-second watchdog, linked to the crawl token.
        var renderTimeout = TimeSpan.FromSeconds(120);
        var startedAt = DateTimeOffset.UtcNow;

        // Crawl-delay pacing shared across all workers.
        var delayLock = new SemaphoreSlim(1, 1);
        DateTimeOffset nextFetch = DateTimeOffset.MinValue;
        // Calls are serialized through delayLock, so the crawl delay spaces fetches across the
        // whole crawl, not per worker. The delay is capped at 30 s, so a declared delay of 45
        // still leaves only 30 s between fetches.
        async Task WaitForNextFetchSlotAsync(double delaySec)
        {
            await delayLock.WaitAsync(ct);
            try
            {
                var now = DateTimeOffset.UtcNow;
                if (nextFetch > now) await Task.Delay(nextFetch - now, ct);
                nextFetch = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(Math.Min(delaySec, 30));
            }
            finally { delayLock.Release(); }
        }

        var pathFilter = new UrlPathFilter(settings.IncludePatterns, settings.ExcludePatterns);

        // Every caller runs either before the workers start or inside a worker before its finally
        // block. Because of that, pending is raised before the current URL's decrement, and the
        // count cannot reach zero while new work is still being added.
        void Enqueue(Uri u)
        {
            // A URL off the start host is dropped without being counted.
            if (!UrlNormalizer.SameHost(u, start)) return;
            // Out-of-scope pages stay "known" (linking is attributed elsewhere) but aren't crawled.
            if (UrlNormalizer.Key(u) != startKey && !pathFilter.Allows(u)) return;
            // Deduplication uses the normalized key, so two spellings that share a key are queued
            // only once.
            if (!seen.TryAdd(UrlNormalizer.Key(u), 1)) return;
            Interlocked.Increment(ref discovered);
            Interlocked.Increment(ref pending);
            channel.Writer.TryWrite(u);
        }
        // Seeded as linked so the start page is never reported as an orphan, even when nothing
        // links back to it.
        linkedKeys.TryAdd(startKey, 1);
        Enqueue(start);
        // Sitemap entries are queued even if no page links to them; orphan detection relies on
        // linkedKeys, not on seen.
        foreach (var s in sitemap.Pages.Values) Enqueue(s.Loc);

        // One robots.txt per host, gated per host so a missing/slow host can't stall others.
        async Task<RobotsRules> RobotsForAsync(Uri u)
        {
            var host = u.Host;
            // First check without the lock. It is repeated after the lock is taken, because
            // another worker may have stored the rules while this one waited.
            if (robotsCache.TryGetValue(host, out var cached)) return cached;
            var gate = robotsLocks.GetOrAdd(host, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(ct);
            try
            {
                if (robotsCache.TryGetValue(host, out cached)) return cached;
                var ru = new Uri(u, "/robots.txt");
                var r = await fetcher.FetchAsync(ru, ct, forceText: true);
                // A non-200 response is cached as empty-parsed rules, so a failing host is fetched
                // only once.
                var rules = r.StatusCode == 200 ? RobotsParser.Parse(r.Body) : RobotsParser.Parse("");
                robotsCache[host] = rules;
                return rules;
            }
            finally { gate.Release(); }
        }

        // Each worker runs until WaitToReadAsync reports that the channel is completed and empty,
        // or until cancellation throws.
        async Task Worker()
        {
            // Drain with synchronous TryRead; the loop ends once the channel is drained
            // and has been completed.
            while (true)
            {
                while (channel.Reader.TryRead(out var url))
                {
                    try
                    {
                        await pause.WaitWhilePausedAsync(ct);
                        var startedCount = Interlocked.Increment(ref crawled);
                        // The slot is counted before the fetch. URLs beyond MaxPages are skipped
                        // but still pass through finally, so pending still drains.
                        if (startedCount > settings.MaxPages) continue;

                        var robots = await RobotsForAsync(url);
                        var path = url.PathAndQuery;
                        // The start URL bypasses the robots disallow check, just as it bypasses
                        // the path filter in Enqueue.
                        var isStart = UrlNormalizer.Key(url) == UrlNormalizer.Key(start);

                        FetchResult? fetch = null;
                        PageRow row;
                        // A disallowed URL is never fetched. It gets a synthetic Blocked row with
                        // status 0, and fetch stays null, so no redirect or link handling follows.
                        if (!isStart && !robots.IsAllowed(path, uaToken))
                        {
                            row = new PageRow
                            {
                                Url = url.ToString(), StatusCode = 0, ContentType = "",
                                AeoScore = 0, GeoScore = 0, SchemaState = "None", Citability = 0,
                                Indexability = "Blocked",
                                BotAccess = BotAccessEvaluator.Evaluate(robots, path).ToString(),
                                AnswerReady = "No", WordCount = 0, Key = UrlNormalizer.Key(url),
                            };
                            row.Issues.Add(new PageIssue
                            {
                                Severity = Severity.Info, Module = "Tech", Category = "robots.txt",
                                Finding = "Disallowed by robots.txt; not fetched.",
                                Fix = "Allow the path if it should be crawlable.",
                            });
                        }
                        else
                        {
                            // Waits only when the host's rules declare a crawl delay for this
                            // token.
                            if (robots.CrawlDelayFor(uaToken) is { } delay)
                                await WaitForNextFetchSlotAsync(delay);

                            fetch = await fetcher.FetchAsync(url, ct);
                            row = auditor.Audit(fetch, robots, DateTimeOffset.UtcNow);
                        }

                        // Records pages that were actually processed, including robots-blocked
                        // ones. The summary uses this to limit outsideSitemap.
                        crawledKeys.TryAdd(row.Key, 1);

                        // Crawl redirect targets.
                        if (fetch is { } redirectFetch)
                        {
                            // Only a 3xx status with a Location header is followed. The Location
                            // is resolved against the page URL.
                            if (redirectFetch.StatusCode is >= 300 and < 400 && redirectFetch.Location != null)
                            {
                                var next = UrlNormalizer.Resolve(url, redirectFetch.Location);
                                if (next != null)
                                {
                                    if (UrlNormalizer.SameHost(next, start))
                                    {
                                        var sourceKey = UrlNormalizer.Key(url);
                                        var target = UrlNormalizer.Key(next);
                                        // The redirect target counts as linked, so a sitemap URL
                                        // that is reached only through a redirect is not flagged
                                        // as an orphan.
                                        linkedKeys.TryAdd(target, 1);
                                        // When the target key equals the source key, Enqueue would
                                        // reject it as seen. In that case it is written straight
                                        // to the channel, once, guarded by refetched.
                                        if (target != sourceKey)
                                        {
                                            redirectTargets[sourceKey] = target;
                                            Enqueue(next);
                                        }
                                        else if (refetched.TryAdd(target, 1))
                                        {
                                            Interlocked.Increment(ref discovered);
                                            Interlocked.Increment(ref pending);
                                            channel.Writer.TryWrite(next);
                                        }
                                    }
                                    else
                                    {
                                        row.Issues.Add(new PageIssue
                                        {
                                            Severity = Severity.Info, Module = "Tech", Category = "Off-site Redirect",
                                            Finding = $"Redirects off-site to {next.Host}; not followed.",
                                            Fix = "If this should stay on-site, fix the redirect target.",
                                        });
                                    }
                                }
                            }
                        }

                        PageCompleted?.Invoke(row);

                        // Only successful HTML responses feed link discovery. Redirects and errors
                        // do not.
                        if (fetch is { StatusCode: 200 } ok && ok.ContentType.Contains("html", StringComparison.OrdinalIgnoreCase))
                        {
                            var discovery = row.Links;
                                    // Rendering happens only in Advanced mode and only while
                                    // gathererBroken is still 0.
                                    if (gatherer != null && Volatile.Read(in gathererBroken) == 0)
                                    {
                                        RenderedPage rendered;
                                        try
                                        {
                                            using var renderCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                                            renderCts.CancelAfter(renderTimeout);
                                            rendered = await gatherer.RenderAsync(url, renderCts.Token);
                                        }
                                        catch (OperationCanceledException) when (ct.IsCancellationRequested)
                                        {
                                            throw; // crawl stopped — rethrow
                                        }
                                        catch (OperationCanceledException)
                                        {
                                            // Watchdog timeout — don't hang the run.
                                            rendered = new RenderedPage(
                                                LighthouseReport.Failed($"Lighthouse render timed out after {renderTimeout.TotalSeconds:0}s."),
                                                Array.Empty<PageLink>(), false);
                                        }
                                        catch (Exception ex)
                                        {
                                            rendered = new RenderedPage(LighthouseReport.Failed(ex.Message), Array.Empty<PageLink>(), false);
                                        }

                                        // Once the CLI is reported missing, every worker skips
                                        // rendering from then on.
                                        if (rendered.CliMissing) Volatile.Write(ref gathererBroken, 1);

                                        PageRendered?.Invoke(new RenderedPageResult(row.Key, rendered.Scores, rendered.Links));
                                        // Links from the rendered page replace those parsed from
                                        // raw HTML, but only when the render produced at least one
                                        // link.
                                        if (rendered.Links.Count > 0) discovery = rendered.Links;
                                    }

                            foreach (var l in discovery)
                            {
                                // Relative hrefs fail UriKind.Absolute and are skipped here. Every
                                // on-site absolute link is recorded as linked, even when nofollow
                                // keeps it out of the queue.
                                if (Uri.TryCreate(l.Href, UriKind.Absolute, out var lu) && UrlNormalizer.SameHost(lu, start))
                                {
                                    linkedKeys.TryAdd(UrlNormalizer.Key(lu), 1);
                                    // Don't enqueue links hidden from crawlers via nofollow (link or page-level meta).
                                    if (!l.Nofollow && !row.MetaNofollow) Enqueue(lu);
                                }
                            }
                        }

                        // Elapsed time is floored at 1 ms to avoid dividing by zero. For example,
                        // 50 started after 20 s reports 2.5 pages per second, and the displayed
                        // count is capped at MaxPages.
                        var elapsed = Math.Max(0.001, (DateTimeOffset.UtcNow - startedAt).TotalSeconds);
                        ProgressChanged?.Invoke(new CrawlProgress(
                            Math.Min(startedCount, settings.MaxPages),
                            Volatile.Read(ref discovered),
                            Math.Round(startedCount / elapsed, 1)));
                    }
                    catch (OperationCanceledException) { break; }
                    catch {
                        // Keep crawling on per-URL failures.
                        continue;
                    }
                    finally
                    {
                        // Runs for every dequeued URL, whether it succeeded, was skipped or threw.
                        // The decrement that reaches zero completes the channel, which releases
                        // idle workers.
                        if (Interlocked.Decrement(ref pending) == 0) channel.Writer.TryComplete();
                    }
                }

                // No item available right now. Wait for either a new item or completion
                // of the channel, and only then loop back to TryRead.
                if (!await channel.Reader.WaitToReadAsync(ct)) break;
            }
        }

        // Advanced mode uses one or two workers. For example, Concurrency 8 gives 2 in Advanced
        // mode and 8 otherwise, and Concurrency 0 gives 1 in either mode.
        var advancedWorkers = Math.Min(Math.Max(1, settings.Concurrency), 2);
        var workerCount = settings.Mode == CrawlMode.Advanced
            ? advancedWorkers
            : Math.Max(1, settings.Concurrency);
        var workers = Enumerable.Range(0, workerCount).Select(_ => Task.Run(Worker, ct)).ToArray();
        try { await Task.WhenAll(workers); }
        catch (OperationCanceledException) { /* Stopped: workers were cancelled mid-page. */ }

        // A cancelled run ends here without raising CrawlCompleted.
        if (ct.IsCancellationRequested) return;

        var orphanKeys = new HashSet<string>();
        var outsideSitemap = new HashSet<string>();

        // maxPages caps *fetches* (see Worker). Once real fetches reach the cap, stop comparing
        // against a sitemap that was never evaluated — otherwise we'd flag every URL as orphan.
        var reachedMaxPages = Volatile.Read(in crawled) > settings.MaxPages;
        // Orphans are sitemap keys that no crawled HTML link or redirect pointed to.
        if (sitemap.Found && !reachedMaxPages)
        {
            foreach (var key in sitemapKeys)
                if (!linkedKeys.ContainsKey(key)) orphanKeys.Add(key);
        }
        // Pages that were both linked and processed but are not listed in the sitemap. This check
        // still runs when MaxPages was exceeded.
        if (sitemap.Found)
        {
            foreach (var key in linkedKeys.Keys)
                if (crawledKeys.ContainsKey(key) && !sitemapKeys.Contains(key)) outsideSitemap.Add(key);
        }

        var redirectChainKeys = new HashSet<string>();
        // A source is part of a chain when its target is itself a redirect source. For example,
        // A→B and B→C adds A.
        foreach (var (source, target) in redirectTargets)
            if (redirectTargets.ContainsKey(target)) redirectChainKeys.Add(source);

        CrawlCompleted?.Invoke(new CrawlSummary(
            orphanKeys,
            outsideSitemap,
            redirectChainKeys,
            sitemapKeys,
            sitemap.SitemapDocsFetched,
            sitemapKeys.Count,
            sitemap.Found));
    }
}
