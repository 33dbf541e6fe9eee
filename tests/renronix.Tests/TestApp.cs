using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(renronix.Tests.TestApp))]

namespace renronix.Tests;

/// <summary>The program's own App, started headless for the window tests.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
