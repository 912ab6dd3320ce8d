/*
 * The student's profile from the backend, and the outcome of syncing it. Board, medium and
 * standard each come as an id and name pair, and every member is a string omitted when null. The
 * sync result is a plain class with no contract; it combines a success flag, two failure flags and
 * the fetched profile.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    /// <summary>
    /// Student profile as returned by the backend. Field names are snake_case
    /// on the wire.
    /// </summary>
    [DataContract]
    public sealed class StudentProfileDto
    {
        [DataMember(Name = "profile_id", EmitDefaultValue = false)]
        public string ProfileId { get; set; }

        [DataMember(Name = "student_id", EmitDefaultValue = false)]
        public string StudentId { get; set; }

        /// <summary>
        /// profile_name and full_name are separate keys and are mapped independently of each other.
        /// </summary>
        [DataMember(Name = "profile_name", EmitDefaultValue = false)]
        public string ProfileName { get; set; }

        [DataMember(Name = "full_name", EmitDefaultValue = false)]
        public string FullName { get; set; }

        [DataMember(Name = "school_name", EmitDefaultValue = false)]
        public string SchoolName { get; set; }

        [DataMember(Name = "board_id", EmitDefaultValue = false)]
        public string BoardId { get; set; }

        [DataMember(Name = "board_name", EmitDefaultValue = false)]
        public string BoardName { get; set; }

        [DataMember(Name = "medium_id", EmitDefaultValue = false)]
        public string MediumId { get; set; }

        [DataMember(Name = "medium_name", EmitDefaultValue = false)]
        public string MediumName { get; set; }

        [DataMember(Name = "standard_id", EmitDefaultValue = false)]
        public string StandardId { get; set; }

        [DataMember(Name = "standard_name", EmitDefaultValue = false)]
        public string StandardName { get; set; }

        [DataMember(Name = "city", EmitDefaultValue = false)]
        public string City { get; set; }
    }

    /// <summary>
    /// Success, NoAccessToken and Unauthorized are separate bools, so nothing here stops more than
    /// one from being set, and nothing ties Profile to Success.
    /// </summary>
    public sealed class StudentProfileSyncResultDto
    {
        public bool Success { get; set; }
        public bool NoAccessToken { get; set; }
        public bool Unauthorized { get; set; }
        public StudentProfileDto Profile { get; set; }
    }
}
