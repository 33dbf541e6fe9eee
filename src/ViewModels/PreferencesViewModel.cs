/*
 * Backs the preferences screen. It loads rule thresholds from a store into bindable integer
 * properties, writes them back on Save, and restores defaults on Reset without persisting them.
 * License state is read through a coordinator at construction and again after a successful key
 * change or deactivation of this device, giving a masked key and a Trial/Licensed label. Device
 * commands fill Devices from the coordinator and flag the row whose instance id matches the local
 * one. The CLI check resolves the runtime from Main's configured path and probes its version with
 * a 15-second timeout.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using renronix.Models;
using renronix.Services;

namespace renronix.ViewModels;

/// <summary>One device row in the prefs device list.</summary>
public sealed record DeviceRow(string InstanceId, string Name, bool IsThisDevice);

public partial class PreferencesViewModel : ViewModelBase
{
    /// <summary>
    /// Nullable because the test constructor leaves it null. Save dereferences it with !, so it
    /// relies on the public constructor having set it.
    /// </summary>
    private readonly RuleThresholdsStore? _store;
    private readonly LicenseCoordinator _license;

    public MainWindowViewModel Main { get; }
    public ObservableCollection<DeviceRow> Devices { get; } = new();

    [ObservableProperty] private int _titleMin;
    [ObservableProperty] private int _titleMax;
    [ObservableProperty] private int _metaMin;
    [ObservableProperty] private int _metaMax;
    [ObservableProperty] private int _h1MaxLength;
    [ObservableProperty] private int _thinContentWordFloor;
    [ObservableProperty] private int _linkCountCap;
    [ObservableProperty] private string _statusText = "Edit thresholds, then Save.";
    [ObservableProperty] private string _cliCheckResult = "";
    [ObservableProperty] private string _licenseStatusText = "";
    [ObservableProperty] private string _maskedKey = "";
    [ObservableProperty] private string _newLicenseKey = "";
    [ObservableProperty] private string _licenseActionStatus = "";

    /// <summary>
    /// A null store falls back to a new default store. Thresholds are applied before the license
    /// coordinator is created.
    /// </summary>
    public PreferencesViewModel(MainWindowViewModel main, RuleThresholdsStore? store = null)
    {
        Main = main;
        _store = store ?? new RuleThresholdsStore();
        Apply(_store.Load());
        _license = new LicenseCoordinator();
        RefreshLicenseState();
    }

    /// <summary>Test factory: builds a PreferencesViewModel backed by the supplied
    /// LicenseCoordinator without requiring a MainWindowViewModel or RuleThresholdsStore.</summary>
    public static PreferencesViewModel ForLicenseTests(LicenseCoordinator coord)
        => new PreferencesViewModel(coord);

    /// <summary>
    /// Reached only through ForLicenseTests. Main and the store stay unset, and ValidateCli and
    /// Save depend on them, so only the license and device members are usable.
    /// </summary>
    private PreferencesViewModel(LicenseCoordinator coord)
    {
        Main = null!;
        _store = null;
        _license = coord;
        RefreshLicenseState();
    }

    private void RefreshLicenseState()
    {
        var state = _license.Reload();
        MaskedKey = Mask(state.LicenseKey);
        // The label rests only on whether a key is present; any non-null key counts as Licensed.
        LicenseStatusText = state.LicenseKey is null ? "Trial" : "Licensed";
    }

    /// <summary>
    /// Keeps the first and last four characters of the key. For example, a 20-character key shows 4
    /// characters, six bullets, then 4 more. Keys of 8 or fewer characters are fully hidden, so the
    /// two ends never overlap or expose the whole key.
    /// </summary>
    private static string Mask(string? key)
    {
        if (string.IsNullOrEmpty(key)) return "—";
        if (key.Length <= 8) return "••••";
        return key[..4] + "••••••" + key[^4..];
    }

    [RelayCommand]
    private async Task LoadDevices()
    {
        // The list is cleared before the fetch, so a null result leaves it empty rather than
        // stale.
        Devices.Clear();
        var info = await _license.GetDevicesAsync();
        if (info is null) return;
        // Rereads local state to get this machine's instance id, which sets IsThisDevice on each
        // row.
        var thisId = _license.Reload().InstanceId;
        foreach (var d in info.Devices)
            Devices.Add(new DeviceRow(d.InstanceId, d.Name, d.InstanceId == thisId));
    }

    [RelayCommand]
    private async Task DeactivateDevice(DeviceRow? row)
    {
        if (row is null) return;
        var ok = await _license.DeactivateDeviceAsync(row.InstanceId);
        // The list is refetched only after a successful deactivation; a failure leaves the rows as
        // they were.
        if (ok) await LoadDevices();
    }

    [RelayCommand]
    private async Task DeactivateThisDevice()
    {
        var ok = await _license.DeactivateThisDeviceAsync();
        if (ok)
        {
            // The list is cleared and the license state reread, so the masked key and label
            // reflect the deactivation.
            Devices.Clear();
            RefreshLicenseState();
            LicenseActionStatus = "This device has been deactivated.";
        }
    }

    [RelayCommand]
    private async Task ChangeKey()
    {
        if (string.IsNullOrWhiteSpace(NewLicenseKey)) return;
        // The key is trimmed before activation. The input box is cleared only on success, so a
        // rejected key stays editable.
        var result = await _license.ActivateAsync(NewLicenseKey.Trim());
        if (result.Status == ActivateStatus.Success)
        {
            NewLicenseKey = "";
            RefreshLicenseState();
            LicenseActionStatus = "License key updated.";
        }
        else
        {
            LicenseActionStatus = "Couldn't activate that key.";
        }
    }

    [RelayCommand]
    private void Buy() => BrowserLauncher.Open("https://vendor.example/pricing");

    private void Apply(RuleThresholds t)
    {
        TitleMin = t.TitleMin;
        TitleMax = t.TitleMax;
        MetaMin = t.MetaMin;
        MetaMax = t.MetaMax;
        H1MaxLength = t.H1MaxLength;
        ThinContentWordFloor = t.ThinContentWordFloor;
        LinkCountCap = t.LinkCountCap;
    }

    [RelayCommand]
    private void Save()
    {
        _store!.Save(new RuleThresholds
        {
            TitleMin = TitleMin, TitleMax = TitleMax,
            MetaMin = MetaMin, MetaMax = MetaMax,
            H1MaxLength = H1MaxLength,
            ThinContentWordFloor = ThinContentWordFloor, LinkCountCap = LinkCountCap,
        });
        StatusText = "Saved. Applies to the next crawl.";
    }

    [RelayCommand]
    private void Reset()
    {
        // A freshly constructed RuleThresholds supplies the default values. Nothing is written
        // until Save runs.
        Apply(new RuleThresholds());
        StatusText = "Reset to defaults (not yet saved).";
    }

    [RelayCommand]
    private async Task ValidateCli()
    {
        CliCheckResult = "Checking…";
        var rt = LighthouseRuntimeResolver.Resolve(Main.LighthouseCliPath, AppContext.BaseDirectory);
        if (!rt.Exists())
        {
            CliCheckResult = "Lighthouse not found. It ships with renronix — reinstall, or set a valid path above.";
            return;
        }
        // A null version means the probe failed or gave no version within 15 seconds.
        var version = await LighthouseLocator.ProbeVersionAsync(rt.Executable, rt.PrefixArgs, TimeSpan.FromSeconds(15));
        CliCheckResult = version is null
            ? "Found Lighthouse but it failed to run --version."
            : $"Found Lighthouse {version}.";
    }
}
