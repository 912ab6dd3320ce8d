/*
 * Plain holder for a counselling request's name, mobile number and message text.
 */
namespace QuameTec.Application.DTOs
{
    public class CounsellingRequestDto
    {
        public string Name { get; set; }
        public string Mobile { get; set; }
        public string Message { get; set; }
    }
}
