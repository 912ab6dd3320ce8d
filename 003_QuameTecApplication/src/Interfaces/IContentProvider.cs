using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;
using QuameTec.Domain.Enums;

namespace QuameTec.Application.Interfaces
{
    /// <summary>
    /// Single abstraction the UI uses to obtain content. Two implementations:
    /// an offline provider (reads from the package cache) and an online provider
    /// (calls the active backend). The UI reads
    /// <see cref="Mode"/> and picks one at login; nothing else in the app branches on
    /// online vs offline -- that is the whole point of this interface.
    /// </summary>
    public interface IContentProvider
    {
        /// <summary>
        /// Mode is read once at login to pick the provider, so it should not change during a
        /// session.
        /// </summary>
        ContentSourceMode Mode { get; }

        Task<ContentProviderAvailabilityDto> CheckAvailabilityAsync();

        Task<IList<OfflineContentItemDto>> GetContentAsync();

        /// <summary>
        /// Resolves the raw AES content key for an item. Returns false if this
        /// provider has no key available for the item (e.g. a wrong-device offline
        /// license, or an online provider for an item it never issued a key for).
        /// </summary>
        bool TryGetContentKey(OfflineContentItemDto item, out byte[] contentKey);

        /// <summary>
        /// Opens the item's content as a decrypting stream the caller owns and must
        /// dispose. Throws if the item's key can't be resolved.
        /// </summary>
        Stream OpenEncryptedStream(OfflineContentItemDto item);
    }
}
