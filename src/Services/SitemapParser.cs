/*
 * Parses sitemap XML into child sitemap URIs and page entries with optional last-modified times.
 * Parse walks only the root's direct children and matches names by local name, so any namespace is
 * accepted. It pulls fields through LocalValue, TryLoc and ParseLastMod. Blank, malformed or
 * rootless input yields an empty document instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using renronix.Models;

namespace renronix.Services;

public static class SitemapParser
{
    public static SitemapDocument Parse(string xml)
    {
        var childMaps = new List<Uri>();
        var entries = new List<SitemapEntry>();

        if (string.IsNullOrWhiteSpace(xml))
            return new SitemapDocument(childMaps, entries);

        XDocument doc;
        try
        {
            doc = XDocument.Parse(xml);
        }
        catch
        {
            return new SitemapDocument(childMaps, entries);
        }
        if (doc.Root == null)
            return new SitemapDocument(childMaps, entries);

        foreach (var el in doc.Root.Elements())
        {
            switch (el.Name.LocalName)
            {
                case "sitemap":
                    if (TryLoc(el, out var childMap))
                        childMaps.Add(childMap);
                    break;
                case "url":
                    if (TryLoc(el, out var url))
                        entries.Add(new SitemapEntry(url, ParseLastMod(LocalValue(el, "lastmod"))));
                    break;
            }
        }
        return new SitemapDocument(childMaps, entries);
    }

    /// <summary>
    /// Uses the first loc child after trimming and accepts only an absolute, non-file URI; a
    /// relative or missing loc drops the whole element.
    /// </summary>
    private static bool TryLoc(XElement el, out Uri uri)
    {
        var loc = LocalValue(el, "loc");
        if (loc != null && Uri.TryCreate(loc.Trim(), UriKind.Absolute, out var u) && !u.IsFile)
        {
            uri = u;
            return true;
        }
        uri = null;
        return false;
    }

    /// <summary>
    /// Text with no offset, such as a bare date, is read as UTC; unparseable text gives null but
    /// keeps the entry.
    /// </summary>
    private static DateTimeOffset? ParseLastMod(string? raw)
    {
        if (raw == null) return null;
        return DateTimeOffset.TryParse(
            raw.Trim(),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var d)
            ? d
            : null;
    }

    private static string? LocalValue(XElement parent, string local)
    {
        return parent.Elements()
            .FirstOrDefault(e => e.Name.LocalName == local)
            ?.Value;
    }
}
