/*
 * Builds the two cell templates for heading rows. One is a count cell: a filled border around a
 * number, bound to Count. The other is a heading row: an H-level badge beside the heading text,
 * bound to Level and Text. Both take converters, brushes and fonts from window resources by key,
 * and their bindings resolve against each row's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

#nullable disable
namespace renronix.Views;

public partial class MainWindow : Window
{
  private Control BuildCountCell()
  {
    Border border = new Border();
    border.Classes.Add("numfill");
    // The border passes "bg" as converter parameter and the text passes none, so the one "Count"
    // converter can tell the background request from the foreground one.
    border.Bind(Border.BackgroundProperty, new Binding("Count")
    {
      Converter = (IValueConverter) this.FindResource("Count"),
      ConverterParameter = "bg"
    });
    TextBlock textBlock = new TextBlock();
    border.Child = textBlock;
    textBlock.Classes.Add("num");
    textBlock.Bind(TextBlock.TextProperty, new Binding("Count"));
    textBlock.Bind(TextBlock.ForegroundProperty, new Binding("Count")
    {
      Converter = (IValueConverter) this.FindResource("Count")
    });
    return border;
  }

  /// <summary>
  /// The row's left margin comes from Level through the "HeadingIndent" converter, so deeper
  /// headings sit further right.
  /// </summary>
  private Control BuildHeadingRow()
  {
    StackPanel stackPanel = new StackPanel();
    stackPanel.Orientation = Orientation.Horizontal;
    stackPanel.Spacing = 8.0;
    stackPanel.Bind(Layoutable.MarginProperty, new Binding("Level")
    {
      Converter = (IValueConverter) this.FindResource("HeadingIndent")
    });
    Border badge = new Border();
    stackPanel.Children.Add(badge);
    badge.Background = (IBrush) this.FindResource("AccentBg");
    badge.CornerRadius = new CornerRadius(2.0);
    badge.Padding = new Thickness(5.0, 0.0, 5.0, 0.0);
    badge.VerticalAlignment = VerticalAlignment.Center;
    // The fixed height and centred alignment stop the badge from stretching to the height of
    // wrapped heading text.
    badge.Height = 16.0;
    TextBlock levelText = new TextBlock();
    badge.Child = levelText;
    // For example, Level 2 shows as "H2".
    levelText.Bind(TextBlock.TextProperty, new Binding("Level")
    {
      StringFormat = "H{0}"
    });
    levelText.FontSize = 10.0;
    levelText.FontFamily = (FontFamily) this.FindResource("Mono");
    levelText.Foreground = (IBrush) this.FindResource("Accent");
    TextBlock headingText = new TextBlock();
    stackPanel.Children.Add(headingText);
    headingText.Bind(TextBlock.TextProperty, new Binding("Text"));
    headingText.TextWrapping = TextWrapping.Wrap;
    headingText.Foreground = (IBrush) this.FindResource("TextPri");
    return stackPanel;
  }
}
