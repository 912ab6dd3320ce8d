using QuameTec.Application.DTOs;
using QuameTec.Domain.Entities;

namespace QuameTec.Application.Interfaces
{
    /// <summary>
    /// Local-only usage history for the read-only Usage Report screen -- see
    /// UsageReportDesign.md. Never buffers offline, never syncs; just a small
    /// local table rebuilt on each report request.
    /// </summary>
    public interface IUsageTrackingService
    {
        /// <summary>
        /// Call this before recording anything, so the local table exists.
        /// </summary>
        void EnsureCreated();
        void RecordAppLaunch();
        void RecordContentStarted(OfflineContentItemDto item);
        /// <summary>
        /// Elapsed time is supplied by the caller in seconds. Entries are matched by file id, not
        /// by the item DTO.
        /// </summary>
        void RecordContentEnded(string fileId, long elapsedSeconds, bool completed);
        /// <summary>
        /// Builds the report from local history only. Nothing is fetched from the backend.
        /// </summary>
        UsageReportDto GetUsageReport();

        /// <summary>
        /// Deletes all locally stored usage-report history -- confined strictly to the
        /// isolated usage_report_v3 journal (sessions + metrics) and never the display,
        /// async, auth-cache, content, license, or container keys. Used by the release
        /// cache-clear flow; a no-op before the database has been created.
        /// </summary>
        void ClearUsageHistory();
    }
}
