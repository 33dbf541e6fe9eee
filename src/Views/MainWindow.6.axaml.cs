using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using CompiledAvaloniaXaml;
using renronix.ViewModels;

namespace renronix.Views
{
    public partial class MainWindow : Window
    {
        private partial class XamlClosure_6
        {
            /// <summary>Row with a name and three right-aligned counts.</summary>
            public static object Build_20(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<MainWindow> context = CreateContext(serviceProvider);
                var grid = new Grid();
                // The root is recorded before any child is built, so lookups made while building
                // the children can reach it.
                context.IntermediateRoot = grid;
                ((ISupportInitialize)grid).BeginInit();
                context.PushParent(grid);
                // Fixed count columns of 34 + 34 + 36 = 104 px keep the counts lined up across
                // rows. The star name column takes the rest, e.g. 296 px of a 400 px row.
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(34, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(34, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(36, GridUnitType.Pixel)),
                };
                grid.Margin = new Thickness(0, 1, 0, 1);

                var nameText = new TextBlock();
                ((ISupportInitialize)nameText).BeginInit();
                // Each child joins its parent before being pushed and bound, so its resource and
                // binding lookups can walk up through the parent chain.
                grid.Children.Add(nameText);
                context.PushParent(nameText);
                Grid.SetColumn(nameText, 0);
                nameText.Bind(TextBlock.TextProperty,
                    ProvideBinding(context, TextBlock.TextProperty, PropertyBinding(XamlIlHelpers.bqd())));
                SetOrBind(nameText, TextBlock.ForegroundProperty,
                    ProvideResource(context, TextBlock.ForegroundProperty, "TextPri"));
                context.PopParent();
                ((ISupportInitialize)nameText).EndInit();

                // Columns 1 to 3 match the three fixed-width definitions above.
                AddNumberCell(context, grid, 1, XamlIlHelpers.bqg());
                AddNumberCell(context, grid, 2, XamlIlHelpers.bqj());
                AddNumberCell(context, grid, 3, XamlIlHelpers.bqm());

                context.PopParent();
                ((ISupportInitialize)grid).EndInit();
                return grid;
            }

            /// <summary>Row with a button that opens the address in the browser, beside the address.</summary>
            public static object Build_21(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<MainWindow> context = CreateContext(serviceProvider);
                var grid = new Grid();
                context.IntermediateRoot = grid;
                ((ISupportInitialize)grid).BeginInit();
                context.PushParent(grid);
                // The button column sizes to its content: the 11 px icon plus 4 + 4 padding, at
                // least 19 px. The address takes the remaining width.
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                };

