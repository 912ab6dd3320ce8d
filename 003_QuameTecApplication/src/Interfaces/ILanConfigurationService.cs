using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    /// <summary>
    /// Environment-specific manual sharing setup -- see ILanDiscoveryService's notice
    /// for the scoping note on why discovery/auto-pairing isn't implemented yet.
    /// The password round-trips through this service (never sits on the save DTO),
    /// so a caller can't accidentally persist/log a still-encrypted blob as if it
    /// were the raw secret.
    /// </summary>
    public interface ILanConfigurationService
    {
        /// <summary>
        /// Returns null when nothing has been saved.
        /// </summary>
        LanServerConfigurationDto? GetConfiguration();
        void SaveConfiguration(LanServerConfigurationDto configuration, string password);
        /// <summary>
        /// Returns false when no password is stored or it cannot be decrypted. Check the flag
        /// before using the value.
        /// </summary>
        bool TryGetDecryptedPassword(out string? password);
        void ClearConfiguration();
    }
}
