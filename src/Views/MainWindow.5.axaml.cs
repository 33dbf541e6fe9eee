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
        public MainWindow()
        {
            InitializeComponent();
        }

        // clamp to this window's current size so the lower limits always fit while keeping the chosen footprint
        private void FitToView()
        {
            // Maximised or minimised windows are left alone so their size is not fed back into the
            // view model.
            if (DataContext is not MainWindowVm vm || WindowState != WindowState.Normal) return;
            // Bounds can still be zero before the first layout pass, so the requested Width/Height
            // serve as the fallback; if both are non-positive nothing is fitted.
            var ww = Bounds.Width > 0 ? Bounds.Width : Width;
            var wh = Bounds.Height > 0 ? Bounds.Height : Height;
            if (ww <= 0 || wh <= 0) return;
            vm.FitToView(ww, wh);
        }

        /// <summary>
        /// Fitted once on open and again on every resize so the view model always sees the current
        /// footprint.
        /// </summary>
        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            FitToView();
        }

        protected override void OnResized(WindowResizedEventArgs e)
        {
            base.OnResized(e);
            FitToView();
        }

        // label + value row, both coloured by severity
        internal Control BuildSeverityRow()
        {
            // Throws if the "Sev" resource is missing, because the cast and null-forgiving
            // operator assume it exists.
            var sev = (IValueConverter)this.FindResource("Sev")!;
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
            // Fixed 64px bar column and 34px percentage column keep bars aligned across rows,
            // while the name takes the remaining space.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,64,34"), ColumnSpacing = 6, Margin = new Thickness(0, 1, 0, 1) };

            var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = this.FindResource("TextPri") as IBrush };
            Grid.SetColumn(name, 0);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            grid.Children.Add(name);

            var track = new Border
            {
                Height = 8,
                CornerRadius = new CornerRadius(2),
                VerticalAlignment = VerticalAlignment.Center,
                Background = this.FindResource("Chrome2") as IBrush
            };
            Grid.SetColumn(track, 1);
            var fill = new Border { HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(2) };
            // The parameter is the 64px track width, matching the middle column, so the fill
            // scales from the percentage; e.g. 50 gives 32px.
            fill.Bind(Layoutable.WidthProperty, new Binding("Percent") { Converter = (IValueConverter)this.FindResource("PctWidth")!, ConverterParameter = "64" });
            fill.Bind(Border.BackgroundProperty, new Binding("Percent") { Converter = (IValueConverter)this.FindResource("Cover")! });
            track.Child = fill;
            grid.Children.Add(track);

            var pct = new TextBlock { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
            pct.Classes.Add("inum");
            Grid.SetColumn(pct, 2);
            pct.Bind(TextBlock.TextProperty, new Binding("Percent") { StringFormat = "{0}%" });
            grid.Children.Add(pct);

            return grid;
        }

        private void RowDoubleTapped(object? sender, TappedEventArgs e)   // per-player panel (click a row in any tab)
        {
            if (DataContext is MainWindowVm vm && vm.Selected != null) vm.OpenPlayer();
        }

        private void RowTapped(object? sender, TappedEventArgs e)   // library: open only modified players (Con/Oth/orange names), not a new panel
        {
            // Taps on unmodified players, or with nothing selected, do nothing here; the
            // double-tap handler still opens those.
            if (DataContext is not MainWindowVm vm || vm.Selected == null || !vm.Selected.HasAnyModifier) return;
            var dg = Avalonia.VisualTree.VisualExtensions.FindAncestorOfType<DataGrid>(e.Source as Avalonia.Visual);
            // Bails out when no row is selected, the pointer is missing or the grid is not
            // attached to a visual root, since the hit transform below needs that root.
            if (dg == null || dg.SelectedIndex < 0 || e.Pointer == null || dg.GetVisualRoot() == null) return;
            var pt = e.GetPosition(null);
            // Window-relative tap point mapped into the grid's coordinates so it can be compared
            // against column widths; taps left of, right of or above the grid are ignored.
            var dgHit = ((Avalonia.Visual)dg.GetVisualRoot()!).TransformToVisual(dg)!.Value.Transform(pt);   // window coords -> grid coords
            if (dgHit.X < 0 || dgHit.X > dg.Bounds.Width || dgHit.Y < 0) return;
            // Only a tap whose X falls within the first column's width, when that column sorts by
            // NameSort, opens the player; columns with zero ActualWidth are skipped.
            foreach (var c in dg.Columns)
                if (string.Equals(c.SortMemberPath, "NameSort", StringComparison.Ordinal) && c.ActualWidth > 0 && dgHit.X <= c.ActualWidth)
                { vm.OpenPlayer(); return; }
        }

        private void INameClick(object? sender, TappedEventArgs e)   // SI orange player-ID link
        {
            if (sender is SelectableTextBlock tb && tb.DataContext is MainWindowVm vm && vm.Selected != null)
                vm.OpenIndividualPlayer(vm.Selected);
        }

        private void OtherNameClick(object? sender, TappedEventArgs e)   // other-set [ID-Name] row link
        {
            if (sender is SelectableTextBlock tb && tb.DataContext is MainWindowVm vm && vm.Selected != null)
                vm.OpenOtherPlayer(vm.Selected);
        }

        private void LevClick(object? sender, TappedEventArgs e)
        {
            if (DataContext is MainWindowVm vm)
            {
                var dg = Avalonia.VisualTree.VisualExtensions.FindAncestorOfType<DataGrid>(e.Source as Avalonia.Visual);
                // Reassigning the same index keeps the row selected before the Lev view reads the
                // selection.
                if (dg != null) dg.SelectedIndex = dg.SelectedIndex; // row already selected; tap on cell selects row
                vm.OpenLevPlayer();
            }
        }

        private void HjClick(object? sender, TappedEventArgs e)   // open the playing-time heritage detail window
        {
            if (DataContext is MainWindowVm vm) vm.OpenHjDetail();
        }

        private void TitlePointerPressed(object? sender, PointerPressedEventArgs e)
        { if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e); }

        private void NoteClick(object? sender, TappedEventArgs e)
        {
            if (DataContext is MainWindowVm vm) vm.OpenTransferNote();
        }

        private void TransferNameClick(object? sender, TappedEventArgs e)   // open the transfer note for the row under the cursor
        {
            if (DataContext is not MainWindowVm vm || sender is not SelectableTextBlock tb || tb.DataContext is not PlayerViewModel pvm) return;
            // Any state other than "added" is looked up as "pinned"; FirstOrDefault passes null to
            // OpenTransferNote when no matching note exists.
            var state = pvm.State == "added" ? "added" : "pinned";
            var note = vm._track.TransferNotes().FirstOrDefault(n => n.PlayerID == pvm.PlayerID && n.State == state);
            vm.OpenTransferNote(note);
        }

        private void AgeMathClick(object? sender, TappedEventArgs e)   // open the age-margin detail for the row under the cursor
        {
            // Selecting the tapped row's player first makes the detail open for that row rather
            // than the previous selection; when the sender or its context does not match, the
            // current selection is used.
            if (DataContext is MainWindowVm vm && sender is SelectableTextBlock tb && tb.DataContext is PlayerViewModel pvm) vm.SelectedPlayer = pvm;
            if (DataContext is MainWindowVm vm2) vm2.OpenAgeMathDetail();
        }

        private void ScoutMathClick(object? sender, TappedEventArgs e)   // open the scout-value (SV) detail for the row under the cursor
        {
            if (DataContext is MainWindowVm vm && sender is SelectableTextBlock tb && tb.DataContext is PlayerViewModel pvm) vm.SelectedPlayer = pvm;
            if (DataContext is MainWindowVm vm2) vm2.OpenScoutDetail();
        }

        private void DashClick(object? sender, TappedEventArgs e)   // open the other-set breakdown for the row under the cursor
        {
            if (DataContext is MainWindowVm vm && sender is SelectableTextBlock tb && tb.DataContext is PlayerViewModel pvm) vm.SelectedPlayer = pvm;
            if (DataContext is MainWindowVm vm2) vm2.OpenOtherSet();
        }

        private static void RowHeightTooltip(Avalonia.Controls.DataGridRow row, PlayerViewModel vm)
        {
            // Cell indexes are positional in visual order, so reordering, hiding or adding columns
            // shifts which cell gets which tip; a row with fewer than 32 cells throws here.
            var c = row.GetVisualDescendants().OfType<DataGridCell>().ToList();
            ToolTip.SetTip(c[9], "The row colour is the whole band: Green = core fit, Yellow = good or unclear, Red = poor.");
            ToolTip.SetTip(c[12], "Recommendation: not recommended to sign or retain.");
            ToolTip.SetTip(c[13], "Why the player was filtered out.");
            ToolTip.SetTip(c[14], TransferSuggestion(vm));
            ToolTip.SetTip(c[15], Injury(vm));
            ToolTip.SetTip(c[16], Sentiment(vm));
            ToolTip.SetTip(c[18], "Capital allocation fit: whether a fee may make sense for a player who already fits. Blue = cheaper or value-accretive, Purple = disproportionate acquisition cost.");
            ToolTip.SetTip(c[31], "Team Talk: total known chemistry/personality toxicity with likely senior regulars, plus how many Player:Player clashes are visible.");
        }

        private static void DiffRowTooltip(Avalonia.Controls.DataGridRow row, PlayerViewModel vm)
        {
            // Clears every cell tip first so the row-level tip is the one shown for diff rows.
            foreach (var c in row.GetVisualDescendants().OfType<DataGridCell>()) ToolTip.SetTip(c, null);
            ToolTip.SetTip(row, "Pinned or added player difference from the processed source row. Green cells moved toward the preferred direction; red cells moved opposite. Columns are ID, inferred changed feature(s), then the remaining metrics.");
        }
    }
}
