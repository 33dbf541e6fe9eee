using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace renronix.Services;

/// <summary>Opens a URL in the system's default browser, cross-platform.</summary>
public static class BrowserLauncher
{
    public static void Open(string url)
    {
        // The scheme check below limits the shell to http and https only.
        if (string.IsNullOrWhiteSpace(url)) return;
        // Only ever hand a normal web URL to the shell — never a file:// or other scheme.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) ||
            (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) return;
        try
        {
            // Windows needs shell execution to open a URL with its handler; macOS and Linux go
            // through their own opener commands instead.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                Process.Start("open", url);
            else
                Process.Start("xdg-open", url);
        }
        catch { /* no browser available */ }
    }
}
