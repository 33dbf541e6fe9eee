using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using renronix.Avalonia;
using renronix.Models;
using renronix.ViewModels;
using System;

namespace renronix.Views;

/// <summary>
/// Top-level window. All logic lives in <see cref="MainWindowViewModel"/>;
/// this code-behind only handles things that genuinely need the Window instance
/// (opening the native file picker) and routes results.
/// </summary>
public partial class MainWindow : Window
{
    private MainWindowViewModel? _vm;

    public MainWindow()
    {
        InitializeComponent();

        DataContextChanged += (_, _) =>
        {
            // Fall back to the designer view‑model (design-time-safe) to avoid silent null‑wiring failures.
            _vm = DataContext as renronix.ViewModels.MainWindowViewModel
                  ?? new renronix.ViewModels.MainWindowViewModel();

            _vm.LambdaClientChanged += OnLambdaClientChanged;
            // The client may already exist before this subscription, so the current instance is
            // attached now; the change event only covers later replacements.
            if (_vm.Lambda is not null) AttachLambdaEvents(_vm.Lambda);

            _vm.LlmClientChanged += OnLlmClientChanged;
            if (_vm.Llm is not null) AttachLlmEvents(_vm.Llm);

            _vm.UiJsonChanged += OnUiJsonChanged;
            if (_vm.UiJson is not null) AttachUiJsonEvents(_vm.UiJson);

            _vm.ScreenReady += OnScreenReady;
            _vm.SelectScreenRequested += OnSelectScreenRequested;
            _vm.RunRequested += OnRunRequested;
            _vm.RunErrorReported += OnRunErrorReported;

            // StateView raises the export with its content, and the Window instance is needed to
            // open the file picker.
            StateView.ExportRequested += async (_, content) => await OnExportStateRequestedAsync(content);
        };

        // Global route-wide key handling. Bubble strategy: deep-listening TextBoxes mark the event
        // Handled when they consume the key, so the handler ignores events that are already
        // Handled — otherwise every form field's ArrowUp/Down/PageUp/PageDown/Home/End
        // would double as screen navigation.
        AddHandler(KeyDownEvent, OnGlobalKeyDown, RoutingStrategies.Bubble, handledEventsToo: true);

        // _vm stays null if the data context was never set, hence the null-conditional disposal.
        Closed += (_, _) =>
        {
            _hotReload?.Dispose();
            _vm?.Dispose();
        };
    }

    private void OnLlmClientChanged(object? sender, EventArgs e)
    {
        // Runs when the view-model swaps in a new client, so the new instance also gets this
        // window's handlers.
        if (_vm?.Llm is not null) AttachLlmEvents(_vm.Llm);
    }

    private void OnLambdaClientChanged(object? sender, EventArgs e)
    {
        if (_vm?.Lambda is not null) AttachLambdaEvents(_vm.Lambda);
    }

    private void OnUiJsonChanged(object? sender, EventArgs e)
    {
        if (_vm?.UiJson is not null) AttachUiJsonEvents(_vm.UiJson);
    }
}
