/*
 * One purchasable plan as a data contract; price, duration and the popular flag are strings, and
 * null members are omitted when serialized.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class SubscriptionPlanDto
    {
        [DataMember(Name = "plan_id", EmitDefaultValue = false)]
        public string PlanId { get; set; }

        [DataMember(Name = "plan_name", EmitDefaultValue = false)]
        public string PlanName { get; set; }

        [DataMember(Name = "price", EmitDefaultValue = false)]
        public string Price { get; set; }

        [DataMember(Name = "duration", EmitDefaultValue = false)]
        public string Duration { get; set; }

        [DataMember(Name = "description", EmitDefaultValue = false)]
        public string Description { get; set; }

        /// <summary>
        /// Being text, a missing is_popular key leaves this null rather than false.
        /// </summary>
        [DataMember(Name = "is_popular", EmitDefaultValue = false)]
        public string IsPopular { get; set; }
    }
}
