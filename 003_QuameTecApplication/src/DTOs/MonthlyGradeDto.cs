/*
 * One month's average and grade, with the month given both as a value and as a name; all four are
 * strings, and each is skipped on write when null.
 */
using System.Runtime.Serialization;

namespace QuameTec.Application.DTOs
{
    [DataContract]
    public sealed class MonthlyGradeDto
    {
        [DataMember(Name = "month", EmitDefaultValue = false)]
        public string Month { get; set; }

        [DataMember(Name = "month_name", EmitDefaultValue = false)]
        public string MonthName { get; set; }

        [DataMember(Name = "average", EmitDefaultValue = false)]
        public string Average { get; set; }

        [DataMember(Name = "grade", EmitDefaultValue = false)]
        public string Grade { get; set; }
    }
}
