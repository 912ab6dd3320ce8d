/*
 * Fetches per-subject mistake summaries for the relearn feature.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    public interface IRelearnApiClient
    {
        Task<IList<RelearnSubjectDto>> GetSubjectMistakesAsync();
    }
}