                var openButton = new Button();
                ((ISupportInitialize)openButton).BeginInit();
                grid.Children.Add(openButton);
                context.PushParent(openButton);
                Grid.SetColumn(openButton, 0);
                openButton.Classes.Add("link");
                openButton.Padding = new Thickness(4, 0, 4, 0);
                ToolTip.SetTip(openButton, "Open in browser");
                AutomationProperties.SetName(openButton, "Open URL in browser");
                // The command comes from the window's MainWindowViewModel, found by walking up to
                // the Window ancestor. The row's own DataContext is the item, which is used below
                // as the parameter.
                var commandBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Ancestor(typeof(Window), 0)
                    .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<MainWindowViewModel>()
                    .Property(XamlIlHelpers.bri(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
                openButton.Bind(Button.CommandProperty,
                    ProvideBinding(context, Button.CommandProperty, commandBinding));
                // The parameter is the same brl value shown as the text and tooltip, so the button
                // acts on the address the row displays.
                openButton.Bind(Button.CommandParameterProperty,
                    ProvideBinding(context, Button.CommandParameterProperty, PropertyBinding(XamlIlHelpers.brl())));

                var icon = new PathIcon();
                ((ISupportInitialize)icon).BeginInit();
                openButton.Content = icon;
                context.PushParent(icon);
                SetOrBind(icon, PathIcon.DataProperty,
                    ProvideResource(context, PathIcon.DataProperty, "IconOpenLink"));
                icon.Width = 11;
                icon.Height = 11;
                SetOrBind(icon, TemplatedControl.ForegroundProperty,
                    ProvideResource(context, TemplatedControl.ForegroundProperty, "Accent"));
                context.PopParent();
                ((ISupportInitialize)icon).EndInit();
                context.PopParent();
                ((ISupportInitialize)openButton).EndInit();

                var addressText = new TextBlock();
                ((ISupportInitialize)addressText).BeginInit();
                grid.Children.Add(addressText);
                context.PushParent(addressText);
                Grid.SetColumn(addressText, 1);
                addressText.Classes.Add("cell");
                addressText.Bind(TextBlock.TextProperty,
                    ProvideBinding(context, TextBlock.TextProperty, PropertyBinding(XamlIlHelpers.brl())));
                addressText.Bind(ToolTip.TipProperty,
                    ProvideBinding(context, ToolTip.TipProperty, PropertyBinding(XamlIlHelpers.brl())));
                context.PopParent();
                ((ISupportInitialize)addressText).EndInit();

                context.PopParent();
                ((ISupportInitialize)grid).EndInit();
                return grid;
            }

            /// <summary>Cell showing a status value, filled and colored by that status.</summary>
            public static object Build_22(IServiceProvider serviceProvider)
            {
                XamlIlContext.Context<MainWindow> context = CreateContext(serviceProvider);
                var border = new Border();
                context.IntermediateRoot = border;
                ((ISupportInitialize)border).BeginInit();
                context.PushParent(border);
                border.Classes.Add("numfill");

                CompiledBindingExtension backgroundBinding = PropertyBinding(XamlIlHelpers.bro());
                // The binding is pushed as the current parent while its converter resource is
                // resolved. It is popped before binding, so the border is the parent again.
                context.PushParent(backgroundBinding);
                backgroundBinding.Converter =
                    (IValueConverter)ProvideResource(context, XamlIlHelpers.bhb(), "Status");
                // Only this binding passes "bg". The foreground binding uses the same "Status"
                // converter with no parameter, and that parameter is the only difference between
                // the two.
                backgroundBinding.ConverterParameter = "bg";
                context.PopParent();
                border.Bind(Border.BackgroundProperty,
                    ProvideBinding(context, Border.BackgroundProperty, backgroundBinding));

                var statusText = new TextBlock();
                ((ISupportInitialize)statusText).BeginInit();
                border.Child = statusText;
                context.PushParent(statusText);
                statusText.Classes.Add("num");
                // Background, text and foreground all follow the same bro value, so the cell's
                // fill and colour change together with the status shown.
                statusText.Bind(TextBlock.TextProperty,
                    ProvideBinding(context, TextBlock.TextProperty, PropertyBinding(XamlIlHelpers.bro())));

                CompiledBindingExtension foregroundBinding = PropertyBinding(XamlIlHelpers.bro());
                context.PushParent(foregroundBinding);
                foregroundBinding.Converter =
                    (IValueConverter)ProvideResource(context, XamlIlHelpers.bhb(), "Status");
                context.PopParent();
                statusText.Bind(TextBlock.ForegroundProperty,
                    ProvideBinding(context, TextBlock.ForegroundProperty, foregroundBinding));

                context.PopParent();
                ((ISupportInitialize)statusText).EndInit();
                context.PopParent();
                ((ISupportInitialize)border).EndInit();
                return border;
            }

            private static void AddNumberCell(XamlIlContext.Context<MainWindow> context, Grid grid, int column, IPropertyInfo property)
            {
                var numberText = new TextBlock();
                ((ISupportInitialize)numberText).BeginInit();
                grid.Children.Add(numberText);
                context.PushParent(numberText);
                Grid.SetColumn(numberText, column);
                numberText.Classes.Add("inum");
                numberText.Bind(TextBlock.TextProperty,
                    ProvideBinding(context, TextBlock.TextProperty, PropertyBinding(property)));
                // Set as a local value, so it takes priority over any alignment the "inum" class
                // style sets.
                numberText.HorizontalAlignment = HorizontalAlignment.Right;
                context.PopParent();
                ((ISupportInitialize)numberText).EndInit();
            }

            /// <summary>
            /// Binds to the given property on the element's own DataContext (the row item). The
            /// INPC accessor lets the text follow the item's PropertyChanged notifications.
            /// </summary>
            private static CompiledBindingExtension PropertyBinding(IPropertyInfo property)
            {
                return new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            }

            private static CompiledBinding ProvideBinding(XamlIlContext.Context<MainWindow> context, AvaloniaProperty targetProperty, CompiledBindingExtension extension)
            {
                // The extension reads the target property from the context while producing its
                // value. It is cleared afterwards so the next ProvideValue does not see a stale
                // target.
                context.ProvideTargetProperty = targetProperty;
                CompiledBinding binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                return binding;
            }

            private static object ProvideResource(XamlIlContext.Context<MainWindow> context, object targetProperty, string key)
            {
                // Same set-then-clear rule as ProvideBinding, so the resource lookup sees the
                // property it is resolving for.
                context.ProvideTargetProperty = targetProperty;
                object value = new StaticResourceExtension(key).ProvideValue(context);
                context.ProvideTargetProperty = null;
                return value;
            }

            private static void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object value)
            {
                // A resource lookup may return a binding rather than a plain value. A binding has
                // to be attached with Bind; SetValue would store the binding object itself.
                if (value is BindingBase binding)
                    target.Bind(property, binding);
                else
                    target.SetValue(property, value);
            }
        }
    }
}
