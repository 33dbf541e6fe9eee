/*
 * Code-behind for the license gate window; its constructor only loads the markup layout.
 */
using Avalonia.Controls;

namespace renronix.Views;

public partial class LicenseWindow : Window
{
    public LicenseWindow() => InitializeComponent();
}
