/*
 * Wraps the remote license calls behind ILicenseApi. Activate, validate and deactivate are JSON
 * POSTs to the _dodo base, while license info and trial-email capture go to the _worker base. Each
 * method sends one request and reads only the status code or a few JSON properties. Every failure
 * except cancellation through the caller's token becomes a result value (a failure status,
 * Unreachable, false or null) rather than an exception. Both base URLs are fixed in the
 * constructor, so every call on one instance goes to the same hosts.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace renronix.Services
{
    /// <summary>
    /// HTTP wrapper: Dodo license-key calls + our Worker (trial-email signup and license info).
    /// </summary>
    public sealed class LicenseApiService : ILicenseApi
    {
        public const string DefaultDodoBase = "https://live.dodopayments.com";
        public const string DefaultWorkerBase = "https://api.license-worker.example";

        // Shared instance so every call reuses one HttpClient.
        private static readonly HttpClient Shared = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly HttpClient _client;
        private readonly string _dodo;   // e.g. https://live.dodopayments.com (Dodo's own endpoints)
        private readonly string _worker; // our Worker

        /// <summary>
        /// Each base is chosen in this order: the explicit argument, then the environment variable,
        /// then the default constant. A trailing '/' is trimmed, so a base given as "x/" yields
        /// "x/licenses/activate" and not "x//licenses/activate".
        /// </summary>
        public LicenseApiService(HttpClient client = null, string dodoBaseUrl = null, string workerBaseUrl = null)
        {
            // A supplied client is used as is. Null falls back to the static Shared client, which
            // has a 10-second timeout, so every default instance reuses one HttpClient.
            _client = client ?? Shared;
            _dodo = (dodoBaseUrl ?? Environment.GetEnvironmentVariable("RENRONIX_LICENSE_API") ?? DefaultDodoBase).TrimEnd('/');
            _worker = (workerBaseUrl ?? Environment.GetEnvironmentVariable("RENRONIX_LICENSE_WORKER") ?? DefaultWorkerBase).TrimEnd('/');
        }

        public async Task<ActivateResult> ActivateAsync(string key, string deviceName, CancellationToken ct)
        {
            // When the client's timeout expires, the resulting cancellation does not come from ct.
            // The filtered catch therefore passes it to the general handler, which reports it as
            // Network. Only cancellation requested through ct is rethrown. Every method in this
            // class uses the same pattern.
            try
            {
                // The anonymous type's member names become the JSON keys, so the body is
                // {"license_key": ..., "name": ...}.
                using var resp = await _client.PostAsJsonAsync(_dodo + "/licenses/activate", new { license_key = key, name = deviceName }, ct);
                // A non-success 422 maps to DeviceLimit with no message. Any other status maps to
                // Invalid with a message such as "HTTP 404".
                if (resp.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
                    // Success requires a non-empty string "id" in the body. That id is the
                    // instance id that DeactivateAsync later needs.
                    var id = doc.RootElement.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                    return string.IsNullOrEmpty(id) ? ActivateResult.Fail(ActivateStatus.Invalid, "no instance id") : ActivateResult.Ok(id);
                }
                // Dodo returns 422 when the per-license device limit is reached.
                return resp.StatusCode == HttpStatusCode.UnprocessableEntity
                    ? ActivateResult.Fail(ActivateStatus.DeviceLimit, null)
                    : ActivateResult.Fail(ActivateStatus.Invalid, $"HTTP {(int)resp.StatusCode}");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { return ActivateResult.Fail(ActivateStatus.Network, ex.Message); }
        }

        /// <summary>
        /// Produces three outcomes. A non-success status, or a missing or false "valid", gives
        /// Invalid. Any other exception, including a timeout or an unparseable body, gives
        /// Unreachable, which LicenseService.Evaluate treats as the offline path.
        /// </summary>
        public async Task<ValidateOutcome> ValidateAsync(string key, CancellationToken ct)
        {
            try
            {
                using var resp = await _client.PostAsJsonAsync(_dodo + "/licenses/validate", new { license_key = key }, ct);
                if (!resp.IsSuccessStatusCode) return ValidateOutcome.Invalid; // e.g. 404 = revoked/unknown key
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
                // "valid" must be present and be a JSON boolean to count as Valid; if it is
                // missing, the result is Invalid.
                var valid = doc.RootElement.TryGetProperty("valid", out var v) && v.GetBoolean();
                return valid ? ValidateOutcome.Valid : ValidateOutcome.Invalid;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return ValidateOutcome.Unreachable; }
        }

        /// <summary>
        /// Returns true only for a success status. The coordinator clears local license data only
        /// when this returns true.
        /// </summary>
        public async Task<bool> DeactivateAsync(string key, string instanceId, CancellationToken ct)
        {
            try
            {
                using var resp = await _client.PostAsJsonAsync(_dodo + "/licenses/deactivate", new { license_key = key, license_key_instance_id = instanceId }, ct);
                return resp.IsSuccessStatusCode;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return false; }
        }

        // Enforcement snapshot + device list for this key, served from the same Worker as the
        // trial email. Null when the Worker is unreachable or the key is unknown there.
        public async Task<LicenseInfo?> GetLicenseInfoAsync(string key, CancellationToken ct)
        {
            try
            {
                // EscapeDataString keeps characters such as '&' or '+' in the key inside the query
                // value.
                using var resp = await _client.GetAsync(_worker + "/license?license_key=" + Uri.EscapeDataString(key), ct);
                if (!resp.IsSuccessStatusCode) return null;
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
                var root = doc.RootElement;

                // Device entries without a non-empty instanceId are skipped. A missing name
                // becomes "" and a missing or null activatedAt stays null. For example,
                // [{"instanceId":"a"},{"name":"x"}] yields the single entry ("a", "", null).
                var devices = new System.Collections.Generic.List<DeviceInfo>();
                if (root.TryGetProperty("devices", out var dArr) && dArr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var d in dArr.EnumerateArray())
                    {
                        if (!d.TryGetProperty("instanceId", out var id)) continue;
                        var instanceId = id.GetString();
                        if (string.IsNullOrEmpty(instanceId)) continue;
                        DateTime? activated = null;
                        if (d.TryGetProperty("activatedAt", out var aEl) && aEl.ValueKind != JsonValueKind.Null && aEl.TryGetDateTime(out var a))
                            activated = a;
                        devices.Add(new DeviceInfo(instanceId, d.TryGetProperty("name", out var n) ? (n.GetString() ?? "") : "", activated));
                    }
                }

                // A missing or null expiresAtUtc gives a null expiry, and the coordinator then
                // keeps its cached one. Missing counts default to 0. A property with the wrong
                // JSON type throws, which makes the method return null.
                return new LicenseInfo(
                    root.TryGetProperty("expiresAtUtc", out var exp) && exp.ValueKind != JsonValueKind.Null ? exp.GetDateTime() : null,
                    root.TryGetProperty("activationsLimit", out var l) ? l.GetInt32() : 0,
                    root.TryGetProperty("activationsUsed", out var u) ? u.GetInt32() : 0,
                    devices);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return null; }
        }

        public async Task<bool> CaptureTrialEmailAsync(string email, CancellationToken ct)
        {
            try
            {
                // The body is {"email": ...}. Only the success flag is returned.
                using var resp = await _client.PostAsJsonAsync(_worker + "/trial", new { email }, ct);
                return resp.IsSuccessStatusCode;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return false; }
        }
    }
}
