/*
 * Two result holders, each pairing a status string and error text with a loaded domain object: an
 * OfflineLicense or an InstallAuthorizationToken.
 */
using QuameTec.Domain.Entities;

namespace QuameTec.Application.DTOs
{
    public sealed class LicenseCheckResultDto
    {
        public string Status { get; set; }
        public OfflineLicense License { get; set; }
        public string ErrorMessage { get; set; }
    }

    public sealed class InstallTokenLoadResultDto
    {
        public string Status { get; set; }
        public InstallAuthorizationToken Token { get; set; }
        public string ErrorMessage { get; set; }
    }
}
