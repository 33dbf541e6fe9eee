/*
 * Filters URLs with include and exclude glob patterns compiled once into case-insensitive regexes.
 * Allows tests the full URL string, not just its path. Any exclude match rejects the URL. With no
 * include patterns every remaining URL passes; otherwise one include match is required.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace renronix.Services;

/// <summary>
/// Glob-wildcard path filter.
/// `*` maps to `.*`, case-insensitive. Excludes win over includes.
/// </summary>
public sealed class UrlPathFilter
{
    // Cap each pattern match so a pathological site URL can't stall the scan.
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(250);

    private readonly List<Regex> _include;
    private readonly List<Regex> _exclude;

    public UrlPathFilter(IEnumerable<string> include, IEnumerable<string> exclude)
    {
        _include = Compile(include);
        _exclude = Compile(exclude);
    }

    public bool Allows(Uri url)
    {
        var s = url.ToString();
        foreach (var rx in _exclude)
            if (SafeIsMatch(rx, s)) return false;
        if (_include.Count == 0) return true;
        foreach (var rx in _include)
            if (SafeIsMatch(rx, s)) return true;
        return false;
    }

    private static bool SafeIsMatch(Regex rx, string s)
    {
        // A timed-out match counts as no match.
        try { return rx.IsMatch(s); }
        catch (RegexMatchTimeoutException) { return false; }
    }

    private static List<Regex> Compile(IEnumerable<string> patterns)
    {
        var list = new List<Regex>();
        if (patterns == null) return list;

        foreach (var raw in patterns)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var p = raw.Trim();
            // Escaping turns * into \*, which is then swapped for .*, so all other characters
            // match literally. Patterns are unanchored, so blog* matches any URL containing blog.
            var escaped = Regex.Escape(p).Replace("\\*", ".*");
            list.Add(new Regex(
                escaped,
                RegexOptions.IgnoreCase | RegexOptions.Compiled,
                MatchTimeout));
        }
        return list;
    }
}
