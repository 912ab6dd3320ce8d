namespace QuameTec.Infrastructure.Sharing.Configuration
{
    /// <summary>
    /// appSettings key names for the saved LAN share credentials, named like the other LAN keys
    /// (LanUsername, LanSharedFolderName).
    /// </summary>
    public static class LanCredentialPersistenceSettingKeys
    {
        public const string Password = "LanPassword";
        public const string RequiresCredentials = "LanRequiresCredentials";
    }
}
