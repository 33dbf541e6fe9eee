/*
 * Page records for images, links and headings, plus an init-only PageData snapshot joining URL and
 * parsed AngleSharp document with title, description, anchors, text, word count, JSON-LD and
 * robots values.
 */
using System;
using System.Collections.Generic;
using AngleSharp.Dom;

namespace renronix.Models;

public sealed record PageImage(string Src, string Alt, bool MissingAlt);

public sealed record PageLink(string Href, string Anchor, bool Nofollow, bool IsInternal);

public sealed record PageHeading(int Level, string Text);

public sealed class PageData
{
    public required Uri Url { get; init; }
    public bool IsHttps => Url.Scheme == Uri.UriSchemeHttps;
    public required bool IsHtml { get; init; }
    public required IDocument Document { get; init; }
    public string? Title { get; init; }
    public string? MetaDescription { get; init; }
    /// <summary>
    /// Defaults to empty, so unset anchors read as none.
    /// </summary>
    public IReadOnlyList<IElement> Anchors { get; init; } = [];
    public required string VisibleText { get; init; }
    public required int WordCount { get; init; }
    public required IReadOnlyList<JsonLdBlock> JsonLd { get; init; }
    public required string MetaRobots { get; init; }
    public required string XRobotsTag { get; init; }
}
