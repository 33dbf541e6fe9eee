namespace renronix.Models;

/// <summary>Статистика по наборам уровня сайта: подпись, число и важность.</summary>
public record IssueStat(string Label, int Count, Severity Severity);

/// <summary>Покрытие ключевых тегов/свойств по проверенным страницам; проценты — целые 0-100.</summary>
public record CoverageStat(string Label, int Percent);
