/*
 * Checks an ECDSA signature over a byte array against a P-256 public key given as base64 X and Y
 * coordinates, hashing with SHA-256. The two-argument overload supplies built-in coordinates. Null
 * data or a null signature, or a CryptographicException from VerifyData, yields false instead of
 * an exception.
 */
using System;
using System.Security.Cryptography;

namespace QuameTec.Infrastructure.Offline.Security
{
    /// <summary>
    /// Verifies an ECDSA P-256 / SHA-256 signature with the embedded OFFLINE public key.
    /// </summary>
    internal static class OfflineSignature
    {
        internal static bool Verify(byte[] data, byte[] signature)
        {
            return Verify(
                data,
                signature,
                "1TAoaK3X1xzeWZKx+a1ZS3ACFq+94rvSXZa1g/+DQMI=",
                "yNbJMSbEwr4i1EJ8AlFGz6D78CIBu45LKBq/7Eq4Kik=");
        }

        internal static bool Verify(
            byte[] data,
            byte[] signature,
            string publicKeyXBase64,
            string publicKeyYBase64)
        {
            if (data == null || signature == null)
                return false;

            // For P-256, X and Y must each decode to 32 bytes for ImportParameters to accept the
            // key.
            var ecParams = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint
                {
                    X = Convert.FromBase64String(publicKeyXBase64),
                    Y = Convert.FromBase64String(publicKeyYBase64)
                }
            };

            using (var ecDsa = ECDsa.Create())
            {
                ecDsa.ImportParameters(ecParams);
                try
                {
                    // VerifyData hashes data with SHA-256 itself, so callers pass the raw message,
                    // not a digest. The signature is read in the IEEE P1363 r||s form that ECDsa
                    // uses by default, which is 64 bytes for P-256.
                    return ecDsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
                }
                catch (CryptographicException)
                {
                    return false;
                }
            }
        }
    }
}
