namespace QuameTec.Application.Configuration
{
    /// <summary>
    /// Public key (X and Y coordinates of the P-256 public point, base64 of 32 bytes
    /// each) the FieldInstall app uses to verify the server's installation-token
    /// signature. This is NOT a secret. Must match the private signing key on the
    /// server.
    /// </summary>
    public static class InstallTokenSigningConfiguration
    {
        /// <summary>
        /// X and Y together form one public point. Replacing only one of them makes every signature
        /// check fail.
        /// </summary>
        public const string PublicKeyX = "cJbLJE9aOcqn3G574XaefRg/0S1gICS4dvFsiHmE6Ts=";
        public const string PublicKeyY = "5Y2Mq+HY9KqcGLgFidyshdoIohvIYXVBKj35vqtWcsE=";
    }
}
