/*
 * Builds two row layouts in code for the main window, each a Grid whose children bind by path to
 * the row's data context (Label, Value, Severity, Percent). Converters and brushes are looked up
 * by resource key when each row is built, so those resources must be reachable from the window.
 * Neither method sets a DataContext; the host that uses the returned control supplies it.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using renronix.Models;
using renronix.ViewModels;

namespace renronix.Views
{
    public partial class MainWindow : Window
    {
        // label + value row, both coloured by severity
        internal Control BuildSeverityRow()
        {
            // One converter instance feeds both foreground bindings, so the label and the value
            // always take the same colour for a given Severity.
            var sev = (IValueConverter)this.FindResource("Sev")!;
            // The star column takes the leftover width and the Auto column fits the value, so a
            // long label is trimmed with an ellipsis instead of pushing the value out.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 1, 0, 1) };

            var label = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(label, 0);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.Bind(TextBlock.ForegroundProperty, new Binding("Severity") { Converter = sev });
            grid.Children.Add(label);

            var value = new TextBlock { Margin = new Thickness(8, 0, 0, 0) };
            value.Classes.Add("inum");
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, new Binding("Value"));
            value.Bind(TextBlock.ForegroundProperty, new Binding("Severity") { Converter = sev });
            grid.Children.Add(value);

            return grid;
        }

        // name + coverage bar over a 64px track + percentage
        internal Control BuildCoverageRow()
        {
            // The middle column is fixed at 64 so it matches the "64" passed to PctWidth below;
            // change both together or the fill will no longer line up with its track.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,64,34"), ColumnSpacing = 6, Margin = new Thickness(0, 1, 0, 1) };

            var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = this.FindResource("TextPri") as IBrush };
            Grid.SetColumn(name, 0);
            name.Bind(TextBlock.TextProperty, new Binding("Label"));
            grid.Children.Add(name);

            var track = new Border
            {
                Height = 8,
                CornerRadius = new CornerRadius(2),
                VerticalAlignment = VerticalAlignment.Center,
                Background = this.FindResource("Chrome2") as IBrush
            };
            Grid.SetColumn(track, 1);
            // Left alignment keeps the fill anchored at the track's start, so its bound width, not
            // stretching, decides how much of the track is covered.
            var fill = new Border { HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(2) };
            fill.Bind(Layoutable.WidthProperty, new Binding("Percent") { Converter = (IValueConverter)this.FindResource("PctWidth")!, ConverterParameter = "64" });
            fill.Bind(Border.BackgroundProperty, new Binding("Percent") { Converter = (IValueConverter)this.FindResource("Cover")! });
            track.Child = fill;
            grid.Children.Add(track);

            var pct = new TextBlock { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
            pct.Classes.Add("inum");
            Grid.SetColumn(pct, 2);
            // StringFormat appends the sign, so a Percent of 42 shows as "42%".
            pct.Bind(TextBlock.TextProperty, new Binding("Percent") { StringFormat = "{0}%" });
            grid.Children.Add(pct);

            return grid;
        }
    }
}
