using System;
using System.IO;
using System.Text.Json;
using renronix.Models;

namespace renronix.Services;

/// <summary>
/// Load/save JSON in the platform user-config dir (like RuleThresholdsStore). Never
/// throws: missing/corrupt/version-mismatched settings -> in-memory defaults.
/// </summary>
public sealed class AppSettingsStore
{
    private readonly string _path;

    public AppSettingsStore(string? baseDir = null)
    {
        string dir = baseDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "renronix", "settings");
        _path = Path.Combine(dir, "app.json");
    }

    private static readonly JsonSerializerOptions WriteOpts = new() { WriteIndented = true };

    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(_path)) return new AppSettings();
            var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path));
            // Any version other than 1, including a missing one that deserializes as 0, yields
            // defaults rather than a partial migration.
            if (s is null || s.Version != AppSettings.CurrentVersion) return new AppSettings();
            return s;
        }
        catch { return new AppSettings(); }
    }

    public void Save(AppSettings s)
    {
        try
        {
            // Creates the settings folder on first save; the path always has a directory part
            // because it is built by Path.Combine.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Overwrites the whole file each time; indentation keeps it hand-editable.
            File.WriteAllText(_path, JsonSerializer.Serialize(s, WriteOpts));
        }
        catch { /* never throw — a read-only config dir must not crash startup/save */ }
    }
}
