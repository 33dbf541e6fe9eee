using System.Collections.Generic;

namespace renronix.Models;

/// <summary>
/// Результат аудита страницы через Lighthouse: Error != null — аудит запускался,
/// но упал; Categories — распарсенные категории с оценками и аудитами.
/// </summary>
public sealed record LighthouseAudit(string Title, string DisplayValue, string Description);

public sealed record LighthouseCategory(string Id, string Title, int Score, IReadOnlyList<LighthouseAudit> Audits);

public sealed record LighthouseReport(IReadOnlyList<LighthouseCategory> Categories, string? Error)
{
    /// <summary>
    /// A failed report always carries an empty category list, so Error, not an empty Categories, is
    /// what tells a failure apart.
    /// </summary>
    public static LighthouseReport Failed(string error) => new([], error);
}
