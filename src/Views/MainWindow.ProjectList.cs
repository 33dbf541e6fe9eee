/*
 * Renders the main window's project list and handles its buttons. Each ProjectGroup gets a
 * template built in code: a header row with an expand toggle, the domain and summary, and
 * Re-crawl, Compare and Delete buttons, then a list of the group's crawls that shows only while
 * the group is expanded. The toggle flips the group's IsExpanded, and Re-crawl calls the window
 * view model's command with the domain. Compare opens a separate window for the domain. Delete
 * asks for confirmation in a modal dialog before passing the domain to the view model's delete
 * command.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using renronix.Models;
using renronix.Services;
using renronix.ViewModels;

namespace renronix.Views;

public partial class MainWindow : Window
{
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Base handling runs first. Enter runs StartCommand only while the target URL box has
        // focus, so Enter in other controls is left alone.
        base.OnKeyDown(e);
        if (e.Key == Key.Enter && TargetUrlBox?.IsFocused == true)
            ((MainWindowViewModel?)DataContext)?.StartCommand.Execute(null);
    }

    private void OnToggleProjectClick(object? sender, RoutedEventArgs e)
    {
        // The template sets each button's DataContext to its ProjectGroup, so the clicked group is
        // read from there. Any other sender is ignored.
        if (sender is Button { DataContext: ProjectGroup group })
            group.IsExpanded = !group.IsExpanded;
    }

    private async void OnCompareProjectClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: ProjectGroup group }) return;
        // Without the main view model as DataContext, no compare window opens, even though the
        // view model itself is not used below.
        if (DataContext is not MainWindowViewModel) return;

        // The view model preselects the project's two newest crawls.
        new CompareWindow { DataContext = new CompareViewModel(null, group.Domain) }.Show(this);
    }

    private async void OnDeleteProjectClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: ProjectGroup group } btn) return;
        if (DataContext is not MainWindowViewModel vm) return;

        // The owner is the window that holds the button, or this window as a fallback. The dialog
        // centers on its owner.
        var owner = TopLevel.GetTopLevel(btn) as Window ?? this;

        var msgBox = new Window
        {
            Title                 = "Delete project",
            Width                 = 400,
            Height                = 180,
            CanResize             = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content               = new Avalonia.Controls.StackPanel
            {
                Margin  = new Avalonia.Thickness(20),
                Spacing = 16,
                Children =
                {
                    new Avalonia.Controls.TextBlock
                    {
                        // For example, a group with 1 crawl reads "all 1 crawl" and a group with 3
                        // reads "all 3 crawls".
                        Text         = $"Delete project '{group.Domain}' and all {group.Crawls.Count} " +
                                       $"crawl{(group.Crawls.Count == 1 ? "" : "s")}? This cannot be undone.",
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    },
                    new Avalonia.Controls.StackPanel
                    {
                        Orientation         = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing             = 8,
                        Children =
                        {
                            new Avalonia.Controls.Button { Content = "Cancel", Width = 80, Classes = { "tool" } },
                            new Avalonia.Controls.Button
                            {
                                Content = "Delete",
                                Width   = 80,
                                Classes = { "accent" },
                            },
                        },
                    },
                },
            },
        };

        // The buttons are created inline, so they are found again by position: child 1 of the
        // panel is the button row, which holds Cancel then Delete. Reordering the initializer's
        // children would break these casts.
        var panel   = (Avalonia.Controls.StackPanel)msgBox.Content!;
        var btnRow  = (Avalonia.Controls.StackPanel)panel.Children[1];
        var cancelBtn = (Avalonia.Controls.Button)btnRow.Children[0];
        var deleteBtn = (Avalonia.Controls.Button)btnRow.Children[1];
        // The value given to Close becomes the dialog result that ShowDialog returns.
        cancelBtn.Click += (_, _) => msgBox.Close(false);
        deleteBtn.Click += (_, _) => msgBox.Close(true);
        // Enter triggers Delete and Escape triggers Cancel.
        deleteBtn.IsDefault = true;
        cancelBtn.IsCancel  = true;

        var confirmed = await msgBox.ShowDialog<bool>(owner);
        // Only a true result from the Delete button goes on to the deletion.
        if (!confirmed) return;

        vm.DeleteProjectCommand.Execute(group.Domain);
    }

    /// <summary>
    /// The factory runs once per rendered item and builds new controls and handler hookups each
    /// time. The item's DataContext is the ProjectGroup, so the relative bindings below resolve
    /// against the group.
    /// </summary>
    private FuncDataTemplate<ProjectGroup> CreateProjectGroupTemplate() => new((_, _) =>
    {
        var toggleBtn = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin            = new Thickness(0, 0, 6, 0),
        };
        toggleBtn.Classes.Add("tool");
        toggleBtn.Click += OnToggleProjectClick;
        // The chevron converter turns IsExpanded into the button content. If the resource is
        // missing or is not a converter, the as-cast yields null and the binding runs unconverted.
        toggleBtn.Bind(ContentControl.ContentProperty, new Binding(nameof(ProjectGroup.IsExpanded))
        {
            Converter = this.FindResource("ChevronGlyph") as IValueConverter,
        });
        Grid.SetColumn(toggleBtn, 0);

        var domainText = new TextBlock
        {
            FontWeight   = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        domainText.Bind(TextBlock.TextProperty, new Binding(nameof(ProjectGroup.Domain)));

        var summaryText = new TextBlock
        {
            Foreground   = this.FindResource("TextSec") as IBrush,
            FontSize     = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        summaryText.Bind(TextBlock.TextProperty, new Binding(nameof(ProjectGroup.SummaryLine)));

        var titlePanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children          = { domainText, summaryText },
        };
        Grid.SetColumn(titlePanel, 1);

        var recrawlBtn = new Button
        {
            Content           = "Re-crawl",
            Margin            = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        recrawlBtn.Classes.Add("tool");
        ToolTip.SetTip(recrawlBtn, "Crawl this domain again");
        // The item's DataContext is the group, not the view model, so the command is taken from
        // the enclosing Window's DataContext. The group's Domain is bound as the parameter.
        recrawlBtn.Bind(Button.CommandProperty, new Binding("DataContext.ReCrawlProjectCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        });
        recrawlBtn.Bind(Button.CommandParameterProperty, new Binding(nameof(ProjectGroup.Domain)));
        Grid.SetColumn(recrawlBtn, 2);

        var compareBtn = new Button
        {
            Margin            = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Content           = new PathIcon
            {
                Data   = this.FindResource("IconCompare") as Geometry,
                Width  = 11,
                Height = 11,
            },
        };
        compareBtn.Classes.Add("tool");
        ToolTip.SetTip(compareBtn, "Compare crawls in this project");
        AutomationProperties.SetName(compareBtn, "Compare project crawls");
        compareBtn.Click += OnCompareProjectClick;
        Grid.SetColumn(compareBtn, 3);

        var deleteBtn = new Button
        {
            Margin            = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Content           = new PathIcon
            {
                Data   = this.FindResource("IconClose") as Geometry,
                Width  = 11,
                Height = 11,
            },
        };
        deleteBtn.Classes.Add("tool");
        ToolTip.SetTip(deleteBtn, "Delete this project and all its crawls");
        AutomationProperties.SetName(deleteBtn, "Delete this project");
        deleteBtn.Click += OnDeleteProjectClick;
        Grid.SetColumn(deleteBtn, 4);

        // Only the title column is star-sized, so it takes the leftover width and its text trims
        // with an ellipsis. The toggle and the three buttons keep their natural width.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
            Children          = { toggleBtn, titlePanel, recrawlBtn, compareBtn, deleteBtn },
        };

        // Crawls are rendered with the snapshot template.
        var snapshotList = new ItemsControl
        {
            ItemTemplate = CreateSnapshotTemplate(),
        };
        snapshotList.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(ProjectGroup.Crawls)));
        // Binding visibility to IsExpanded leaves collapsed groups showing only their header.
        snapshotList.Bind(Visual.IsVisibleProperty, new Binding(nameof(ProjectGroup.IsExpanded)));

        // The brushes come from the window's resources at build time. A missing or wrongly typed
        // resource gives null through the as-cast.
        return new Border
        {
            Background      = this.FindResource("Chrome") as IBrush,
            BorderBrush     = this.FindResource("Hairline") as IBrush,
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(4),
            Padding         = new Thickness(8),
            Margin          = new Thickness(0, 0, 0, 6),
            Child           = new StackPanel
            {
                Spacing  = 6,
                Children = { header, snapshotList },
            },
        };
    });
}
