using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Threading;
using renronix.Converters;
using renronix.Models;
using renronix.ViewModels;

namespace renronix.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Runs after InitializeComponent, so the converters are added once the markup has loaded.
        AddConverterResources();
        AttachedToVisualTree += OnAttached;
    }

    /// <summary>
    /// Registers every converter and the page-issue template in the window's own resources, so
    /// StaticResource lookups by these keys resolve for any control inside the window.
    /// </summary>
    private void AddConverterResources()
    {
        Resources["ScoreBrushConverter"] = new ScoreBrushConverter();
        Resources["SeverityBrushConverter"] = new SeverityBrushConverter();
        Resources["StatusBrushConverter"] = new StatusBrushConverter();
        Resources["CountBrushConverter"] = new CountBrushConverter();
        Resources["NullToBoolConverter"] = new NullToBoolConverter();
        Resources["HasItemsConverter"] = new HasItemsConverter();
        Resources["HeadingIndentConverter"] = new HeadingIndentConverter();
        Resources["PercentToWidthConverter"] = new PercentToWidthConverter();
        Resources["CoverageBrushConverter"] = new CoverageBrushConverter();
        Resources["StatusKindBrushConverter"] = new StatusKindBrushConverter();
        Resources["ChevronGlyphConverter"] = new ChevronGlyphConverter();
        // The template only sets DataType, so it matches PageIssue items but defines no content of
        // its own.
        Resources["PageIssueTemplate"] = new DataTemplate
        {
            DataType = typeof(PageIssue)
        };
    }
}
