/*
 * Defines three score families and, for each check, a dotted string key and a numeric weight. Keys
 * and weights use matching member names, and each key's prefix (aeo., geo., seo.) names its family
 * in ScoreKind. Within each family the weights add up to exactly 100, so each weight reads as a
 * percentage share of that family's total.
 */
namespace renronix.Models;

public enum ScoreKind
{
    Aeo,
    Geo,
    Seo
}

/// <summary>
/// Eight aeo, seven geo and fourteen seo keys, each prefixed with its ScoreKind member name in
/// lower case.
/// </summary>
public static class ScoreKeys
{
    public const string AnswerBlock = "aeo.answer_block";
    public const string Headings = "aeo.headings";
    public const string Faq = "aeo.faq";
    public const string AeoSchema = "aeo.schema";
    public const string Extractability = "aeo.extractability";
    public const string ListsTables = "aeo.lists_tables";
    public const string TitleMeta = "aeo.title_meta";
    public const string Conciseness = "aeo.conciseness";

    public const string Citability = "geo.citability";
    public const string Author = "geo.author";
    public const string Freshness = "geo.freshness";
    public const string Entity = "geo.entity";
    public const string Trust = "geo.trust";
    public const string Depth = "geo.depth";
    public const string BotAccess = "geo.bot_access";

    public const string SeoTitle = "seo.title";
    public const string SeoMetaDesc = "seo.meta_desc";
    public const string SeoCanonical = "seo.canonical";
    public const string SeoHttps = "seo.https";
    public const string SeoLang = "seo.lang";
    public const string SeoViewport = "seo.viewport";
    public const string SeoCharset = "seo.charset";
    public const string SeoH1 = "seo.h1";
    public const string SeoHierarchy = "seo.hierarchy";
    public const string SeoThinContent = "seo.thin_content";
    public const string SeoImageAlt = "seo.image_alt";
    public const string SeoAnchorText = "seo.anchor_text";
    public const string SeoLinkCount = "seo.link_count";
    public const string SeoSecurityHeaders = "seo.security_headers";
}

/// <summary>
/// AEO totals 100 as 20+15+15+10+15+10+10+5, and GEO totals 100 as 25+15+15+15+10+10+10.
/// </summary>
public static class ScoreWeights
{
    public const double AnswerBlock = 20;
    public const double Headings = 15;
    public const double Faq = 15;
    public const double AeoSchema = 10;
    public const double Extractability = 15;
    public const double ListsTables = 10;
    public const double TitleMeta = 10;
    public const double Conciseness = 5;

    /// <summary>
    /// Citability is the largest GEO weight, a quarter of the 100.
    /// </summary>
    public const double Citability = 25;
    public const double Author = 15;
    public const double Freshness = 15;
    public const double Entity = 15;
    public const double Trust = 10;
    public const double Depth = 10;
    public const double BotAccess = 10;

    /// <summary>
    /// The fourteen SEO weights also sum to 100: 15+10+10+15+5+5+3+12+5+5+8+2+2+3; anchor text and
    /// link count weigh least at 2 each.
    /// </summary>
    public const double SeoTitle = 15;
    public const double SeoMetaDesc = 10;
    public const double SeoCanonical = 10;
    public const double SeoHttps = 15;
    public const double SeoLang = 5;
    public const double SeoViewport = 5;
    public const double SeoCharset = 3;
    public const double SeoH1 = 12;
    public const double SeoHierarchy = 5;
    public const double SeoThinContent = 5;
    public const double SeoImageAlt = 8;
    public const double SeoAnchorText = 2;
    public const double SeoLinkCount = 2;
    public const double SeoSecurityHeaders = 3;
}
