/*
 * Checks whether a stored license allows auto-login, and saves or clears that license.
 */
using QuameTec.Application.DTOs;
using QuameTec.Domain.Entities;

namespace QuameTec.Application.Interfaces
{
    public interface ILicenseManager
    {
        LicenseCheckResultDto CheckAutoLogin();
        void PersistLicense(OfflineLicense license);
        void ClearLicense();
    }
}
