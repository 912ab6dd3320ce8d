/*
 * Free-trial details as a data contract, where day counts and the end date arrive as strings and
 * only IsTrial is a real bool.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class FreeTrialDto
    {
        /// <summary>
        /// free_trial_days and trial_days, and remaining_days and days_remaining, are each mapped,
        /// so either key spelling fills its own property.
        /// </summary>
        [DataMember(Name = "free_trial_days")]
        public string FreeTrialDays { get; set; }

        [DataMember(Name = "remaining_days")]
        public string RemainingDays { get; set; }

        [DataMember(Name = "trial_days")]
        public string TrialDays { get; set; }

        [DataMember(Name = "days_remaining")]
        public string DaysRemaining { get; set; }

        [DataMember(Name = "is_trial")]
        public bool IsTrial { get; set; }

        [DataMember(Name = "trial_end_date")]
        public string TrialEndDate { get; set; }
    }
}
