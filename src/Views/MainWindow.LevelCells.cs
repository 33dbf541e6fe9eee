/*
 * Builds the cells of a grid's severity and index columns in code, resolving static resources
 * through the service provider each builder is given. The four level builders share one helper. It
 * wraps bound text in a filled border and drives both the fill and the text color from a level
 * property through the "Sev" converter. The index cell is a right-aligned number, muted with the
 * "TextSec" brush.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace renronix.Views
{
    public partial class MainWindow : Window
    {
        private partial class SeverityCellTemplates
        {
            public static object BuildLevelCell1(IServiceProvider serviceProvider)
            {
                return BuildSeverityCell(serviceProvider, "Level1", "Value1", "num", false);
            }

            public static object BuildLevelCell2(IServiceProvider serviceProvider)
            {
                // Only level 2 centers its text; levels 2 and 4 use the "cell" class, while levels
                // 1 and 3 use "num".
                return BuildSeverityCell(serviceProvider, "Level2", "Value2", "cell", true);
            }

            public static object BuildLevelCell3(IServiceProvider serviceProvider)
            {
                return BuildSeverityCell(serviceProvider, "Level3", "Value3", "num", false);
            }

            public static object BuildLevelCell4(IServiceProvider serviceProvider)
            {
                return BuildSeverityCell(serviceProvider, "Level4", "Value4", "cell", false);
            }

            public static object BuildIndexCell(IServiceProvider serviceProvider)
            {
                var text = new TextBlock();
                text.Classes.Add("num");
                text.Bind(TextBlock.TextProperty, new Binding("Index"));
                text.Margin = new Thickness(0.0, 0.0, 6.0, 0.0);
                text.HorizontalAlignment = HorizontalAlignment.Right;
                // When "TextSec" does not resolve to an IBrush, the text keeps its default
                // foreground.
                object foreground = new StaticResourceExtension("TextSec").ProvideValue(serviceProvider);
                if (foreground is IBrush brush)
                {
                    text.Foreground = brush;
                }
                return text;
            }

            private static Border BuildSeverityCell(IServiceProvider serviceProvider, string levelPath, string textPath, string textClass, bool centered)
            {
                var border = new Border();
                border.Classes.Add("numfill");
                // The "bg" parameter is what tells this fill binding apart from the foreground
                // binding below, which uses the same converter without a parameter.
                border.Bind(Border.BackgroundProperty, new Binding(levelPath)
                {
                    Converter = FindSeverityConverter(serviceProvider),
                    ConverterParameter = "bg"
                });

                var text = new TextBlock();
                border.Child = text;
                text.Classes.Add(textClass);
                if (centered)
                {
                    text.HorizontalAlignment = HorizontalAlignment.Center;
                }
                text.Bind(TextBlock.TextProperty, new Binding(textPath));
                // The color comes from the level property, not the displayed value, so the text
                // and its fill follow the same level.
                text.Bind(TextBlock.ForegroundProperty, new Binding(levelPath)
                {
                    Converter = FindSeverityConverter(serviceProvider)
                });
                return border;
            }

            private static IValueConverter FindSeverityConverter(IServiceProvider serviceProvider)
            {
                // The "as" cast yields null when the resource is not an IValueConverter, and the
                // bindings then carry no converter.
                return new StaticResourceExtension("Sev").ProvideValue(serviceProvider) as IValueConverter;
            }
        }
    }
}
