using System;
using System.Collections.Generic;
using QuameTec.Application.DTOs;
using QuameTec.Domain.Entities;

namespace QuameTec.Application.Interfaces
{
    public interface IOfflineCatalogRepository
    {
        /// <summary>
        /// Call this before any other member so the tables exist.
        /// </summary>
        void EnsureCreated();

        /// <summary>
        /// Registers a just-imported offline package into the browsable catalog (called by
        /// UsbImportService only after a package has fully passed validation/copy -- never
        /// for a partially-imported one). <paramref name="contentItems"/> is the authoritative
        /// subject/chapter/topic/file hierarchy (see OfflineContentCatalogBuilder), persisted
        /// alongside a package-level fallback row.
        ///
        /// <paramref name="validUntilUtcOverride"/>/<paramref name="validFromUtcOverride"/>,
        /// when non-null, replace the manifest's own validFrom/validUntil ordinarily --
        /// only ever passed by UsbImportService's license-sync override path, when
        /// installed-license sync supplied a plan/trial window that is authoritative
        /// over the package manifest's built-in validity (never plain USB import).
        /// </summary>
        void RegisterImportedPackage(OfflineManifest manifest, IList<OfflineContentItemDto> contentItems, DateTime? validUntilUtcOverride = null, DateTime? validFromUtcOverride = null);

        /// <summary>
        /// Removes every row (package/content/progress) for the given package ids, plus
        /// any rows not tied to any package (e.g. a license row issued under a
        /// since-deleted package's id -- OfflineLicenseVerifier.RemoveLicense is the
        /// only other caller that may have already taken care of a known-id case, so
        /// this stays a safe no-op for ids it doesn't recognize).
        /// </summary>
        int DeletePackage(string packageId);

        /// <summary>installed_at_utc for a given package id, or null if not installed.</summary>
        DateTime? GetInstalledPackagedAtUtc(string packageId);

        IList<OfflineContentItemDto> GetAllContent();

        /// <summary>
        /// Offline progress tracking: stores/updates position + completion per content
        /// file, surfaces later through OfflineContentManager's progress summaries.
        /// </summary>
        void RecordPlayback(string fileId, long? positionSeconds, bool completed);

        /// <summary>
        /// Stamps online sort_order values onto already-imported offline data --
        /// see <see cref="IOfflineContentManager.ApplyHierarchyOrderingAsync"/>.
        /// </summary>
        int ApplyHierarchyOrdering(IList<HierarchyOrderUpdateDto> updates);

        /// <summary>Replaces the cached online hierarchy snapshot wholesale.</summary>
        void SaveHierarchyCache(IList<HierarchyCacheEntryDto> entries, DateTime syncedAtUtc);

        /// <summary>
        /// Returns the snapshot last stored by SaveHierarchyCache. Each save replaces the whole
        /// snapshot rather than merging.
        /// </summary>
        IList<HierarchyCacheEntryDto> GetHierarchyCache();
    }
}
