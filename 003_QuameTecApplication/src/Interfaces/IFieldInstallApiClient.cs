using System.Threading.Tasks;
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    /// <summary>
    /// Backend client for the FieldInstall application -- a self-contained lifecycle
    /// (device request -> super-admin approval -> license fetch -> package listing ->
    /// installation complete) with no interaction with display/content/USB import code.
    /// </summary>
    public interface IFieldInstallApiClient
    {
        /// <summary>
        /// The request code returned here identifies every later step of the lifecycle.
        /// </summary>
        Task<InstallationRequestStatusDto> SubmitRequestAsync(SubmitInstallationRequestDto request);
        Task<InstallationRequestStatusDto> GetStatusAsync(string requestCode);
        Task<FetchLicenseResultDto> FetchLicenseAsync(string requestCode);
        Task<PackageCatalogResultDto> ListPackagesAsync();
        /// <summary>
        /// A null app version is allowed.
        /// </summary>
        Task<InstallationCompleteResultDto> ReportInstallationCompleteAsync(string requestCode, string? appVersion);
    }
}
