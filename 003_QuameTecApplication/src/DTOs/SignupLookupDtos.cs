/*
 * A generic id, name and code lookup row, and the filter that scopes lookup requests.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class LookupItemDto
    {
        /// <summary>
        /// No Name is set, so the keys are the property names Id, Name and Code exactly as written,
        /// and null values are still emitted.
        /// </summary>
        [DataMember] public string Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Code { get; set; }
    }

    /// <summary>
    /// Scope filter for lookups.
    /// </summary>
    [DataContract]
    public sealed class LookupRequestDto
    {
        /// <summary>
        /// Unset filters stay null and are left out, so an empty filter serializes to no keys at
        /// all.
        /// </summary>
        [DataMember(Name = "board_id", EmitDefaultValue = false)]
        public string BoardId { get; set; }

        [DataMember(Name = "medium_id", EmitDefaultValue = false)]
        public string MediumId { get; set; }

        [DataMember(Name = "subject_id", EmitDefaultValue = false)]
        public string SubjectId { get; set; }

        [DataMember(Name = "chapter_id", EmitDefaultValue = false)]
        public string ChapterId { get; set; }
    }
}
