/*
 * Subscription details as a data contract that accepts paired key spellings for the same idea:
 * end_date and expiry_date, remaining_days and days_remaining, status and subscription_status.
 */
using System;
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class SubscriptionDto
    {
        /// <summary>
        /// plan_name and subscription_name are both kept, and this type does not choose which one
        /// holds the name.
        /// </summary>
        [DataMember(Name = "plan_name", EmitDefaultValue = false)]
        public string PlanName { get; set; }

        [DataMember(Name = "subscription_name", EmitDefaultValue = false)]
        public string SubscriptionName { get; set; }

        [DataMember(Name = "start_date", EmitDefaultValue = false)]
        public string StartDate { get; set; }

        [DataMember(Name = "end_date", EmitDefaultValue = false)]
        public string EndDate { get; set; }

        [DataMember(Name = "expiry_date", EmitDefaultValue = false)]
        public string ExpiryDate { get; set; }

        [DataMember(Name = "remaining_days", EmitDefaultValue = false)]
        public string RemainingDays { get; set; }

        [DataMember(Name = "days_remaining", EmitDefaultValue = false)]
        public string DaysRemaining { get; set; }

        [DataMember(Name = "status", EmitDefaultValue = false)]
        public string Status { get; set; }

        [DataMember(Name = "subscription_status", EmitDefaultValue = false)]
        public string SubscriptionStatus { get; set; }

        /// <summary>
        /// StartDateUtc and EndDateUtc have no DataMember, so serialization neither reads nor
        /// writes them, and they stay null unless code sets them.
        /// </summary>
        public DateTime? StartDateUtc { get; set; }
        public DateTime? EndDateUtc { get; set; }
    }
}
