using System.Collections.Generic;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    /// <summary>
    /// Offline content browsing/retrieval -- the same abstraction a future
    /// node-synced source would implement, keyed on the exact subject->chapter->topic->
    /// file hierarchy (never a flattened subject->file shortcut) regardless of
    /// how the data originally arrived (USB, LAN, sync).
    /// </summary>
    public interface IOfflineContentManager
    {
        /// <summary>
        /// Returns imported content in the subject, chapter, topic and file hierarchy described
        /// above.
        /// </summary>
        Task<IList<OfflineContentItemDto>> GetImportedContentAsync();

        /// <summary>
        /// Applies online API sort_order values (curated admin placement) over
        /// the offline catalog's subject/chapter/topic rows -- see
        /// HierarchyOrderUpdateDto. Returns rows actually updated.
        /// </summary>
        Task<int> ApplyHierarchyOrderingAsync(IList<HierarchyOrderUpdateDto> updates);

        /// <summary>
        /// Replaces the latest-known online hierarchy snapshot -- refreshed on each
        /// successful online GetSubjects/GetChapters call so a later logout/login
        /// restores the last-synced order without network.
        /// </summary>
        Task SaveHierarchyCacheAsync(IList<HierarchyCacheEntryDto> entries, System.DateTime syncedAtUtc);

        /// <summary>
        /// Works without the network. Returns whatever the last successful online sync stored.
        /// </summary>
        Task<IList<HierarchyCacheEntryDto>> GetHierarchyCacheAsync();

        /// <summary>
        /// Deletes specific installed packages by id, removing their catalog rows, extracted
        /// content files, and offline licenses. <paramref name="progress"/> reports 0-100.
        /// </summary>
        Task<OfflineDeleteResultDto> DeletePackagesAsync(IEnumerable<string> packageIds, System.IProgress<int>? progress = null);
    }
}
