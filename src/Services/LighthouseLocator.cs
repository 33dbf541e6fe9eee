using System.Diagnostics;

namespace renronix.Services;

public static class LighthouseLocator
{
    /// <summary>
    /// Runs the CLI with --version and returns the trimmed output, or null when it cannot start,
    /// fails, prints nothing or outlasts the timeout (the process is then killed).
    /// </summary>
    public static async Task<string?> ProbeVersionAsync(string executable, IReadOnlyList<string> prefixArgs, TimeSpan timeout)
    {
        var psi = new ProcessStartInfo(executable)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        foreach (var a in prefixArgs) psi.ArgumentList.Add(a);
        psi.ArgumentList.Add("--version");
        try
        {
            using var proc = Process.Start(psi)!;
            using var cts = new CancellationTokenSource(timeout);
            var stdout = proc.StandardOutput.ReadToEndAsync(cts.Token);
            _ = proc.StandardError.ReadToEndAsync(cts.Token);
            try { await proc.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException) { proc.Kill(entireProcessTree: true); return null; }
            var version = (await stdout).Trim();
            return proc.ExitCode == 0 && version.Length > 0 ? version : null;
        }
        catch { return null; }
    }
}
