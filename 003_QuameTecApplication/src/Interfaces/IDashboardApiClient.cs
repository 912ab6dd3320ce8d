using System.Collections.Generic;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    public interface IDashboardApiClient
    {
        /// <summary>
        /// Returns null when no profile is available.
        /// </summary>
        Task<StudentProfileDto?> GetStudentProfileAsync();

        /// <summary>
        /// Like GetStudentProfileAsync, but a non-null accessTokenOverride makes the
        /// request authenticate as that session rather than the currently active one
        /// -- used to verify a just-fetched child token without committing it first.
        /// </summary>
        Task<StudentProfileSyncResultDto> TryGetStudentProfileAsync(string? accessTokenOverride);

        Task<IList<ProfileListItemDto>> GetProfilesAsync();

        Task<StudentStatsDto?> GetStudentStatsAsync();

        Task<IList<LessonProgressDto>> GetCompletedCountsAsync();

        Task<IList<SubjectGradeDto>> GetSubjectGradesAsync();

        Task<IList<MonthlyGradeDto>> GetMonthlyGradesAsync(int year);

        /// <summary>
        /// A null profile id asks for the current profile's subscription.
        /// </summary>
        Task<SubscriptionDto?> GetSubscriptionAsync(string? profileId);

        Task<AuthResultDto?> SwitchProfileAsync(string profileId);

        Task<bool> SubmitClassChangeAsync(string standardId, string reason);

        Task<IList<FaqItemDto>> GetFaqsAsync();

        Task<FreeTrialDto> GetFreeTrialDaysAsync();

        Task<MonthlyActivityDto?> GetMonthlyActivityAsync(int year, int month);

        Task<bool> SubmitCounsellingAsync(CounsellingRequestDto request);

        Task<IList<DeviceInfoDto>> GetDevicesAsync();

        /// <summary>
        /// Best-effort read of the backend's clock -- no auth, no side effects,
        /// null on any failure. Used once after a license/LAN sync to pull the
        /// two signed offline clocks off backwards-tampered device time; see
        /// OfflineCredentialStore.EnsureMonotonic / OfflineLicenseStore.EnsureMonotonic.
        /// </summary>
        Task<System.DateTime?> SampleServerTimeAsync();
    }
}
