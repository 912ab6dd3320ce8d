namespace QuameTec.Application.Configuration
{
    /// <summary>
    /// Public key (X and Y coordinates of the P-256 public point, base64-encoded with
    /// exactly 32 bytes each) that the FieldInstall importer uses to verify package
    /// manifest signatures. This is NOT a secret -- it ships inside the importer app.
    /// </summary>
    public static class PackageSigningConfiguration
    {
        /// <summary>
        /// X and Y together form one public point. Replacing either one alone invalidates
        /// verification of every package manifest.
        /// </summary>
        public const string DevPublicKeyX = "1TAoaK3X1xzeWZKx+a1ZS3ACFq+94rvSXZa1g/+DQMI=";
        public const string DevPublicKeyY = "yNbJMSbEwr4i1EJ8AlFGz6D78CIBu45LKBq/7Eq4Kik=";
    }
}
