/*
 * Plain result reporting whether content is available, with an explanatory message.
 */
namespace QuameTec.Application.DTOs
{
    public sealed class ContentProviderAvailabilityDto
    {
        public bool IsAvailable { get; set; }
        public string Message { get; set; }
    }
}
