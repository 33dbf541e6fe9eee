using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using renronix.ViewModels;

namespace renronix.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_6
    {
        /// <summary>
        /// Builds a one-way path to a single member. The INPC accessor re-reads the value whenever
        /// the source raises PropertyChanged for it.
        /// </summary>
        private static CompiledBinding BindTo(IPropertyInfo property, IValueConverter? converter = null)
        {
            var binding = new CompiledBinding(new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            // A null converter leaves the binding's default conversion in place.
            if (converter != null)
                binding.Converter = converter;
            return binding;
        }

        private static void UseResource(Control control, AvaloniaProperty property, string key)
        {
            // Binds to the resource rather than reading it once, so the value follows later
            // resource changes.
            control.Bind(property, control.GetResourceObservable(key));
        }

        /// <summary>
        /// Shared by Build_42 and Build_45. The "cell" class is what styles select on.
        /// </summary>
        private static TextBlock CreateCell()
        {
            var cell = new TextBlock();
            cell.Classes.Add("cell");
            cell.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.bxs()));
            return cell;
        }

        public static object Build_41(IServiceProvider serviceProvider)
        {
            var card = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8),
                Margin = new Thickness(0, 0, 0, 6)
            };
            UseResource(card, Border.BackgroundProperty, "Chrome");
            UseResource(card, Border.BorderBrushProperty, "Hairline");

            var stack = new StackPanel { Spacing = 2 };
            card.Child = stack;

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            title.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.bxh()));
            stack.Children.Add(title);

            var secondLine = new TextBlock();
            secondLine.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.bxk()));
            UseResource(secondLine, TextBlock.ForegroundProperty, "TextSec");
            // IsNotNull hides the line only for null. An empty string still takes up a row.
            secondLine.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.bxk(), ObjectConverters.IsNotNull));
            stack.Children.Add(secondLine);

            var thirdLine = new TextBlock { TextWrapping = TextWrapping.Wrap };
            thirdLine.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.bxn()));
            UseResource(thirdLine, TextBlock.ForegroundProperty, "TextSec");
            thirdLine.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.bxn(), ObjectConverters.IsNotNull));
            stack.Children.Add(thirdLine);

            return card;
        }

        public static object Build_42(IServiceProvider serviceProvider)
        {
            return CreateCell();
        }

        public static object Build_43(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("link");
            button.Bind(ToolTip.TipProperty, BindTo(XamlIlHelpers.bxv()));
            // The command lives on the window's view model, not on the row item. The path walks up
            // to the nearest Window and casts its DataContext.
            button.Bind(Button.CommandProperty, new CompiledBinding(new CompiledBindingPathBuilder()
                .Ancestor(typeof(Window), 0)
                .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<MainWindowViewModel>()
                .Property(XamlIlHelpers.bri(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build()));
            // The parameter is the same value shown in the text and the tooltip, so the command
            // receives exactly what the user sees.
            button.Bind(Button.CommandParameterProperty, BindTo(XamlIlHelpers.bxv()));

            // Long values are cut with an ellipsis here. The tooltip still shows them in full.
            var text = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            text.Bind(TextBlock.TextProperty, BindTo(XamlIlHelpers.bxv()));
            button.Content = text;

            return button;
        }

        public static object Build_44(IServiceProvider serviceProvider)
        {
            var badge = new Border
            {
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(6, 2, 6, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            UseResource(badge, Border.BackgroundProperty, "Chrome2");
            // Shown only while bxy is true. The badge text itself never changes.
            badge.Bind(Visual.IsVisibleProperty, BindTo(XamlIlHelpers.bxy()));

            var text = new TextBlock
            {
                Text = "nofollow",
                FontSize = 10
            };
            UseResource(text, TextBlock.FontFamilyProperty, "Mono");
            UseResource(text, TextBlock.ForegroundProperty, "TextSec");
            badge.Child = text;

            return badge;
        }

        public static object Build_45(IServiceProvider serviceProvider)
        {
            return CreateCell();
        }
    }
}
