namespace QuameTec.Application.Interfaces
{
    /// <summary>
    /// Two-tier key hierarchy: a stable per-device GUID, a KEK derived from
    /// (userId + packageId + deviceId) via HMAC-SHA256, and a random per-file AES
    /// content key that is only ever stored wrapped (AES-Key-Wrap under that KEK) --
    /// changing how the KEK is derived changes GetOrCreateDeviceId's stability
    /// guarantee and therefore invalidates every already-issued wrapped key, so the
    /// derivation inputs here are load-bearing, not cosmetic.
    /// </summary>
    public interface IKeyManager
    {
        /// <summary>
        /// Must return the same id on every call for a given device, because every KEK derivation
        /// depends on it.
        /// </summary>
        string GetOrCreateDeviceId();
        /// <summary>
        /// The device id is not passed in; it is taken from GetOrCreateDeviceId.
        /// </summary>
        byte[] DeriveKek(string userId, string packageId);
        /// <summary>
        /// The wrapped key is a string and is only meaningful with the same KEK.
        /// </summary>
        string WrapContentKey(byte[] rawContentKey, byte[] kek);
        byte[] UnwrapContentKey(string wrappedContentKey, byte[] kek);
        byte[] GenerateRandomKey(int sizeBytes);
    }
}
