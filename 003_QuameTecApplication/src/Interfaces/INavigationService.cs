/*
 * Navigates the app to one AppSection value.
 */
using QuameTec.Domain.Enums;

namespace QuameTec.Application.Interfaces
{
    public interface INavigationService
    {
        void Navigate(AppSection section);
    }
}
