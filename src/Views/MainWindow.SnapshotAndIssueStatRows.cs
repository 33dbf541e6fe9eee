/*
 * Builds, in code rather than markup, the row controls for three lists in the main window: saved
 * crawls, plain text items and per-finding counts. Each builder creates a new control tree whose
 * bindings resolve against the row's DataContext, which holds the list item. The snapshot row's
 * Load button reaches the window's view model through an ancestor binding. Delete instead goes
 * through a click handler that asks for confirmation before running the view model command.
 * Brushes, the icon, the font and the severity converter are looked up from window resources each
 * time a row is built.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using renronix.Models;
using renronix.ViewModels;

namespace renronix.Views;

public partial class MainWindow
{
    /// <summary>
    /// Row for one saved crawl: its label, a button that loads it and a button that deletes it.
    /// </summary>
    private Control BuildSnapshotRow()
    {
        var border = new Border
        {
            BorderBrush = this.FindResource("Hairline") as IBrush,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(6, 6, 0, 0),
            Margin = new Thickness(0, 4, 0, 0),
        };

        // The label column takes the remaining width and trims with an ellipsis, so a long label
        // cannot push the two buttons out of view.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        border.Child = grid;

        var label = new TextBlock
        {
            Foreground = this.FindResource("TextSec") as IBrush,
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(label, 0);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(label);

        var loadButton = new Button();
        Grid.SetColumn(loadButton, 1);
        loadButton.Classes.Add("tool");
        loadButton.Content = "Load";
        loadButton.Margin = new Thickness(4, 0, 0, 0);
        loadButton.VerticalAlignment = VerticalAlignment.Center;
        // The row's DataContext is the SnapshotInfo, so the command is found by walking up to the
        // enclosing Window and reading the view model from that window's DataContext.
        loadButton.Bind(Button.CommandProperty, new Binding("DataContext.LoadSnapshotCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        });
        // An empty path binds the parameter to the row item itself, so the command receives the
        // SnapshotInfo to load.
        loadButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(loadButton);

        var deleteButton = new Button();
        Grid.SetColumn(deleteButton, 2);
        deleteButton.Classes.Add("tool");
        deleteButton.Margin = new Thickness(4, 0, 0, 0);
        deleteButton.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(deleteButton, "Delete this saved crawl");
        AutomationProperties.SetName(deleteButton, "Delete this saved crawl");
        // Delete uses a handler rather than a bound command so the confirmation dialog can run
        // before the view model command.
        deleteButton.Click += OnDeleteSnapshotClick;
        deleteButton.Content = new PathIcon
        {
            Data = this.FindResource("IconClose") as Geometry,
            Width = 11,
            Height = 11,
        };
        grid.Children.Add(deleteButton);

        return border;
    }

    /// <summary>
    /// Both template arguments are ignored, and each realised item gets a new row whose bindings
    /// pick up the item from its DataContext.
    /// </summary>
    private FuncDataTemplate<SnapshotInfo> CreateSnapshotTemplate() => new((_, _) => BuildSnapshotRow());

    private async void OnDeleteSnapshotClick(object? sender, RoutedEventArgs e)
    {
        // The item comes from the clicked button's DataContext. If it is not a SnapshotInfo, or
        // the window holds no MainWindowViewModel, the click does nothing.
        if (sender is not Button { DataContext: SnapshotInfo info } || DataContext is not MainWindowViewModel vm) return;
        // The delete command runs only when the dialog returns true. The handler is async void
        // because it is attached as an event handler.
        if (await ConfirmDialog.ShowAsync(this, "Delete saved crawl", $"Delete the crawl {info.Label}? This cannot be undone.", "Delete"))
            vm.DeleteSnapshotCommand.Execute(info);
    }

    /// <summary>
    /// Plain text row showing the item itself.
    /// </summary>
    private Control BuildTextRow()
    {
        var text = new TextBlock();
        // An empty path binds to the item itself, so the row shows the item's string form.
        text.Bind(TextBlock.TextProperty, new Binding());
        return text;
    }

    /// <summary>
    /// Row for one finding: its name and a count badge coloured by severity.
    /// </summary>
    private Control BuildIssueStatRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            MinWidth = 180,
        };

        var name = new TextBlock();
        Grid.SetColumn(name, 0);
        name.Bind(TextBlock.TextProperty, new Binding("Label"));
        name.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(name);

        // One converter serves both bindings. The badge background passes "bg" as its parameter
        // and the count's foreground passes none, so the same Severity value yields two different
        // results.
        var severityConverter = this.FindResource("Sev") as IValueConverter;

        var badge = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 0, 6, 0),
            MinWidth = 24,
            Margin = new Thickness(6, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(badge, 1);
        badge.Bind(Border.BackgroundProperty, new Binding("Severity")
        {
            Converter = severityConverter,
            ConverterParameter = "bg",
        });
        grid.Children.Add(badge);

        var count = new TextBlock();
        count.Bind(TextBlock.TextProperty, new Binding("Count"));
        count.FontSize = 11;
        // The font is applied only when the resource exists and is a FontFamily; otherwise the
        // count keeps its inherited font.
        if (this.FindResource("Mono") is FontFamily mono)
        {
            count.FontFamily = mono;
        }
        count.HorizontalAlignment = HorizontalAlignment.Center;
        count.Bind(TextBlock.ForegroundProperty, new Binding("Severity")
        {
            Converter = severityConverter,
        });
        badge.Child = count;

        return grid;
    }
}
