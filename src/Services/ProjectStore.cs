/*
 * Keeps crawl snapshots as JSON files in per-project folders, each with a project.json whose
 * summary is rebuilt from that folder's crawls after every save, delete or migrated file. Every
 * snapshot read goes through TryRead, which returns null on any read or parse failure or an
 * unsupported schema version, so listings silently skip such files. One in-progress snapshot can
 * also be kept in a single partial file at the projects root, overwritten on each SavePartial.
 * Migrate moves files from the older flat history folder into this layout and should run before
 * listing if old data may exist.
 */
using renronix.Models;
using System.IO;
using System.Text.Json;

namespace renronix.Services;

/// <summary>Saves/loads/lists/deletes crawl history as JSON files under the app data folder.</summary>
public sealed class ProjectStore
{
    private readonly string _root;
    private readonly string _legacyHistory;
    public ProjectStore(string? baseDir = null)
    {
        // A supplied baseDir takes the place of the whole AppData\renronix folder, so projects and
        // history sit directly under it.
        var dir = baseDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "renronix");
        _root = Path.Combine(dir, "projects");
        _legacyHistory = Path.Combine(dir, "history");
    }

    /// <summary>
    /// Saved crawls are indented; the partial file is written compact, since SavePartial rewrites
    /// it on every call.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOpts = new() { WriteIndented = true };
    private static readonly JsonSerializerOptions PartialOpts = new() { WriteIndented = false };

    private string ProjectDir(string domain)
        => Path.Combine(_root, ProjectKey.SafeFolder(domain));
    private string CrawlsDir(string domain) => Path.Combine(ProjectDir(domain), "crawls");
    private string ProjectJson(string domain) => Path.Combine(ProjectDir(domain), "project.json");
    /// <summary>
    /// The partial file sits directly in the projects root, outside any project folder, so it is
    /// never picked up by the per-project crawl listings.
    /// </summary>
    private string PartialPath => Path.Combine(_root, "_active.crawlpartial");

    public string Save(CrawlSnapshot snapshot)
    {
        var domain = ProjectKey.For(snapshot.SiteUrl, null);
        var dir = CrawlsDir(domain);
        Directory.CreateDirectory(dir);
        var safe = ProjectKey.SafeFolder(domain);
        // The stamp has one-second resolution, so two saves of the same site within one second
        // would produce the same name; the loop below appends -2, -3 and so on until the name is
        // free.
        var stamp = snapshot.SavedAt.ToString("yyyyMMdd-HHmmss");
        var path = Path.Combine(dir, $"{safe}-{stamp}.json");
        int i = 2;
        while (File.Exists(path)) path = Path.Combine(dir, $"{safe}-{stamp}-{i++}.json");
        AtomicWrite(path, JsonSerializer.Serialize(snapshot, WriteOpts));
        // The project summary is rebuilt after the file exists, so it includes this crawl.
        WriteProjectMeta(domain);
        return path;
    }

    /// <summary>One-time migration of history/*.json into projects/{domain}/crawls.</summary>
    public void Migrate()
    {
        if (!Directory.Exists(_legacyHistory)) return;
        foreach (var file in Directory.EnumerateFiles(_legacyHistory, "*.json"))
        {
            // Unreadable legacy files are left in place, which also keeps the history folder from
            // being removed at the end.
            var snap = TryRead(file);
            if (snap is null) continue;
            var domain = ProjectKey.For(snap.SiteUrl, null);
            var dir = CrawlsDir(domain);
            Directory.CreateDirectory(dir);
            var dest = Path.Combine(dir, Path.GetFileName(file));
            // If a same-named crawl already exists at the destination, the legacy copy is dropped
            // rather than overwriting it; file errors are swallowed so one locked file does not
            // stop the migration.
            try { if (!File.Exists(dest)) File.Move(file, dest); else File.Delete(file); } catch { }
        }
        var legacyPartial = Path.Combine(_legacyHistory, "_active.crawlpartial");
        if (File.Exists(legacyPartial) && !File.Exists(PartialPath))
        {
            Directory.CreateDirectory(_root);
            try { File.Move(legacyPartial, PartialPath); } catch { }
        }
        // Writes project.json for each project folder that now holds readable crawls, passing the
        // folder name as the domain.
        if (Directory.Exists(_root))
            foreach (var pdir in Directory.EnumerateDirectories(_root))
                if (ListCrawls(Path.GetFileName(pdir)).Count > 0) WriteProjectMeta(Path.GetFileName(pdir));
        try
        {
            // The history folder is deleted only once it is empty.
            if (!Directory.EnumerateFileSystemEntries(_legacyHistory).Any())
                Directory.Delete(_legacyHistory);
        }
        catch { }
    }

    /// <summary>
    /// Content goes to a sibling .tmp file first and is then moved over the target, so the target
    /// is replaced by a fully written file rather than being rewritten in place.
    /// </summary>
    internal static void AtomicWrite(string path, string content)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, content);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>All crawls across all projects, newest first.</summary>
    public IReadOnlyList<SnapshotInfo> List()
    {
        if (!Directory.Exists(_root)) return Array.Empty<SnapshotInfo>();
        var result = new List<SnapshotInfo>();
        foreach (var pdir in Directory.EnumerateDirectories(_root))
            result.AddRange(CrawlsIn(pdir));
        return result.OrderByDescending(i => i.SavedAt).ToList();
    }

    /// <summary>Crawls for ONE project, newest first.</summary>
    public IReadOnlyList<SnapshotInfo> ListCrawls(string domain)
    {
        var pdir = ProjectDir(domain);
        if (!Directory.Exists(pdir)) return Array.Empty<SnapshotInfo>();
        return CrawlsIn(pdir).OrderByDescending(i => i.SavedAt).ToList();
    }

    /// <summary>All projects, most-recently-crawled first.</summary>
    public IReadOnlyList<Project> ListProjects()
    {
        if (!Directory.Exists(_root)) return Array.Empty<Project>();
        var list = new List<Project>();
        foreach (var pdir in Directory.EnumerateDirectories(_root))
        {
            var p = ReadProjectMeta(pdir);
            if (p is not null) list.Add(p);
        }
        // Only folders with a readable project.json of a supported version are listed; the order
        // comes from the stored summary, not from rescanning the crawls.
        return list.OrderByDescending(p => p.Summary.LastCrawledAt).ToList();
    }

    /// <summary>
    /// Lazily deserializes every crawl file in full just to build its SnapshotInfo, so listing cost
    /// grows with snapshot size.
    /// </summary>
    private IEnumerable<SnapshotInfo> CrawlsIn(string projectDir)
    {
        var dir = Path.Combine(projectDir, "crawls");
        if (!Directory.Exists(dir)) yield break;
        foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
        {
            var snap = TryRead(file);
            if (snap is not null)
                yield return new SnapshotInfo(file, snap.SiteUrl, snap.SavedAt, snap.PageCount,
                    snap.AvgAeo, snap.AvgGeo, snap.AvgSeo, snap.Mode);
        }
    }

    public CrawlSnapshot? Load(string path) => TryRead(path);

    /// <summary>Deletes a crawl file and recomputes its project; removes the project folder if it was the last crawl.</summary>
    public void Delete(string path)
    {
        // The domain is resolved before deleting, because the fallback reads the folder layout
        // around the path.
        var domain = DomainFromCrawlPath(path);
        try { if (File.Exists(path)) File.Delete(path); } catch { }
        if (domain is null) return;
        // When the last crawl is gone, the whole project folder is removed instead of leaving an
        // empty summary.
        if (ListCrawls(domain).Count == 0) DeleteProject(domain);
        else WriteProjectMeta(domain);
    }

    public void DeleteProject(string domain)
    {
        try { if (Directory.Exists(ProjectDir(domain))) Directory.Delete(ProjectDir(domain), recursive: true); }
        catch { }
    }

    private void WriteProjectMeta(string domain)
    {
        var dir = ProjectDir(domain);
        Directory.CreateDirectory(dir);
        // Keeps the original CreatedAt across rewrites; if project.json is missing or unreadable,
        // creation time resets to now.
        var created = ReadProjectMeta(dir)?.CreatedAt ?? DateTimeOffset.Now;
        var summary = ProjectSummary.From(ListCrawls(domain));
        var p = new Project(Project.CurrentVersion, domain, created, summary);
        AtomicWrite(ProjectJson(domain), JsonSerializer.Serialize(p, WriteOpts));
    }

    private static Project? ReadProjectMeta(string projectDir)
    {
        var path = Path.Combine(projectDir, "project.json");
        try
        {
            if (!File.Exists(path)) return null;
            var p = JsonSerializer.Deserialize<Project>(File.ReadAllText(path));
            if (p is null || p.SchemaVersion < 1 || p.SchemaVersion > Project.CurrentVersion) return null;
            return p;
        }
        catch { return null; }
    }

    /// <summary>crawls/x.json -> project.json's domain, falling back to the folder name if project.json is unreadable.</summary>
    private string? DomainFromCrawlPath(string crawlPath)
    {
        try
        {
            // Going up two levels from crawls/x.json gives the project folder.
            var projectDir = Path.GetDirectoryName(Path.GetDirectoryName(crawlPath));
            if (projectDir is null) return null;
            return ReadProjectMeta(projectDir)?.Domain ?? Path.GetFileName(projectDir);
        }
        catch { return null; }
    }

    public void SavePartial(CrawlSnapshot snapshot)
    {
        Directory.CreateDirectory(_root);
        // The `with` expression serializes a copy flagged IsPartial, leaving the caller's snapshot
        // unchanged.
        AtomicWrite(PartialPath, JsonSerializer.Serialize(snapshot with { IsPartial = true }, PartialOpts));
    }

    public CrawlSnapshot? LoadPartial() => TryRead(PartialPath);
    public bool HasPartial => File.Exists(PartialPath);
    public void ClearPartial()
    {
        try { if (File.Exists(PartialPath)) File.Delete(PartialPath); } catch { }
    }

    private static CrawlSnapshot? TryRead(string path)
    {
        try
        {
            var snap = JsonSerializer.Deserialize<CrawlSnapshot>(File.ReadAllText(path));
            // Files with a schema version below 1 or above CrawlSnapshot.CurrentVersion read as
            // null, like a corrupt file.
            if (snap is null || snap.SchemaVersion < 1 || snap.SchemaVersion > CrawlSnapshot.CurrentVersion) return null;
            return snap;
        }
        catch { return null; }
    }
}
