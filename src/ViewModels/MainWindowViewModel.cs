/*
 * Connects a background crawl engine to the main window. Engine events arrive off the UI thread,
 * are posted to it, and are dropped if they belong to an older run. Accepted pages go into a
 * master row list. Per-tab filters and sorts turn that list into the visible grid, and summary
 * figures are recomputed from it. Finished or stopped crawls are saved to History, and a recovery
 * file is written every few seconds while a crawl runs. A later launch can offer to reopen that
 * recovery file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using renronix.Models;
using renronix.Services;

namespace renronix.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private readonly ICrawlEngine _engine;
    /// <summary>
    /// Runs a delegate on the UI thread. Every engine event handler marshals its work through this,
    /// because the engine raises events from its own worker threads.
    /// </summary>
    private readonly Action<Action> _post;
    private readonly ProjectStore _store;
    private static readonly TimeSpan AutosaveInterval = TimeSpan.FromSeconds(10);
    private readonly RuleThresholdsStore _rulesStore;
    private readonly AppSettingsStore _settingsStore;
    /// <summary>
    /// Master list of every row accepted from the current run or loaded snapshot. Rows is only a
    /// filtered, sorted view of this list, and all counts and averages are computed from it.
    /// </summary>
    private readonly List<PageRow> _revealed = new();   // UI-thread only
    /// <summary>
    /// Every filter node, both groups and leaves. Recompute walks this list to refresh each node's
    /// count.
    /// </summary>
    private readonly List<FilterNode> _allNodes = new();
    private bool _advancedErrorShown = false;
    /// <summary>
    /// Run counter, raised by Start, Stop, Clear and loading a snapshot. Handlers capture it when
    /// an event is raised and compare it on the UI thread, so queued events from a superseded run
    /// are dropped.
    /// </summary>
    private int _generation = 0;
    private string? _startUrl;
    private CrawlMode _lastMode = CrawlMode.Simple;
    private readonly Dictionary<string, LighthouseReport> _reports = new();
    private readonly Dictionary<string, IReadOnlyList<PageLink>> _renderedLinks = new();
    private HashSet<string> _sitemapKeys = new();
    /// <summary>
    /// Page cap of the current run, taken from the settings sent to the engine. OnProgress divides
    /// by it, so it is int.MaxValue when all pages are scanned.
    /// </summary>
    private int _cap = 200;
    private bool _completionStatusShown;
    /// <summary>
    /// Recovery snapshot found at startup, kept until the user reopens or discards it, or Clear
    /// runs.
    /// </summary>
    private CrawlSnapshot? _pendingPartial;
    /// <summary>
    /// MinValue makes the first page of a run write the recovery file at once. Later writes wait
    /// for AutosaveInterval.
    /// </summary>
    private DateTimeOffset _lastPartialSave = DateTimeOffset.MinValue;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Shared with the engine through its Token. Pause flips IsPaused on it, and Start replaces it
    /// so a new run never starts paused.
    /// </summary>
    private PauseTokenSource _pauseSource = new();
    [ObservableProperty] private bool _scanAllPages = false;
    [ObservableProperty] private bool _deepScan = false;

    [ObservableProperty] private string _url = "https://www.example.com/";
    [ObservableProperty] private int _maxPages = 200;
    [ObservableProperty] private int _concurrency = 5;
    [ObservableProperty] private int _timeoutSeconds = 15;
    [ObservableProperty] private string _userAgent = "RenroNix/1.0 (+AEO-GEO audit)";
    [ObservableProperty] private string _includePatterns = "";
    [ObservableProperty] private string _excludePatterns = "";
    [ObservableProperty] private string _lighthouseCliPath = "lighthouse";
    [ObservableProperty] private LighthouseReport? _selectedLighthouse;
    [ObservableProperty] private bool _isCrawling;
    [ObservableProperty] private bool _hasRecoverablePartial;
    [ObservableProperty] private string _recoverablePartialText = "";

    [ObservableProperty] private int _pagesCrawled;
    [ObservableProperty] private int _totalDiscovered;
    [ObservableProperty] private double _percentComplete;
    [ObservableProperty] private string _speed = "—";
    [ObservableProperty] private string _statusText = "Enter a URL to crawl.";
    [ObservableProperty] private string _statusBar = "";
    [ObservableProperty] private StatusKind _statusKind = StatusKind.Idle;
    [ObservableProperty] private string? _errorText;

    [ObservableProperty] private bool _isPaused;
    [ObservableProperty] private string _eta = "";
    /// <summary>
    /// Highest percentage shown so far in this run. It keeps the progress bar from moving backward
    /// as more links are discovered.
    /// </summary>
    private double _peakPercent;

    public string PauseLabel => IsPaused ? "Resume" : "Pause";

    public string ScanModeLabel => DeepScan ? "Deep scan" : "Quick scan";

    /// <summary>
    /// Text form of the page limit. Blank, "0" or "all" (any case) switches to unlimited. A
    /// positive integer sets MaxPages. Any other text changes nothing.
    /// </summary>
    public string PageLimitText
    {
        get => ScanAllPages ? "All" : MaxPages.ToString();
        set
        {
            var t = (value ?? "").Trim();
            if (t.Length == 0 || t == "0" || t.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                ScanAllPages = true;
            }
            else if (int.TryParse(t, out var n) && n > 0)
            {
                ScanAllPages = false;
                MaxPages = n;
            }
            // Raised even when the input was rejected, so a text box bound to this property
            // reverts to the current value.
            OnPropertyChanged(nameof(PageLimitText));
        }
    }

    partial void OnMaxPagesChanged(int value) => OnPropertyChanged(nameof(PageLimitText));
    partial void OnScanAllPagesChanged(bool value) => OnPropertyChanged(nameof(PageLimitText));
    partial void OnDeepScanChanged(bool value) => OnPropertyChanged(nameof(ScanModeLabel));

    public bool HasData => PagesCrawled > 0;

    public bool ShowEmptyHero => !HasData && !IsCrawling;

    /// <summary>
    /// True only when a real filter is active, the crawl is idle, and no row passes the filter.
    /// This separates "nothing matches" from "nothing crawled yet".
    /// </summary>
    public bool ShowNoFilterMatch => HasData && IsFiltered && Rows.Count == 0 && !IsCrawling;

    public string TopIssuesEmptyText => HasData ? "No issues found." : "Issues will appear here after a crawl.";

    public string[] Tabs { get; } = { "Overview", "AEO Audit", "GEO Readiness", "AI Bot Access", "Schema", "Issues" };

    /// <summary>
    /// The All URLs leaf has a predicate that accepts every row, so it is excluded by reference.
    /// Group nodes have no predicate and also count as unfiltered.
    /// </summary>
    public bool IsFiltered => SelectedFilter is { Predicate: not null } && SelectedFilter != _allUrlsLeaf;
    public string FilterBannerText => SelectedFilter == null ? "" : $"Filtered: {SelectedFilter.Label} — {Rows.Count:N0} of {_revealed.Count:N0} URLs";

    /// <summary>
    /// Describes how one tab shows rows: the visible column keys, an optional sort key and
    /// direction, and whether the summary cards appear.
    /// </summary>
    public sealed record TabView(IReadOnlySet<string> Columns, string? SortKey, bool SortDescending, bool ShowCards);

    private static IReadOnlySet<string> Cols(params string[] keys) =>
        new HashSet<string>(keys, StringComparer.Ordinal);

    /// <summary>
    /// Indexed by SelectedTabIndex, so its order and length must match Tabs, TabFilterGroups and
    /// TabFilterHeaders. ActiveView does not clamp the index.
    /// </summary>
    public static readonly IReadOnlyList<TabView> TabViews = new[]
    {
        new TabView(Cols("Url","Status","AEO","GEO","SEO","Schema","Issues"), null, false, true),
        new TabView(Cols("Url","Status","AEO","Answer","Schema","Cite","Words","Issues"), "AEO", false, false),
        new TabView(Cols("Url","Status","GEO","Cite","Schema","Issues"), "GEO", false, false),
        new TabView(Cols("Url","Status","Bot","Index","Issues"), "Bot", false, false),
        new TabView(Cols("Url","Status","Schema","AEO","Issues"), "Schema", false, false),
        new TabView(Cols("Url","Status","AEO","GEO","SEO","Issues"), "Issues", true, false),
    };

    /// <summary>
    /// Names the filter groups each tab shows, matched by label against the groups that
    /// BuildFilters creates. A name with no matching group is skipped.
    /// </summary>
    private static readonly string[][] TabFilterGroups =
    {
        new[] { "Overview", "Issues", "Crawl", "SEO" },      // Overview
        new[] { "Overview", "AEO Audit" },                   // AEO Audit
        new[] { "Overview", "GEO Readiness" },               // GEO Readiness
        new[] { "Overview", "AI Bot Access" },               // AI Bot Access
        new[] { "Overview", "Schema" },                      // Schema
        new[] { "Overview", "Issues" },                      // Issues
    };
    private static readonly string[] TabFilterHeaders =
    {
        "FILTERS", "AEO FILTERS", "GEO FILTERS", "BOT FILTERS", "SCHEMA FILTERS", "ISSUE FILTERS",
    };

    [ObservableProperty] private int _selectedTabIndex;

    public TabView ActiveView => TabViews[SelectedTabIndex];
    public IReadOnlySet<string> ActiveColumns => ActiveView.Columns;
    public bool IsOverview => ActiveView.ShowCards;

    [ObservableProperty] private string _filterHeader = "FILTERS";

    public ObservableCollection<FilterNode> VisibleFilters { get; } = new();
    private readonly List<FilterNode> _groups = new();

    /// <summary>
    /// Rebuilds the filter tree for the current tab. An out-of-range tab falls back to the Overview
    /// layout. The header and groups are replaced in order.
    /// </summary>
    private void RebuildVisibleFilters()
    {
        var tab = SelectedTabIndex;
        if (tab < 0 || tab >= TabFilterGroups.Length) tab = 0;
        FilterHeader = TabFilterHeaders[tab];
        VisibleFilters.Clear();
        foreach (var name in TabFilterGroups[tab])
        {
            var node = _groups.FirstOrDefault(r => r.Label == name);
            if (node != null) VisibleFilters.Add(node);
        }
        // If the selected filter group left view, fall back to All URLs.
        if (SelectedFilter != null && !IsVisible(SelectedFilter)) SelectedFilter = _allUrlsLeaf;
    }

    /// <summary>
    /// Looks only one level down. A node counts as visible if it is a shown group or a direct child
    /// of one.
    /// </summary>
    private bool IsVisible(FilterNode node)
    {
        foreach (var g in VisibleFilters)
        {
            if (g == node) return true;
            foreach (var c in g.Children) if (c == node) return true;
        }
        return false;
    }

    [ObservableProperty] private bool _viewingSaved;

    public IReadOnlyList<PageRow> AllCrawledRows => _revealed;

    [ObservableProperty] private FilterNode? _selectedFilter;
    public ObservableCollection<PageRow> Rows { get; } = new();
    [ObservableProperty] private PageRow? _selectedRow;
    [ObservableProperty] private int _detailTabIndex;
    [ObservableProperty] private bool _showSchemaTree;

    public ObservableCollection<SnapshotInfo> History { get; } = new();
    public ObservableCollection<ProjectGroup> Projects { get; } = new();
    private FilterNode? _allUrlsLeaf;
    [ObservableProperty] private int _aeoScore;
    [ObservableProperty] private int _geoScore;
    [ObservableProperty] private int _seoScore;
    [ObservableProperty] private int _criticalIssues;
    [ObservableProperty] private int _httpOk;
    [ObservableProperty] private int _httpRedirect;
    [ObservableProperty] private int _httpError;
    public ObservableCollection<IssueStat> TopIssues { get; } = new();
    public ObservableCollection<CoverageStat> Coverage { get; } = new();
    public ObservableCollection<ScoreDistRow> ScoreSpread { get; } = new();
    public ObservableCollection<LinkItem> InternalLinks { get; } = new();
    public ObservableCollection<LinkItem> ExternalLinks { get; } = new();
    [ObservableProperty] private string _bannerText = "";
    [ObservableProperty] private string _bannerActionText = "";
    [ObservableProperty] private bool _bannerVisible;

    public MainWindowViewModel()
        : this(new CrawlEngine(), null)
    {
    }

    /// <summary>
    /// Subscribes to the engine before anything else. BuildFilters must run before Recompute
    /// because Recompute counts the nodes BuildFilters creates. Missing stores and post delegate
    /// get defaults; the default post queues work on the Avalonia UI dispatcher.
    /// </summary>
    public MainWindowViewModel(ICrawlEngine engine, Action<Action>? post = null,
        ProjectStore? projectStore = null, RuleThresholdsStore? rulesStore = null, AppSettingsStore? settingsStore = null)
    {
        _engine = engine;
        _post = post ?? (a => Dispatcher.UIThread.Post(a));
        _store = projectStore ?? new ProjectStore();
        _rulesStore = rulesStore ?? new RuleThresholdsStore();
        _settingsStore = settingsStore ?? new AppSettingsStore();
        _engine.PageCompleted += OnPageCompleted;
        _engine.ProgressChanged += OnProgress;
        _engine.CrawlCompleted += OnCrawlCompleted;
        _engine.PageRendered += OnPageRendered;
        BuildFilters();
        Recompute();
        RefreshHistory();
        DetectRecoverablePartial();

        // Restore the last-used scan settings (and window geometry) for this install.
        var s = _settingsStore.Load();
        Url = s.Url;
        MaxPages = s.MaxPages;
        ScanAllPages = s.ScanAllPages;
        Concurrency = s.Concurrency;
        TimeoutSeconds = s.TimeoutSeconds;
        UserAgent = s.UserAgent;
        IncludePatterns = s.IncludePatterns;
        ExcludePatterns = s.ExcludePatterns;
        LighthouseCliPath = s.LighthouseCliPath;
        SavedWindowWidth = s.WindowWidth;
        SavedWindowHeight = s.WindowHeight;
        SavedWindowX = s.WindowX;
        SavedWindowY = s.WindowY;
        SavedWindowMaximized = s.WindowMaximized;
    }

    /// <summary>Window geometry captured by the view and persisted via PersistSettings.</summary>
    public (int W, int H, int X, int Y, bool Max)? WindowBounds { get; set; }
    public int? SavedWindowWidth { get; private set; }
    public int? SavedWindowHeight { get; private set; }
    public int? SavedWindowX { get; private set; }
    public int? SavedWindowY { get; private set; }
    public bool SavedWindowMaximized { get; private set; }

    /// <summary>
    /// Unlimited maps to int.MaxValue, and a MaxPages of zero or less becomes 1. For example,
    /// MaxPages = -5 with ScanAllPages off gives a cap of 1.
    /// </summary>
    private int EffectiveCap => ScanAllPages ? int.MaxValue : Math.Max(1, MaxPages);

    /// <summary>
    /// One pattern per line. CR and LF both split, entries are trimmed, and blank lines are
    /// dropped, so "a\r\n\r\n b " becomes ["a", "b"].
    /// </summary>
    private static List<string> SplitPatterns(string text)
        => string.IsNullOrWhiteSpace(text)
            ? new List<string>()
            : text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    [RelayCommand]
    private void Start() => Start(DeepScan ? CrawlMode.Advanced : CrawlMode.Simple);

    [RelayCommand]
    private void StartSimple()
    {
        DeepScan = false;
        Start(CrawlMode.Simple);
    }

    [RelayCommand]
    private void StartAdvanced()
    {
        DeepScan = true;
        Start(CrawlMode.Advanced);
    }

    /// <summary>
    /// Shared by all start commands. A second start during a crawl is ignored. Validation and the
    /// deep-scan prerequisite checks run before any state is reset, so a failed check leaves the
    /// previous results on screen.
    /// </summary>
    private void Start(CrawlMode mode)
    {
        if (IsCrawling) return;
        var start = UrlNormalizer.Normalize(Url);
        if (start is null) { ErrorText = "Invalid URL — enter an absolute http(s) address, e.g. https://example.com."; return; }
        ErrorText = null;
        IsPaused = false;
        _peakPercent = 0;
        Eta = "";

        if (mode == CrawlMode.Advanced)
        {
            var runtime = LighthouseRuntimeResolver.Resolve(LighthouseCliPath, AppContext.BaseDirectory);
            if (!runtime.Exists())
            {
                ErrorText = "Deep scan needs Lighthouse, which ships with renronix but could not be found. Reinstall the app, or set a Lighthouse path in Preferences → Advanced crawl.";
                return;
            }
            if (ChromeLocator.Find() == null)
            {
                ErrorText = "Deep scan needs Google Chrome. Install it from https://www.google.com/chrome/ and try again.";
                return;
            }
        }

        // Bumping the generation first makes any event still queued from an earlier run fail its
        // check before the lists are emptied.
        _generation++;
        _revealed.Clear();
        Rows.Clear();
        SelectedRow = null;
        _reports.Clear();
        _renderedLinks.Clear();
        SelectedLighthouse = null;
        _sitemapKeys = new HashSet<string>();
        _advancedErrorShown = false;
        _completionStatusShown = false;
        _lastPartialSave = DateTimeOffset.MinValue;
        _startUrl = start.ToString();
        _lastMode = mode;
        PercentComplete = 0;
        TotalDiscovered = 0;
        _pauseSource = new PauseTokenSource();
        _cts = new CancellationTokenSource();
        IsCrawling = true;
        ViewingSaved = false;
        Speed = "—";
        SetStatus(StatusKind.Progress, mode == CrawlMode.Advanced ? $"Crawling {start} (Deep scan — rendering pages)…" : $"Crawling {start}…");
        Recompute();

        // The values sent to the engine are bounded: concurrency 50 becomes 20, 0 becomes 1, and a
        // timeout below one second becomes one second. A blank user agent or Lighthouse path falls
        // back to the default.
        var settings = new CrawlSettings
        {
            MaxPages = EffectiveCap,
            Concurrency = Math.Clamp(Concurrency, 1, 20),
            Timeout = TimeSpan.FromSeconds(Math.Max(1, TimeoutSeconds)),
            UserAgent = string.IsNullOrWhiteSpace(UserAgent) ? "RenroNix/1.0 (+AEO-GEO audit)" : UserAgent.Trim(),
            IncludePatterns = SplitPatterns(IncludePatterns),
            ExcludePatterns = SplitPatterns(ExcludePatterns),
            Thresholds = _rulesStore.Load(),   // snapshot at Start; mid-crawl edits don't retro-apply
            Mode = mode,
            LighthouseCliPath = string.IsNullOrWhiteSpace(LighthouseCliPath) ? "lighthouse" : LighthouseCliPath.Trim(),
        };
        // Saves the raw user inputs, not the clamped values, so the fields reopen as typed.
        PersistSettings();
        _cap = settings.MaxPages;
        var token = _cts.Token;
        var pause = _pauseSource.Token;
        // The crawl runs on the thread pool and is not awaited. Results come back only through the
        // engine events and the _post calls below.
        _ = Task.Run(async () =>
        {
            var failed = false;
            try { await _engine.RunAsync(start, settings, pause, token); }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                failed = true;
                _post(() => ErrorText = "Crawl failed: " + ex.Message);
            }
            finally
            {
                _post(() =>
                {
                    // A run that Clear or a loaded crawl cancelled may end after a new Start; the
                    // new run's state is left alone.
                    if (_cts?.Token != token) return;
                    IsCrawling = false;
                    // If the completion handler already set the detailed sitemap status, this
                    // generic message does not replace it. A stopped or failed run gets no success
                    // message.
                    if (!token.IsCancellationRequested && !failed && !_completionStatusShown)
                        SetStatus(StatusKind.Success, $"Completed — {PagesCrawled} URLs · saved to History.");
                });
            }
        });
    }

    [RelayCommand]
    private void Pause()
    {
        if (!IsCrawling) return;
        _pauseSource.IsPaused = !_pauseSource.IsPaused;
        IsPaused = _pauseSource.IsPaused;
        if (IsPaused)
            SetStatus(StatusKind.Warning, $"Paused — {PagesCrawled} URLs.");
        else
            SetStatus(StatusKind.Progress, "Crawling " + (_startUrl ?? Url) + "…");
    }

    [RelayCommand]
    private void Stop()
    {
        if (!IsCrawling) return;
        _cts?.Cancel();
        _pauseSource.IsPaused = false;
        IsPaused = false;
        _generation++;
        PromoteAndClearPartial();
        SetStatus(StatusKind.Warning, $"Stopped — {PagesCrawled} URLs saved to History (partial).");
    }

    /// <summary>
    /// Only cancels. The recovery file is neither saved to History nor deleted, so the last
    /// autosave stays on disk for DetectRecoverablePartial on the next launch.
    /// </summary>
    public void CancelForShutdown() => _cts?.Cancel();

    /// <summary>
    /// With no captured WindowBounds, geometry is saved as null and not maximized.
    /// </summary>
    public void PersistSettings()
    {
        _settingsStore.Save(new AppSettings
        {
            Url = Url,
            MaxPages = MaxPages,
            ScanAllPages = ScanAllPages,
            Concurrency = Concurrency,
            TimeoutSeconds = TimeoutSeconds,
            UserAgent = UserAgent,
            IncludePatterns = IncludePatterns,
            ExcludePatterns = ExcludePatterns,
            LighthouseCliPath = LighthouseCliPath,
            WindowWidth = WindowBounds?.W,
            WindowHeight = WindowBounds?.H,
            WindowX = WindowBounds?.X,
            WindowY = WindowBounds?.Y,
            WindowMaximized = WindowBounds?.Max ?? false,
        });
    }

    [RelayCommand]
    private void Clear()
    {
        _generation++;
        _cts?.Cancel();
        _reports.Clear();
        _renderedLinks.Clear();
        SelectedLighthouse = null;
        _sitemapKeys = new HashSet<string>();
        IsCrawling = false;
        ViewingSaved = false;
        _revealed.Clear();
        Rows.Clear();
        SelectedRow = null;
        Speed = "—";
        PercentComplete = 0;
        TotalDiscovered = 0;
        IsPaused = false;
        ErrorText = null;
        Eta = "";
        _peakPercent = 0;
        _store.ClearPartial();
        _pendingPartial = null;
        HasRecoverablePartial = false;
        SetStatus(StatusKind.Idle, "Enter a URL to crawl.");
        Recompute();
    }

    [RelayCommand]
    private void LoadSnapshot(SnapshotInfo? info)
    {
        if (info is null) return;
        var snap = _store.Load(info.FilePath);
        if (snap is null) { ErrorText = "Could not load that saved crawl — the file may be corrupted or deleted."; return; }
        LoadSnapshotData(snap, $"Viewing saved crawl — {snap.SiteUrl} @ {snap.SavedAt.LocalDateTime:g}");
    }

    /// <summary>
    /// Replaces the current data with a snapshot. Any running crawl is cancelled and the generation
    /// is raised so its pending events are ignored. A snapshot with no reports, rendered links or
    /// sitemap keys loads them as empty. ViewingSaved keeps autosave and PromoteAndClearPartial
    /// from writing the loaded data again. ApplyFilter must follow Recompute because Rows is not
    /// filled anywhere else here.
    /// </summary>
    private void LoadSnapshotData(CrawlSnapshot snap, string statusText)
    {
        _generation++;
        _cts?.Cancel();
        IsCrawling = false;
        _reports.Clear();
        _renderedLinks.Clear();
        SelectedLighthouse = null;
        _revealed.Clear();
        _revealed.AddRange(snap.Rows);
        foreach (var kv in snap.Reports ?? new Dictionary<string, LighthouseReport>())
            _reports[kv.Key] = kv.Value;
        foreach (var kv in snap.RenderedLinks ?? new Dictionary<string, IReadOnlyList<PageLink>>())
            _renderedLinks[kv.Key] = kv.Value;
        _sitemapKeys = snap.SitemapKeys == null ? new HashSet<string>() : new HashSet<string>(snap.SitemapKeys);
        PercentComplete = 0;
        TotalDiscovered = 0;
        Speed = "—";
        _peakPercent = 0;
        SelectedRow = null;
        ViewingSaved = true;
        Recompute();
        ApplyFilter();
        SetStatus(StatusKind.Idle, statusText);
    }

    [RelayCommand]
    private void ReopenPartial()
    {
        if (_pendingPartial is null) return;
        // The recovered copy is saved as a normal History entry before the recovery file is
        // removed. If saving fails, the rows are still shown and the recovery file is kept.
        var snap = _pendingPartial with { IsPartial = false };
        try
        {
            _store.Save(snap);
            _store.ClearPartial();
            RefreshHistory();
        }
        catch
        {
            ErrorText = "Could not save the recovered crawl to History.";
        }
        // The offer is dismissed whatever the save outcome. If saving failed, the recovery file is
        // still on disk and will be offered again on the next launch.
        _pendingPartial = null;
        HasRecoverablePartial = false;
        LoadSnapshotData(snap, $"Recovered interrupted crawl — {snap.Rows.Count:N0} URLs (partial; completion-time checks like orphans were not re-run).");
    }

    [RelayCommand]
    private void DiscardPartial()
    {
        _store.ClearPartial();
        _pendingPartial = null;
        HasRecoverablePartial = false;
    }

    [RelayCommand]
    private void DeleteSnapshot(SnapshotInfo? info)
    {
        if (info is null) return;
        _store.Delete(info.FilePath);
        RefreshHistory();
    }

    [RelayCommand]
    private void ReCrawlProject(string? domain)
    {
        // Rebuilds the address as https plus the domain and starts in the mode chosen by the
        // DeepScan toggle.
        if (string.IsNullOrWhiteSpace(domain)) return;
        Url = "https://" + domain;
        Start();
    }

    [RelayCommand]
    private void DeleteProject(string? domain)
    {
        if (string.IsNullOrWhiteSpace(domain)) return;
        _store.DeleteProject(domain);
        RefreshHistory();
    }

    [RelayCommand]
    private void OpenUrl(string? url) => BrowserLauncher.Open(url);

    public void ShowLicenseBanner(LicenseStateKind kind)
    {
        // The trial-grace state gets the trial message. Every other kind passed in gets the
        // expired-license message.
        BannerText = kind == LicenseStateKind.TrialGrace
            ? "Your free trial has ended. Buy now to keep using RenroNix."
            : "Your license has expired. Renew within 3 days to avoid interruption.";
        BannerActionText = "Buy now";
        BannerVisible = true;
    }

    [RelayCommand]
    private void BannerAction() => BrowserLauncher.Open("https://store.example/pricing");

    /// <summary>
    /// Rebuilds both History and the per-domain project groups from the store. Each project loads
    /// its own crawl list.
    /// </summary>
    private void RefreshHistory()
    {
        History.Clear();
        foreach (var s in _store.List()) History.Add(s);
        OnPropertyChanged(nameof(History));
        Projects.Clear();
        foreach (var p in _store.ListProjects())
        {
            var crawls = new ObservableCollection<SnapshotInfo>(_store.ListCrawls(p.Domain));
            Projects.Add(new ProjectGroup(p.Domain, p.Summary, crawls));
        }
        OnPropertyChanged(nameof(Projects));
    }

    public bool ShowSchemaJson => !ShowSchemaTree;

    /// <summary>
    /// Fills the link panels for the selected row. Lighthouse-rendered links win when present and
    /// non-empty; otherwise the crawler's static links are used. Internal links show the HTTP
    /// status of the matching crawled row, found by normalized key. A link that does not parse as
    /// absolute or was not crawled shows "Not crawled".
    /// </summary>
    private void ProjectLinks(PageRow? value)
    {
        InternalLinks.Clear();
        ExternalLinks.Clear();
        if (value is null) return;

        // Prefer links rendered by Lighthouse's JS (pre-fill or per-row re-render).
        IReadOnlyList<PageLink> links =
            _renderedLinks.TryGetValue(value.Key, out var rendered) && rendered.Count > 0 ? rendered : value.Links;

        // Index of crawled rows for status lookup
        var byKey = new Dictionary<string, int>();
        // If two rows share a key, the later row's status wins.
        foreach (var r in _revealed) byKey[r.Key] = r.StatusCode;

        foreach (var l in links)
        {
            if (l.IsInternal)
            {
                var statusText = "Not crawled";
                if (Uri.TryCreate(l.Href, UriKind.Absolute, out var linkUri) &&
                    byKey.TryGetValue(UrlNormalizer.Key(linkUri), out var code))
                    statusText = code.ToString();
                InternalLinks.Add(new LinkItem(l.Anchor, l.Href, l.Nofollow, statusText));
            }
            else
            {
                ExternalLinks.Add(new LinkItem(l.Anchor, l.Href, l.Nofollow, ""));
            }
        }
        OnPropertyChanged(nameof(InternalLinks));
        OnPropertyChanged(nameof(ExternalLinks));
    }

    /// <summary>
    /// Stores a deep-scan result for its page and refreshes the detail panes if that page is
    /// selected. Only the first report error of a run is shown, because Start resets
    /// _advancedErrorShown.
    /// </summary>
    private void OnPageRendered(RenderedPageResult r)
    {
        var gen = Volatile.Read(ref _generation);
        _post(() =>
        {
            if (gen != _generation) return;
            _reports[r.Key] = r.Report;
            _renderedLinks[r.Key] = r.Links;
            if (r.Report.Error is { } err && !_advancedErrorShown)
            { _advancedErrorShown = true; ErrorText = err; }
            if (SelectedRow?.Key == r.Key)
            {
                SelectedLighthouse = r.Report;
                ProjectLinks(SelectedRow);   // new JS-rendered links present
            }
        });
    }

    partial void OnSelectedFilterChanged(FilterNode? value) => ApplyFilter();

    /// <summary>
    /// RebuildVisibleFilters may switch the filter to All URLs, which runs ApplyFilter by itself.
    /// The explicit ApplyFilter then re-sorts rows for the new tab even when the filter did not
    /// change.
    /// </summary>
    partial void OnSelectedTabIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsOverview));
        OnPropertyChanged(nameof(ActiveView));
        OnPropertyChanged(nameof(ActiveColumns));
        RebuildVisibleFilters();
        ApplyFilter();
    }

    [RelayCommand]
    private void ClearFilter() => SelectedFilter = _allUrlsLeaf;

    partial void OnIsCrawlingChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowEmptyHero));
        OnPropertyChanged(nameof(ShowNoFilterMatch));
    }

    [RelayCommand]
    private void DismissError() => ErrorText = null;

    /// <summary>Sets the status message and its visual kind together (the bar's bg/fg/icon derive from StatusKind).</summary>
    private void SetStatus(StatusKind kind, string text)
    {
        StatusKind = kind;
        StatusText = text;
    }

    /// <summary>
    /// The saved Lighthouse report is looked up by row key. A row with no report, or no selection,
    /// clears the Lighthouse pane.
    /// </summary>
    partial void OnSelectedRowChanged(PageRow? value)
    {
        var k = value?.Key;
        SelectedLighthouse = k != null && _reports.TryGetValue(k, out var rep) ? rep : null;
        ProjectLinks(value);
    }

    partial void OnShowSchemaTreeChanged(bool value) => OnPropertyChanged(nameof(ShowSchemaJson));

    partial void OnIsPausedChanged(bool value) => OnPropertyChanged(nameof(PauseLabel));

    /// <summary>Appends a crawled row on the UI thread and refreshes totals and the recovery file.</summary>
    private void OnPageCompleted(PageRow row)
    {
        var gen = Volatile.Read(ref _generation);
        _post(() =>
        {
            if (gen != _generation) return;
            _revealed.Add(row);
            var pred = SelectedFilter?.Predicate;
            if (pred == null || pred(row))
                InsertSorted(row);
            // Full recomputes run for each of the first 200 rows and then on every tenth, so large
            // crawls do not rescan the whole list for each page. For example, row 205 only updates
            // the page count, and row 210 recomputes everything. Filter node counts and averages
            // can lag by up to nine rows until then.
            if (_revealed.Count <= 200 || _revealed.Count % 10 == 0) Recompute();
            else PagesCrawled = _revealed.Count;
            // Throttles the recovery file to at most one write per AutosaveInterval. The check
            // runs only when a page arrives, so a paused crawl writes nothing.
            if (DateTimeOffset.Now - _lastPartialSave >= AutosaveInterval)
            {
                _lastPartialSave = DateTimeOffset.Now;
                AutosavePartial();
            }
        });
    }

    /// <summary>Inserts a row into Rows at its correct sorted position for the active tab's sort.
    /// No sort (Overview) appends at the end, preserving crawl order.</summary>
    private void InsertSorted(PageRow row)
    {
        var view = ActiveView;
        if (view.SortKey == null) { Rows.Add(row); return; }
        var comparer = ComparerFor(view);
        // Binary search for insertion point maintaining ascending (after desc-aware comparer) order.
        int lo = 0, hi = Rows.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (comparer(Rows[mid], row) <= 0) lo = mid + 1; else hi = mid;
        }
        Rows.Insert(lo, row);
    }

    /// <summary>
    /// Must order rows the same way as SortFor, or incremental inserts would disagree with a full
    /// re-sort. Descending is done by swapping the arguments. An unknown key treats every pair as
    /// equal, so rows are appended.
    /// </summary>
    private static Func<PageRow, PageRow, int> ComparerFor(TabView view)
    {
        Comparison<PageRow> cmp = view.SortKey switch
        {
            "AEO" => (a, b) => a.AeoScore.CompareTo(b.AeoScore),
            "GEO" => (a, b) => a.GeoScore.CompareTo(b.GeoScore),
            "SEO" => (a, b) => a.SeoScore.CompareTo(b.SeoScore),
            "Cite" => (a, b) => a.Citability.CompareTo(b.Citability),
            "Issues" => (a, b) => a.IssueCount.CompareTo(b.IssueCount),
            "Schema" => (a, b) => string.Compare(a.SchemaState, b.SchemaState, StringComparison.OrdinalIgnoreCase),
            "Bot" => (a, b) => string.Compare(a.BotAccess, b.BotAccess, StringComparison.OrdinalIgnoreCase),
            _ => (a, b) => 0,
        };
        return view.SortDescending ? (PageRow a, PageRow b) => cmp(b, a) : (a, b) => cmp(a, b);
    }

    /// <summary>
    /// Updates discovery counts, speed, percentage and ETA. Speed shows a dash once IsCrawling is
    /// false.
    /// </summary>
    private void OnProgress(CrawlProgress p)
    {
        var gen = Volatile.Read(ref _generation);
        _post(() =>
        {
            if (gen != _generation) return;
            TotalDiscovered = p.Discovered;
            Speed = IsCrawling ? $"{p.UrlsPerSecond:0.0} URL/s" : "—";   // zero out on done/stopped
            // Progress is an estimate against the page cap: totalDiscovered grows as the crawler enqueues
            // links, so crawled/discovered alone runs away at 100% mid-crawl. Measure against the cap
            // (falling back to discovered when the crawl ends under it), clamp, and never move backward.
            var denom = Math.Max(1, Math.Min(_cap, p.Discovered));
            var newPct = Math.Min(100, Math.Round(100.0 * p.Crawled / denom));
            _peakPercent = Math.Max(_peakPercent, newPct);
            PercentComplete = _peakPercent;
            var remaining = Math.Max(0, denom - p.Crawled);
            // The ETA is shown only at a meaningful rate. For example, 150 remaining at 2.5 URL/s
            // is 60 s, shown as "~60s left". 300 s is at least 90, so it is shown as "~5m left".
            if (IsCrawling && p.UrlsPerSecond > 0.05 && remaining > 0)
            {
                var eta = remaining / p.UrlsPerSecond;
                Eta = eta < 90 ? $"~{Math.Max(1, Math.Round(eta))}s left" : $"~{Math.Round(eta / 60)}m left";
            }
            else Eta = "";
        });
    }

    /// <summary>
    /// Runs the checks that need the whole site: sitemap membership, orphans, pages missing from
    /// the sitemap, redirect chains and duplicate text. Each issue is added only if its category is
    /// not already on the row, so running this twice adds nothing. Recompute and ApplyFilter then
    /// refresh counts and views for the new issues, and the crawl is saved last.
    /// </summary>
    private void OnCrawlCompleted(CrawlSummary s)
    {
        var gen = Volatile.Read(ref _generation);
        _post(() =>
        {
            if (gen != _generation) return;
            // The field is replaced, not filled. The "In sitemap" filter reads the field through
            // the view model, so it sees the new set.
            _sitemapKeys = new HashSet<string>(s.SitemapKeys);
            var orphanSet = s.OrphanKeys;
            foreach (var row in _revealed)
            {
                if (orphanSet.Contains(row.Key))
                {
                    if (!row.Issues.Any(i => i.Category == "Orphan"))
                        row.Issues.Add(new PageIssue { Severity = Severity.Warning, Module = "Tech", Category = "Orphan",
                            Finding = "In sitemap but no internal links point to it.",
                            Fix = "Add an internal link from a relevant page so crawlers and readers can reach it." });
                }
                if (s.ReverseOrphanKeys.Contains(row.Key))
                {
                    if (!row.Issues.Any(i => i.Category == "Sitemap"))
                        row.Issues.Add(new PageIssue { Severity = Severity.Info, Module = "Tech", Category = "Sitemap",
                            Finding = "Linked internally but missing from the sitemap.",
                            Fix = "Add this URL to your XML sitemap." });
                }
                if (s.RedirectChainKeys.Contains(row.Key))
                {
                    if (!row.Issues.Any(i => i.Category == "Redirect Chain"))
                        row.Issues.Add(new PageIssue { Severity = Severity.Warning, Module = "Tech", Category = "Redirect Chain",
                            Finding = "Redirects through another redirect (multi-hop).",
                            Fix = "Point the link at the final URL to remove the extra hop." });
                }
            }

            FlagDuplicates(r => r.Title, "Duplicate Title", Severity.Warning, "This title is used on more than one page.", "Give each page a unique title that describes its specific content.");
            FlagDuplicates(r => r.MetaDescription, "Duplicate Meta", Severity.Warning, "This meta description is used on more than one page.", "Write a unique meta description per page.");
            FlagDuplicates(r => r.H1, "Duplicate H1", Severity.Info, "This H1 is used on more than one page.", "Differentiate each page's H1 to reflect its unique topic.");
            var orphanCount = _revealed.Count(r => orphanSet.Contains(r.Key));
            // Without a sitemap, the generic completion message from Start's finally block is used
            // instead.
            if (s.SitemapFound)
            {
                SetStatus(StatusKind.Success, $"Completed — {PagesCrawled} URLs · {s.SitemapUrlCount} sitemap URLs · {orphanCount} orphans · saved to History.");
                _completionStatusShown = true;
            }
            Recompute();
            ApplyFilter();
            PromoteAndClearPartial();
        });
    }

    /// <summary>Shared end-of-crawl step for Completion and Stop: saves the finished crawl to History
    /// (an aborted crawl that found zero pages isn't worth saving), then removes the recovery file
    /// unless that save failed.</summary>
    private void PromoteAndClearPartial()
    {
        // A crawl with zero rows, or one that is just a loaded snapshot, is not saved. The
        // recovery file is removed either way, unless saving failed.
        if (_revealed.Count > 0 && !ViewingSaved)
        {
            try
            {
                _store.Save(BuildSnapshot());
                RefreshHistory();
            }
            catch
            {
                ErrorText = "Could not save this crawl to History.";
                return;
            }
        }
        _store.ClearPartial();
    }

    /// <summary>Checked before any crawl has started so SavedAt/settings persistence in Start() can't
    /// silently overwrite the only copy of a recoverable crawl.</summary>
    private void DetectRecoverablePartial()
    {
        var partial = _store.LoadPartial();
        if (partial is null || partial.Rows.Count == 0) return;
        _pendingPartial = partial;
        HasRecoverablePartial = true;
        RecoverablePartialText = $"Recover interrupted crawl of {partial.SiteUrl} — {partial.Rows.Count:N0} URLs?";
    }

    /// <summary>
    /// Copies the row list and both dictionaries, so later changes to the live collections do not
    /// affect the snapshot. The PageRow objects inside are the same instances. Averages and
    /// critical count come from the last Recompute.
    /// </summary>
    private CrawlSnapshot BuildSnapshot() => new(
        SchemaVersion: CrawlSnapshot.CurrentVersion,
        SiteUrl: _startUrl ?? Url,
        SavedAt: DateTimeOffset.Now,
        AvgAeo: AeoScore,
        AvgGeo: GeoScore,
        AvgSeo: SeoScore,
        PageCount: _revealed.Count,
        CriticalCount: CriticalIssues,
        Rows: _revealed.ToList(),
        Mode: _lastMode,
        Reports: new Dictionary<string, LighthouseReport>(_reports),
        RenderedLinks: new Dictionary<string, IReadOnlyList<PageLink>>(_renderedLinks),
        SitemapKeys: _sitemapKeys.ToList());

    /// <summary>
    /// Writes the recovery file from live data unless nothing was crawled or a saved crawl is being
    /// viewed. A write failure is ignored so the crawl keeps going.
    /// </summary>
    internal void AutosavePartial()
    {
        if (_revealed.Count == 0 || ViewingSaved) return;
        try { _store.SavePartial(BuildSnapshot()); } catch { }
    }

    /// <summary>
    /// Marks scored pages whose selected text matches another scored page after normalization.
    /// Blank values never count as duplicates.
    /// </summary>
    private void FlagDuplicates(Func<PageRow, string?> selector, string category, Severity sev, string finding, string fix)
    {
        // Build a HashSet of duplicate keys among scored pages first so the per-row Contains is O(1).
        var dupKeys = _revealed
            .Where(r => r.IsScoredPage)
            .Select(r => new { Key = NormalizeText(selector(r)), r })
            .Where(x => x.Key != null)
            .GroupBy(x => x.Key!)
            .Where(g => g.Count() >= 2)
            .Select(g => g.Key)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var row in _revealed.Where(r => r.IsScoredPage))
        {
            var key = NormalizeText(selector(row));
            if (key != null && dupKeys.Contains(key))
            {
                if (!row.Issues.Any(i => i.Category == category))
                    row.Issues.Add(new PageIssue { Severity = sev, Module = "SEO", Category = category, Finding = finding, Fix = fix });
            }
        }
    }

    /// <summary>
    /// Trims, lowercases with the invariant culture and collapses inner whitespace, so "  About
    /// Us " and "about us" compare equal. Blank or null gives null.
    /// </summary>
    private static string? NormalizeText(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : string.Join(' ', s.Trim().ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Recalculates all figures from _revealed. Averages round over scored pages only and are 0
    /// when there are none. Group nodes have no predicate, so their count is the total number of
    /// rows.
    /// </summary>
    private void Recompute()
    {
        PagesCrawled = _revealed.Count;
        var ok = _revealed.Where(r => r.IsScoredPage).ToList();
        AeoScore = ok.Count == 0 ? 0 : (int)Math.Round(ok.Average(r => r.AeoScore));
        GeoScore = ok.Count == 0 ? 0 : (int)Math.Round(ok.Average(r => r.GeoScore));
        SeoScore = ok.Count == 0 ? 0 : (int)Math.Round(ok.Average(r => r.SeoScore));
        CriticalIssues = _revealed.Sum(r => r.CriticalCount);

        foreach (var node in _allNodes)
            node.Count = node.Predicate == null ? _revealed.Count : _revealed.Count(node.Predicate);

        StatusBar = $"{PagesCrawled} URLs  •  {CriticalIssues} critical  •  " +
                    $"AEO {AeoScore}  •  GEO {GeoScore}  •  SEO {SeoScore}";
        RecomputeInsights();
        OnPropertyChanged(nameof(HasData));
        OnPropertyChanged(nameof(ShowEmptyHero));
        OnPropertyChanged(nameof(TopIssuesEmptyText));
        OnPropertyChanged(nameof(FilterBannerText));
    }

    /// <summary>
    /// Orders severities so grouping can report the worst severity seen in a category. Pass and any
    /// other value rank lowest.
    /// </summary>
    private static int SeverityRank(Severity s) => s switch
    {
        Severity.Critical => 3,
        Severity.Warning => 2,
        Severity.Info => 1,
        _ => 0
    };

    /// <summary>
    /// The top issues are the six most frequent categories, ties broken by ordinal label, each
    /// tagged with its worst severity. For example, five Title warnings and one Title critical give
    /// Title, count 6, Critical.
    /// </summary>
    private void RecomputeInsights()
    {
        TopIssues.Clear();
        var topItems = _revealed.SelectMany(r => r.Issues)
            .GroupBy(i => i.Category)
            .Select(g => new IssueStat(g.Key, g.Count(), g.Select(i => i.Severity).OrderByDescending(SeverityRank).First()))
            .OrderByDescending(s => s.Count)
            .ThenBy(s => s.Label, StringComparer.Ordinal)
            .Take(6).ToList();
        foreach (var it in topItems) TopIssues.Add(it);

        // --- Coverage and score spread: scored pages only ---
        var ok200 = _revealed.Where(r => r.IsScoredPage).ToList();
        var denom = ok200.Count;
        // Pct: percentage of scored pages matching a predicate; 0 when there are none.
        int Pct(Func<PageRow, bool> p) => denom == 0 ? 0 : (int)Math.Round(100.0 * ok200.Count(p) / denom);

        Coverage.Clear();
        Coverage.Add(new CoverageStat("Indexable",      Pct(r => r.Indexability == "Indexable")));
        Coverage.Add(new CoverageStat("AI-bots allowed", Pct(r => r.BotAccess == "Allowed")));
        Coverage.Add(new CoverageStat("Schema present",  Pct(r => r.SchemaSeverity == Severity.Pass)));
        Coverage.Add(new CoverageStat("Answer-ready",    Pct(r => r.AnswerReady == "Yes")));

        // Dist: three-way split of ok200 by score band (≥80 good, 60–79 fair, <60 bad).
        ScoreDistRow Dist(string label, Func<PageRow, int> sel)
        {
            var good = ok200.Count(r => sel(r) >= 80);
            var fair = ok200.Count(r => { var v = sel(r); return v >= 60 && v < 80; });
            var bad  = ok200.Count(r => sel(r) < 60);
            return new ScoreDistRow(label, good, fair, bad);
        }
        ScoreSpread.Clear();
        ScoreSpread.Add(Dist("AEO", r => r.AeoScore));
        ScoreSpread.Add(Dist("GEO", r => r.GeoScore));
        ScoreSpread.Add(Dist("SEO", r => r.SeoScore));

        HttpOk = _revealed.Count(r => r.StatusCode >= 200 && r.StatusCode < 300);
        HttpRedirect = _revealed.Count(r => r.StatusCode >= 300 && r.StatusCode < 400);
        // Counts everything outside 200–399, including status codes below 200, so the three HTTP
        // figures always add up to the total row count.
        HttpError = _revealed.Count(r => r.StatusCode < 200 || r.StatusCode >= 400);
        OnPropertyChanged(nameof(TopIssues));
    }

    /// <summary>
    /// Rebuilds Rows from the master list with the current filter and the tab's sort. Selection is
    /// kept by key if that row still passes the filter; otherwise it is cleared.
    /// </summary>
    private void ApplyFilter()
    {
        var selKey = SelectedRow?.Key;
        var pred = SelectedFilter?.Predicate;
        IEnumerable<PageRow> q = _revealed;
        if (pred != null) q = q.Where(pred);
        q = SortFor(ActiveView, q);                       // per-lens sort
        Rows.Clear();
        foreach (var r in q) Rows.Add(r);
        SelectedRow = selKey is null ? null : Rows.FirstOrDefault(r => r.Key == selKey);
        OnPropertyChanged(nameof(IsFiltered));
        OnPropertyChanged(nameof(FilterBannerText));
        OnPropertyChanged(nameof(ShowNoFilterMatch));
    }

    private static IEnumerable<PageRow> SortFor(TabView view, IEnumerable<PageRow> rows)
    {
        return view.SortKey switch
        {
            "AEO" => Order(rows, r => r.AeoScore, view.SortDescending),
            "GEO" => Order(rows, r => r.GeoScore, view.SortDescending),
            "SEO" => Order(rows, r => r.SeoScore, view.SortDescending),
            "Cite" => Order(rows, r => r.Citability, view.SortDescending),
            "Issues" => Order(rows, r => r.IssueCount, view.SortDescending),
            "Schema" => OrderStr(rows, r => r.SchemaState, view.SortDescending),
            "Bot" => OrderStr(rows, r => r.BotAccess, view.SortDescending),
            _ => rows,
        };
    }

    private static IEnumerable<PageRow> Order(IEnumerable<PageRow> rows, Func<PageRow, int> key, bool desc)
        => desc ? rows.OrderByDescending(key) : rows.OrderBy(key);

    private static IEnumerable<PageRow> OrderStr(IEnumerable<PageRow> rows, Func<PageRow, string> key, bool desc)
        => desc ? rows.OrderByDescending(key, StringComparer.OrdinalIgnoreCase)
                : rows.OrderBy(key, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Registers the leaves and the group in _allNodes so counts cover them, and adds the group to
    /// _groups so tabs can find it by label. The group's null predicate makes it show every row.
    /// </summary>
    private FilterNode Group(string label, params FilterNode[] kids)
    {
        var parent = new FilterNode { Label = label, Predicate = null };
        foreach (var k in kids) { parent.Children.Add(k); _allNodes.Add(k); }
        _allNodes.Add(parent);
        _groups.Add(parent);
        return parent;
    }

    internal static FilterNode Leaf(string label, Func<PageRow, bool> p, Severity sev = Severity.Info)
        => new() { Label = label, Predicate = p, Severity = sev };

    /// <summary>
    /// Each group's label must match a name in TabFilterGroups for some tab to show it. Predicates
    /// that test issue categories depend on the exact category strings other code writes, such as
    /// "Orphan" and "Duplicate Title".
    /// </summary>
    private void BuildFilters()
    {
        // Overview
        var overview = Group("Overview",
            Leaf("All crawled URLs", _ => true, Severity.Info),
            Leaf("Indexable", r => r.Indexability == "Indexable", Severity.Pass),
            Leaf("Non-indexable", r => r.Indexability != "Indexable", Severity.Warning),
            Leaf("Errors (4xx / 5xx)", r => r.StatusCode >= 400, Severity.Critical));
        // Kept by reference as the unfiltered default. ClearFilter and the tab-change fallback
        // select it, and IsFiltered excludes it.
        _allUrlsLeaf = overview.Children[0];

        // AEO Audit
        Group("AEO Audit",
            Leaf("Low AEO score (<60)", r => r.AeoScore < 60 && r.IsScoredPage, Severity.Critical),
            Leaf("Not answer-ready", r => r.AnswerReady == "No" && r.IsScoredPage, Severity.Critical),
            Leaf("Missing FAQ schema", r => r.SchemaState != "FAQPage" && r.IsScoredPage, Severity.Warning),
            Leaf("No summary / TL;DR", r => r.AnswerReady != "Yes" && r.IsScoredPage, Severity.Warning));

        // GEO Readiness
        Group("GEO Readiness",
            Leaf("Low GEO score (<60)", r => r.GeoScore < 60 && r.IsScoredPage, Severity.Critical),
            Leaf("Low citability (<60)", r => r.Citability < 60 && r.IsScoredPage, Severity.Warning),
            Leaf("Missing author / E-E-A-T", r => r.Issues.Any(i => i.Category.Contains("Author") || i.Category.Contains("E-E-A-T")), Severity.Warning),
            Leaf("Stale freshness", r => r.Issues.Any(i => i.Category == "Freshness"), Severity.Info));

        // AI Bot Access
        Group("AI Bot Access",
            Leaf("Blocked AI bots", r => r.BotAccess == "Blocked", Severity.Critical),
            Leaf("Partially blocked", r => r.BotAccess == "Partial", Severity.Warning),
            Leaf("Fully allowed", r => r.BotAccess == "Allowed", Severity.Pass));

        // Schema
        Group("Schema",
            Leaf("Missing schema", r => r.SchemaState == "None" && r.IsScoredPage, Severity.Critical),
            Leaf("Invalid schema", r => r.SchemaState == "Invalid", Severity.Critical),
            Leaf("Partial schema", r => r.SchemaState == "Partial", Severity.Warning),
            Leaf("Valid schema", r => r.SchemaSeverity == Severity.Pass && r.IsScoredPage, Severity.Pass));

        // Issues
        Group("Issues",
            Leaf("Critical", r => r.CriticalCount > 0, Severity.Critical),
            Leaf("Warnings", r => r.WarningCount > 0, Severity.Warning),
            Leaf("Clean pages", r => r.IssueCount == 0 || r.IssueSeverity == Severity.Pass, Severity.Pass));

        // Crawl
        Group("Crawl",
            Leaf("In sitemap", r => _sitemapKeys.Contains(r.Key), Severity.Pass),
            Leaf("Orphan pages", r => r.Issues.Any(i => i.Category == "Orphan"), Severity.Warning),
            Leaf("Redirects", r => r.StatusCode >= 300 && r.StatusCode < 400, Severity.Warning),
            Leaf("Redirect chains", r => r.Issues.Any(i => i.Category == "Redirect Chain"), Severity.Warning),
            Leaf("Off-site redirects", r => r.Issues.Any(i => i.Category == "Off-site Redirect"), Severity.Info));

        // SEO
        Group("SEO",
            Leaf("Low SEO score (<60)", r => r.SeoScore < 60 && r.IsScoredPage, Severity.Critical),
            Leaf("Any SEO issue", r => r.Issues.Any(i => i.Module == "SEO"), Severity.Warning),
            Leaf("Title issues", r => r.Issues.Any(i => i.Category == "Title"), Severity.Warning),
            Leaf("Missing canonical", r => r.Issues.Any(i => i.Category == "Canonical"), Severity.Warning),
            Leaf("Mixed content", r => r.Issues.Any(i => i.Category == "Mixed Content"), Severity.Warning),
            Leaf("Images missing alt", r => r.Issues.Any(i => i.Category == "Image Alt"), Severity.Warning),
            Leaf("Duplicate title", r => r.Issues.Any(i => i.Category == "Duplicate Title"), Severity.Warning));

        // Fills VisibleFilters for the starting tab now that the groups exist.
        RebuildVisibleFilters();
    }
}
