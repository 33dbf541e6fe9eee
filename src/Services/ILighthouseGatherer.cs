/*
 * Single cancellable async method rendering one URL into a RenderedPage.
 */
namespace renronix.Services;

public interface ILighthouseGatherer
{
    Task<RenderedPage> RenderAsync(Uri url, CancellationToken ct);
}
