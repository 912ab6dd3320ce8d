namespace QuameTec.Application.Interfaces
{
    /// <summary>
    /// DEV ONLY -- see SqliteAdminContentKeyStore. Returns a package's content-encryption
    /// key as the Web Admin Service issued it (same shared SQLite as the catalog,
    /// different keyring), so "Add Content to Library" doesn't need a license round-trip
    /// to a backend that can't issue one during this simulation phase.
    /// </summary>
    public interface IDevContentKeyStore
    {
        /// <summary>
        /// Returns false when the shared store has no key for this package and file pair.
        /// </summary>
        bool TryGetContentKey(string packageId, string fileId, out byte[] contentKey);
    }
}
