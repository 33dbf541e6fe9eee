/*
 * Lists saved crawl snapshots, lets the user pick a baseline and a current one, and on Compare
 * loads both, runs CrawlDiffer and shows the aggregate deltas and the per-page rows. Rows are
 * sorted by change kind, then by how large the combined score shift is. ShowPickPrompt,
 * ShowNoChanges and HasChanges are computed from HasResult and DiffRows.Count. Because filling or
 * clearing DiffRows raises no change for them, NotifyEmptyStates has to run after every such
 * change. A warning is set when the two snapshots come from different hosts or different crawl
 * modes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using renronix.Models;
using renronix.Services;

namespace renronix.ViewModels;

public partial class CompareViewModel : ViewModelBase
{
    /// <summary>
    /// Used both to fill History in the constructor and to load the picked snapshots in Compare.
    /// </summary>
    private readonly ProjectStore _store;

    public ObservableCollection<SnapshotInfo> History { get; } = new();
    public ObservableCollection<RowDiff> DiffRows { get; } = new();

    /// <summary>
    /// Changing either pick re-evaluates CanCompare, so the command enables as soon as two distinct
    /// snapshots are chosen.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CompareCommand))]
    private SnapshotInfo? _selectedBaseline;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CompareCommand))]
    private SnapshotInfo? _selectedCurrent;
    [ObservableProperty] private string _statusText = "Pick two crawls to compare.";
    [ObservableProperty] private string? _warningText;
    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private int _aeoDelta;
    [ObservableProperty] private int _geoDelta;
    [ObservableProperty] private int _seoDelta;
    [ObservableProperty] private int _pageCountDelta;
    [ObservableProperty] private int _criticalDelta;

    /// <summary>No comparison has run and nothing is listed yet.</summary>
    public bool ShowPickPrompt => !HasResult && DiffRows.Count == 0;

    /// <summary>
    /// The generated setters do not cover these three flags, which also depend on the DiffRows
    /// count, so callers raise them by hand after the rows change.
    /// </summary>
    private void NotifyEmptyStates()
    {
        OnPropertyChanged(nameof(ShowPickPrompt));
        OnPropertyChanged(nameof(ShowNoChanges));
        OnPropertyChanged(nameof(HasChanges));
    }

    /// <summary>
    /// Compare still calls NotifyEmptyStates itself, because HasResult may stay true between two
    /// runs and then this hook does not fire.
    /// </summary>
    partial void OnHasResultChanged(bool value) => NotifyEmptyStates();

    /// <summary>A comparison ran and nothing at all changed between the crawls.</summary>
    public bool ShowNoChanges => HasResult && DiffRows.Count == 0;

    /// <summary>A comparison ran and there is at least one change to show.</summary>
    public bool HasChanges => HasResult && DiffRows.Count > 0;

    public CompareViewModel(ProjectStore? store = null) : this(store, null) { }

    public CompareViewModel(ProjectStore? store, string? initialDomain)
    {
        _store = store ?? new ProjectStore(null);
        // A domain narrows the list to that domain's crawls; without one every stored snapshot is
        // listed.
        var crawls = initialDomain is null ? _store.List() : _store.ListCrawls(initialDomain);
        foreach (var s in crawls) History.Add(s);
        // Auto-selection happens only for a domain with at least two crawls: the first entry
        // becomes current and the second becomes baseline.
        if (initialDomain is not null && History.Count >= 2)
        {
            SelectedCurrent = History[0];
            SelectedBaseline = History[1];
        }
    }

    /// <summary>
    /// Two snapshots with the same file path count as the same crawl, so comparing a snapshot with
    /// itself stays disabled.
    /// </summary>
    private bool CanCompare() => SelectedBaseline != null && SelectedCurrent != null
        && SelectedBaseline.FilePath != SelectedCurrent.FilePath;

    [RelayCommand(CanExecute = nameof(CanCompare))]
    private void Compare()
    {
        // CanCompare guarantees both selections are set whenever the command can run.
        var baseline = _store.Load(SelectedBaseline!.FilePath);
        var current = _store.Load(SelectedCurrent!.FilePath);
        // On a failed load the old rows and result are cleared, so a previous diff is not left on
        // screen under the error.
        if (baseline is null || current is null)
        {
            DiffRows.Clear(); HasResult = false;
            StatusText = "Could not load one of the crawls."; WarningText = null;
            NotifyEmptyStates();
            return;
        }

        var diff = CrawlDiffer.Compute(baseline, current);
        AeoDelta = diff.AeoDelta; GeoDelta = diff.GeoDelta; SeoDelta = diff.SeoDelta;
        PageCountDelta = diff.PageCountDelta; CriticalDelta = diff.CriticalDelta;

        DiffRows.Clear();
        // Null deltas count as 0 in the magnitude. For example, AEO -5, GEO null and SEO +2 give
        // |-3| = 3, so opposite shifts partly cancel.
        foreach (var r in diff.Rows
                     .OrderBy(r => Rank(r.Kind))
                     .ThenByDescending(r => Math.Abs((r.AeoDelta ?? 0) + (r.GeoDelta ?? 0) + (r.SeoDelta ?? 0))))
            DiffRows.Add(r);

        HasResult = true;
        WarningText = null;
        // Host falls back to the raw string, so unparsable URLs are compared literally. The mode
        // check runs only when the hosts match.
        if (!string.Equals(Host(baseline.SiteUrl), Host(current.SiteUrl), StringComparison.OrdinalIgnoreCase))
            WarningText = "These snapshots are from different sites — deltas are not meaningful.";
        else if (baseline.Mode != current.Mode)
            WarningText = $"Comparing {baseline.Mode} and {current.Mode} crawls — Lighthouse data is not comparable.";
        // The count includes unchanged rows, not only the changed ones.
        StatusText = $"Compared {diff.Rows.Count:N0} page(s).";
        NotifyEmptyStates();
    }

    /// <summary>
    /// A lower rank sorts first, and any kind not listed here gets 4.
    /// </summary>
    internal static int Rank(ChangeKind k) => k switch
    {
        ChangeKind.Regressed => 0,
        ChangeKind.Added => 1,
        ChangeKind.Removed => 2,
        ChangeKind.Improved => 3,
        _ => 4,          // Unchanged sorts last
    };

    internal static string? Host(string? u) =>
        Uri.TryCreate(u, UriKind.Absolute, out var uri) ? uri.Host : u;
}
