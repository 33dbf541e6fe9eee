/*
 * Describes one JSON block: parse flag, types, field set, raw text, dates, root.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace renronix.Models;

public sealed record JsonLdBlock(
    bool ParseOk,
    IReadOnlyList<string> Types,
    IReadOnlySet<string> Fields,
    string Raw = "",
    IReadOnlyList<string>? Dates = null,
    JsonElement? Root = null);
