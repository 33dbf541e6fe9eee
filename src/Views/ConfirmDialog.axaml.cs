/*
 * A modal yes/no dialog whose static ShowAsync fills in the text, waits for the user's choice and
 * returns it as a bool.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace renronix.Views;

public partial class ConfirmDialog : Window
{
    public ConfirmDialog() => InitializeComponent();

    private void OnConfirm(object sender, RoutedEventArgs e) => Close(true);
    private void OnCancel(object sender, RoutedEventArgs e) => Close(false);

    public static async Task<bool> ShowAsync(
        Window? owner, string title, string message, string confirmLabel)
    {
        var d = new ConfirmDialog { TitleText = { Text = title }, MessageText = { Text = message } };
        d.ConfirmButton.Content = confirmLabel;
        // A close without a button, such as from the title bar, yields null, which is counted as
        // false (cancel).
        return await d.ShowDialog<bool?>(owner) ?? false;
    }
}
