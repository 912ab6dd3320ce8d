/*
 * Lists the library books for one subject, identified by a string subject id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    public interface ILibraryApiClient
    {
        Task<IList<LibraryBookDto>> GetLibraryBooksAsync(string subjectId);
    }
}
