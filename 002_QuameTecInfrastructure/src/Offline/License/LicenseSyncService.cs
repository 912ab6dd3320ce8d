using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Infrastructure.Diagnostics;

namespace QuameTec.Infrastructure.Offline.License
{
    /// <summary>
    /// Orchestrates the Post-Activation Sync for the offline license. It owns the
    /// "heartbeat" semantics without going through the HTTP stack for the parts that are
    /// pure local-state reads:
    /// <list type="bullet">
    ///   <item><description><see cref="BeginTracking"/> is called once, right after a
    ///     successful license activation, so the grace-period clock starts running from
    ///     the moment the device was enrolled.</description></item>
    ///   <item><description><see cref="GetStatus"/> is a non-network read used to render
    ///     the sync countdown / expired banner. A missing state simply renders as
    ///     "not yet tracked".</description></item>
    ///   <item><description><see cref="SyncNowAsync"/> is the active side: it sends the
    ///     request code to the central admin server via
    ///     <see cref="ILicenseSyncApiClient"/>, and on a successful response both refreshes
    ///     the persisted grace-period timestamp and acts on the reported status - clearing
    ///     the usable license the moment a revoked status or a device-binding mismatch
    ///     is reported.</description></item>
    /// </list>
    /// Kept free of any UI reference so it stays testable in isolation.
    /// </summary>
    public sealed class LicenseSyncService : ILicenseSyncService
    {
        /// <summary>Fallback grace period (days) if no interval is available.</summary>
        private const int DefaultGracePeriodDays = 15;

        /// <summary>
        /// Any of these may be null. Each public method checks before use and degrades to a
        /// local-only result instead of throwing.
        /// </summary>
        private readonly ILicenseSyncApiClient _apiClient;
        private readonly ILicenseSyncStateStore _stateStore;
        private readonly ILicenseManager _licenseManager;

        /// <summary>
        /// Creates the service with its three collaborators: the HTTP client for the
        /// central-server exchange, the persistence store for the sync state, and the
        /// license manager that a revoked verdict or a device-binding mismatch clears.
        /// </summary>
        public LicenseSyncService(
            ILicenseSyncApiClient apiClient,
            ILicenseSyncStateStore stateStore,
            ILicenseManager licenseManager)
        {
            _apiClient = apiClient;
            _stateStore = stateStore;
            _licenseManager = licenseManager;
        }

        /// <inheritdoc />
        public void BeginTracking(string requestCode)
        {
            // A blank code or missing store is a silent no-op. Otherwise the saved state is
            // replaced wholesale, which drops any earlier interval, binding and enrollment time.
            if (string.IsNullOrWhiteSpace(requestCode) || _stateStore == null) return;
            _stateStore.Save(new LicenseSyncStateDto
            {
                RequestCode = requestCode,
                LastSuccessfulSyncServerTimeUtc = null,
                LastAttemptLocalUtc = null,
            });
        }

        /// <inheritdoc />
        public string GetTrackedRequestCode()
        {
            var state = _stateStore?.Load();
            // The returned code is trimmed, but the stored code is sent to the server untrimmed in
            // SyncNowAsync.
            return string.IsNullOrWhiteSpace(state?.RequestCode) ? null : state.RequestCode.Trim();
        }

        /// <inheritdoc />
        public async Task<LicenseSyncStatusDto> SyncNowAsync(string appVersion = null)
        {
            var state = _stateStore?.Load();
            if (state == null || string.IsNullOrWhiteSpace(state.RequestCode) || _apiClient == null)
            {
                // Nothing tracked on this device (or no API client configured) - just
                // return whatever the current status is without a network round-trip.
                return GetStatus();
            }

            LicenseSyncResultDto result = await _apiClient
                .CheckSyncStatusAsync(state.RequestCode, appVersion)
                .ConfigureAwait(false);

            // The attempt time is recorded even when the result is a failure. If
            // CheckSyncStatusAsync throws, nothing is saved and the exception reaches the caller.
            state.LastAttemptLocalUtc = DateTime.UtcNow.ToString("o");

            if (result.IsSuccess)
            {
                // Only a successful exchange with the server refreshes the offline
                // grace-period window.
                state.LastSuccessfulSyncServerTimeUtc =
                    !string.IsNullOrWhiteSpace(result.ServerTimeUtc)
                        ? result.ServerTimeUtc
                        : DateTime.UtcNow.ToString("o");

                // Null means the key is not bound to any device, which DescribeDeviceBinding
                // renders as "Not yet bound".
                state.IsBoundToThisDevice = result.IsBound ? (bool?)result.DeviceMatches : null;

                // A zero or negative interval from the server keeps the previously stored
                // interval.
                if (result.SyncIntervalDays > 0)
                {
                    state.SyncIntervalDays = result.SyncIntervalDays;
                }

                // This test does not look at IsBound, so any successful result with DeviceMatches
                // false clears the license.
                if (string.Equals(result.Status, "Revoked",
                                  StringComparison.OrdinalIgnoreCase)
                    || !result.DeviceMatches)
                {
                    // A revoked key, or a bound fingerprint that no longer matches this
                    // machine, means the usable local license is wiped.
                    try
                    {
                        _licenseManager?.ClearLicense();
                    }
                    catch (Exception)
                    {
                        // Best-effort - the sync state is still saved below.
                    }
                }
            }

            // State is saved before GetStatus reloads it, so the returned status reflects this
            // sync.
            _stateStore.Save(state);
            return GetStatus();
        }

