using System;
using System.Collections.Generic;
using System.IO;

namespace renronix.Services;

/// <summary>Cross-platform search for a Chrome/Chromium executable.</summary>
public static class ChromeLocator
{
    /// <summary>Real lookup (absolute candidates first, then PATH). Null if Chrome isn't installed.</summary>
    public static string? Find() =>
        FindIn(AbsoluteCandidates(), PathNames(), Environment.GetEnvironmentVariable("PATH"), File.Exists);

    /// <summary>Pure search: first existing absolute candidate wins, else the first PATH name found on any PATH dir.</summary>
    internal static string? FindIn(IEnumerable<string> absoluteCandidates, IEnumerable<string> pathNames,
                                   string? pathEnv, Func<string, bool> exists)
    {
        foreach (var c in absoluteCandidates)
        {
            // Blank entries are skipped so that a missing environment variable never probes a
            // relative path.
            if (!string.IsNullOrWhiteSpace(c) && exists(c)) return c;
        }

        // Empty segments are kept here and skipped in the loop; a missing PATH gives one empty
        // segment and so no probes.
        var dirs = (pathEnv ?? "").Split(Path.PathSeparator, StringSplitOptions.None);
        // Names are the outer loop, so an earlier name in any PATH directory beats a later name in
        // an earlier directory.
        foreach (var name in pathNames)
            foreach (var d in dirs)
            {
                if (string.IsNullOrWhiteSpace(d)) continue;
                // Trim allows for spaces around separators in hand-edited PATH values.
                var p = Path.Combine(d.Trim(), name);
                if (exists(p)) return p;
            }

        return null;
    }

    /// <summary>Platform-standard absolute install locations (Chrome, not Edge/others — see PathNames).</summary>
    private static IEnumerable<string> AbsoluteCandidates()
    {
        if (OperatingSystem.IsWindows())
        {
            foreach (var root in new[] { "ProgramFiles", "ProgramFiles(x86)", "LocalAppData" })
            {
                var @base = Environment.GetEnvironmentVariable(root);
                // An unset root, such as ProgramFiles(x86) on 32-bit systems, is skipped instead
                // of producing a relative path.
                if (string.IsNullOrWhiteSpace(@base)) continue;
                yield return Path.Combine(@base, "Google", "Chrome", "Application", "chrome.exe");
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            yield return "/Applications/Google Chrome.app/Contents/MacOS/Google Chrome";
            var home = Environment.GetEnvironmentVariable("HOME");
            if (!string.IsNullOrWhiteSpace(home))
                yield return Path.Combine(home!, "Applications", "Google Chrome.app", "Contents", "MacOS", "Google Chrome");
        }
        // Linux: no absolute well-known location — resolved via PATH (PathNames) only.
    }

    /// <summary>Executable names to probe on PATH (Chrome only — Edge's CDP path isn't plumbed).</summary>
    private static IEnumerable<string> PathNames()
    {
        // Windows probes only chrome.exe; the Linux-style names below would never match there.
        if (OperatingSystem.IsWindows()) { yield return "chrome.exe"; yield break; }
        yield return "google-chrome";
        yield return "google-chrome-stable";
        yield return "chromium";
        yield return "chromium-browser";
    }
}
