/*
 * Drills from AI quiz subjects to chapters by subject id to topics by chapter id (topics are also
 * returned as ChapterDto), then starts a quiz and submits it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    public interface IAiQuizApiClient
    {
        Task<List<SubjectDto>> GetAiSubjectsAsync();
        Task<List<ChapterDto>> GetAiChaptersAsync(int subjectId);
        Task<List<ChapterDto>> GetAiTopicsAsync(int chapterId);
        Task<AiQuizResultDto> StartQuizAsync(AiQuizStartRequestDto request);
        Task<AiQuizSubmitResultDto> SubmitQuizAsync(AiQuizSubmitRequestDto request);
    }
}
