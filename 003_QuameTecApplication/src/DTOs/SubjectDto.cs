/*
 * A subject's id, name and icon link, where the icon comes from the image_url key; each member is
 * dropped on write when null.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class SubjectDto
    {
        [DataMember(Name = "subject_id", EmitDefaultValue = false)]
        public string SubjectId { get; set; }

        [DataMember(Name = "subject_name", EmitDefaultValue = false)]
        public string SubjectName { get; set; }

        [DataMember(Name = "image_url", EmitDefaultValue = false)]
        public string IconUrl { get; set; }
    }
}
