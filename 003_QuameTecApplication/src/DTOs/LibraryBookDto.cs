/*
 * One library e-book entry as a data contract: subject id, name, file URL and thumbnail URL, with
 * null members left out when serialized.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class LibraryBookDto
    {
        [DataMember(Name = "subject_id", EmitDefaultValue = false)]
        public string SubjectId { get; set; }

        [DataMember(Name = "ebook_name", EmitDefaultValue = false)]
        public string EbookName { get; set; }

        [DataMember(Name = "ebook_url", EmitDefaultValue = false)]
        public string EbookUrl { get; set; }

        [DataMember(Name = "thumbnail_url", EmitDefaultValue = false)]
        public string ThumbnailUrl { get; set; }
    }
}
