using renronix.Models;

namespace renronix.Services;

/// <summary>Derives a <see cref="PageData.Schema"/>-ready label from a page's JSON-LD blocks.</summary>
public static class SchemaDetector
{
    /// <summary>
    /// Order is significant: the earliest entry present among the qualifying types wins.
    /// </summary>
    private static readonly string[] Priority = ["FAQPage", "QAPage", "HowTo", "Article", "BlogPosting", "Product", "Organization", "Person", "WebSite", "BreadcrumbList"];
    /// <summary>
    /// Types absent from this map qualify as soon as they appear; listed types qualify only if
    /// every named field is present.
    /// </summary>
    private static readonly Dictionary<string, string[]> Required = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Article"] = ["headline"],
        ["BlogPosting"] = ["headline"],
        ["Product"] = ["name", "offers"],
        ["FAQPage"] = ["mainEntity"],
    };

    /// <summary>
    /// The winning Schema label, given a page's JSON-LD blocks:
    /// <list type="bullet">
    /// <item><description>"None" when the list is empty.</description></item>
    /// <item><description>"Invalid" when no block parsed.</description></item>
    /// <item><description>the single qualifying type when exactly one qualifies.</description></item>
    /// <item><description>the highest-priority qualifying type from
    /// <c>FAQPage &gt; QAPage &gt; HowTo &gt; Article &gt; BlogPosting &gt; Product &gt; Organization &gt; Person &gt; WebSite &gt; BreadcrumbList</c>
    /// when several qualify.</description></item>
    /// <item><description>"Partial" when parseable types exist but none qualify.</description></item>
    /// </list>
    /// </summary>
    public static string Detect(IReadOnlyList<JsonLdBlock> blocks)
    {
        if (blocks.Count == 0) return "None";

        // Unparsed blocks are ignored once at least one block parsed, so one bad block does not
        // make the page "Invalid".
        var parseableBlocks = blocks.Where(b => b.ParseOk).ToList();
        if (parseableBlocks.Count == 0) return "Invalid";

        var qualifying = new List<string>();
        var hadAnyTypes = false;

        foreach (var block in parseableBlocks)
        {
            foreach (var type in block.Types)
            {
                hadAnyTypes = true;

                if (Required.TryGetValue(type, out var requiredFields)
                    && !requiredFields.All(block.Fields.Contains))
                {
                    continue;
                }

                qualifying.Add(type);
            }
        }

        // Parsed blocks with no types at all read as "None", not "Partial".
        if (qualifying.Count == 0) return hadAnyTypes ? "Partial" : "None";

        foreach (var winner in Priority)
        {
            if (qualifying.Contains(winner, StringComparer.OrdinalIgnoreCase)) return winner;
        }

        // With no priority type qualifying, the first qualifying type in block order wins.
        return qualifying[0];
    }
}
