using renronix.Models;

namespace renronix.Services;

/// <summary>
/// Decides whether the site's robots.txt allows known AI crawlers
/// (GPTBot, ClaudeBot, PerplexityBot, …) to fetch a page. Allowed = the page
/// matches the path rules for every bot group (nothing blocked). Uses our
/// RobotsRules, which implements named user-agent groups + * fallback.
/// </summary>
public static class BotAccessEvaluator
{
    public static readonly string[] AiBots =
    {
        "GPTBot", "OAI-SearchBot", "ChatGPT-User", "ClaudeBot",
        "anthropic-ai", "Claude-Web", "PerplexityBot", "Google-Extended",
        "CCBot", "Bytespider", "Amazonbot",
    };

    public static BotVerdict Evaluate(RobotsRules rules, string path)
    {
        int blocked = 0;
        foreach (var b in AiBots)
            if (!rules.IsAllowed(path, b)) blocked++;
        if (blocked == 0) return BotVerdict.Allowed;
        // Partial means some but not all listed bots are blocked; adding a bot to AiBots changes
        // which counts reach this limit.
        if (blocked == AiBots.Length) return BotVerdict.Blocked;
        return BotVerdict.Partial;
    }
}
