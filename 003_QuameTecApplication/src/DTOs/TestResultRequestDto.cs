/*
 * Request body for a test result; AttemptId is sent as id and TestId as chapter_test_id.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class TestResultRequestDto
    {
        [DataMember(Name = "id")]
        public int AttemptId { get; set; }

        [DataMember(Name = "chapter_test_id")]
        public int TestId { get; set; }
    }
}
