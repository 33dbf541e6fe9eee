namespace renronix.Services;

/// <summary>
/// How to start the Lighthouse CLI: the program to run and the arguments that go before
/// Lighthouse's own (the script, when it runs as <c>node &lt;script&gt;</c>).
/// </summary>
public sealed record LighthouseRuntime(string Executable, IReadOnlyList<string> PrefixArgs)
{
    /// <summary>True when the program and the script it runs are both on disk.</summary>
    public bool Exists() => File.Exists(Executable) && PrefixArgs.All(File.Exists);
}
