/*
 * Parses robots.txt text into per-user-agent rule groups, crawl delays and sitemap URLs, then
 * answers access and delay questions against them. Parse collects consecutive User-agent lines
 * into one group until a rule line appears, turning each Allow or Disallow pattern into a regex. A
 * query first picks the most specific group for an agent string and falls back to "*". Within that
 * group, the longest matching pattern decides.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace renronix.Services;

/// <summary>Robots policy parsed from a site's robots.txt body.</summary>
public sealed class RobotsRules
{
    /// <summary>
    /// Pattern keeps the raw text, whose length ranks competing matches; Rx is the compiled form
    /// used to test paths.
    /// </summary>
    internal sealed record Rule(bool Allow, string Pattern, Regex Rx);

    private readonly Dictionary<string, List<Rule>> _groups;   // key = lowercased UA, "*" default
    private readonly Dictionary<string, double> _delays;       // key = lowercased UA

    internal RobotsRules(Dictionary<string, List<Rule>> groups, Dictionary<string, double> delays,
        IReadOnlyList<string> sitemaps)
    {
        _groups = groups; _delays = delays; Sitemaps = sitemaps;
    }

    public IReadOnlyList<string> Sitemaps { get; }

    /// <summary>Crawl-delay (seconds) for the default ("*") group, or null.</summary>
    public double? CrawlDelay => CrawlDelayFor("*");

    /// <summary>Crawl-delay for the specific agent, else the wildcard group.</summary>
    public double? CrawlDelayFor(string userAgent)
    {
        var group = MatchGroup(userAgent);
        if (group is not null && group != "*" && _delays.TryGetValue(group, out var own)) return own;
        return _delays.TryGetValue("*", out var d) ? d : null;
    }

    private string? MatchGroup(string userAgent)
    {
        // Group keys are matched as substrings of the lowercased agent, longest key winning, so
        // "Mozilla/5.0 (compatible; GPTBot/1.0)" picks a "gptbot" group over a "bot" group.
        var ua = userAgent.ToLowerInvariant();
        string? best = null;
        foreach (var key in _groups.Keys)
        {
            if (key == "*") continue;
            if (ua.Contains(key) && (best is null || key.Length > best.Length)) best = key;
        }
        return best ?? (_groups.ContainsKey("*") ? "*" : null);
    }

    public bool IsAllowed(string path, string userAgent)
    {
        var group = MatchGroup(userAgent);
        // With no applicable group, or an empty one, everything is allowed.
        if (group is null || !_groups.TryGetValue(group, out var rules) || rules.Count == 0) return true;
        Rule? best = null;
        foreach (var r in rules)
        {
            if (r.Pattern.Length == 0) continue; // empty Disallow = allow all
            if (!r.Rx.IsMatch(path)) continue;
            // The longest matching pattern wins, and Allow wins a tie. For path /private/pub/x
            // with Disallow: /private and Allow: /private/pub, both match and the longer Allow
            // decides, so the result is true.
            if (best is null || r.Pattern.Length > best.Pattern.Length
                || (r.Pattern.Length == best.Pattern.Length && r.Allow && !best.Allow))
                best = r;
        }
        // A path matched by no rule is allowed.
        return best?.Allow ?? true;
    }

    internal static Regex BuildRx(string pattern)
    {
        bool anchored = pattern.EndsWith('$');
        var body = anchored ? pattern[..^1] : pattern;
        // Each '*' becomes ".*" and every literal piece is escaped; only a trailing '$' anchors
        // the end, so "/a*b$" becomes ^/a.*b$ while "/tmp" matches any path starting with /tmp.
        var rx = "^" + string.Join(".*", body.Split('*').Select(Regex.Escape)) + (anchored ? "$" : "");
        return new Regex(rx, RegexOptions.Compiled);
    }
}

public static class RobotsParser
{
    public static RobotsRules Parse(string? text)
    {
        var groups = new Dictionary<string, List<RobotsRules.Rule>>(StringComparer.Ordinal);
        var delays = new Dictionary<string, double>(StringComparer.Ordinal);
        var sitemaps = new List<string>();
        List<string> current = new();
        // Tracks whether a rule followed the current User-agent lines, so that a User-agent after
        // a rule starts a new group instead of extending the old one.
        bool seenRule = false;

        foreach (var rawLine in (text ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var line = rawLine;
            var hash = line.IndexOf('#');
            if (hash >= 0) line = line[..hash];
            line = line.Trim();
            if (line.Length == 0) continue;
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            var field = line[..colon].Trim().ToLowerInvariant();
            var value = line[(colon + 1)..].Trim();

            switch (field)
            {
                case "user-agent":
                    // Consecutive agents share rules: "User-agent: a", "User-agent: b", "Disallow:
                    // /x" gives both a and b the /x rule. An agent that appears again later reuses
                    // its existing list, so its rules accumulate.
                    if (seenRule) { current = new(); seenRule = false; }
                    current.Add(value.ToLowerInvariant());
                    foreach (var ua in current) if (!groups.ContainsKey(ua)) groups[ua] = new();
                    break;
                case "disallow":
                    seenRule = true;
                    // A rule line before any User-agent has an empty current list and is dropped.
                    foreach (var ua in current)
                        groups[ua].Add(new(false, value, RobotsRules.BuildRx(value)));
                    break;
                case "allow":
                    seenRule = true;
                    foreach (var ua in current)
                        groups[ua].Add(new(true, value, RobotsRules.BuildRx(value)));
                    break;
                case "crawl-delay":
                    seenRule = true;
                    // A crawl-delay that fails to parse is ignored but still ends the agent list.
                    if (double.TryParse(value, CultureInfo.InvariantCulture, out var d))
                        foreach (var ua in current) delays[ua] = d;
                    break;
                case "sitemap":
                    // Sitemaps are collected globally, whatever group they appear in.
                    if (value.Length > 0) sitemaps.Add(value);
                    break;
            }
        }
        return new RobotsRules(groups, delays, sitemaps);
    }
}
