/*
 * Runs a fixed sequence of SEO checks over the parsed page and its fetch response: title, meta
 * description, canonical, HTTPS and mixed content, lang, viewport, charset, H1, heading order,
 * word count, image alt, anchor text, link count and security headers. Each of the fourteen checks
 * records exactly one Seo contribution through the local Add, whose Earned and Max Scorer later
 * sums into the SEO percentage. Findings go through AddIssue with Module "SEO", and a check can
 * add zero, one or, for security headers, up to four issues. Both helpers append to the single
 * AnalysisResult returned at the end.
 */
using AngleSharp.Dom;
using renronix.Models;

namespace renronix.Services;

/// <summary>Pure SEO/technical analysis over parsed page data. Emits issues grouped by
/// check-family (pass/fail), not one issue per sample image or link.</summary>
public static class SeoAnalyzer
{
    /// <summary>
    /// Compared after trimming and lowercasing the anchor text, so a match is whole-text only:
    /// "Click Here " matches, but "click here for pricing" does not.
    /// </summary>
    private static readonly string[] GenericAnchors =
    {
        "click here", "read more", "here", "more", "link", "this", "learn more",
    };

    public static AnalysisResult Analyze(PageData page, FetchResult fetch, RuleThresholds? thresholds = null)
    {
        // A null argument falls back to a default RuleThresholds, so every length and count limit
        // below always has a value.
        var t = thresholds ?? new RuleThresholds();
        var r = new AnalysisResult();
        var doc = page.Document;

        // A missing title is treated as empty and takes the Critical branch rather than the length
        // check.
        var title = page.Title ?? "";
        if (title.Length == 0)
        {
            Add(ScoreKeys.SeoTitle, 0, ScoreWeights.SeoTitle);
            AddIssue(Severity.Critical, "Title", "Page has no <title> tag.", $"Add a unique {t.TitleMin}-{t.TitleMax} character <title> that describes the page.");
        }
        else if (title.Length < t.TitleMin || title.Length > t.TitleMax)
        {
            Add(ScoreKeys.SeoTitle, 7.5, ScoreWeights.SeoTitle);
            AddIssue(Severity.Warning, "Title", $"Title is {title.Length} characters (ideal {t.TitleMin}-{t.TitleMax}).", $"Rewrite the title to fall within {t.TitleMin}-{t.TitleMax} characters.");
        }
        else
        {
            Add(ScoreKeys.SeoTitle, 15, ScoreWeights.SeoTitle);
        }

        var meta = page.MetaDescription ?? "";
        if (meta.Length == 0)
        {
            Add(ScoreKeys.SeoMetaDesc, 0, ScoreWeights.SeoMetaDesc);
            AddIssue(Severity.Warning, "Meta Description", "No meta description.", $"Add a {t.MetaMin}-{t.MetaMax} character meta description summarizing the page.");
        }
        else if (meta.Length < t.MetaMin || meta.Length > t.MetaMax)
        {
            Add(ScoreKeys.SeoMetaDesc, 5, ScoreWeights.SeoMetaDesc);
            AddIssue(Severity.Warning, "Meta Description", $"Meta description is {meta.Length} characters (ideal {t.MetaMin}-{t.MetaMax}).", $"Adjust the meta description to fall within {t.MetaMin}-{t.MetaMax} characters.");
        }
        else
        {
            Add(ScoreKeys.SeoMetaDesc, 10, ScoreWeights.SeoMetaDesc);
        }

        // Only the first canonical link is read, and its href is trimmed, so an all-whitespace
        // href counts as missing.
        var canonicalRaw = doc.QuerySelector("link[rel='canonical']")?.GetAttribute("href")?.Trim();
        if (string.IsNullOrEmpty(canonicalRaw))
        {
            Add(ScoreKeys.SeoCanonical, 0, ScoreWeights.SeoCanonical);
            AddIssue(Severity.Warning, "Canonical", "No canonical link.", "Add <link rel=\"canonical\"> with the page's absolute preferred URL.");
        }
        else if (!Uri.TryCreate(canonicalRaw, UriKind.Absolute, out var canonicalUri) || canonicalUri.IsFile)
        {
            Add(ScoreKeys.SeoCanonical, 5, ScoreWeights.SeoCanonical);
            AddIssue(Severity.Warning, "Canonical", "Canonical href is not an absolute URL.", "Use an absolute https URL in the canonical link.");
        }
        else if (!UrlNormalizer.SameHost(canonicalUri, page.Url))
        {
            Add(ScoreKeys.SeoCanonical, 5, ScoreWeights.SeoCanonical);
            AddIssue(Severity.Info, "Canonical", $"Canonical points to a different host ({canonicalUri.Host}).", "Confirm the cross-host canonical is intentional.");
        }
        else
        {
            Add(ScoreKeys.SeoCanonical, 10, ScoreWeights.SeoCanonical);
        }

        if (!page.IsHttps)
        {
            Add(ScoreKeys.SeoHttps, 0, ScoreWeights.SeoHttps);
            AddIssue(Severity.Critical, "HTTPS", "Page is not served over HTTPS.", "Serve the page over HTTPS and redirect http to https.");
        }
        else
        {
            var mixed = doc.QuerySelectorAll("img[src],script[src],iframe[src],link[rel='stylesheet'][href],link[rel='preload'][href]")
                .Select(e => e.GetAttribute("src") ?? e.GetAttribute("href") ?? "")
                .Count(u => u.StartsWith("http://", StringComparison.OrdinalIgnoreCase));
            if (mixed > 0)
            {
                Add(ScoreKeys.SeoHttps, 7.5, ScoreWeights.SeoHttps);
                AddIssue(Severity.Warning, "Mixed Content", $"{mixed} insecure http:// sub-resource(s) on an HTTPS page.", "Load all sub-resources over https to avoid mixed-content blocking.");
            }
            else
            {
                Add(ScoreKeys.SeoHttps, 15, ScoreWeights.SeoHttps);
            }
        }

        var lang = doc.DocumentElement?.GetAttribute("lang");
        // An attribute that is only whitespace counts as missing.
        if (string.IsNullOrEmpty(lang?.Trim()))
        {
            Add(ScoreKeys.SeoLang, 0, ScoreWeights.SeoLang);
            AddIssue(Severity.Warning, "Lang", "<html> has no lang attribute.", "Add a lang attribute (e.g. <html lang=\"en\">).");
        }
        else
        {
            Add(ScoreKeys.SeoLang, 5, ScoreWeights.SeoLang);
        }

        var hasViewport = doc.QuerySelector("meta[name='viewport']") is not null;
        if (!hasViewport)
        {
            Add(ScoreKeys.SeoViewport, 0, ScoreWeights.SeoViewport);
            AddIssue(Severity.Warning, "Viewport", "No responsive viewport meta tag.", "Add <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">.");
        }
        else
        {
            Add(ScoreKeys.SeoViewport, 5, ScoreWeights.SeoViewport);
        }

        // Either a meta charset element or an http-equiv content-type meta whose content mentions
        // charset satisfies this check.
        var hasCharset = doc.QuerySelector("meta[charset]") is not null
            || doc.QuerySelectorAll("meta[http-equiv]")
                .Any(m => (m.GetAttribute("http-equiv") ?? "").Equals("content-type", StringComparison.OrdinalIgnoreCase)
                          && (m.GetAttribute("content") ?? "").Contains("charset", StringComparison.OrdinalIgnoreCase));
        if (!hasCharset)
        {
            Add(ScoreKeys.SeoCharset, 0, ScoreWeights.SeoCharset);
            AddIssue(Severity.Info, "Charset", "No character encoding declared.", "Add <meta charset=\"utf-8\"> as the first element in <head>.");
        }
        else
        {
            Add(ScoreKeys.SeoCharset, 3, ScoreWeights.SeoCharset);
        }

        var h1s = doc.QuerySelectorAll("h1");
        if (h1s.Length == 0)
        {
            Add(ScoreKeys.SeoH1, 0, ScoreWeights.SeoH1);
            AddIssue(Severity.Critical, "H1", "Page has no H1 heading.", "Add a single descriptive H1 to the page.");
        }
        else
        {
            var firstH1 = h1s[0].TextContent.Trim();
            // A page with several H1s is scored on that count alone; emptiness and length are
            // checked only when there is exactly one H1, and only its trimmed text.
            if (h1s.Length > 1)
            {
                Add(ScoreKeys.SeoH1, 6, ScoreWeights.SeoH1);
                AddIssue(Severity.Warning, "H1", $"Page has {h1s.Length} H1 headings.", "Use exactly one H1 per page.");
            }
            else if (firstH1.Length == 0)
            {
                Add(ScoreKeys.SeoH1, 6, ScoreWeights.SeoH1);
                AddIssue(Severity.Warning, "H1", "H1 is empty.", "Give the H1 descriptive text.");
            }
            else if (firstH1.Length > t.H1MaxLength)
            {
                Add(ScoreKeys.SeoH1, 6, ScoreWeights.SeoH1);
                AddIssue(Severity.Info, "H1", $"H1 is {firstH1.Length} characters (over {t.H1MaxLength}).", "Shorten the H1 to a concise descriptive phrase.");
            }
            else
            {
                Add(ScoreKeys.SeoH1, 12, ScoreWeights.SeoH1);
            }
        }

        // The level is the digit in the element name, so "H3" gives 3. Headings are taken in
        // document order.
        var levels = doc.QuerySelectorAll("h1,h2,h3,h4,h5,h6").Select(h => h.NodeName[1] - '0').ToList();
        var skipped = false;
        var prev = 0;
        foreach (var level in levels)
        {
            // Only a downward jump of more than one level counts, and the first heading sets the
            // baseline. For example, H1, H3 is skipped, but H3, H2, H1, H2 is not, and a page that
            // opens with H3 also passes.
            if (prev != 0 && level > prev + 1) { skipped = true; break; }
            prev = level;
        }
        if (skipped)
        {
            Add(ScoreKeys.SeoHierarchy, 0, ScoreWeights.SeoHierarchy);
            AddIssue(Severity.Warning, "Heading Hierarchy", "Heading levels are skipped (e.g. H1 -> H3).", "Nest headings sequentially without skipping levels.");
        }
        else
        {
            Add(ScoreKeys.SeoHierarchy, 5, ScoreWeights.SeoHierarchy);
        }

        if (page.WordCount < t.ThinContentWordFloor)
        {
            Add(ScoreKeys.SeoThinContent, 0, ScoreWeights.SeoThinContent);
            AddIssue(Severity.Warning, "Thin Content", $"Only {page.WordCount} visible words.", $"Add substantive content (aim well above {t.ThinContentWordFloor} words).");
        }
        else
        {
            Add(ScoreKeys.SeoThinContent, 5, ScoreWeights.SeoThinContent);
        }

        var images = doc.QuerySelectorAll("img");
        // Only a missing alt attribute counts; an empty alt="" is treated as present.
        var missingAlt = images.Count(i => i.GetAttribute("alt") is null);
        if (missingAlt > 0)
        {
            // Partial credit is proportional to the images that do have alt. With 4 images and 1
            // missing, earned is three quarters of the weight, rounded to two places.
            // images.Length is at least 1 here because missingAlt is positive.
            var altEarned = ScoreWeights.SeoImageAlt * (images.Length - missingAlt) / images.Length;
            Add(ScoreKeys.SeoImageAlt, Math.Round(altEarned, 2), ScoreWeights.SeoImageAlt);
            AddIssue(Severity.Warning, "Image Alt", $"{missingAlt} image(s) missing an alt attribute.", "Add descriptive alt text to every meaningful image.");
        }
        else
        {
            Add(ScoreKeys.SeoImageAlt, 8, ScoreWeights.SeoImageAlt);
        }

        var anchors = page.Anchors.ToList();
        // Links with no text that wrap an image are left out of the count, while links with no
        // text and no image count as generic.
        var genericCount = anchors
            .Where(a => a.TextContent.Trim().Length > 0 || a.QuerySelector("img") is null)
            .Count(a =>
            {
                var anchorText = a.TextContent.Trim().ToLowerInvariant();
                return anchorText.Length == 0 || Array.Exists(GenericAnchors, g => g == anchorText);
            });
        if (genericCount > 0)
        {
            // The same eligibility filter is applied again to get the denominator. Since
            // genericCount is positive, at least one anchor is eligible, so the division never
            // divides by zero. For example, 10 eligible anchors with 2 generic earn 8/10 of the
            // weight.
            var eligibleAnchors = anchors.Sum(a => (a.TextContent.Trim().Length > 0 || a.QuerySelector("img") is null) ? 1 : 0);
            var earned = Math.Round(ScoreWeights.SeoAnchorText * (eligibleAnchors - genericCount) / eligibleAnchors, 2);
            Add(ScoreKeys.SeoAnchorText, earned, ScoreWeights.SeoAnchorText);
            AddIssue(Severity.Info, "Anchor Text", $"{genericCount} link(s) with empty or generic anchor text.", "Use descriptive anchor text instead of \"click here\"/\"read more\".");
        }
        else
        {
            Add(ScoreKeys.SeoAnchorText, 2, ScoreWeights.SeoAnchorText);
        }

        // This counts all anchors, including image-only ones left out of the anchor-text check.
        if (anchors.Count > t.LinkCountCap)
        {
            Add(ScoreKeys.SeoLinkCount, 0, ScoreWeights.SeoLinkCount);
            AddIssue(Severity.Info, "Link Count", $"{anchors.Count} on-page links (over {t.LinkCountCap}).", "Reduce the number of on-page links to keep link equity focused.");
        }
        else
        {
            Add(ScoreKeys.SeoLinkCount, 2, ScoreWeights.SeoLinkCount);
        }

        // On a non-HTTPS page no headers are inspected: a fixed 3 is recorded and no header issues
        // are added, so the HTTPS finding above is the only one reported.
        if (!page.IsHttps)
        {
            Add(ScoreKeys.SeoSecurityHeaders, 3, ScoreWeights.SeoSecurityHeaders);
        }
        else
        {
            var headers = fetch.Headers;
            var hsts = headers.ContainsKey("Strict-Transport-Security");
            var nosniff = headers.TryGetValue("X-Content-Type-Options", out var xcto) && xcto.Contains("nosniff", StringComparison.OrdinalIgnoreCase);
            // Framing protection is satisfied by either X-Frame-Options or a
            // Content-Security-Policy that contains frame-ancestors.
            var framing = headers.ContainsKey("X-Frame-Options")
                || (headers.TryGetValue("Content-Security-Policy", out var csp) && csp.Contains("frame-ancestors", StringComparison.OrdinalIgnoreCase));
            var referrer = headers.ContainsKey("Referrer-Policy");
            var present = (hsts ? 1 : 0) + (nosniff ? 1 : 0) + (framing ? 1 : 0) + (referrer ? 1 : 0);
            // Each of the four header groups is worth a quarter of the weight. For example, HSTS
            // plus Referrer-Policy alone give present = 2 and half the weight, rounded to two
            // places.
            Add(ScoreKeys.SeoSecurityHeaders, Math.Round(ScoreWeights.SeoSecurityHeaders * present / 4, 2), ScoreWeights.SeoSecurityHeaders);
            if (!hsts) AddIssue(Severity.Info, "Security Headers", "Missing Strict-Transport-Security (HSTS).", "Add a Strict-Transport-Security response header.");
            if (!nosniff) AddIssue(Severity.Info, "Security Headers", "Missing X-Content-Type-Options: nosniff.", "Add X-Content-Type-Options: nosniff.");
            if (!framing) AddIssue(Severity.Info, "Security Headers", "No X-Frame-Options or CSP frame-ancestors.", "Add X-Frame-Options or a CSP frame-ancestors directive.");
            if (!referrer) AddIssue(Severity.Info, "Security Headers", "Missing Referrer-Policy.", "Add a Referrer-Policy response header.");
        }

        return r;

        // A local function declared after the return. It captures r, so every call appends to the
        // result being built and tags it as an Seo contribution.
        void Add(string key, double earned, double max)
        {
            r.Contributions.Add(new SignalContribution(ScoreKind.Seo, key, earned, max));
        }

        void AddIssue(Severity sev, string cat, string finding, string fix)
        {
            r.Issues.Add(new PageIssue { Severity = sev, Module = "SEO", Category = cat, Finding = finding, Fix = fix });
        }
    }
}
