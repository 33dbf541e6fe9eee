using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace renronix.Services;

public static class UrlNormalizer
{
    /// <summary>
    /// Compared case-insensitively, so UTM_Source is dropped like utm_source.
    /// </summary>
    private static readonly HashSet<string> TrackingParams = new(StringComparer.OrdinalIgnoreCase)
    {
        "utm_source", "utm_medium", "utm_campaign", "utm_term", "utm_content",
        "fbclid", "gclid", "mc_cid", "mc_eid",
    };

    /// <summary>
    /// Accepts only absolute http or https addresses; anything else, including mailto or ftp,
    /// yields null.
    /// </summary>
    public static Uri? Normalize(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var u)) return null;
        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return null;
        return u;
    }

    /// <summary>Resolve href against base; returns null if not http/https or unparseable.</summary>
    public static Uri? Resolve(Uri baseUri, string href)
    {
        if (string.IsNullOrWhiteSpace(href)) return null;
        // Relative hrefs resolve against the base, so "../a" on /x/y/ becomes /x/a.
        if (!Uri.TryCreate(baseUri, href.Trim(), out var abs)) return null;
        if (abs.Scheme != Uri.UriSchemeHttp && abs.Scheme != Uri.UriSchemeHttps) return null;
        // strip fragment
        return new UriBuilder(abs) { Fragment = "" }.Uri;
    }

    private static string FoldHost(string host)
        => host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) && host.Length > 4
            ? host[4..]
            : host;

    /// <summary>True if a and b share a host, allowing for the optional "www." prefix.</summary>
    public static bool SameHost(Uri a, Uri b)
        => string.Equals(FoldHost(a.Host), FoldHost(b.Host), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Canonical key: www-folded lower-case host + path without trailing slash (but
    /// "/" stays "/") + tracking-filtered, alpha-sorted query string.
    /// </summary>
    public static string Key(Uri u)
    {
        var host = FoldHost(u.Host).ToLowerInvariant();
        var path = u.AbsolutePath;
        // Only trailing slashes are trimmed, so "/blog/" and "/blog" share a key while the root
        // stays "/".
        if (path.Length > 1)
            path = path.TrimEnd('/');
        if (path.Length == 0) path = "/";

        // ParseQueryString returns a non-null NameValueCollection (empty if no query),
        // but its AllKeys member is typed string?[]? — null keys have to be filtered.
        var queryParams = HttpUtility.ParseQueryString(u.Query);
        // Keys are sorted ordinally so "b=1&a=2" and "a=2&b=1" give the same key, e.g.
        // example.com/p?a=2&b=1.
        var pairs = queryParams.AllKeys
            .Where(k => k != null && !TrackingParams.Contains(k))
            .OrderBy(k => k, StringComparer.Ordinal)
            .Select(k => $"{k}={queryParams[k!]}");

        var query = string.Join("&", pairs);
        return query.Length > 0 ? $"{host}{path}?{query}" : $"{host}{path}";
    }
}
