/*
 * Builds severity-coloured cells in code. Each public builder passes a severity path, a text path
 * and a style class to one shared helper. The helper returns a Border whose background, and a
 * child TextBlock whose foreground, both bind to the same severity value through the converter
 * stored under the resource key "Sev". The text comes from the separate text path.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace renronix.Views;

public partial class MainWindow : Window
{
    private partial class SeverityCellTemplates
    {
        public static object BuildSeverityCellA(IServiceProvider serviceProvider)
        {
            return BuildSeverityCell(serviceProvider, "SeverityA", "ValueA", "num");
        }

        public static object BuildSeverityCellB(IServiceProvider serviceProvider)
        {
            return BuildSeverityCell(serviceProvider, "SeverityB", "ValueB", "num");
        }

        public static object BuildSeverityCellC(IServiceProvider serviceProvider)
        {
            return BuildSeverityCell(serviceProvider, "SeverityC", "ValueC", "num");
        }

        public static object BuildSeverityCellD(IServiceProvider serviceProvider)
        {
            // Unlike A to C, this cell shows a text property and uses the cell class instead of
            // num.
            return BuildSeverityCell(serviceProvider, "SeverityD", "TextD", "cell");
        }

        private static Border BuildSeverityCell(IServiceProvider serviceProvider, string severityPath, string textPath, string textClass)
        {
            var border = new Border();
            border.Classes.Add("numfill");
            // The "bg" parameter lets the one converter tell this background request apart from
            // the foreground binding below, which passes no parameter.
            border.Bind(Border.BackgroundProperty, new Binding(severityPath)
            {
                Converter = ResolveSeverityConverter(serviceProvider),
                ConverterParameter = "bg"
            });

            var text = new TextBlock();
            border.Child = text;
            text.Classes.Add(textClass);
            // With no source set, these paths resolve against the inherited DataContext.
            text.Bind(TextBlock.TextProperty, new Binding(textPath));
            text.Bind(TextBlock.ForegroundProperty, new Binding(severityPath)
            {
                Converter = ResolveSeverityConverter(serviceProvider)
            });

            return border;
        }

        private static IValueConverter ResolveSeverityConverter(IServiceProvider serviceProvider)
        {
            // Resolved through the caller's provider on every call, so each cell looks it up
            // twice. A non-null resource of another type fails this cast.
            return (IValueConverter)new StaticResourceExtension("Sev").ProvideValue(serviceProvider);
        }
    }
}
