/*
 * Builds, in code, the row shown for each finding in a list: a three-column grid bound by property
 * name to whatever item the row displays. FindingRowTemplate wraps BuildFindingRow in a recycling
 * data template, so every new or reused row gets the same control tree. Every brush and font comes
 * from window resources looked up when the row is built. The severity converter drives both the
 * badge text colour and, with the "bg" parameter, the badge background.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using renronix.ViewModels;

namespace renronix.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Recycling works because each row binds by property name and holds no per-item state.
    /// </summary>
    private FuncDataTemplate<object> FindingRowTemplate =>
        new((_, _) => BuildFindingRow(), supportsRecycling: true);

    // One finding: severity badge, category and module, then finding and suggested fix.
    private Control BuildFindingRow()
    {
        // If the resource is missing, the severity bindings run without a converter.
        var sev = this.FindResource("Sev") as IValueConverter;
        // Falls back to the default font so the badge and FIX label still render when no Mono
        // resource resolves.
        var mono = this.FindResource("Mono") as FontFamily ?? FontFamily.Default;

        // Text and colour both bind to the row's item, so the same control serves any finding it
        // is recycled for.
        var badgeText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            FontFamily = mono,
            [!TextBlock.TextProperty] = new Binding("SeverityLabel"),
            [!TextBlock.ForegroundProperty] = new Binding("Severity") { Converter = sev },
        };

        // Fixed at 18 high and top-aligned so the badge stays level with the first line when the
        // body wraps to several lines.
        var badge = new Border
        {
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(0, 1, 0, 1),
            Height = 18,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 8, 0),
            [!Border.BackgroundProperty] = new Binding("Severity") { Converter = sev, ConverterParameter = "bg" },
            Child = badgeText,
        };
        Grid.SetColumn(badge, 0);

        var heading = new StackPanel
        {
            Margin = new Thickness(0, 0, 8, 0),
        };
        // Category sits on top in semibold, wrapping inside the 140-wide column.
        heading.Children.Add(new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("Category"),
        });
        heading.Children.Add(new TextBlock
        {
            FontSize = 11,
            Foreground = this.FindResource("TextSec") as IBrush,
            [!TextBlock.TextProperty] = new Binding("Module"),
        });
        Grid.SetColumn(heading, 1);

        var fixLine = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        fixLine.Children.Add(new TextBlock
        {
            Text = "FIX",
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            FontFamily = mono,
            Foreground = this.FindResource("Accent") as IBrush,
            VerticalAlignment = VerticalAlignment.Top,
        });
        // Selectable so the suggested fix can be copied out of the list.
        fixLine.Children.Add(new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = this.FindResource("AccentDeep") as IBrush,
            [!TextBlock.TextProperty] = new Binding("Fix"),
        });

        var body = new StackPanel
        {
            Spacing = 3,
        };
        // The finding text comes first, with the boxed fix line beneath it, spaced 3 apart.
        body.Children.Add(new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = this.FindResource("TextPri") as IBrush,
            [!TextBlock.TextProperty] = new Binding("Finding"),
        });
        body.Children.Add(new Border
        {
            Background = this.FindResource("AccentBg") as IBrush,
            CornerRadius = new CornerRadius(2),
            BorderBrush = this.FindResource("AccentEdge") as IBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(7, 3, 7, 3),
            Child = fixLine,
        });
        Grid.SetColumn(body, 2);

        // The badge column is fixed at 74 and the heading at 140, and the body takes the rest. For
        // example, an 800-wide row minus 16 of padding leaves the body 570.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("74,140,*"),
        };
        // Each child carries its column through Grid.SetColumn above, so the order they are added
        // does not set their place.
        grid.Children.Add(badge);
        grid.Children.Add(heading);
        grid.Children.Add(body);

        // The outer border draws only a bottom hairline between rows, and its 8 side padding is
        // what the width example above subtracts twice.
        return new Border
        {
            BorderBrush = this.FindResource("Hairline") as IBrush,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(8, 6, 8, 6),
            Child = grid,
        };
    }
}
