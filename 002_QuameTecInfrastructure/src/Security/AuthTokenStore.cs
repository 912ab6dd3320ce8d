/*
 * Holds the auth token in a field of this instance only, so it is not persisted and is gone when
 * the instance is.
 */
using QuameTec.Domain.Contracts;

namespace QuameTec.Infrastructure.Security
{
    public sealed class AuthTokenStore : IAuthTokenStore
    {
        private string _token;

        public string GetToken()
        {
            return _token;
        }

        public void SaveToken(string token)
        {
            _token = token;
        }

        public void Clear()
        {
            _token = null;
        }
    }
}
