/*
 * Mutable user record holding an identifier, display name and access token.
 */
namespace QuameTec.Domain.Entities
{
    public sealed class UserProfile
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string AccessToken { get; set; }
    }
}
