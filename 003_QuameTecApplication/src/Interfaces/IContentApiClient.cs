/*
 * Content browsing: subjects, chapters by subject id and content items by chapter id, plus
 * video-progress updates and per-topic bookmark add and remove, each reporting success as a bool.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    public interface IContentApiClient
    {
        Task<IList<SubjectDto>> GetSubjectsAsync();
        Task<ChapterResponseDto> GetChaptersAsync(string subjectId);
        Task<IList<ContentItemDto>> GetContentAsync(string chapterId);
        Task<bool> UpdateVideoProgressAsync(VideoProgressUpdateRequestDto request);
        Task<bool> AddBookmarkAsync(string topicId);
        Task<bool> RemoveBookmarkAsync(string topicId);
    }
}
