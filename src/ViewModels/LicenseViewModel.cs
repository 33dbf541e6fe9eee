/*
 * Drives the licence gate screen. The licence state at startup picks the first page to show, and
 * ShowActivate moves to the key entry page. StartTrial, Activate and Retry check their input,
 * await LicenseCoordinator with Busy set, and report problems through ErrorText. They raise
 * Unlocked only when the coordinator confirms access.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using renronix.Services;

namespace renronix.ViewModels;

public sealed partial class LicenseViewModel : ViewModelBase
{
    private readonly LicenseCoordinator _coord;

    public const string BuyUrl = "https://store.example/pricing";

    /// <summary>
    /// Set in the constructor and afterwards changed only by ShowActivate.
    /// </summary>
    [ObservableProperty] private GatePage _page;
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _licenseKeyInput = "";
    [ObservableProperty] private string _errorText = "";
    /// <summary>
    /// True for the length of each awaited coordinator call, and reset in finally even when the
    /// call throws.
    /// </summary>
    [ObservableProperty] private bool _busy;

    /// <summary>Raised on every arriving-at-Unlocked path (trial accepted, key activated, Retry).</summary>
    public event Action? Unlocked;

    public LicenseViewModel(LicenseCoordinator coord, LicenseStateKind initial)
    {
        _coord = coord;
        // Any state without its own page, including unlisted ones, shows Locked.
        Page = initial switch
        {
            LicenseStateKind.Unactivated => GatePage.Welcome,
            LicenseStateKind.Revoked => GatePage.Revoked,
            LicenseStateKind.OfflineStale => GatePage.OfflineStale,
            _ => GatePage.Locked,
        };
    }

    [RelayCommand]
    private async Task StartTrial()
    {
        ErrorText = "";
        // This is only a rough check: any non-blank text containing '@', such as "a@", passes.
        if (string.IsNullOrWhiteSpace(Email) || !Email.Contains('@'))
        {
            ErrorText = "Enter a valid email to start your trial.";
            return;
        }
        Busy = true;
        try
        {
            // If this throws, Busy is still reset but Unlocked is not raised and the exception
            // leaves the command.
            await _coord.StartTrialAsync(Email.Trim(), CancellationToken.None);
            Unlocked?.Invoke();
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task Activate()
    {
        ErrorText = "";
        if (string.IsNullOrWhiteSpace(LicenseKeyInput))
        {
            ErrorText = "Enter your license key.";
            return;
        }
        Busy = true;
        try
        {
            var r = await _coord.ActivateAsync(LicenseKeyInput.Trim(), CancellationToken.None);
            switch (r.Status)
            {
                case ActivateStatus.Success:
                    Unlocked?.Invoke();
                    break;
                case ActivateStatus.DeviceLimit:
                    ErrorText = "RenroNix is already active on 2 devices. Open Manage Devices to free a slot.";
                    break;
                case ActivateStatus.Invalid:
                    ErrorText = "That key isn't valid — check for typos.";
                    break;
                // Every status other than the three named ones is reported as a connection
                // problem.
                default:
                    ErrorText = "Couldn't reach the server — check your connection and retry.";
                    break;
            }
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private void ShowActivate()
    {
        // Clears any error from the previous page so it does not appear on the activation form.
        ErrorText = "";
        Page = GatePage.Activate;
    }

    [RelayCommand]
    private void Buy() => BrowserLauncher.Open(BuyUrl);

    [RelayCommand]
    private async Task Retry()
    {
        // ErrorText is not cleared first, so an earlier message stays until this run overwrites
        // it.
        Busy = true;
        try
        {
            var state = await _coord.EvaluateAtStartupAsync(CancellationToken.None);
            // Unlocks only when the re-evaluated state grants full access; any other state keeps
            // the gate shown.
            if (LicenseService.IsFullAccess(state))
                Unlocked?.Invoke();
            else
                ErrorText = "Still can't verify your license. Check your connection.";
        }
        finally { Busy = false; }
    }
}
