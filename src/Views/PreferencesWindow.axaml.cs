using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using renronix.ViewModels;

namespace renronix.Views;

public partial class PreferencesWindow : Window
{
    public PreferencesWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Closes without a save step; field edits go straight to the bound settings.
    /// </summary>
    private void CloseClick(object sender, RoutedEventArgs e) => Close();

    // Lets a non-coder point RenroNix at the lighthouse binary instead of
    // typing a path. Result lands in the same LighthouseCliPath setting.
    private async void OnBrowseCli(object sender, RoutedEventArgs e)
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Locate the lighthouse executable",
            AllowMultiple = false
        });

        // A cancelled picker returns an empty list, leaving the setting untouched. The setting
        // changes only when DataContext is a PreferencesViewModel, since the window can be created
        // without one.
        if (picked.Count == 1 && DataContext is PreferencesViewModel vm)
            vm.Main.LighthouseCliPath = picked[0].Path.LocalPath;
    }
}
