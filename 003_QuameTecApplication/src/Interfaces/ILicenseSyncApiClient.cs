using System.Collections.Generic;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    /// <summary>
    /// Backend client for the signed license-sync service. Unlike the student API
    /// this is unauthenticated by session (a separate
    /// license service, its own HMAC-SHA256 auth key in secrets.json) -- the request
    /// code (shown to the super admin in MANIAC, pasted through FieldInstall) is
    /// both the identifier and the only credential, per QuameTec_API_Readme.txt.
    /// </summary>
    public interface ILicenseSyncApiClient
    {
        /// <summary>
        /// The app version is optional and defaults to null.
        /// </summary>
        Task<LicenseSyncResultDto> CheckSyncStatusAsync(string requestCode, string appVersion = null);

        /// <summary>
        /// Posts a usage snapshot to the reporting endpoint (the same service
        /// exposes a second path for it), reusing
        /// the identical signed activation envelope as sync itself. Returns true on a
        /// 200 acknowledgement, false on any error -- best-effort/fire-and-forget
        /// matching CheckSyncStatusAsync's own null-on-failure contract, since
        /// usage reporting must never gate or surface errors to the app's normal operation.
        /// </summary>
        Task<bool> ReportUsageAsync(string requestCode, UsageReportDto usageReport);

        /// <summary>
        /// Reports the current master-side LAN-sharing state (enabled flag + paired
        /// device list) to the signed LAN sharing reporting endpoint. Same
        /// best-effort/fire-and-forget contract as ReportUsageAsync -- returns true
        /// only on a clear acknowledgement, false on anything else.
        /// </summary>
        Task<bool> ReportLanSharingAsync(string requestCode, bool isMasterModeEnabled, System.Collections.Generic.IEnumerable<PairedDeviceDto> pairedClients);
    }
}
