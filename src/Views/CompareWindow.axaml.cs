/*
 * Avalonia window code-behind; its controls and layout come from XAML markup.
 */
using Avalonia.Controls;

namespace renronix.Views;

public partial class CompareWindow : Window
{
    public CompareWindow()
    {
        // Loads the XAML-defined controls; named controls are unavailable before this call.
        InitializeComponent();
    }
}
