/*
 * Builds, in code, the Avalonia controls for table cells, image rows and a Lighthouse audit tab,
 * and wires their bindings to whatever DataContext each control receives from the template or host
 * that shows it. Each builder returns a new control tree per call, so no instance is shared
 * between rows. The link cell sends clicks to OpenUrlCommand on the enclosing Window's DataContext
 * and passes the row's Url. Brushes and fonts are read from application resources once, when a
 * control is built, so later changes to those entries do not reach controls that already exist.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using renronix.Models;

namespace renronix.Views;

public partial class MainWindow : Window
{
// -----------------------------
// Cell builders
// -----------------------------
private Control BuildLinkCell() =>
    new Button
    {
        Classes = { "link" },
        [!ToolTip.TipProperty] = new Binding("Url"),
        [!Button.CommandProperty] = new Binding("DataContext.OpenUrlCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window)
            }
        },
        [!Button.CommandParameterProperty] = new Binding("Url"),
        Content = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Url"),
            TextTrimming = TextTrimming.CharacterEllipsis
        }
    };

/// <summary>
/// Shows the bound Title with the "cell" style class; unlike the link cell it sets no trimming, so
/// overflow handling is left to the styles for that class.
/// </summary>
private Control BuildTextCell() =>
    new TextBlock
    {
        Classes = { "cell" },
        [!TextBlock.TextProperty] = new Binding("Title")
    };

/// <summary>
/// Visible only while the bound MissingAlt is true, so it flags a missing alt text; the label
/// "missing" is fixed, not bound.
/// </summary>
private Control BuildMissingBadge() =>
    new Border
    {
        Background = (IBrush)Application.Current!.Resources["CritBg"]!,
        CornerRadius = new CornerRadius(2),
        Padding = new Thickness(6, 1, 6, 1),
        Margin = new Thickness(6, 2, 6, 2),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        [!Visual.IsVisibleProperty] = new Binding("MissingAlt"),
        Child = new TextBlock
        {
            Text = "missing",
            FontSize = 10,
            Foreground = (IBrush)Application.Current!.Resources["CritFg"]!,
            FontFamily = (FontFamily)Application.Current!.Resources["Mono"]!
        }
    };

/// <summary>
/// Lays out the badge, the Src text and the Alt text left to right in one row. A hidden badge takes
/// no layout space, so with MissingAlt false the Src text starts at the left edge, and with
/// MissingAlt true it follows the badge and its 6-unit margins. The Alt text keeps a 10-unit left
/// gap and uses the TextSec brush.
/// </summary>
private Control BuildImageRow() =>
    new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Children =
        {
            BuildMissingBadge(),
            new TextBlock { VerticalAlignment = VerticalAlignment.Center, [!TextBlock.TextProperty] = new Binding("Src") },
            new TextBlock
            {
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (IBrush)Application.Current!.Resources["TextSec"]!,
                [!TextBlock.TextProperty] = new Binding("Alt")
            }
        }
    };

/// <summary>
/// A bare TextBlock bound to Value with no class or local styling, so its look comes only from
/// inherited and default styles.
/// </summary>
private Control BuildValueCell() =>
    new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Value")
    };

// -----------------------------
// Audit tab builder
// -----------------------------
private Control BuildAuditTab(List<LighthouseAudit> items) =>
    new ScrollViewer
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        Content = new StackPanel
        {
            Margin = new Thickness(12),
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    // The text and its colour both bind to Score. The Score converter turns
                    // the same score text into a brush, so the number and its colour always agree.
                    // The Score, HasItems and Mono keys must be present in the application
                    // resources, because each lookup is forced non-null.
                    [!TextBlock.TextProperty] = new Binding("Score"),
                    FontSize = 30,
                    FontWeight = FontWeight.SemiBold,
                    FontFamily = (FontFamily)Application.Current!.Resources["Mono"]!,
                    [!TextBlock.ForegroundProperty] = new Binding("Score")
                    {
                        Converter = (IValueConverter)Application.Current!.Resources["Score"]!
                    }
                },

                new TextBlock
                {
                    Classes = { "emptytab" },
                    Margin = new Thickness(0),
                    Text = "No issues found in this category.",
                    [!Visual.IsVisibleProperty] = new Binding("Audits")
                    {
                        Converter = (IValueConverter)Application.Current!.Resources["HasItems"]!,
                        ConverterParameter = "inv"
                    }
                },

                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Audits"),
                    [!Visual.IsVisibleProperty] = new Binding("Audits")
                    {
                        Converter = (IValueConverter)Application.Current!.Resources["HasItems"]!
                    },

                    ItemTemplate = new FuncDataTemplate<LighthouseAudit>((_, _) => BuildAuditRow())
                }
            }
        }
    };

/// <summary>
/// Each audit item gets its own row, because the item template calls this builder once per item and
/// ignores the arguments it is passed. The bindings therefore resolve against the item that the row
/// receives as its DataContext. The Title and Description texts wrap, while DisplayValue uses the
/// Mono font and does not wrap.
/// </summary>
private Control BuildAuditRow() =>
    new StackPanel
    {
        Spacing = 2,
        Children =
        {
            new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("Title") },
            new TextBlock
            {
                FontFamily = (FontFamily)Application.Current!.Resources["Mono"]!,
                [!TextBlock.TextProperty] = new Binding("DisplayValue")
            },
            new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Foreground = (IBrush)Application.Current!.Resources["TextSec"]!,
                [!TextBlock.TextProperty] = new Binding("Description")
            }
        }
    };
}
