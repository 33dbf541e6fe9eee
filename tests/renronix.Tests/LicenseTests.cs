/*
 * Tests the license gate in three ways: the view model against a local license server process, the
 * Evaluate rules over trial and licence timelines, and the gate window's first layout under
 * headless Avalonia. Evaluate takes the stored state, the outcome of an online check and the
 * current time. Each timeline is therefore a local function that varies only the day offset from
 * t0.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using renronix.Models;
using renronix.Services;
using renronix.ViewModels;
using renronix.Views;

namespace renronix.Tests;

public class LicenseTests
{
    /// <summary>
    /// CallerFilePath is this source file's path at build time, so the script is found relative to
    /// the source tree whatever the working directory.
    /// </summary>
    private static string StubScript([CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "../../stubs/license-server/server.py"));

    [Fact]
    public async Task Gate_starts_the_trial_and_the_stand_in_refuses_a_key()
    {
        using var dir = new TempDir();
        var port = TestSite.FreePort();
        using var stub = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { StubScript(), port.ToString() }, RedirectStandardOutput = true })!;
        try
        {
            // Waits for the server's first output line before any request is made.
            await stub.StandardOutput.ReadLineAsync(); // printed once the port is bound
            // Both base URLs point at the same local server.
            var api = new LicenseApiService(dodoBaseUrl: $"http://127.0.0.1:{port}", workerBaseUrl: $"http://127.0.0.1:{port}");
            var coord = new LicenseCoordinator(new LicenseStore(dir.Path), api);
            var vm = new LicenseViewModel(coord, await coord.EvaluateAtStartupAsync());
            var unlocked = 0;
            vm.Unlocked += () => unlocked++;
            Assert.Equal(GatePage.Welcome, vm.Page);

            await vm.StartTrialCommand.ExecuteAsync(null);
            // The email is still empty, so the trial is refused before anything unlocks.
            Assert.Equal("Enter a valid email to start your trial.", vm.ErrorText);

            vm.ShowActivateCommand.Execute(null);
            vm.LicenseKeyInput = " RNX-1234-5678 ";
            await vm.ActivateCommand.ExecuteAsync(null);
            // The server rejects the key, and nothing unlocks.
            Assert.Equal("That key isn't valid — check for typos.", vm.ErrorText);
            Assert.Equal(0, unlocked);

            vm.Email = " qa@example.com ";
            // Padded with spaces, the address is accepted and Unlocked fires once.
            await vm.StartTrialCommand.ExecuteAsync(null);
            Assert.Equal(1, unlocked);
            // A new coordinator over the same directory reads Trial, so the trial start was
            // written to the store.
            Assert.Equal(LicenseStateKind.Trial, await new LicenseCoordinator(new LicenseStore(dir.Path), api).EvaluateAtStartupAsync());
        }
        finally { stub.Kill(); }
    }

    [Fact]
    public void Evaluate_covers_trial_licence_and_offline_branches()
    {
        var t0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        LicenseStateKind Trial(double days) =>
            LicenseService.Evaluate(new LicenseState { TrialStartUtc = t0 }, ValidateOutcome.Unreachable, t0.AddDays(days));
        Assert.Equal(LicenseStateKind.Unactivated, LicenseService.Evaluate(new LicenseState(), ValidateOutcome.Unreachable, t0));
        // Day 7 is still Trial, grace runs to day 10, and 10.01 is expired.
        Assert.Equal(LicenseStateKind.Trial, Trial(7));
        Assert.Equal(LicenseStateKind.TrialGrace, Trial(10));
        Assert.Equal(LicenseStateKind.TrialExpired, Trial(10.01));

        // Licensed, checked online: expiry at t0.
        LicenseStateKind Online(ValidateOutcome o, DateTime? exp, double days) =>
            LicenseService.Evaluate(new LicenseState { LicenseKey = "k", ExpiresAtUtc = exp }, o, t0.AddDays(days));
        // A Valid answer wins even five days past the stored expiry; Invalid revokes before expiry
        // or with none, and after expiry gives three days of grace.
        Assert.Equal(LicenseStateKind.Licensed, Online(ValidateOutcome.Valid, t0, 5));
        Assert.Equal(LicenseStateKind.Revoked, Online(ValidateOutcome.Invalid, null, 5));
        Assert.Equal(LicenseStateKind.Revoked, Online(ValidateOutcome.Invalid, t0, -1));
        Assert.Equal(LicenseStateKind.LicensedGrace, Online(ValidateOutcome.Invalid, t0, 3));
        Assert.Equal(LicenseStateKind.LicensedExpired, Online(ValidateOutcome.Invalid, t0, 3.01));

        // Offline: last validated at t0, now t0 + days.
        LicenseStateKind Offline(double days, DateTime? exp = null, bool valid = true, bool validated = true) =>
            LicenseService.Evaluate(new LicenseState
            {
                LicenseKey = "k", ExpiresAtUtc = exp, CachedValid = valid, LastValidatedUtc = validated ? t0 : null,
            }, ValidateOutcome.Unreachable, t0.AddDays(days));
        // A cached valid result lasts 7 days offline; beyond that, or with no validation on
        // record, the state is OfflineStale, and a cached invalid result revokes at once.
        Assert.Equal(LicenseStateKind.Licensed, Offline(7));
        Assert.Equal(LicenseStateKind.Revoked, Offline(1, valid: false));
        Assert.Equal(LicenseStateKind.OfflineStale, Offline(7.01));
        Assert.Equal(LicenseStateKind.OfflineStale, Offline(-1)); // clock rolled back
        Assert.Equal(LicenseStateKind.OfflineStale, Offline(1, validated: false));
        // Offline expiry keeps the same three-day grace: 2 days past expiry is grace, and 4 days
        // past is expired.
        Assert.Equal(LicenseStateKind.LicensedGrace, Offline(4, exp: t0.AddDays(2)));
        Assert.Equal(LicenseStateKind.LicensedExpired, Offline(6, exp: t0.AddDays(2)));
    }

    [AvaloniaFact]
    public void Gate_window_opens_on_welcome_with_every_app_resource()
    {
        using var dir = new TempDir();
        var w = new LicenseWindow
        {
            DataContext = new LicenseViewModel(new LicenseCoordinator(new LicenseStore(dir.Path)), LicenseStateKind.Unactivated),
        };
        w.Show();
        // Only the Welcome panel shows for an Unactivated state.
        Assert.True(w.FindControl<StackPanel>("WelcomePanel")!.IsVisible);
        foreach (var name in new[] { "ActivatePanel", "LockedPanel", "RevokedPanel", "OfflineStalePanel" })
            Assert.False(w.FindControl<StackPanel>(name)!.IsVisible, name);
        // Every key must resolve from the application resources, including those BuildFindingRow
        // looks up for its colours and font.
        foreach (var key in ("TextPri TextSec Hairline Hairline2 Chrome Chrome2 GridBg Ink HoverFill SubtleFill Accent " +
                             "AccentBg AccentDeep AccentEdge CritBg CritFg WarnBg WarnFg Mono IconClose IconCompare " +
                             "IconOpenLink Score HasItems").Split(' '))
            Assert.True(Application.Current!.TryGetResource(key, null, out _), key);
        w.Close();
    }
}
