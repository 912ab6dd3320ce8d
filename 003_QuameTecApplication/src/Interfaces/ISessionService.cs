/*
 * Returns the current user, or null when there is none.
 */
using QuameTec.Domain.Entities;

namespace QuameTec.Application.Interfaces
{
    public interface ISessionService
    {
        UserProfile? GetCurrentUser();
    }
}
