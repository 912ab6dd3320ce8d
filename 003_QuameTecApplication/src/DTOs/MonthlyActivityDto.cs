/*
 * Monthly study activity as a data contract, with counts carried as strings and active dates as a
 * list of strings.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class MonthlyActivityDto
    {
        [DataMember(Name = "study_days")]
        public string StudyDays { get; set; }

        [DataMember(Name = "total_days")]
        public string TotalDays { get; set; }

        /// <summary>
        /// Stays null when the active_dates key is absent from the input.
        /// </summary>
        [DataMember(Name = "active_dates")]
        public List<string> ActiveDates { get; set; }

        [DataMember(Name = "activity_count")]
        public string ActivityCount { get; set; }
    }
}
