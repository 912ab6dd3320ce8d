/*
 * Describes offline content packages and the results of operations on them. OfflineContentItemDto
 * carries one file's catalog placement, storage details and validity window. From the current UTC
 * clock it derives expired and not-yet-valid state, and it also formats a display duration; the
 * other types report deletes, expiry checks and the storage location.
 */
using System;

namespace QuameTec.Application.DTOs
{
    public sealed class OfflineContentItemDto
    {
        public string PackageId { get; set; }
        public string PackageTitle { get; set; }
        public string Board { get; set; }

        public string Medium { get; set; }

        public string Standard { get; set; }
        public string Subject { get; set; }
        public string Chapter { get; set; }
        public int DisplayOrder { get; set; }

        public string FileId { get; set; }
        public string Title { get; set; }
        public long SizeBytes { get; set; }
        public string Sha256 { get; set; }
        public int DurationSeconds { get; set; }
        public string LocalEncryptedFilePath { get; set; }
        public string Status { get; set; }
        public bool HasDevContentKey { get; set; }
        public string StorageFolderPath { get; set; }

        /// <summary>UTC timestamp after which this package is expired.</summary>
        public DateTime ValidUntilUtc { get; set; }

        /// <summary>
        /// DateTime.MinValue means no expiry is set, so an unset ValidUntilUtc never reports
        /// expired; otherwise this turns true once UtcNow passes it, and it is re-evaluated on each
        /// read.
        /// </summary>
        public bool IsExpired
        {
            get { return ValidUntilUtc != DateTime.MinValue && DateTime.UtcNow > ValidUntilUtc; }
        }

        /// <summary>UTC timestamp before which this package is not yet playable.</summary>
        public DateTime ValidFromUtc { get; set; }

        /// <summary>
        /// Follows the same MinValue rule: an unset start is always valid, otherwise this is true
        /// while UtcNow is still before ValidFromUtc.
        /// </summary>
        public bool IsNotYetValid
        {
            get { return ValidFromUtc != DateTime.MinValue && DateTime.UtcNow < ValidFromUtc; }
        }

        public bool IsSelected { get; set; }

        /// <summary>
        /// Formats H:MM:SS from one hour up and M:SS below it, e.g. 3725 seconds gives 1:02:05 and
        /// 125 gives 2:05; hours are total, so 90000 gives 25:00:00, and zero or negative gives an
        /// empty string.
        /// </summary>
        public string DurationText
        {
            get
            {
                if (DurationSeconds <= 0) return string.Empty;
                TimeSpan ts = TimeSpan.FromSeconds(DurationSeconds);
                return ts.TotalHours >= 1
                    ? string.Format("{0}:{1:D2}:{2:D2}", (int)ts.TotalHours, ts.Minutes, ts.Seconds)
                    : string.Format("{0}:{1:D2}", ts.Minutes, ts.Seconds);
            }
        }
    }

    public sealed class OfflineDeleteResultDto
    {
        /// <summary>
        /// Deleted and failed ids are listed separately, so a partial delete can report both.
        /// </summary>
        public System.Collections.Generic.IList<string> DeletedPackageIds { get; set; }
        public System.Collections.Generic.IList<string> FailedPackageIds { get; set; }
        public string LastErrorMessage { get; set; }
    }

    public sealed class OfflineExpiryCheckResultDto
    {
        public bool ClockLooksImplausible { get; set; }
        public System.Collections.Generic.IList<string> ExpiredPackageTitles { get; set; }
        public System.Collections.Generic.IList<string> ExpiringWithinOneDayPackageTitles { get; set; }
    }

    /// <summary>Offline package storage location diagnostics.</summary>
    public sealed class OfflineStorageLocationDto
    {
        public string Path { get; set; }
        public bool IsWritable { get; set; }
        public bool LikelyRequiresAdminRights { get; set; }
        public string Message { get; set; }
    }
}
