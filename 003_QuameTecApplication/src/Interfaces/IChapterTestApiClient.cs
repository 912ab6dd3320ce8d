/*
 * Chapter test calls: tests are listed and read by string ids, started by int id, and answered per
 * response id. An attempt is then completed, and its result is read by attempt id and test id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    public interface IChapterTestApiClient
    {
        Task<IList<ChapterTestDto>> GetTestsByChapterAsync(string chapterId);
        Task<ChapterTestDto> GetTestDetailsAsync(string testId);
        Task<TestStartResponseDto> StartTestAsync(int testId);
        Task<bool> SubmitAnswerAsync(string responseId, string selectedOption);
        Task<bool> CompleteTestAsync(int attemptId);
        Task<TestResultDto> GetTestResultAsync(int attemptId, int testId);
    }
}
