using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using renronix.Services;
using renronix.ViewModels;
using renronix.Views;

namespace renronix;

public class App : Application
{
    private McpServerHost? _mcpServer;

    /// <summary>
    /// Guards against double-activation: licence gate → valid short-circuit,
    /// gate "continue" path, or trial path can each trigger a main window.
    /// </summary>
    private bool _launched;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Storage migration runs before any window/VM binds.
            new ProjectStore().Migrate();

            // Licence gate:
            // - desktop.MainWindow is NOT set synchronously — the gate (or main)
            //   is assigned once the licence state resolves.
            // - A startup failure must still reach a window.
            _ = GateAsync(desktop);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private async System.Threading.Tasks.Task GateAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        try
        {
            var coord = new LicenseCoordinator();
            var kind = await coord.EvaluateAtStartupAsync();
            if (LicenseService.IsFullAccess(kind))
            {
                LaunchMain(desktop, kind);
                return;
            }
            ShowGate(desktop, coord, kind);
        }
        catch (Exception)
        {
            // Startup failure: show the gate in the offline-stale state.
            try
            {
                // Uses a new coordinator because the one that threw may be in an unknown state.
                ShowGate(desktop, new LicenseCoordinator(), LicenseStateKind.OfflineStale);
            }
            catch
            {
                // Last resort — never Locked on failure.
                LaunchMain(desktop, LicenseStateKind.Trial);
            }
        }
    }

    /// <summary>
    /// Shows the licence gate: entering a valid key closes the gate and
    /// launches the normal main window.
    /// </summary>
    private void ShowGate(
        IClassicDesktopStyleApplicationLifetime desktop,
        LicenseCoordinator coord,
        LicenseStateKind kind)
    {
        var vm = new LicenseViewModel(coord, kind);
        var gate = new LicenseWindow { DataContext = vm };
        vm.Unlocked += () =>
        {
            // A key is now saved — launch the normal experience.
            var fresh = LicenseService.Evaluate(
                coord.Current, ValidateOutcome.Valid, DateTime.UtcNow);
            // Launch before closing the gate: closing the lifetime's only window first could end a
            // desktop lifetime that shuts down when its main window closes.
            LaunchMain(desktop, fresh);
            gate.Close();
        };

        // Assigned only after the licence state resolves, so whichever window is shown becomes the
        // lifetime's main window.
        desktop.MainWindow = gate;
        gate.Show();
    }

    /// <summary>
    /// Starts the per-user MCP server and shows the main window. This is the
    /// single, normal launch path — the gate reuses it once access resolves to
    /// a full-access state (free / pro).
    /// </summary>
    private void LaunchMain(
        IClassicDesktopStyleApplicationLifetime desktop,
        LicenseStateKind kind)
    {
        // Double-activation guard: a valid coordinator result can race the
        // gate's continue/start-trial path.
        if (_launched)
        {
            return;
        }
        // Set before any window is created so a second caller returns even if startup below
        // throws.
        _launched = true;
        _mcpServer = new McpServerHost();
        _mcpServer.Start(17874);

        // Stops the helper service when the desktop lifetime exits; the null check covers a host
        // that was never assigned.
        desktop.Exit += (_, _) => _mcpServer?.Dispose();

        var vm = new MainWindowViewModel();

        var main = new MainWindow { DataContext = vm };

        desktop.MainWindow = main;

        main.Show();

        // If startup placed us in a grace state, surface the licence banner.
        if (LicenseService.IsGrace(kind))
        {
            vm.ShowLicenseBanner(kind);
        }
    }

    /// <summary>
    /// Null when no lifetime is present or the gate is the main window, so menu actions do nothing
    /// until the main window exists.
    /// </summary>
    private MainWindow? Main =>
        (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow as MainWindow;

    private void OnMenuAbout(object? sender, System.EventArgs e)
    {
        renronix.Services.BrowserLauncher.Open("https://renronix.example/");
    }

    private void OnMenuPreferences(object? sender, System.EventArgs e)
    {
        Main?.TriggerPreferences();
    }

    private void OnMenuExport(object? sender, System.EventArgs e)
    {
        Main?.TriggerExport();
    }

    private void OnMenuCompare(object? sender, System.EventArgs e)
    {
        Main?.TriggerCompare();
    }

}
