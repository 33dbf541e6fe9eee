using System;
using System.Linq;
using renronix.Models;

namespace renronix.Services;

/// <summary>
/// Decides a page's search-engine indexability:
/// non-200 or robots-disallowed → Blocked; any noindex signal (parsed, not substring)
/// → Noindex; otherwise Indexable.
/// </summary>
public static class IndexabilityEvaluator
{
    public static string Evaluate(
        int statusCode, string? metaRobots, string? xRobotsTag, bool robotsAllowed)
    {
        // Any non-200 status, including a redirect, counts as Blocked before noindex signals are
        // checked.
        if (statusCode != 200 || !robotsAllowed)
            return "Blocked";

        if (HasNoindex(metaRobots) || HasNoindex(xRobotsTag))
            return "Noindex";

        return "Indexable";
    }

    /// <summary>
    /// True when the comma-separated robots content includes the "noindex" or "none"
    /// token, as a whole token — never as a substring match.
    /// </summary>
    internal static bool HasNoindex(string? s)
    {
        // "noindex, nofollow" matches, while "max-snippet:noindex" does not, because each token
        // must equal the keyword as a whole.
        return s is not null &&
               s.Split(',')
                .Select(tok => tok.Trim())
                .Any(tok => tok.Equals("noindex", StringComparison.OrdinalIgnoreCase)
                         || tok.Equals("none", StringComparison.OrdinalIgnoreCase));
    }
}
