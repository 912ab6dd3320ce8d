/*
 * Signs a user id, mobile number and display name; Verify checks a base64 signature over the same
 * three values.
 */
namespace QuameTec.Application.Interfaces
{
    public interface IOfflineIdentitySigner
    {
        string Sign(string userId, string mobileNumber, string displayName);
        bool Verify(string userId, string mobileNumber, string displayName, string signatureBase64);
    }
}
