/*
 * Persists RuleThresholds as indented JSON in one settings file. Load returns defaults whenever
 * the file is missing, unreadable or carries a different version, and Save clamps values before
 * writing and swallows any failure.
 */
using renronix.Models;
using System.IO;
using System.Text.Json;

namespace renronix.Services;

/// <summary>Stores rule thresholds on disk under the app data folder.</summary>
public sealed class RuleThresholdsStore
{
    private readonly string _path;

    public RuleThresholdsStore(string? baseDir = null)
    {
        // A supplied baseDir is used as the settings folder itself, without the renronix\settings
        // subpath.
        var dir = baseDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "renronix", "settings");
        _path = Path.Combine(dir, "rules.json");
    }

    public RuleThresholds Load()
    {
        try
        {
            if (!File.Exists(_path)) return new RuleThresholds();
            var t = JsonSerializer.Deserialize<RuleThresholds>(File.ReadAllText(_path));
            // Requires an exact version match, so a file from either an older or a newer version
            // falls back to defaults.
            if (t is null || t.Version != RuleThresholds.CurrentVersion) return new RuleThresholds();
            return t;
        }
        catch
        {
            return new RuleThresholds();
        }
    }

    public void Save(RuleThresholds t)
    {
        try
        {
            // Negative values become zero and each max is raised to at least its min. TitleMin 60
            // with TitleMax 30 saves both as 60; TitleMax -5 with TitleMin -2 saves both as 0.
            // Version is stamped current so the saved file passes Load's check.
            var clamped = new RuleThresholds
            {
                TitleMin = Math.Max(0, t.TitleMin),
                TitleMax = Math.Max(Math.Max(0, t.TitleMax), Math.Max(0, t.TitleMin)),
                MetaMin = Math.Max(0, t.MetaMin),
                MetaMax = Math.Max(Math.Max(0, t.MetaMax), Math.Max(0, t.MetaMin)),
                H1MaxLength = Math.Max(0, t.H1MaxLength),
                ThinContentWordFloor = Math.Max(0, t.ThinContentWordFloor),
                LinkCountCap = Math.Max(0, t.LinkCountCap),
                Version = RuleThresholds.CurrentVersion
            };
            // Creates the settings folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(clamped, WriteOpts));
        }
        catch
        {
        }
    }

    private static readonly JsonSerializerOptions WriteOpts = new() { WriteIndented = true };
}
