using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    /// <summary>
    /// Startup/periodic scan for validity-window transitions across already-imported
    /// packages, raising show-once notifications -- see
    /// OfflineContentRetentionDesign.md "Validity notifications".
    /// </summary>
    public interface IOfflineContentCleanupService
    {
        /// <summary>
        /// Notifications are show-once, so running the check again must not raise duplicate
        /// notices.
        /// </summary>
        OfflineExpiryCheckResultDto CheckExpiringPackages();
    }
}
