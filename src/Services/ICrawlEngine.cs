/*
 * Crawl contract: RunAsync starts at one URL with settings, a pause token and a cancellation
 * token, and results arrive through four events, only PageRendered declared nullable.
 */
using renronix.Models;

namespace renronix.Services;

public interface ICrawlEngine
{
    event Action<PageRow> PageCompleted;
    event Action<CrawlProgress> ProgressChanged;
    event Action<CrawlSummary> CrawlCompleted;
    event Action<RenderedPageResult>? PageRendered;

    Task RunAsync(Uri start, CrawlSettings settings, PauseToken pause, CancellationToken ct);
}
