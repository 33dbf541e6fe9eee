using renronix.Models;

namespace renronix.Services;

/// <summary>Pure scoring over accumulated signal contributions.</summary>
public static class Scorer
{
    /// <summary>AEO, GEO and SEO: sum(Earned)/sum(Max)*100 over the contributions of that kind,
    /// rounded; max &lt;= 0 &rArr; 0 (never a division by zero).
    ///
    /// Citability: round(earned/max * 100) of geo.citability (0 if absent or max &lt;= 0).
    ///
    /// Answer status: "Yes" when both aeo.answer_block and aeo.faq earn at least half their max,
    /// "Partial" when only one does, "No" otherwise.</summary>
    public static Scores Compute(IReadOnlyList<SignalContribution> contributions)
    {
        // AwayFromZero makes a half round up, e.g. 0.625 * 100 = 62.5 gives 63 rather than the
        // banker's 62.
        var citability = (int)Math.Round(Ratio(contributions, ScoreKeys.Citability) * 100, MidpointRounding.AwayFromZero);

        // Exactly half counts as passing, e.g. 5 of 10 earned.
        var answerBlock = Ratio(contributions, ScoreKeys.AnswerBlock) >= 0.5;
        var faq = Ratio(contributions, ScoreKeys.Faq) >= 0.5;
        var answerStatus = answerBlock && faq ? "Yes" : answerBlock || faq ? "Partial" : "No";

        return new Scores(
            Pct(contributions, ScoreKind.Aeo),
            Pct(contributions, ScoreKind.Geo),
            citability,
            answerStatus,
            Pct(contributions, ScoreKind.Seo));
    }

    private static int Pct(IReadOnlyList<SignalContribution> contributions, ScoreKind kind)
    {
        var group = contributions.Where(c => c.Kind == kind).ToList();
        var max = group.Sum(c => c.Max);
        if (max <= 0) return 0;
        var earned = group.Sum(c => c.Earned);
        // Example: earned 7.5 + 10 over max 15 + 10 gives 70.
        return (int)Math.Round(earned / max * 100, MidpointRounding.AwayFromZero);
    }

    private static double Ratio(IReadOnlyList<SignalContribution> contributions, string key)
    {
        // Only the first contribution with the key is read; later duplicates are ignored.
        var contribution = contributions.FirstOrDefault(c => c.Key == key);
        return contribution is { Max: > 0 } ? contribution.Earned / contribution.Max : 0;
    }
}
