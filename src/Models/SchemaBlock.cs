/*
 * Records schema markup: raw JSON, a labelled value tree, and whether parsing succeeded.
 */
namespace renronix.Models;

public sealed record SchemaNode(string Label, string Value, IReadOnlyList<SchemaNode> Children);

public sealed record SchemaBlock(string Label, string Json, SchemaNode Root, bool ParseOk);
