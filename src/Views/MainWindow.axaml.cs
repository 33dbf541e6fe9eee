/*
 * Code-behind for the main window. The constructor registers converter resources, loads the
 * markup, gives each list an item template built in code, and wires the toolbar buttons. Once a
 * MainWindowViewModel arrives as DataContext, the window restores its saved placement, keeps the
 * grid's visible columns in step with the view model, and rebinds rows whenever the row collection
 * is reset. On closing it hands its bounds back for saving. Export asks for a target file and
 * writes either JSON or CSV.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using renronix.Converters;
using renronix.Models;
using renronix.Services;
using renronix.ViewModels;

namespace renronix.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Runs before InitializeComponent, so the markup's StaticResource lookups find the converters.
        AddConverterResources();
        InitializeComponent();
        // The rest of the setup waits until a view model is assigned, because placement and
        // columns come from it.
        DataContextChanged += OnViewModelAssigned;
        ProjectList.ItemTemplate = CreateProjectGroupTemplate();
        TopIssuesList.ItemTemplate = new FuncDataTemplate<IssueStat>((_, _) => BuildIssueStatRow());
        CoverageList.ItemTemplate = new FuncDataTemplate<CoverageStat>((_, _) => BuildCoverageRow());
        IssuesList.ItemTemplate = FindingRowTemplate;
        InternalLinksList.ItemTemplate = new FuncDataTemplate<LinkItem>((_, _) => BuildLinkRow());
        ExternalLinksList.ItemTemplate = new FuncDataTemplate<LinkItem>((_, _) => BuildLinkRow());
        HeadingsList.ItemTemplate = new FuncDataTemplate<PageHeading>((_, _) => BuildHeadingRow());
        ImagesList.ItemTemplate = new FuncDataTemplate<PageImage>((_, _) => BuildImageRow());
        // The category's audits are spread into a new collection, so each tab is built from the
        // audits present when the template runs.
        LighthouseTabs.ContentTemplate = new FuncDataTemplate<LighthouseCategory>((c, _) => BuildAuditTab([.. c.Audits]));
        PreferencesButton.Click += (_, _) => TriggerPreferences();
        CompareButton.Click += (_, _) => TriggerCompare();
        ExportButton.Click += (_, _) => TriggerExport();
    }

    /// <summary>
    /// Restores the saved size and position (centred when the saved corner is off every screen),
    /// follows the tab's columns, and saves the placement and stops a crawl when the window closes.
    /// </summary>
    private void OnViewModelAssigned(object? sender, EventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        // The saved size applies only when both width and height were stored; otherwise the
        // markup's size stays.
        if (vm.SavedWindowWidth is int w && vm.SavedWindowHeight is int h) { Width = w; Height = h; }
        var areas = Screens.All.Select(s => s.WorkingArea).ToList();
        if (vm.SavedWindowX is int x && vm.SavedWindowY is int y && WindowPlacement.IsReachable(new PixelPoint(x, y), areas))
            Position = new PixelPoint(x, y);
        else if ((Screens.Primary ?? Screens.All.FirstOrDefault()) is { } screen)
            Position = WindowPlacement.Center(screen.WorkingArea, (int)(Width * screen.Scaling), (int)(Height * screen.Scaling));
        // Maximizing comes after size and position are set.
        if (vm.SavedWindowMaximized) WindowState = WindowState.Maximized;
        Closing += (_, _) =>
        {
            // ClientSize is stored, not the outer frame, along with the position and the maximized
            // flag.
            vm.WindowBounds = ((int)ClientSize.Width, (int)ClientSize.Height, Position.X, Position.Y, WindowState == WindowState.Maximized);
            vm.PersistSettings();
            // Settings are persisted before the crawl is stopped.
            vm.CancelForShutdown();
        };

        // PropertyChanged only reports later changes, so the starting set is applied here.
        ShowActiveColumns(vm);
        vm.PropertyChanged += (_, a) =>
        {
            if (a.PropertyName == nameof(MainWindowViewModel.ActiveColumns)) ShowActiveColumns(vm);
        };
        // Rows is rebuilt from the same PageRow objects, whose issues may have grown meanwhile; a row
        // container handed its old item back keeps its old cells, so each container is bound anew.
        vm.Rows.CollectionChanged += (_, a) =>
        {
            // Only a full reset rebuilds the collection; adds and removes leave existing
            // containers as they are.
            if (a.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Reset) return;
            foreach (var row in RowsGrid.GetVisualDescendants().OfType<DataGridRow>())
            {
                var item = row.DataContext;
                // Setting the context to null and back forces the bindings to refresh, because
                // setting the same object again does not.
                row.DataContext = null;
                row.DataContext = item;
            }
        };
    }

    private void ShowActiveColumns(MainWindowViewModel vm)
    {
        foreach (var column in RowsGrid.Columns)
            column.IsVisible = vm.ActiveColumns.Contains((string)column.Tag!);
    }

    public void TriggerPreferences()
    {
        if (DataContext is MainWindowViewModel vm)
            _ = new PreferencesWindow { DataContext = new PreferencesViewModel(vm) }.ShowDialog(this);
    }

    /// <summary>
    /// Each click opens a new, non-modal window that this one owns, with a fresh view model.
    /// </summary>
    public void TriggerCompare() => new CompareWindow { DataContext = new CompareViewModel() }.Show(this);

    /// <summary>Saves every crawled row as JSON when the chosen name ends in .json, else as CSV.</summary>
    public async void TriggerExport()
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export crawl",
            SuggestedFileName = "renronix-export.csv",
            DefaultExtension = "csv",
            FileTypeChoices =
            [
                new FilePickerFileType("CSV") { Patterns = ["*.csv"] },
                new FilePickerFileType("JSON") { Patterns = ["*.json"] },
            ],
        });
        // A cancelled picker yields null, and nothing is written.
        if (file is null) return;
        // The check ignores case; any other name, including one without an extension, is written
        // as CSV.
        var text = file.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            ? JsonExporter.ToJson(vm.AllCrawledRows)
            : CsvExporter.ToCsv(vm.AllCrawledRows);
        await using var stream = await file.OpenWriteAsync();
        // The writer is disposed before the stream, so its buffered text is flushed into the file.
        await using var writer = new StreamWriter(stream);
        await writer.WriteAsync(text);
    }

    /// <summary>
    /// The keys here are the names the markup refers to.
    /// </summary>
    private void AddConverterResources()
    {
        Resources["Score"] = new ScoreBrushConverter();
        Resources["Sev"] = new SeverityBrushConverter();
        Resources["Status"] = new StatusBrushConverter();
        Resources["Count"] = new CountBrushConverter();
        Resources["NotNull"] = new NullToBoolConverter();
        Resources["HasItems"] = new HasItemsConverter();
        Resources["HeadingIndent"] = new HeadingIndentConverter();
        Resources["PctWidth"] = new PercentToWidthConverter();
        Resources["Cover"] = new CoverageBrushConverter();
        Resources["StatusKind"] = new StatusKindBrushConverter();
        Resources["ChevronGlyph"] = new ChevronGlyphConverter();
        Resources["PageIssueTemplate"] = new DataTemplate
        {
            DataType = typeof(PageIssue)
        };
    }
}
