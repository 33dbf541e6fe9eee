/*
 * Persists a single LicenseState as indented JSON in license.json, under a base directory that
 * defaults to ApplicationData/renronix/license. Both methods swallow every exception. Load returns
 * a new empty state when the file is missing or unreadable, and Save quietly drops a failed write,
 * so callers cannot tell either failure from success.
 */
using System;
using System.IO;
using System.Text.Json;
using renronix.Models;

namespace renronix.Services
{
    /// <summary>JSON persistence for license state.</summary>
    public sealed class LicenseStore
    {
        private readonly string _path;

        // %APPDATA%\renronix\license\ by default; tests inject a temp dir.
        public LicenseStore(string? baseDir = null)
        {
            // SpecialFolderOption.Create makes the ApplicationData folder exist. The
            // renronix/license subfolders are created only on Save.
            var dir = baseDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "renronix", "license");
            _path = Path.Combine(dir, "license.json");
        }

        public LicenseState Load()
        {
            try
            {
                if (!File.Exists(_path)) return new LicenseState();
                // A file containing the JSON literal null also yields an empty state.
                return JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(_path)) ?? new LicenseState();
            }
            catch { return new LicenseState(); } // corrupt file → fresh state, never crash the app
        }

        public void Save(LicenseState s)
        {
            try
            {
                // Runs on every save and does nothing when the directory already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(s, WriteOpts));
            }
            catch { /* disk issue must not crash the session */ }
        }

        private static readonly JsonSerializerOptions WriteOpts = new JsonSerializerOptions { WriteIndented = true };
    }
}
