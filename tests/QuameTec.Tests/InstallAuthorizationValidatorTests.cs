/*
 * Checks the refusals of InstallAuthorizationValidator: a file that does not exist, text that is
 * not JSON, a token without a signature, one whose signature is not Base64, and one whose
 * well-formed signature does not verify. Tokens are JSON text whose expiry is already past, with
 * an optional signature member appended.
 */
using System;
using System.IO;
using System.Text;
using QuameTec.Application.Interfaces;
using QuameTec.Infrastructure.Offline.FieldInstall;
using Xunit;

namespace QuameTec.Tests
{
    /// <summary>
    /// InstallAuthorizationValidator as ServiceRegistry creates it. No signing key exists here, so a
    /// "Valid" or "Expired" token cannot be made: the tests cover the refusals.
    /// </summary>
    public class InstallAuthorizationValidatorTests
    {
        private readonly IInstallAuthorizationValidator _validator = new InstallAuthorizationValidator();

        /// <summary>
        /// The member text goes after schemaVersion and before the closing brace, so it must begin
        /// with a comma; an empty string leaves the token unsigned.
        /// </summary>
        private static byte[] Token(string signatureMember)
        {
            return Encoding.UTF8.GetBytes(
                "{ \"requestId\": \"REQ-9\", \"technicianUserId\": \"9000000001\", \"allowedPackageIds\": [\"pkg-1\"]," +
                " \"issuedAtUtc\": \"2020-01-01T00:00:00Z\", \"expiresAtUtc\": \"2020-01-02T00:00:00Z\", \"schemaVersion\": 1" +
                signatureMember + " }");
        }

        [Fact]
        public void MissingCorruptUnsignedAndMalformedTokensAreRefused()
        {
            // A fresh GUID in the name makes sure no such file exists.
            var missing = _validator.LoadAndVerify(Path.Combine(Path.GetTempPath(), "qt-no-token-" + Guid.NewGuid().ToString("N") + ".json"));
            Assert.Equal("Missing", missing.Status);

            var corrupt = _validator.LoadAndVerify(Encoding.UTF8.GetBytes("{ \"requestId\": tru"));
            Assert.Equal("Tampered", corrupt.Status);
            Assert.Contains("could not be parsed", corrupt.ErrorMessage);

            // An expired token with no signature is refused as unsigned, never reported "Expired".
            var unsigned = _validator.LoadAndVerify(Token(string.Empty));
            Assert.Equal("Tampered", unsigned.Status);
            Assert.Contains("unsigned", unsigned.ErrorMessage);
            Assert.Null(unsigned.Token);

            // The exclamation mark and the space are outside the Base64 alphabet, so decoding
            // fails before any signature check.
            var malformed = _validator.LoadAndVerify(Token(", \"signature\": \"not base64!\""));
            Assert.Equal("Tampered", malformed.Status);
            Assert.Contains("malformed", malformed.ErrorMessage);
        }

        [Fact]
        public void TokenNotSignedByTheBackOfficeKeyIsRefused()
        {
            var path = Path.Combine(Path.GetTempPath(), "qt-token-" + Guid.NewGuid().ToString("N") + ".json");
            // 64 bytes encode to valid Base64, so the token passes the format checks and reaches
            // signature verification, which then refuses it.
            File.WriteAllBytes(path, Token(", \"signature\": \"" + Convert.ToBase64String(new byte[64]) + "\""));
            try
            {
                // Under Mono, ECDsa.ImportParameters throws NotImplementedException inside
                // OfflineSignature.Verify: there the test can only show the check is reached.
                if (Type.GetType("Mono.Runtime") != null)
                {
                    Assert.Throws<NotImplementedException>(() => _validator.LoadAndVerify(path));
                    return;
                }

                var result = _validator.LoadAndVerify(path);
                Assert.Equal("Tampered", result.Status);
                Assert.Contains("verification failed", result.ErrorMessage);
                Assert.Null(result.Token);
            }
            finally
            {
                // Runs on every path, including the early return under Mono and a failed
                // assertion.
                File.Delete(path);
            }
        }
    }
}
