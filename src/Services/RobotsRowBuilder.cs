/*
 * Builds the robots.txt row of the crawl grid from the fetch result and the parsed rules. Each
 * agent in BotAccessEvaluator.AiBots is tested against the site root to set BotAccess, and up to
 * three Tech issues report a missing file, the sitemap count and any blocked bots. The score
 * columns are fixed at zero.
 */
using renronix.Models;

namespace renronix.Services;

/// <summary>Builds the synthetic robots.txt PageRow shown in the crawl grid.</summary>
public static class RobotsRowBuilder
{
    public static PageRow Build(Uri start, FetchResult robotsFetch, RobotsRules rules)
    {
        var url = new Uri(start, "/robots.txt");
        // Only the root path "/" is tested, so a bot that is disallowed from subpaths alone still
        // counts as allowed here.
        var blocked = BotAccessEvaluator.AiBots.Where(b => !rules.IsAllowed("/", b)).ToList();
        // Blocked only when every listed bot is refused the root; if two of five were refused, the
        // result is Partial.
        var botAccess = blocked.Count == 0 ? "Allowed"
            : blocked.Count == BotAccessEvaluator.AiBots.Length ? "Blocked" : "Partial";

        var row = new PageRow
        {
            Url = url.ToString(),
            StatusCode = robotsFetch.StatusCode,
            ContentType = "text/plain",
            AeoScore = 0, GeoScore = 0,
            SchemaState = "None", Citability = 0,
            Indexability = "Indexable",
            BotAccess = botAccess,
            AnswerReady = "No",
            WordCount = 0,
            Key = UrlNormalizer.Key(url)
        };

        // Any status other than 200 adds this warning.
        if (robotsFetch.StatusCode != 200)
            row.Issues.Add(new PageIssue { Severity = Severity.Warning, Module = "Tech", Category = "robots.txt",
                Finding = $"No robots.txt found (HTTP {robotsFetch.StatusCode}).",
                Fix = "Add a robots.txt to control crawler and AI-bot access." });
        row.Issues.Add(new PageIssue { Severity = Severity.Info, Module = "Tech", Category = "robots.txt",
            Finding = $"Sitemaps declared: {rules.Sitemaps.Count}.",
            Fix = "Ensure every sitemap URL is reachable and current." });
        // Passes when no listed bot is blocked and otherwise warns, naming each blocked agent.
        row.Issues.Add(new PageIssue { Severity = blocked.Count == 0 ? Severity.Pass : Severity.Warning, Module = "Tech", Category = "robots.txt",
            Finding = blocked.Count == 0 ? "No AI bots blocked." : $"AI bots blocked: {string.Join(", ", blocked)}.",
            Fix = "Allow reputable AI crawlers you want to be cited by." });
        return row;
    }
}
