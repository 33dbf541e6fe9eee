using System;
using System.Linq;

namespace renronix.Services;

/// <summary>
/// Determines the project identity for a site. The project key is the registrable
/// domain (eTLD+1) derived from the seed URL's host.
/// </summary>
public static class ProjectKey
{
    /// <summary>Returns the project key for <paramref name="url"/>: eTLD+1 of its host, lowercased.</summary>
    public static string For(string url, PublicSuffixList? psl = null)
    {
        psl ??= PublicSuffixList.Default;
        // Only http and https URLs yield a host; anything else files under "unknown".
        var host = Uri.TryCreate(url, UriKind.Absolute, out var uri)
                   && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                       ? uri.Host.ToLowerInvariant()   // Host is exactly the host component (no userinfo/path)
                       : null;
        if (host is null || host.Length == 0) return "unknown";
        // An IP address has no registrable domain: it is a project of its own.
        if (uri!.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6) return host;

        // Use PSL to find the registrable domain (eTLD+1).
        var rd = psl.GetRegistrableDomain(host);
        // A null or empty result means the list does not cover the host, so the fallback below
        // applies.
        if (!string.IsNullOrEmpty(rd)) return rd;

        // Fallback for hosts PSL doesn't cover: second-level + TLD (naive eTLD+1 approximation).
        var parts = host.Split('.');
        // Takes the last two labels, e.g. "a.b.example.org" gives "example.org"; a single-label
        // host is returned as is.
        return parts.Length >= 2 ? string.Join('.', parts[^2..]) : host;
    }

    /// <summary>Returns a filesystem-safe version of <paramref name="domain"/> using letters,
    /// digits, hyphens, and dots. All other characters are replaced with '_'.</summary>
    public static string SafeFolder(string domain)
    {
        // Every character outside letters, digits, '-' and '.' becomes '_', e.g. "xn--b:8080"
        // gives "xn--b_8080".
        var safe = new string(domain
            .Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' ? c : '_')
            .ToArray());
        return string.IsNullOrEmpty(safe) ? "unknown" : safe;
    }
}
