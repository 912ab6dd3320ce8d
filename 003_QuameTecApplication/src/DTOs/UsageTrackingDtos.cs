/*
 * Builds a usage report from per-content and per-subject rows. ContentUsageDto records sessions,
 * time and start and complete flags for one file. UsageReportDto holds those rows plus app-level
 * totals, and from them it derives learning time, started and completed counts, and an activity
 * status based on the last-used time and the current UTC clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuameTec.Domain.Entities;

namespace QuameTec.Application.DTOs
{
    public sealed class ContentUsageDto
    {
        public string FileId { get; set; }
        public string Title { get; set; }

        public string Board { get; set; }
        public string Medium { get; set; }
        public string Standard { get; set; }
        public string Subject { get; set; }
        public string Chapter { get; set; }

        public int Sessions { get; set; }
        public long TimeSpentSeconds { get; set; }
        public bool Started { get; set; }
        public bool Completed { get; set; }
        public DateTime LastAccessedUtc { get; set; }
    }

    public sealed class SubjectUsageSummaryDto
    {
        public string Board { get; set; }
        public string Medium { get; set; }
        public string Standard { get; set; }
        public string Subject { get; set; }
        public int TotalContentCount { get; set; }
        public int WatchedContentCount { get; set; }
        public int CompletedContentCount { get; set; }
        public long TimeSpentSeconds { get; set; }
    }

    public sealed class UsageReportDto
    {
        /// <summary>
        /// Day thresholds for UsageStatus: up to 7 days since last use counts as Active, and up to
        /// 30 counts as Low Usage.
        /// </summary>
        public const int ActiveWithinDays = 7;
        public const int LowUsageWithinDays = 30;

        public string AppVersion { get; set; }
        public DateTime? FirstLaunchUtc { get; set; }
        public DateTime? LastUsedUtc { get; set; }
        public int TotalSessions { get; set; }
        public string LastContentTitle { get; set; }
        public string LastBoard { get; set; }
        public string LastMedium { get; set; }
        public string LastStandard { get; set; }
        public string LastSubject { get; set; }

        public IList<ContentUsageDto> ContentUsage { get; set; }
        public IList<SubjectUsageSummaryDto> SubjectSummaries { get; set; }

        /// <summary>
        /// The lists start empty so the totals below work on a new report, and the getters still
        /// guard against a list later set to null.
        /// </summary>
        public UsageReportDto()
        {
            ContentUsage = new List<ContentUsageDto>();
            SubjectSummaries = new List<SubjectUsageSummaryDto>();
        }

        /// <summary>
        /// Sums time across the content rows, e.g. rows of 600 and 1200 seconds give 1800; gives
        /// zero when there are no rows.
        /// </summary>
        public long TotalLearningTimeSeconds
        {
            get { return ContentUsage == null ? 0 : ContentUsage.Sum(c => c.TimeSpentSeconds); }
        }

        public int ContentStartedCount
        {
            get { return ContentUsage == null ? 0 : ContentUsage.Count(c => c.Started); }
        }

        public int ContentCompletedCount
        {
            get { return ContentUsage == null ? 0 : ContentUsage.Count(c => c.Completed); }
        }

        /// <summary>
        /// Zero sessions or no last-use time gives Never Used first; otherwise elapsed days decide,
        /// e.g. 7.0 gives Active, 10 gives Low Usage and 31 gives Inactive.
        /// </summary>
        public string UsageStatus
        {
            get
            {
                if (TotalSessions <= 0 || !LastUsedUtc.HasValue) return "Never Used";
                double days = (DateTime.UtcNow - LastUsedUtc.Value).TotalDays;
                if (days <= ActiveWithinDays) return "Active";
                if (days <= LowUsageWithinDays) return "Low Usage";
                return "Inactive";
            }
        }
    }
}
