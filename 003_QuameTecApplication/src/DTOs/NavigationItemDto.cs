/*
 * Pairs a display title with the AppSection it opens; the class has no data contract attributes.
 */
using QuameTec.Domain.Enums;

namespace QuameTec.Application.DTOs
{
    public sealed class NavigationItemDto
    {
        public string Title { get; set; }

        public AppSection Section { get; set; }
    }
}
