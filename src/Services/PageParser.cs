/*
 * Turns a FetchResult into PageData. A response counts as HTML if its content type mentions html,
 * or, when the content type is empty, if its body starts with '<'. Only HTML 200 responses get a
 * DOM. For any other response the PageData keeps IsHtml and the X-Robots-Tag but has no document
 * or text. For parsed pages it collects JSON-LD blocks, visible body text with a word count, the
 * first robots meta, title, description and anchors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using renronix.Models;

namespace renronix.Services;

/// <summary>Parses fetched HTML into a <see cref="PageData"/> (DOM, visible text, JSON-LD, meta robots).</summary>
public sealed class PageParser
{
    /// <summary>
    /// One HtmlParser instance is created per PageParser and reused by every Parse call.
    /// </summary>
    private readonly HtmlParser _parser = new();

    public PageData Parse(FetchResult fetch)
    {
        // The match is a case-insensitive substring, so "application/xhtml+xml" also counts as
        // HTML.
        var isHtml = fetch.ContentType.Contains("html", StringComparison.OrdinalIgnoreCase)
                     || (fetch.ContentType.Length == 0 && fetch.Body.TrimStart().StartsWith('<'));

        // The header value is still passed on so PageAuditor can evaluate indexability for
        // responses without a document.
        if (!isHtml || fetch.StatusCode != 200)
            return new PageData
            {
                Url = fetch.Url, IsHtml = isHtml, Document = null, VisibleText = "", WordCount = 0,
                JsonLd = Array.Empty<JsonLdBlock>(), MetaRobots = null, XRobotsTag = fetch.XRobotsTag,
            };

        var doc = _parser.ParseDocument(fetch.Body);

        // JSON-LD parse outcomes
        var jsonLd = ParseJsonLd(doc);

        // Visible text: body text without <script>, <style> and <noscript>.
        var visible = doc.Body is null ? "" : WithoutScriptsAndStyles(doc.Body).TextContent;
        // Splitting on any whitespace with empties removed means "a  b\n c" counts as 3 words.
        var words = visible.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

        // Meta robots (first robots meta).
        var metaRobots = doc.QuerySelector("meta[name='robots']")?.GetAttribute("content");

        return new PageData
        {
            Url = fetch.Url, IsHtml = true, Document = doc, VisibleText = visible,
            WordCount = words.Length, JsonLd = jsonLd, MetaRobots = metaRobots,
            XRobotsTag = fetch.XRobotsTag,
            Title = doc.QuerySelector("title")?.TextContent.Trim(),
            MetaDescription = doc.QuerySelector("meta[name='description']")?.GetAttribute("content")?.Trim(),
            Anchors = doc.QuerySelectorAll("a[href]").ToList(),
        };
    }

    /// <summary>
    /// Each non-blank ld+json script yields exactly one block, and blank scripts yield none. A
    /// block that fails to parse keeps its raw text but has ParseOk false and no types or dates.
    /// </summary>
    private static List<JsonLdBlock> ParseJsonLd(IDocument doc)
    {
        var blocks = new List<JsonLdBlock>();
        var scriptEls = doc.QuerySelectorAll("script[type='application/ld+json']");
        foreach (var el in scriptEls)
        {
            var raw = el.TextContent;
            if (string.IsNullOrWhiteSpace(raw)) continue;
            try
            {
                // The JsonDocument is disposed at the end of this scope, which is why the root
                // element is cloned before being stored in the block.
                using var json = JsonDocument.Parse(raw);
                // Collect every "@type" string and date field of the top-level objects and @graph.
                var types = new List<string>();
                var fields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var dates = new List<string>();
                CollectFrom(json.RootElement, types, fields, dates);
                blocks.Add(new JsonLdBlock(true, types, fields, raw, dates, json.RootElement.Clone()));
            }
            catch (JsonException)
            {
                // Only JsonException is caught here; any other exception propagates out of Parse.
                blocks.Add(new JsonLdBlock(false, Array.Empty<string>(), new HashSet<string>(), raw, null, null));
            }
        }
        return blocks;
    }

    /// <summary>
    /// Dates are collected only from these three names, matched case-sensitively, and only when the
    /// value is a string.
    /// </summary>
    private static readonly string[] DateProps = ["datePublished", "dateModified", "dateCreated"];

    private static void CollectFrom(JsonElement el, List<string> types, HashSet<string> fields, List<string> dates)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var prop in el.EnumerateObject())
                {
                    // Every property name of a visited object is recorded, including "@type" and
                    // "@graph" themselves, in a case-insensitive set.
                    fields.Add(prop.Name);
                    if (prop.NameEquals("@type"))
                    {
                        if (prop.Value.ValueKind == JsonValueKind.String) types.Add(prop.Value.GetString()!);
                        else if (prop.Value.ValueKind == JsonValueKind.Array)
                            foreach (var t in prop.Value.EnumerateArray())
                                if (t.ValueKind == JsonValueKind.String) types.Add(t.GetString()!);
                    }
                    if (prop.NameEquals("@graph")) CollectFrom(prop.Value, types, fields, dates);
                    if (prop.Value.ValueKind == JsonValueKind.String && DateProps.Any(d => prop.NameEquals(d)))
                        dates.Add(prop.Value.GetString()!);
                }
                break;
            case JsonValueKind.Array:
                foreach (var item in el.EnumerateArray()) CollectFrom(item, types, fields, dates);
                break;
        }
    }

    /// <summary>Returns a clone of <paramref name="body"/> with script, style and noscript elements removed.</summary>
    private static IElement WithoutScriptsAndStyles(IElement body)
    {
        // Removal happens on a deep clone, so the document kept in PageData still contains its
        // script and style elements.
        var clone = (IElement)body.Clone(deep: true);
        // The matches are copied to a list first, then each one is detached from the clone.
        foreach (var s in clone.QuerySelectorAll("script,style,noscript").ToList()) s.Remove();
        return clone;
    }
}