        /// <inheritdoc />
        public async Task ReportLanSharingAsync(
            bool isMasterModeEnabled,
            IEnumerable<PairedDeviceDto> pairedClients)
        {
            var state = _stateStore?.Load();
            if (state == null || string.IsNullOrWhiteSpace(state.RequestCode) || _apiClient == null)
            {
                return;
            }

            try
            {
                await _apiClient
                    .ReportLanSharingAsync(state.RequestCode, isMasterModeEnabled, pairedClients)
                    .ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Non-fatal: reporting the LAN sharing state is best-effort.
            }
        }

        /// <inheritdoc />
        public async Task<bool> ReportUsageAsync(UsageReportDto usageReport)
        {
            var state = _stateStore?.Load();

            // Build a specific, operator-readable reason before attempting anything, so a
            // usage report that never reaches the server produces a useful log line
            // instead of a silent "false" return.
            string blockedBy = null;
            // The checks are ordered, and only the first reason that applies is logged.
            if (state == null) blockedBy = "no license sync tracking state on this device (BeginTracking never ran - not a Field Install device)";
            else if (string.IsNullOrWhiteSpace(state.RequestCode)) blockedBy = "tracking state has an empty RequestCode";
            else if (_apiClient == null) blockedBy = "no API client is configured";
            else if (usageReport == null) blockedBy = "the caller passed a null usage report";
            if (blockedBy != null)
            {
                AppErrorLog.Log("UsageSync",
                    "ReportUsageAsync did not attempt an upload - " + blockedBy + ".");
                return false;
            }

            try
            {
                // The API client's own true or false is passed through unchanged. Only an
                // exception is mapped to false here.
                return await _apiClient
                    .ReportUsageAsync(state.RequestCode, usageReport)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Last-resort guard so a failure below can never escape to the caller.
                AppErrorLog.LogException("UsageSync",
                    "ReportUsageAsync threw below the API client for requestCode=" + state.RequestCode + ".", ex);
                return false;
            }
        }

