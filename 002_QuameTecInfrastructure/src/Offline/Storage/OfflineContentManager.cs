/*
 * Exposes the offline catalog as tasks: each public method runs a synchronous repository call on
 * the thread pool with Task.Run. Listing content passes each catalog row through Enumerate, which
 * records whether a content key is held and the folder of the encrypted file. Package deletion
 * removes each package's content folder under the offline content root and then its catalog entry,
 * collecting per-package outcomes instead of stopping at the first error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;

namespace QuameTec.Infrastructure.Offline.Storage
{
    // Infrastructure-backed implementation of IOfflineContentManager.
    // Delegates all reads/writes to the offline catalog repository and runs them
    // off the UI thread via Task.Run.
    public sealed class OfflineContentManager : IOfflineContentManager
    {
        private readonly IOfflineCatalogRepository _catalogRepository;
        private readonly IDevContentKeyStore _devContentKeyStore;

        /// <summary>
        /// Both collaborators are required; a null argument throws here rather than on first use.
        /// </summary>
        public OfflineContentManager(IOfflineCatalogRepository catalogRepository, IDevContentKeyStore devContentKeyStore)
        {
            if (catalogRepository == null) throw new ArgumentNullException("catalogRepository");
            if (devContentKeyStore == null) throw new ArgumentNullException("devContentKeyStore");
            _catalogRepository = catalogRepository;
            _devContentKeyStore = devContentKeyStore;
        }

        public Task<IList<OfflineContentItemDto>> GetImportedContentAsync()
        {
            return Task.Run<IList<OfflineContentItemDto>>(delegate { return Enumerate(); });
        }

        // Task.Run keeps the hierarchy-order update off the UI thread.
        public Task<int> ApplyHierarchyOrderingAsync(IList<HierarchyOrderUpdateDto> updates)
        {
            // The returned count comes straight from the repository; updates is passed on without
            // any checks here.
            return Task.Run<int>(() => _catalogRepository.ApplyHierarchyOrdering(updates));
        }

        // Task.Run keeps the hierarchy snapshot save off the UI thread.
        public Task SaveHierarchyCacheAsync(IList<HierarchyCacheEntryDto> entries, DateTime syncedAtUtc)
        {
            return Task.Run(() => _catalogRepository.SaveHierarchyCache(entries, syncedAtUtc));
        }

        public Task<IList<HierarchyCacheEntryDto>> GetHierarchyCacheAsync()
        {
            return Task.Run<IList<HierarchyCacheEntryDto>>(() => _catalogRepository.GetHierarchyCache());
        }

        // Crash-safe order: delete package content directory first, then remove catalog/cache rows.
        public Task<OfflineDeleteResultDto> DeletePackagesAsync(
            IEnumerable<string> packageIds,
            IProgress<int> progress = null)
        {
            return Task.Run<OfflineDeleteResultDto>(delegate
            {
                // A null sequence is treated as empty, and blank or whitespace ids are dropped, so
                // they neither count toward progress nor appear in the result.
                List<string> ids = (packageIds ?? Array.Empty<string>())
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .ToList();

                List<string> deleted = new List<string>();
                List<string> failed = new List<string>();
                string lastError = null;

                // Progress starts at 0 before any work, so with no ids 0 is the only value
                // reported.
                if (progress != null) progress.Report(0);

                for (int i = 0; i < ids.Count; i++)
                {
                    string pkgId = ids[i];
                    try
                    {
                        string contentDir = Path.Combine(OfflineStoragePaths.ContentRoot(), pkgId);
                        if (Directory.Exists(contentDir))
                        {
                            // The folder is removed before the catalog row, and a missing folder
                            // is not an error, so a package whose files are already gone can still
                            // be dropped from the catalog.
                            Directory.Delete(contentDir, true);
                        }

                        _catalogRepository.DeletePackage(pkgId);
                        deleted.Add(pkgId);
                    }
                    catch (Exception ex)
                    {
                        // An exception for one package marks it failed and the loop moves on; only
                        // the message of the latest failure is kept.
                        failed.Add(pkgId);
                        lastError = ex.Message;
                    }
                    if (progress != null)
                    {
                        // Integer percentage of ids handled so far: with 3 ids the reports after 0
                        // are 33, 66 and 100.
                        progress.Report(ids.Count == 0 ? 100 : ((i + 1) * 100 / ids.Count));
                    }
                }

                OfflineDeleteResultDto result = new OfflineDeleteResultDto();
                result.DeletedPackageIds = deleted;
                result.FailedPackageIds = failed;
                result.LastErrorMessage = lastError;
                return result;
            });
        }

        private IList<OfflineContentItemDto> Enumerate()
        {
            // The DTOs returned by the repository are changed in place and the same list is
            // returned.
            IList<OfflineContentItemDto> list = _catalogRepository.GetAllContent();

            foreach (OfflineContentItemDto dto in list)
            {
                byte[] contentKey;
                // Only the success flag is kept; the key bytes obtained are not used.
                dto.HasDevContentKey = _devContentKeyStore.TryGetContentKey(dto.PackageId, dto.FileId, out contentKey);

                // Items without a local encrypted file path keep whatever StorageFolderPath the
                // repository set.
                if (!string.IsNullOrEmpty(dto.LocalEncryptedFilePath))
                {
                    dto.StorageFolderPath = Path.GetDirectoryName(dto.LocalEncryptedFilePath);
                }
            }

            return list;
        }
    }
}
