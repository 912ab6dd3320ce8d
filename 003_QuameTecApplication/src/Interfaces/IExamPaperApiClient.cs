/*
 * Lists exam papers and records a view of one paper by id, returning success.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    public interface IExamPaperApiClient
    {
        Task<IList<ExamPaperDto>> GetExamPapersAsync();
        Task<bool> UpdateViewCountAsync(string paperId);
    }
}