        /// <inheritdoc />
        public LicenseSyncStatusDto GetStatus()
        {
            var state = _stateStore?.Load();
            if (state == null || string.IsNullOrWhiteSpace(state.RequestCode))
            {
                // An untracked device never reports as expired, so no expired banner is shown
                // before activation.
                return new LicenseSyncStatusDto
                {
                    HasTrackedLicense = false,
                    IsGracePeriodExpired = false,
                    DaysRemainingInGrace = 0,
                    LastSuccessfulSyncText = null,
                    StatusMessage = null,
                };
            }

            DateTime now = DateTime.UtcNow;

            // Use the last successful server-side sync time when one exists; otherwise
            // fall back to the local enrollment time - a device that has never reached
            // the sync server still gets the full grace window to do so.
            DateTime syncReference = default(DateTime);
            // RoundtripKind keeps the Kind carried by an "o" timestamp. A string that fails to
            // parse counts as never synced.
            bool hasEverSynced = !string.IsNullOrWhiteSpace(state.LastSuccessfulSyncServerTimeUtc)
                && DateTime.TryParse(
                       state.LastSuccessfulSyncServerTimeUtc,
                    CultureInfo.InvariantCulture,
                       DateTimeStyles.RoundtripKind,
                       out syncReference);

            if (!hasEverSynced)
            {
                // BeginTracking does not set EnrolledUtc, so the first GetStatus after activation
                // usually anchors the window here.
                if (string.IsNullOrWhiteSpace(state.EnrolledUtc)
                    || !DateTime.TryParse(
                           state.EnrolledUtc,
                    CultureInfo.InvariantCulture,
                           DateTimeStyles.RoundtripKind,
                           out syncReference))
                {
                    // Neither a sync nor a recorded enrollment time exists. Anchor the
                    // grace window to now and persist it, so this reflects an honest
                    // "never synced, X days remaining" instead of an expired banner.
                    syncReference = now;
                    state.EnrolledUtc = syncReference.ToString("o");
                    try
                    {
                        // This is a read path that can write. A failed save leaves the anchor
                        // unpersisted, so the next call re-anchors to its own "now".
                        _stateStore.Save(state);
                    }
                    catch
                    {
                        // Best-effort - the anchor is still applied for this request even if
                        // the state cannot be written back.
                    }
                }
            }

            // The grace window is the server-supplied interval, or 15 days when none has been
            // stored.
            int intervalDays = state.SyncIntervalDays.HasValue && state.SyncIntervalDays.Value > 0
                ? state.SyncIntervalDays.Value
                : DefaultGracePeriodDays;

            double daysElapsed = (now - syncReference).TotalDays;
            double daysRemaining = intervalDays - daysElapsed;
            // Example: a 15-day interval with the last sync 12.5 days ago leaves 2.5 days, shown
            // as 3 and not yet expired. At exactly 15.0 days elapsed it counts as expired.
            bool expired = daysRemaining <= 0;

            // Ceiling rounds any partial day up, and the clamp keeps an expired window at 0
            // instead of negative.
            int remainingWholeDays = Math.Max(0, (int)Math.Ceiling(daysRemaining));

            string statusMessage;
            // Message priority is expired first, then the three-day warning, then never synced, so
            // a never-synced device in its last three days gets the warning.
            if (expired)
            {
                statusMessage = "Offline login is blocked - connect to the internet and sync your license to continue.";
            }
            else if (remainingWholeDays <= 3)
            {
                // Late-window warning: three days or fewer left before offline login is blocked.
                statusMessage = $"Sync required soon - {remainingWholeDays} day(s) left before offline login is blocked.";
            }
            else if (!hasEverSynced)
            {
                statusMessage = $"Not yet synced - {remainingWholeDays} day(s) left to connect to the internet.";
            }
            else
            {
                statusMessage = "License sync is up to date.";
            }

            var status = new LicenseSyncStatusDto
            {
                HasTrackedLicense = true,
                IsGracePeriodExpired = expired,
                DaysRemainingInGrace = remainingWholeDays,
                LastSuccessfulSyncText = hasEverSynced
                    ? "Last synced " + FormatRelative(syncReference)
                    : "Never synced",
                StatusMessage = statusMessage,
                DeviceBindingText = DescribeDeviceBinding(state.IsBoundToThisDevice),
            };

            // The due date is converted to local time and formatted with the current culture's
            // month names.
            status.SyncDueByText = "Sync required by "
                + syncReference.AddDays(intervalDays).ToLocalTime().ToString("d MMM yyyy");

            return status;
        }

        /// <summary>
        /// Translates the optional <c>isBoundToThisDevice</c> flag into short,
        /// dashboard-ready copy - null means no per-device binding state is known
        /// for this request code.
        /// </summary>
        private static string DescribeDeviceBinding(bool? isBoundToThisDevice)
        {
            // Null is checked first so that only a definite false produces the "blocked" copy.
            if (!isBoundToThisDevice.HasValue) return "Not yet bound to a device.";
            return isBoundToThisDevice.Value
                ? "Bound to this device."
                : "Bound to a different device - offline login is blocked.";
        }

        /// <summary>
        /// Formats a UTC timestamp as a short human-readable relative phrase for the
        /// dashboard ("just now", "3 hour(s) ago", "5 day(s) ago") - purely for display.
        /// </summary>
        private static string FormatRelative(DateTime utc)
        {
            // A server time ahead of the local clock gives a negative span, which renders as "just
            // now".
            TimeSpan elapsed = DateTime.UtcNow - utc;
            if (elapsed.TotalMinutes < 1) return "just now";
            if (elapsed.TotalHours < 1) return ((int)elapsed.TotalMinutes) + " minute(s) ago";
            if (elapsed.TotalDays < 1) return ((int)elapsed.TotalHours) + " hour(s) ago";
            return ((int)elapsed.TotalDays) + " day(s) ago";
        }
    }
}
