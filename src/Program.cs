using System;
using Avalonia;
using renronix.Services;

namespace renronix;

internal sealed class Program
{
    /// <summary>
    /// Fixed name shared by every copy of the app; changing it lets old and new builds run side by
    /// side.
    /// </summary>
    private const string SingleInstanceName = "renronix-single-instance-8f2c1a94";

    [STAThread]
    public static void Main(string[] args)
    {
        // Refuse to start a second concurrent copy of renronix; the existing
        // instance keeps running and that copy just exits.
        using var sentinel = new SingleInstance(SingleInstanceName);
        // The sentinel is disposed only when Main returns, so the claim is held for the app's
        // whole run.
        if (!sentinel.IsPrimary)
        {
            return;
        }

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
