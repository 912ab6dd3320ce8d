using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Enums;

namespace QuameTec.Infrastructure.Offline.Lan
{
    /// <summary>
    /// Default <see cref="ILanConfigurationService"/> implementation, persisting the LAN server
    /// configuration on a single workstation. Server address, shared folder name, username and
    /// preferred mode are written to a small JSON file under the per-user local application data
    /// folder; the password is DPAPI-protected for the current Windows user and persisted in a
    /// separate file.
    /// </summary>
    public sealed class LanConfigurationService : ILanConfigurationService
    {
        private readonly string _configFilePath;
        private readonly string _credentialFilePath;

        /// <summary>
        /// Creates the default per-user-scope store. Both files live under
        /// <c>%LOCALAPPDATA%\QuameTec\</c>.
        /// </summary>
        public LanConfigurationService()
            : this(DefaultConfigFilePath(), DefaultCredentialFilePath())
        {
        }

        /// <summary>
        /// Creates a store backed by the given file paths.
        /// </summary>
        /// <param name="configFilePath">Path of the JSON settings file.</param>
        /// <param name="credentialFilePath">Path of the DPAPI-protected password file.</param>
        internal LanConfigurationService(string configFilePath, string credentialFilePath)
        {
            // Empty paths are rejected here so later File calls never see them.
            if (string.IsNullOrEmpty(configFilePath))
                throw new ArgumentException("configFilePath");
            if (string.IsNullOrEmpty(credentialFilePath))
                throw new ArgumentException("credentialFilePath");

            _configFilePath = configFilePath;
            _credentialFilePath = credentialFilePath;
        }

        private static string DefaultConfigFilePath()
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(root, "QuameTec", "lan-config.json");
        }

        private static string DefaultCredentialFilePath()
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(root, "QuameTec", "lan-credential.bin");
        }

        /// <inheritdoc />
        public LanServerConfigurationDto GetConfiguration()
        {
            // Starts from defaults so a missing, empty or unparsable file yields an unconfigured
            // DTO rather than an error.
            LanServerConfigurationDto configuration = new LanServerConfigurationDto();

            if (File.Exists(_configFilePath))
            {
                try
                {
                    string json = File.ReadAllText(_configFilePath);
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    LanConfigFile? file = serializer.Deserialize<LanConfigFile>(json);

                    if (file != null)
                    {
                        configuration.HostOrIp = file.HostOrIp;
                        configuration.SharedFolderName = file.SharedFolderName;
                        configuration.Username = file.Username;
                        configuration.RequiresCredentials = file.RequiresCredentials;
                        // The stored int is cast back without a range check, so a value edited by
                        // hand may yield a mode with no named member.
                        configuration.PreferredMode = (ContentSourceMode)file.PreferredMode;
                        configuration.SourceSetupCompleted = file.SourceSetupCompleted;
                    }
                }
                catch (Exception)
                {
                    // Unreadable configuration is treated as "no configuration yet".
                }
            }

            // Reflects only that the file exists; the file may still fail to decrypt, which
            // TryGetDecryptedPassword reports as false.
            configuration.HasStoredPassword = File.Exists(_credentialFilePath);
            return configuration;
        }

        /// <inheritdoc />
        public void SaveConfiguration(LanServerConfigurationDto configuration, string password)
        {
            if (configuration == null)
                throw new ArgumentNullException("configuration");

            LanConfigFile file = new LanConfigFile
            {
                HostOrIp = configuration.HostOrIp,
                SharedFolderName = configuration.SharedFolderName,
                Username = configuration.Username,
                RequiresCredentials = configuration.RequiresCredentials,
                PreferredMode = (int)configuration.PreferredMode,
                SourceSetupCompleted = configuration.SourceSetupCompleted
            };

            // Creates the folder on first save; the read path never creates it and falls back to
            // defaults.
            string? directory = Path.GetDirectoryName(_configFilePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Written before the credential file, so a failure while protecting the password still
            // leaves the new settings saved.
            File.WriteAllText(_configFilePath, serializer.Serialize(file));

            // A password is kept only when the share needs credentials; otherwise any older
            // credential file is removed, so the two files never disagree about an open share.
            if (configuration.RequiresCredentials && !string.IsNullOrEmpty(password))
            {
                byte[] plaintext = Encoding.UTF8.GetBytes(password);
                // CurrentUser scope ties the blob to this Windows account, and the same entropy
                // bytes must be passed to Unprotect or decryption fails.
                byte[] protectedBytes = ProtectedData.Protect(
                    plaintext,
                    DpapiEntropy,
                    DataProtectionScope.CurrentUser);
                File.WriteAllBytes(_credentialFilePath, protectedBytes);
            }
            else if (File.Exists(_credentialFilePath))
            {
                // No password supplied (open share, or user blanked it) - do not leave a stale
                // protected credential behind.
                File.Delete(_credentialFilePath);
            }
        }

        /// <inheritdoc />
        public bool TryGetDecryptedPassword(out string password)
        {
            // Left null on every false return; callers must check the result before using the
            // value.
            password = null!;

            if (!File.Exists(_credentialFilePath))
                return false;

            try
            {
                byte[] protectedBytes = File.ReadAllBytes(_credentialFilePath);
                byte[] plaintext = ProtectedData.Unprotect(
                    protectedBytes,
                    DpapiEntropy,
                    DataProtectionScope.CurrentUser);
                password = Encoding.UTF8.GetString(plaintext);
                return true;
            }
            catch (CryptographicException)
            {
                // The credential file exists but cannot be decrypted - e.g. it was copied from a
                // different Windows user or machine. Treated as "no usable credential".
                return false;
            }
        }

        /// <inheritdoc />
        public void ClearConfiguration()
        {
            // Each file is removed independently, so a leftover credential without settings is
            // also cleared.
            if (File.Exists(_configFilePath))
                File.Delete(_configFilePath);
            if (File.Exists(_credentialFilePath))
                File.Delete(_credentialFilePath);
        }

        /// <summary>
        /// Additional entropy passed to DPAPI when protecting the stored password.
        /// </summary>
        private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("QuameTec.Offline.LanCredential.v1");

        /// <summary>
        /// Shape of the JSON settings file.
        /// </summary>
        private sealed class LanConfigFile
        {
            public string HostOrIp { get; set; }

            public string SharedFolderName { get; set; }

            public string Username { get; set; }

            public bool RequiresCredentials { get; set; }

            public int PreferredMode { get; set; }

            public bool SourceSetupCompleted { get; set; }
        }
    }
}
