namespace renronix.Services;

/// <summary>Enforces one running copy of the app via a named mutex. The primary instance owns the
/// mutex for the app's lifetime; a secondary launch finds the mutex already taken and exits.</summary>
public sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;

    public SingleInstance(string name)
    {
        // The mutex is requested as owned from creation; createdNew is false when another process
        // already created the name.
        _mutex = new Mutex(initiallyOwned: true, name: name, out var createdNew);
        IsPrimary = createdNew;
    }

    /// <summary>True when this process is the first (and therefore the only allowed) instance.</summary>
    public bool IsPrimary { get; }

    public void Dispose()
    {
        // Only the creating instance owns the mutex, and releasing an unowned mutex throws.
        if (IsPrimary)
        {
            // Release failures are swallowed so that Dispose always goes on to dispose the handle.
            try { _mutex.ReleaseMutex(); } catch { }
        }
        _mutex.Dispose();
    }
}
