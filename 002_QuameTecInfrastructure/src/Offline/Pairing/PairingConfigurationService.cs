using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;

namespace QuameTec.Infrastructure.Offline.Pairing
{
    /// <summary>
    /// Default <see cref="IPairingConfigurationService"/>, kept like LanConfigurationService: the
    /// pairing settings go to a small JSON file under <c>%LOCALAPPDATA%\QuameTec\</c>, and the
    /// Master's access token is DPAPI-protected for the current Windows user in a separate file.
    /// </summary>
    public sealed class PairingConfigurationService : IPairingConfigurationService
    {
        private readonly string _configFilePath;
        private readonly string _tokenFilePath;

        public PairingConfigurationService()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuameTec");
            _configFilePath = Path.Combine(root, "pairing-config.json");
            _tokenFilePath = Path.Combine(root, "pairing-token.bin");
        }

        /// <inheritdoc />
        public PairingConfigurationDto GetConfiguration()
        {
            // A missing or unreadable file yields an unpaired configuration, never null.
            PairingConfigFile file = null;
            if (File.Exists(_configFilePath))
            {
                try
                {
                    file = new JavaScriptSerializer().Deserialize<PairingConfigFile>(File.ReadAllText(_configFilePath));
                }
                catch (Exception)
                {
                    // Unreadable configuration is treated as "not paired yet".
                }
            }

            if (file == null) file = new PairingConfigFile();

            PairingConfigurationDto configuration = new PairingConfigurationDto
            {
                MasterIpAddress = file.MasterIpAddress,
                Port = file.Port,
                MasterDeviceName = file.MasterDeviceName,
                ClientId = file.ClientId,
                MasterRequestCode = file.MasterRequestCode,
                HasStoredToken = File.Exists(_tokenFilePath)
            };

            // The client id is generated once and written straight away, so every later read
            // (and the Master that paired this device) sees the same id.
            if (string.IsNullOrWhiteSpace(configuration.ClientId))
            {
                configuration.ClientId = Guid.NewGuid().ToString("N");
                try
                {
                    WriteConfigFile(configuration);
                }
                catch (Exception)
                {
                    // Not saved now; SaveConfiguration writes it with the rest.
                }
            }

            return configuration;
        }

        /// <inheritdoc />
        public void SaveConfiguration(PairingConfigurationDto configuration, string token)
        {
            if (configuration == null)
                throw new ArgumentNullException("configuration");

            WriteConfigFile(configuration);

            // A null token keeps the stored one (address or request-code updates); the token
            // itself never goes into the JSON file.
            if (!string.IsNullOrEmpty(token))
            {
                byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), DpapiEntropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(_tokenFilePath, protectedBytes);
            }
        }

        /// <inheritdoc />
        public bool TryGetDecryptedToken(out string token)
        {
            token = null;
            if (!File.Exists(_tokenFilePath))
                return false;

            try
            {
                byte[] plaintext = ProtectedData.Unprotect(File.ReadAllBytes(_tokenFilePath), DpapiEntropy, DataProtectionScope.CurrentUser);
                token = Encoding.UTF8.GetString(plaintext);
                return true;
            }
            catch (CryptographicException)
            {
                // Copied from another Windows user or machine: no usable token.
                return false;
            }
        }

        /// <inheritdoc />
        public void ClearConfiguration()
        {
            if (File.Exists(_configFilePath))
                File.Delete(_configFilePath);
            if (File.Exists(_tokenFilePath))
                File.Delete(_tokenFilePath);
        }

        private void WriteConfigFile(PairingConfigurationDto configuration)
        {
            string directory = Path.GetDirectoryName(_configFilePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            PairingConfigFile file = new PairingConfigFile
            {
                MasterIpAddress = configuration.MasterIpAddress,
                Port = configuration.Port,
                MasterDeviceName = configuration.MasterDeviceName,
                ClientId = configuration.ClientId,
                MasterRequestCode = configuration.MasterRequestCode
            };
            File.WriteAllText(_configFilePath, new JavaScriptSerializer().Serialize(file));
        }

        /// <summary>
        /// Additional entropy passed to DPAPI when protecting the stored token.
        /// </summary>
        private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("QuameTec.Offline.PairingToken.v1");

        /// <summary>
        /// Shape of the JSON settings file.
        /// </summary>
        private sealed class PairingConfigFile
        {
            public string MasterIpAddress { get; set; }

            public int Port { get; set; }

            public string MasterDeviceName { get; set; }

            public string ClientId { get; set; }

            public string MasterRequestCode { get; set; }
        }
    }
}
