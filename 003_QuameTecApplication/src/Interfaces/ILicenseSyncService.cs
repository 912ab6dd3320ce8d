using System.Threading.Tasks;
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    /// <summary>
    /// Automatic/background license synchronization against the request code shown
    /// in MANIAC -- see ILicenseSyncApiClient for the backend contract. Only ever
    /// syncs a request code that the app itself produced/was handed (stored locally
    /// via ILicenseSyncStateStore) -- does not scan hard drives or read any other
    /// application's state to discover/recover a code.
    /// </summary>
    public interface ILicenseSyncService
    {
        /// <summary>
        /// Uses only the request code registered through BeginTracking.
        /// </summary>
        Task<LicenseSyncStatusDto> SyncNowAsync(string appVersion = null);
        LicenseSyncStatusDto GetStatus();
        /// <summary>
        /// Stores the code that later syncs use, so call this before SyncNowAsync.
        /// </summary>
        void BeginTracking(string requestCode);
        string GetTrackedRequestCode();
        /// <summary>
        /// Delegates to ILicenseSyncApiClient, presumably with the tracked code. The API client's
        /// contract is best-effort, returning true only on a clear acknowledgement.
        /// </summary>
        Task ReportLanSharingAsync(bool isMasterModeEnabled, System.Collections.Generic.IEnumerable<DTOs.PairedDeviceDto> pairedClients);
        Task<bool> ReportUsageAsync(DTOs.UsageReportDto usageReport);
    }
}
