using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    /// <summary>
    /// Local persistence for the one request code this app learned it was holding
    /// (entered manually, or auto-discovered from the license service earlier),
    /// so background sync can run unattended thereafter. Plain clear-text is
    /// acceptable here, unlike IUserSessionStore/ILanConfigurationService's DPAPI
    /// treatment: a request code is not a user credential -- the signature still
    /// can't be forged without the HMAC auth key, which stays in secrets.json.
    /// </summary>
    public interface ILicenseSyncStateStore
    {
        /// <summary>
        /// Holds only the single tracked request code. Save overwrites it, and Clear stops
        /// unattended sync.
        /// </summary>
        LicenseSyncStateDto Load();
        void Save(LicenseSyncStateDto state);
        void Clear();
    }
}
