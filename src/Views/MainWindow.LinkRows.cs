/*
 * Builds in code the controls for one crawled link in a list. Each row is a DockPanel: the crawl
 * status sits at the far right, the nofollow badge sits to its left, and the address button fills
 * the rest. Bindings such as Url, Status and Nofollow read from the row's own data item.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace renronix.Views
{
    public partial class MainWindow : Window
    {
        private Control BuildLinkButton()
        {
            var button = new Button();
            button.Classes.Add("link");
            button.Bind(ToolTip.TipProperty, new Binding("Url"));
            // The row's DataContext is the link item, so this binding climbs to the enclosing
            // Window to reach its DataContext's OpenUrlCommand, and the item's Url is passed as
            // the parameter.
            button.Bind(Button.CommandProperty, new Binding("DataContext.OpenUrlCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            button.Bind(Button.CommandParameterProperty, new Binding("Url"));

            var textBlock = new TextBlock();
            button.Content = textBlock;
            textBlock.Bind(TextBlock.TextProperty, new Binding("Url"));
            // Long addresses are cut off with an ellipsis rather than widening the row; the full
            // Url stays visible in the tooltip.
            textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
            return button;
        }

        // One link: the address button, its nofollow badge and its crawl status.
        private Control BuildLinkRow()
        {
            var status = new TextBlock();
            status.Classes.Add("num");
            status.Bind(TextBlock.TextProperty, new Binding("Status"));
            var row = new DockPanel();
            row.Children.Add(status);
            DockPanel.SetDock(status, Dock.Right);
            var badge = BuildNofollowBadge();
            row.Children.Add(badge);
            DockPanel.SetDock(badge, Dock.Right);
            // The button is added last because DockPanel gives the last child the space left over
            // by the right-docked children.
            row.Children.Add(BuildLinkButton());
            return row;
        }

        private Control BuildNofollowBadge()
        {
            var border = new Border();
            // The `as` casts leave the property null if the resource is missing or has another
            // type.
            border.Background = this.FindResource("Chrome2") as IBrush;
            border.CornerRadius = new Avalonia.CornerRadius(2.0, 2.0, 2.0, 2.0);
            border.Padding = new Avalonia.Thickness(6.0, 1.0, 6.0, 1.0);
            border.Margin = new Avalonia.Thickness(6.0, 2.0, 6.0, 2.0);
            border.HorizontalAlignment = HorizontalAlignment.Left;
            border.VerticalAlignment = VerticalAlignment.Center;
            // The badge is hidden unless the item's Nofollow value is true.
            border.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("Nofollow"));

            var textBlock = new TextBlock();
            border.Child = textBlock;
            textBlock.Text = "nofollow";
            textBlock.FontSize = 10.0;
            textBlock.FontFamily = this.FindResource("Mono") as FontFamily;
            textBlock.Foreground = this.FindResource("TextSec") as IBrush;
            return border;
        }

        private Control BuildNumberCell()
        {
            var textBlock = new TextBlock();
            textBlock.Classes.Add("num");
            textBlock.Bind(TextBlock.TextProperty, new Binding("Count"));
            return textBlock;
        }
    }
}
