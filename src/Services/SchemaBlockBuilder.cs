using System.Text.Json;
using renronix.Models;

namespace renronix.Services;

/// <summary>Builds the Structure tab's SchemaBlock tree from the page's JSON-LD blocks.</summary>
public static class SchemaBlockBuilder
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>One <see cref="SchemaBlock"/> per input block, kept in input order. A block that did
    /// not parse, or whose JSON fails to re-serialize, yields a non-selectable "Invalid JSON-LD" block.</summary>
    public static IReadOnlyList<SchemaBlock> Build(IReadOnlyList<JsonLdBlock> blocks)
    {
        // Capacity matches the input count because exactly one block is produced per input block.
        var result = new List<SchemaBlock>(blocks.Count);
        foreach (var block in blocks)
        {
            result.Add(BuildOne(block));
        }
        return result;
    }

    private static SchemaBlock BuildOne(JsonLdBlock block)
    {
        // A block that failed to parse never reaches the serializer; its raw text is shown as-is.
        if (!block.ParseOk)
        {
            return Invalid(block.Raw);
        }

        try
        {
            // Duplicate types differing only in case collapse to one, so "Article, article"
            // becomes "Article".
            var label = block.Types.Count > 0
                ? string.Join(", ", block.Types.Distinct(StringComparer.OrdinalIgnoreCase))
                : "JSON-LD";

            // Prefer the parsed root element; fall back to reading `Raw` itself.
            if (block.Root is { } root)
            {
                var pretty = JsonSerializer.Serialize(root, Indented);
                var tree = BuildNode(label, root);
                return new SchemaBlock(label, pretty, tree, true);
            }

            // Only reached when no parsed root exists; a parse failure here throws JsonException
            // and lands in the catch below.
            using var doc = JsonDocument.Parse(block.Raw);
            var prettyFallback = JsonSerializer.Serialize(doc.RootElement, Indented);
            var treeFallback = BuildNode(label, doc.RootElement);
            return new SchemaBlock(label, prettyFallback, treeFallback, true);
        }
        catch (JsonException)
        {
            return Invalid(block.Raw);
        }
    }

    /// <summary>
    /// Invalid blocks carry the raw text as both the pretty text and the single child's value, and
    /// are flagged non-selectable.
    /// </summary>
    private static SchemaBlock Invalid(string raw) =>
        new("Invalid JSON-LD", raw, new SchemaNode("(unparseable)", raw, []), false);

    /// <summary>A tree carrying every scalar's value and preserving object key order exactly.</summary>
    private static SchemaNode BuildNode(string label, JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.Object => new SchemaNode(
            label,
            null,
            el.EnumerateObject().Select(p => BuildNode(p.Name, p.Value)).ToList()),
        JsonValueKind.Array => new SchemaNode(
            label,
            null,
            el.EnumerateArray().Select((item, i) => BuildNode($"[{i}]", item)).ToList()),
        JsonValueKind.String => new SchemaNode(label, el.GetString() ?? "", []),
        JsonValueKind.Null => new SchemaNode(label, "null", []),
        _ => new SchemaNode(label, el.GetRawText(), []),
    };
}
