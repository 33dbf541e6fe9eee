/*
 * Maps a LicenseState, the last validation outcome and an injected UTC time to a LicenseStateKind
 * without any I/O. With no key, only TrialStartUtc matters. With a key, Valid gives Licensed,
 * Invalid checks expiry against revocation, and any other outcome applies the cached offline
 * rules. IsFullAccess and IsGrace classify the result for callers.
 */
using System;
using renronix.Models;

namespace renronix.Services
{
    /// <summary>Pure state machine — no I/O. Clock values are always injected so QA can fast-forward to any date.</summary>
    public static class LicenseService
    {
        public static readonly TimeSpan TrialDuration = TimeSpan.FromDays(7);
        public static readonly TimeSpan GraceDuration = TimeSpan.FromDays(3);
        /// <summary>Validation older than this forces a fresh online check (tolerates long offline trips).</summary>
        public static readonly TimeSpan OfflineTolerance = TimeSpan.FromDays(7);

        public static LicenseStateKind Evaluate(LicenseState s, ValidateOutcome outcome, DateTime nowUtc)
        {
            // Trial branch: no key present.
            if (string.IsNullOrEmpty(s.LicenseKey))
            {
                if (s.TrialStartUtc is not DateTime start) return LicenseStateKind.Unactivated;
                // A start in the future counts as zero elapsed time. With the start at day 0, day
                // 7 exactly is still Trial, day 9 is TrialGrace and day 10.5 is TrialExpired.
                var elapsed = nowUtc > start ? nowUtc - start : TimeSpan.Zero;
                if (elapsed <= TrialDuration) return LicenseStateKind.Trial;
                if (elapsed <= TrialDuration + GraceDuration) return LicenseStateKind.TrialGrace;
                return LicenseStateKind.TrialExpired;
            }

            // Licensed branch.
            return outcome switch
            {
                ValidateOutcome.Valid => LicenseStateKind.Licensed,
                ValidateOutcome.Invalid => ExpiryOrRevoked(s, nowUtc),
                _ => Offline(s, nowUtc), // Unreachable → offline tolerance
            };
        }

        /// <summary>
        /// An Invalid outcome before expiry means Revoked. With expiry at day 30, day 32 is
        /// LicensedGrace and day 34 is LicensedExpired.
        /// </summary>
        private static LicenseStateKind ExpiryOrRevoked(LicenseState s, DateTime nowUtc)
        {
            // Explicit invalid, no expiry: revoked by the server. With expiry: expired → grace → hard.
            if (s.ExpiresAtUtc is not DateTime exp) return LicenseStateKind.Revoked;
            if (nowUtc < exp) return LicenseStateKind.Revoked; // refunded/removed before expiry
            if (nowUtc <= exp + GraceDuration) return LicenseStateKind.LicensedGrace;
            return LicenseStateKind.LicensedExpired;
        }

        private static LicenseStateKind Offline(LicenseState s, DateTime nowUtc)
        {
            // A validation from more than 7 days ago, or one dated in the future, forces
            // OfflineStale. With the last validation at day 0, day 8 is stale.
            if (s.LastValidatedUtc is not DateTime last) return LicenseStateKind.OfflineStale; // never validated
            if (last > nowUtc) return LicenseStateKind.OfflineStale; // clock rolled back → force re-verify
            if (nowUtc - last > OfflineTolerance) return LicenseStateKind.OfflineStale;

            // Cached state is still fully trusted while within tolerance — expiry math included.
            if (s.ExpiresAtUtc is DateTime exp)
            {
                // Within tolerance, expiry still applies. With the last validation at day 0,
                // expiry at day 5 and now at day 6, the result is LicensedGrace.
                if (nowUtc > exp)
                    return nowUtc <= exp + GraceDuration ? LicenseStateKind.LicensedGrace : LicenseStateKind.LicensedExpired;
            }
            // A cached negative validity maps to Revoked even while within tolerance.
            return s.CachedValid ? LicenseStateKind.Licensed : LicenseStateKind.Revoked;
        }

        /// <summary>
        /// Unactivated, TrialExpired, Revoked, LicensedExpired and OfflineStale all lack full
        /// access.
        /// </summary>
        public static bool IsFullAccess(LicenseStateKind k) =>
            k == LicenseStateKind.Trial || k == LicenseStateKind.TrialGrace ||
            k == LicenseStateKind.Licensed || k == LicenseStateKind.LicensedGrace;

        public static bool IsGrace(LicenseStateKind k) => k == LicenseStateKind.TrialGrace || k == LicenseStateKind.LicensedGrace;
    }
}
