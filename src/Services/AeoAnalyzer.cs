/*
 * Scores a parsed page on eight answer-engine signals (answer block, headings, FAQ, schema,
 * extractability, lists and tables, title and meta, conciseness), reading only the document,
 * JSON-LD, text and counts already held in PageData. Each section computes its points and records
 * them with Add, alongside the ScoreWeights maximum for that signal. Most sections then call Warn
 * when the points fall short of that maximum; headings and title/meta never warn. Both local
 * helpers write into the single AnalysisResult r. Title and meta length limits come from the
 * thresholds argument, or from a default RuleThresholds when it is null.
 */
using System;
using System.Linq;
using renronix.Models;

namespace renronix.Services;

/// <summary>
/// AEO module: how well a page answers questions for answer engines. Works on
/// EXTRACTED data only (never raw HTML) — the same pipeline SEO/GEO consume.
/// </summary>
public static class AeoAnalyzer
{
    private static readonly string[] AnswerTypes =
        { "FAQPage", "Article", "BlogPosting", "HowTo", "Product", "QAPage" };

    public static AnalysisResult Analyze(PageData page, RuleThresholds? thresholds = null)
    {
        var t = thresholds ?? new RuleThresholds();
        var r = new AnalysisResult();

        // 1. Answer block (0-20)
        int[] paraWords = page.Document.QuerySelectorAll("p")
            .Select(p => p.TextContent.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length)
            .Where(n => n > 0)
            .Take(5)
            .ToArray();
        // Looks at the first five non-empty paragraphs only, and takes the first with at least 10
        // words. For example, paragraphs of 3 and 45 words give 45 and score 20, while 80 words
        // scores 10. If none qualifies the result is 0, which scores nothing.
        int early = paraWords.FirstOrDefault(n => n >= 10);
        double answerPts = early == 0 ? 0 : early <= 60 ? 20 : 10;
        Add(ScoreKind.Aeo, ScoreKeys.AnswerBlock, answerPts, ScoreWeights.AnswerBlock);
        if (answerPts < ScoreWeights.AnswerBlock)
            Warn("Answer Block", "No concise direct-answer summary near the top.",
                 "Add a 40-60 word answer summary directly under the H1.");

        // 2. Question headings & heading structure (0-15)
        var h1 = page.Document.QuerySelectorAll("h1").Length;
        var h2 = page.Document.QuerySelectorAll("h2").Length;
        var heads = page.Document.QuerySelectorAll("h1,h2,h3").Select(h => h.TextContent.Trim()).ToList();
        // Example: one h1, three h2 and a heading ending in "?" gives 8+4+3=15. Two h1 elements
        // lose the 8 entirely.
        double structPts = (h1 == 1 ? 8 : 0) + (h2 >= 2 ? 4 : 0)
            + (heads.Any(h => h.EndsWith("?")) ? 3 : 0);
        Add(ScoreKind.Aeo, ScoreKeys.Headings, structPts, ScoreWeights.Headings);

        // 3. FAQ (0-15)
        var types = page.JsonLd.SelectMany(b => b.Types).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Counts questions over the same h1–h3 headings collected for the structure score.
        int questions = heads.Count(h => h.EndsWith("?"));
        // A FAQPage JSON-LD type earns the full 15 whatever the headings say. The set compares
        // types case-insensitively.
        double faqPts = types.Contains("FAQPage") ? 15 :
                        questions >= 3 ? 8 :
                        questions >= 1 ? 4 : 0;
        Add(ScoreKind.Aeo, ScoreKeys.Faq, faqPts, ScoreWeights.Faq);
        if (faqPts < ScoreWeights.Faq)
            Warn("Q&A Coverage", "Little question/answer content detected.",
                 "Add an FAQPage block answering the top questions for this page.");

        // 4. Schema presence & relevance (0-10)
        double schemaPts = page.JsonLd.Count == 0 ? 0
            : types.Overlaps(AnswerTypes) ? 10 : 5;
        // Any JSON-LD at all earns 5, and one of the AnswerTypes raises it to 10. Overlaps uses
        // the set's case-insensitive comparer.
        Add(ScoreKind.Aeo, ScoreKeys.AeoSchema, schemaPts, ScoreWeights.AeoSchema);
        if (schemaPts < ScoreWeights.AeoSchema)
            Warn("Structured Data", "No answer-relevant schema (FAQ/Article/HowTo/Product).",
                 "Add JSON-LD matching the page's content type.");

        // 5. Extractability (0-15)
        double totalHtml = Math.Max(1, page.Document.Body?.OuterHtml.Length ?? 1);
        // totalHtml is floored at 1, so a missing body cannot cause division by zero.
        double ratio = page.VisibleText.Length / totalHtml;
        // Word credit grows linearly and caps at 300 words. Example: 150 words with a ratio of 0.2
        // gives 0.5*10+5=10.
        var extractPts = Math.Min(page.WordCount / 300.0, 1.0) * 10 + (ratio >= 0.15 ? 5 : 0);
        Add(ScoreKind.Aeo, ScoreKeys.Extractability, Math.Round(extractPts, 2), ScoreWeights.Extractability);
        // Compares the unrounded value, not the rounded one recorded above.
        if (extractPts < ScoreWeights.Extractability)
            Warn("Extractability", $"Low extractability: thin text ({page.WordCount} words) or high HTML-to-text ratio ({ratio:P0}).",
                 "Add substantive on-page text (aim for 300+ words) and minimize decorative markup.");

        // 6. Lists & tables (0-10)
        double listsTablesPts = (page.Document.QuerySelector("ul,ol") is not null ? 5 : 0)
            + (page.Document.QuerySelector("table") is not null ? 5 : 0);
        Add(ScoreKind.Aeo, ScoreKeys.ListsTables, listsTablesPts, ScoreWeights.ListsTables);
        if (listsTablesPts < ScoreWeights.ListsTables)
            Warn("Lists & Tables", "No lists or tables found — comparison and step-by-step content is easier for AI to extract as a list or table.",
                 "Use HTML lists and tables so engines can extract and understand structured information.");

        // 7. Title & meta (0-10)
        string title = page.Title ?? "";
        string meta = page.MetaDescription ?? "";
        // Both ranges are inclusive, and a null title or meta counts as length 0.
        double titleMetaPts = (title.Length >= t.TitleMin && title.Length <= t.TitleMax ? 5.0 : 0)
                  + (meta.Length >= t.MetaMin && meta.Length <= t.MetaMax ? 5.0 : 0);
        Add(ScoreKind.Aeo, ScoreKeys.TitleMeta, titleMetaPts, ScoreWeights.TitleMeta);

        // 8. Conciseness (0-5): snippet-ready direct answers prefer short sentences.
        if (page.WordCount == 0)
        {
            // Do not award the 5 points when there is nothing to evaluate
            // (an empty/invalid page would otherwise looks fine on snippets it can't even produce).
            Add(ScoreKind.Aeo, ScoreKeys.Conciseness, 0, ScoreWeights.Conciseness);
            Warn("Conciseness", "No visible text to evaluate.", "Add substantive on-page text.");
        }
        else
        {
            // The lookbehind splits only after . ! or ? followed by whitespace, so each sentence
            // keeps its punctuation.
            var sents = System.Text.RegularExpressions.Regex.Split(page.VisibleText, @"(?<=[.!?])\s+")
                .Where(s => s.Trim().Length > 0).ToList();
            // If no sentence survives, the whole word count is treated as one sentence.
            double avgWords = sents.Count == 0 ? page.WordCount
                : sents.Average(s => s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length);
            // Example: an average of 30 words scores 3, and above 35 scores 0.
            double concPts = avgWords <= 25 ? 5 : avgWords <= 35 ? 3 : 0;
            Add(ScoreKind.Aeo, ScoreKeys.Conciseness, concPts, ScoreWeights.Conciseness);
            if (concPts < ScoreWeights.Conciseness)
                Warn("Conciseness", $"Long sentences detected (average {avgWords:F1} words); text reads like walls of content.",
                     "Shorten sentences to under 25 words on average for better snippet extraction and readability.");
        }

        return r;

        // These local functions sit after the return and capture r, so every section appends to
        // the same result.
        void Add(ScoreKind k, string key, double earned, double max) =>
            r.Contributions.Add(new SignalContribution(k, key, earned, max));
        void Warn(string cat, string finding, string fix) =>
            r.Issues.Add(new PageIssue
            {
                Severity = Severity.Warning, Module = "AEO",
                Category = cat, Finding = finding, Fix = fix,
            });
    }
}
