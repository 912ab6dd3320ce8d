using System;
using System.IO;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Enums;

namespace QuameTec.Infrastructure.Offline.Providers
{
    /// <summary>
    /// IContentProvider backed by locally imported content - delegates item enumeration to
    /// IOfflineContentManager and content key lookup to IDevContentKeyStore. Reports Local mode;
    /// CheckAvailabilityAsync is trivially satisfied because locally imported content never
    /// depends on a remote source.
    /// </summary>
    public sealed class LocalContentProvider : IContentProvider
    {
        private readonly IOfflineContentManager _offlineContentManager;
        private readonly IDevContentKeyStore _devContentKeyStore;

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="offlineContentManager">Content listing. Never null.</param>
        /// <param name="devContentKeyStore">The key store holding imported content keys. Never null.</param>
        /// <exception cref="ArgumentNullException"><paramref name="offlineContentManager"/> or
        /// <paramref name="devContentKeyStore"/> is null.</exception>
        public LocalContentProvider(
            IOfflineContentManager offlineContentManager,
            IDevContentKeyStore devContentKeyStore)
        {
            // Checked here so the delegating members can use the fields without null checks.
            if (offlineContentManager == null) throw new ArgumentNullException("offlineContentManager");
            if (devContentKeyStore == null) throw new ArgumentNullException("devContentKeyStore");
            _offlineContentManager = offlineContentManager;
            _devContentKeyStore = devContentKeyStore;
        }

        /// <summary>
        /// Always <see cref="ContentSourceMode.Local"/>.
        /// </summary>
        public ContentSourceMode Mode
        {
            get { return ContentSourceMode.Local; }
        }

        /// <summary>
        /// Always available - local content is never disconnectable.
        /// </summary>
        public Task<ContentProviderAvailabilityDto> CheckAvailabilityAsync()
        {
            // A completed task is returned with no I/O, so callers awaiting it never block.
            return Task.FromResult(new ContentProviderAvailabilityDto { IsAvailable = true });
        }

        /// <summary>
        /// Delegates to IOfflineContentManager.GetImportedContentAsync().
        /// </summary>
        public Task<System.Collections.Generic.IList<OfflineContentItemDto>> GetContentAsync()
        {
            // Returns the manager's task unchanged; its failures and list ownership pass straight
            // to the caller.
            return _offlineContentManager.GetImportedContentAsync();
        }

        /// <summary>
        /// Delegates unchanged to IDevContentKeyStore.TryGetContentKey.
        /// </summary>
        public bool TryGetContentKey(OfflineContentItemDto item, out byte[] contentKey)
        {
            // Keyed by package and file id only; a null item throws before the store is consulted.
            return _devContentKeyStore.TryGetContentKey(item.PackageId, item.FileId, out contentKey);
        }

        /// <summary>
        /// Opens the item's local encrypted file for reading (<see cref="FileMode.Open"/>,
        /// <see cref="FileAccess.Read"/>, <see cref="FileShare.Read"/>).
        /// </summary>
        public Stream OpenEncryptedStream(OfflineContentItemDto item)
        {
            // FileShare.Read lets other readers open the file at once but blocks writers; the
            // caller owns and must dispose the stream.
            return new FileStream(
                item.LocalEncryptedFilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
        }
    }
}
