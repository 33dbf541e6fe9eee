/*
 * Runs the license lifecycle on top of LicenseStore, ILicenseApi and the pure
 * LicenseService.Evaluate. Each operation loads the persisted LicenseState, makes the remote calls
 * it needs, and builds a new state that copies every field it does not change. It then saves that
 * state and publishes it as Current. Current is always replaced, never mutated, and all timestamps
 * and evaluations read the same injected _now clock.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using renronix.Models;

namespace renronix.Services
{
    public sealed class LicenseCoordinator
    {
        private readonly LicenseStore _store;
        private readonly ILicenseApi _api;
        private readonly Func<DateTime> _now;

        /// <summary>
        /// Stays an empty state until startup evaluation, activation, trial start, a successful
        /// self-deactivation or Reload assigns it.
        /// </summary>
        public LicenseState Current { get; private set; } = new LicenseState();

        /// <summary>
        /// Null dependencies get the real store, API client and system UTC clock; tests can inject
        /// fakes and a fixed time.
        /// </summary>
        public LicenseCoordinator(LicenseStore store = null, ILicenseApi api = null, Func<DateTime> nowUtc = null)
        {
            _store = store ?? new LicenseStore();
            _api = api ?? new LicenseApiService();
            _now = nowUtc ?? (() => DateTime.UtcNow);
        }

        /// <summary>Startup: evaluate from the local cache first (instant, works offline), then
        /// refresh once over the network. Never blocks or errors on connectivity failure.</summary>
        public async Task<LicenseStateKind> EvaluateAtStartupAsync(CancellationToken ct = default)
        {
            Current = _store.Load();                       // offline/grace path always works off the cache
            // With no key the network is skipped. Unreachable is passed only to fill the argument,
            // because Evaluate's trial branch never reads the outcome.
            if (string.IsNullOrEmpty(Current.LicenseKey))
                return LicenseService.Evaluate(Current, ValidateOutcome.Unreachable, _now()); // trial path: pure local clock

            // Only a Valid outcome refreshes and saves the state. Invalid or Unreachable leave the
            // file untouched, so LastValidatedUtc keeps counting from the last success.
            var outcome = await _api.ValidateAsync(Current.LicenseKey, ct);
            if (outcome == ValidateOutcome.Valid)
            {
                // Refresh expiry from our Worker; keep the cached expiry if it's unreachable.
                var info = await _api.GetLicenseInfoAsync(Current.LicenseKey, ct);
                // Every field is copied by name. Any LicenseState field not listed here would be
                // reset to its default when saved.
                Current = new LicenseState
                {
                    Version = Current.Version, TrialStartUtc = Current.TrialStartUtc, TrialEmail = Current.TrialEmail,
                    LicenseKey = Current.LicenseKey, InstanceId = Current.InstanceId, DeviceName = Current.DeviceName,
                    ExpiresAtUtc = info?.ExpiresAtUtc ?? Current.ExpiresAtUtc,
                    LastValidatedUtc = _now(), CachedValid = true,
                };
                _store.Save(Current);
            }
            return LicenseService.Evaluate(Current, outcome, _now());
        }

        /// <summary>Activate a license key on this device and store its expiry date.</summary>
        public async Task<ActivateResult> ActivateAsync(string key, CancellationToken ct = default)
        {
            // key must be non-null. Trimming lets a pasted key with surrounding spaces match the
            // stored key.
            key = key.Trim();
            var prior = _store.Load();
            // Already activated this key? the seat is spent — just refresh it. Re-calling
            // Dodo /activate would consume a second seat.
            var priorInstance = prior.LicenseKey == key && !string.IsNullOrEmpty(prior.InstanceId)
                ? prior.InstanceId : null;
            // The stored instance id is reused only when the stored key equals this key and an
            // instance id exists; a different key always calls activate.
            string? id = priorInstance;
            if (id == null)
            {
                var r = await _api.ActivateAsync(key, DeviceName(), ct);
                // On any activation failure nothing is saved, so the previously stored license
                // stays as it was.
                if (r.Status != ActivateStatus.Success) return r;
                id = r.InstanceId;
            }

            // If license info cannot be fetched, the prior expiry is kept and activation still
            // succeeds.
            var info = await _api.GetLicenseInfoAsync(key, ct);
            var state = new LicenseState
            {
                Version = prior.Version, TrialStartUtc = prior.TrialStartUtc, TrialEmail = prior.TrialEmail,
                LicenseKey = key, InstanceId = id, DeviceName = DeviceName(),
                ExpiresAtUtc = info?.ExpiresAtUtc ?? prior.ExpiresAtUtc,
                LastValidatedUtc = _now(), CachedValid = true,
            };
            // The state is saved before it is published, so Current never shows a state that was
            // not at least attempted on disk.
            _store.Save(state);
            Current = state;
            return ActivateResult.Ok(id);
        }

        /// <summary>Start the light freemium trial. The Worker email store is best-effort only.</summary>
        public async Task StartTrialAsync(string email, CancellationToken ct = default)
        {
            // This catch also absorbs cancellation through ct, which the API rethrows, so the
            // trial starts even if the email call is cancelled.
            try { await _api.CaptureTrialEmailAsync(email, ct); }
            catch { /* trial never blocks on the network — email capture is non-essential */ }

            var prior = _store.Load();
            // TrialStartUtc is set to now on every call, so each call restarts the trial clock.
            // License fields are copied unchanged.
            var state = new LicenseState
            {
                Version = prior.Version,
                TrialStartUtc = _now(),
                TrialEmail = email,
                LicenseKey = prior.LicenseKey,
                InstanceId = prior.InstanceId,
                DeviceName = prior.DeviceName,
                ExpiresAtUtc = prior.ExpiresAtUtc,
                LastValidatedUtc = prior.LastValidatedUtc,
                CachedValid = prior.CachedValid,
            };
            _store.Save(state);
            Current = state;
        }

        /// <summary>Release this device's seat on Dodo and clear the local license.</summary>
        public async Task<bool> DeactivateThisDeviceAsync(CancellationToken ct = default)
        {
            var s = _store.Load();
            // Returns false without a network call when there is no stored key or instance id.
            if (string.IsNullOrEmpty(s.LicenseKey) || string.IsNullOrEmpty(s.InstanceId)) return false;
            var ok = await _api.DeactivateAsync(s.LicenseKey, s.InstanceId, ct);
            if (ok)
            {
                // Keep trial fields so a deactivated machine doesn't silently get a fresh trial.
                _store.Save(new LicenseState { Version = s.Version, TrialStartUtc = s.TrialStartUtc, TrialEmail = s.TrialEmail });
                // Current is re-read rather than assigned, so it matches whatever actually reached
                // disk.
                Current = _store.Load();
            }
            return ok;
        }

        // Manage-device support (key-based recovery, no account needed).
        public System.Threading.Tasks.Task<LicenseInfo?> GetDevicesAsync(CancellationToken ct = default)
        {
            var s = _store.Load();
            // With no stored key this returns null, the same result callers see when the info
            // endpoint fails.
            return string.IsNullOrEmpty(s.LicenseKey) ? System.Threading.Tasks.Task.FromResult<LicenseInfo?>(null) : _api.GetLicenseInfoAsync(s.LicenseKey, ct);
        }
        public async Task<bool> DeactivateDeviceAsync(string instanceId, CancellationToken ct = default)
        {
            var s = _store.Load();
            // Releases any instance id under the stored key, including another device's, and
            // leaves the local state untouched.
            return !string.IsNullOrEmpty(s.LicenseKey) && await _api.DeactivateAsync(s.LicenseKey, instanceId, ct);
        }
        public LicenseState Reload() { Current = _store.Load(); return Current; }

        public static string DeviceName()
        {
            // Any platform that is neither Windows nor macOS is labelled Linux, giving names like
            // "PC1 (Windows)".
            var os = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Windows"
                   : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macOS" : "Linux";
            return Environment.MachineName + " (" + os + ")";
        }
    }
}
