/*
 * Holders for license sync: a server sync result, a display-ready status summary and the persisted
 * sync state. Timestamps are kept as strings rather than DateTime, and these types do no parsing
 * of them.
 */
using QuameTec.Domain.Entities;

namespace QuameTec.Application.DTOs
{
    public sealed class LicenseSyncResultDto
    {
        /// <summary>
        /// DeviceMatches starts true, so a result whose producer never sets it does not report a
        /// device mismatch.
        /// </summary>
        public LicenseSyncResultDto()
        {
            DeviceMatches = true;
        }

        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
        public string Status { get; set; }
        public string RevokedAtUtc { get; set; }
        public string RevocationReason { get; set; }
        public string ServerTimeUtc { get; set; }
        public bool DeviceMatches { get; set; }
        public bool IsBound { get; set; }
        public int SyncIntervalDays { get; set; }
    }

    public sealed class LicenseSyncStatusDto
    {
        public bool HasTrackedLicense { get; set; }
        public bool IsGracePeriodExpired { get; set; }
        public int DaysRemainingInGrace { get; set; }
        public string LastSuccessfulSyncText { get; set; }
        public string StatusMessage { get; set; }
        public string DeviceBindingText { get; set; }
        public string SyncDueByText { get; set; }
    }

    public sealed class LicenseSyncStateDto
    {
        public string RequestCode { get; set; }
        public string EnrolledUtc { get; set; }
        public string LastSuccessfulSyncServerTimeUtc { get; set; }
        public string LastAttemptLocalUtc { get; set; }
        /// <summary>
        /// Nullable members tell a value never recorded (null) apart from an explicit false or
        /// zero.
        /// </summary>
        public bool? IsBoundToThisDevice { get; set; }
        public int? SyncIntervalDays { get; set; }
    }
}
