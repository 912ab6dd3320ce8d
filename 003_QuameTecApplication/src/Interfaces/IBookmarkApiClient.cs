/*
 * A single read of the bookmark list; adding and removing bookmarks is done through
 * IContentApiClient.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    public interface IBookmarkApiClient
    {
        Task<IList<BookmarkItemDto>> GetBookmarksAsync();
    }
}
