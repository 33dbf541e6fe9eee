using System.Threading.Tasks;

namespace renronix.Services;

/// <summary>
/// Lightweight cooperative-pause primitive. Toggling <see cref="IsPaused"/> flips a
/// <see cref="TaskCompletionSource"/> between completed (running) and pending (paused).
/// </summary>
public sealed class PauseTokenSource
{
    /// <summary>
    /// Starts completed, so a new source is running. Volatile so waiters on other threads see a
    /// swapped instance.
    /// </summary>
    private volatile TaskCompletionSource _tcs = Completed();

    static TaskCompletionSource Completed()
    {
        // Asynchronous continuations keep resumed waiters from running inline on the thread that
        // unpauses.
        var t = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        t.SetResult();
        return t;
    }

    public bool IsPaused
    {
        get => !_tcs.Task.IsCompleted;
        set
        {
            if (value)
            {
                // A fresh source is created only when currently running, so pausing twice keeps
                // the same pending task and its waiters.
                if (_tcs.Task.IsCompleted) _tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            else _tcs.TrySetResult();
        }
    }

    public PauseToken Token => new(this);

    internal Task WaitAsync() => _tcs.Task;
}
