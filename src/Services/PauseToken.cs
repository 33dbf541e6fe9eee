using System.Threading;
using System.Threading.Tasks;

namespace renronix.Services;

/// <summary>Cooperative pause token; awaiting <see cref="WaitWhilePausedAsync"/> blocks while paused.</summary>
public readonly struct PauseToken
{
    private readonly PauseTokenSource _source;
    internal PauseToken(PauseTokenSource source) => _source = source;

    /// <summary>Returns when unpaused, or throws OperationCanceledException if <paramref name="ct"/> is cancelled.</summary>
    public async Task WaitWhilePausedAsync(CancellationToken ct)
    {
        // Loops because a pause may be set again between the wake-up and this check.
        while (_source.IsPaused)
        {
            ct.ThrowIfCancellationRequested();
            // Cancellation aborts the wait even while still paused, throwing
            // OperationCanceledException.
            await _source.WaitAsync().WaitAsync(ct);
        }
    }
}
