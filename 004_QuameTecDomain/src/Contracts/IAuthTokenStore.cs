/*
 * Contract for saving, reading and clearing one stored authentication token.
 */
namespace QuameTec.Domain.Contracts
{
    public interface IAuthTokenStore
    {
        string GetToken();
        void SaveToken(string token);
        void Clear();
    }
}
