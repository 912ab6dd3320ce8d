using System;
using System.Security.Cryptography;
using QuameTec.Infrastructure.Offline.License;

namespace QuameTec.Infrastructure.Offline.Dev
{
    /// <summary>
    /// The dev signing keypair (P-256). Dev licences and dev offline identities are
    /// signed with this key.
    /// </summary>
    internal static class DevSigningKey
    {
        // P-256 private scalar (base64).
        private const string PrivateKeyD = "<DEV_SIGNING_PRIVATE_KEY_D_BASE64>";

        /// <summary>
        /// The public point Q must belong to D, or the signatures will not verify with the matching
        /// public key.
        /// </summary>
        public static byte[] Sign(byte[] data)
        {
            var ecParams = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                D = Convert.FromBase64String(PrivateKeyD),
                Q = new ECPoint
                {
                    X = Convert.FromBase64String("1TAoaK3X1xzeWZKx+a1ZS3ACFq+94rvSXZa1g/+DQMI="),
                    Y = Convert.FromBase64String("yNbJMSbEwr4i1EJ8AlFGz6D78CIBu45LKBq/7Eq4Kik=")
                }
            };

            using (var ecdsa = ECDsa.Create())
            {
                ecdsa.ImportParameters(ecParams);
                // ECDsa.SignData returns the IEEE P1363 format (r||s, 64 bytes for P-256), not
                // DER.
                return ecdsa.SignData(data, HashAlgorithmName.SHA256);
            }
        }
    }
}
