/*
 * Holds a single auth token in this instance's field only; SaveToken overwrites it, and after
 * Clear, GetToken returns null.
 */
using QuameTec.Domain.Contracts;

namespace QuameTec.Infrastructure.Security
{
    public sealed class AuthTokenStore : IAuthTokenStore
    {
        private string _token;

        public string GetToken() => _token;

        public void SaveToken(string token) => _token = token;

        public void Clear() => _token = null;
    }
}
