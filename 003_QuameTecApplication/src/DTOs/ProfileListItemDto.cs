/*
 * One profile list entry as a data contract; every member is a string whose null value is omitted
 * when serialized, including IsActive, which is text rather than a bool.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class ProfileListItemDto
    {
        [DataMember(Name = "profile_id", EmitDefaultValue = false)]
        public string ProfileId { get; set; }

        [DataMember(Name = "student_id", EmitDefaultValue = false)]
        public string StudentId { get; set; }

        [DataMember(Name = "profile_name", EmitDefaultValue = false)]
        public string ProfileName { get; set; }

        [DataMember(Name = "full_name", EmitDefaultValue = false)]
        public string FullName { get; set; }

        [DataMember(Name = "standard_name", EmitDefaultValue = false)]
        public string StandardName { get; set; }

        [DataMember(Name = "board_name", EmitDefaultValue = false)]
        public string BoardName { get; set; }

        [DataMember(Name = "medium_name", EmitDefaultValue = false)]
        public string MediumName { get; set; }

        /// <summary>
        /// Being a string, this needs a text comparison, and a missing is_active key leaves it null
        /// rather than false.
        /// </summary>
        [DataMember(Name = "is_active", EmitDefaultValue = false)]
        public string IsActive { get; set; }
    }
}
