using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using QuameTec.Application.Configuration;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Entities;
using QuameTec.Infrastructure.Offline.Security;

namespace QuameTec.Infrastructure.Offline.FieldInstall
{
    /// <summary>
    /// Builds the byte sequence the install-token signature covers, in the manner of
    /// LicenseCanonicalizer: the signed fields pipe-delimited in declaration order, timestamps
    /// in round-trip "o" format, id lists comma-joined, and the schema 2 validity groups
    /// appended in token order. The signature itself is not part of it.
    /// </summary>
    internal static class InstallTokenCanonicalizer
    {
        internal static byte[] ComputeCanonicalBytes(InstallAuthorizationToken token)
        {
            var sb = new StringBuilder();
            sb.Append(token.RequestId).Append('|');
            sb.Append(token.TechnicianUserId).Append('|');
            sb.Append(token.EndUserMobileNumber).Append('|');
            sb.Append(token.DeploymentType).Append('|');
            sb.Append(token.SchoolName).Append('|');
            sb.Append(string.Join(",", token.AllowedPackageIds ?? new string[0])).Append('|');
            sb.Append(token.IssuedAtUtc.ToString("o")).Append('|');
            sb.Append(token.ExpiresAtUtc.ToString("o")).Append('|');
            sb.Append(token.ContentValidityDays).Append('|');
            sb.Append(token.SchemaVersion).Append('|');

            // Schema 2 and above also sign the per-package validity windows.
            if (token.SchemaVersion >= 2 && token.PackageValidity != null)
            {
                foreach (var group in token.PackageValidity)
                {
                    sb.Append(string.Join(",", group.PackageIds ?? new string[0])).Append('=');
                    sb.Append(group.StartsAtUtc.ToString("o")).Append('/');
                    sb.Append(group.EndsAtUtc.ToString("o")).Append(';');
                }
            }

            return Encoding.UTF8.GetBytes(sb.ToString());
        }
    }

    /// <summary>
    /// Verifies a signed installation token against <see cref="InstallTokenSigningConfiguration"/>'s
    /// public key. Status is "Valid", "Expired" (authentic but past ExpiresAtUtc), "Missing" (no
    /// file) or "Tampered" (unreadable, unparseable, unsigned or failing verification), with
    /// ErrorMessage saying why.
    /// </summary>
    public sealed class InstallAuthorizationValidator : IInstallAuthorizationValidator
    {
        public InstallTokenLoadResultDto LoadAndVerify(string tokenFilePath)
        {
            if (string.IsNullOrWhiteSpace(tokenFilePath) || !File.Exists(tokenFilePath))
            {
                return new InstallTokenLoadResultDto { Status = "Missing", ErrorMessage = "No install authorization file was found." };
            }

            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(tokenFilePath);
            }
            catch (IOException ex)
            {
                return Tampered("Install authorization file could not be read: " + ex.Message);
            }

            return LoadAndVerify(bytes);
        }

        public InstallTokenLoadResultDto LoadAndVerify(byte[] tokenJsonBytes)
        {
            if (tokenJsonBytes == null || tokenJsonBytes.Length == 0)
            {
                return Tampered("Install authorization is empty.");
            }

            InstallAuthorizationToken token;
            try
            {
                token = new JavaScriptSerializer().Deserialize<InstallAuthorizationToken>(Encoding.UTF8.GetString(tokenJsonBytes));
            }
            catch (Exception)
            {
                return Tampered("Install authorization is corrupt and could not be parsed.");
            }

            if (token == null || string.IsNullOrWhiteSpace(token.Signature))
            {
                return Tampered("Install authorization is unsigned and cannot be trusted.");
            }

            // JavaScriptSerializer reads ISO timestamps as local time; the signed text and the
            // expiry check use UTC.
            token.IssuedAtUtc = token.IssuedAtUtc.ToUniversalTime();
            token.ExpiresAtUtc = token.ExpiresAtUtc.ToUniversalTime();
            if (token.PackageValidity != null)
            {
                foreach (var group in token.PackageValidity)
                {
                    group.StartsAtUtc = group.StartsAtUtc.ToUniversalTime();
                    group.EndsAtUtc = group.EndsAtUtc.ToUniversalTime();
                }
            }

            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(token.Signature);
            }
            catch (FormatException)
            {
                return Tampered("Install authorization signature is malformed.");
            }

            if (!OfflineSignature.Verify(
                    InstallTokenCanonicalizer.ComputeCanonicalBytes(token),
                    signature,
                    InstallTokenSigningConfiguration.PublicKeyX,
                    InstallTokenSigningConfiguration.PublicKeyY))
            {
                return Tampered("Install authorization signature verification failed - it was not issued by the back office or was edited after issue.");
            }

            // Expiry is checked last, so only an authentic token is reported as expired.
            if (DateTime.UtcNow > token.ExpiresAtUtc)
            {
                return new InstallTokenLoadResultDto { Status = "Expired", Token = token };
            }

            return new InstallTokenLoadResultDto { Status = "Valid", Token = token };
        }

        private static InstallTokenLoadResultDto Tampered(string message)
        {
            return new InstallTokenLoadResultDto { Status = "Tampered", ErrorMessage = message };
        }
    }
}
