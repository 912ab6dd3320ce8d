using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    /// <summary>
    /// Protected persistence for this device's client-side pairing config (master
    /// name/address, client id, persistent access token, command port) -- the
    /// access token is DPAPI-protected exactly like IUserSessionStore's card token,
    /// and never logged. Only meaningful when Mode != Paired (no-op otherwise).
    /// </summary>
    public interface IPairingConfigurationService
    {
        PairingConfigurationDto GetConfiguration();
        void SaveConfiguration(PairingConfigurationDto configuration, string token);
        /// <summary>
        /// Returns false when no token is stored or it cannot be decrypted.
        /// </summary>
        bool TryGetDecryptedToken(out string token);
        void ClearConfiguration();
    }
}
