/*
 * Groups plain data holders for reading content from a LAN share and for pairing with a master
 * device: server configuration, discovered servers and masters, pending and completed pairings,
 * pairing results, and hierarchy ordering rows. LanServerConfigurationDto is the only type that
 * computes anything: it builds a UNC share path from its host and folder name, while the others
 * are property bags.
 */
using System;
using QuameTec.Domain.Enums;

namespace QuameTec.Application.DTOs
{
    public sealed class LanServerConfigurationDto
    {
        public string HostOrIp { get; set; }
        public string SharedFolderName { get; set; }
        public string Username { get; set; }
        public bool RequiresCredentials { get; set; }
        /// <summary>
        /// Only flags that a password exists; this type holds no password value itself.
        /// </summary>
        public bool HasStoredPassword { get; set; }
        public ContentSourceMode PreferredMode { get; set; }
        public bool SourceSetupCompleted { get; set; }

        /// <summary>
        /// Builds a UNC path from the trimmed parts, e.g. HostOrIp " server01 " and
        /// SharedFolderName "Content" give \\server01\Content; returns null when either part is
        /// null, empty or blank.
        /// </summary>
        public string SharedFolderPath
        {
            get
            {
                if (string.IsNullOrWhiteSpace(HostOrIp) || string.IsNullOrWhiteSpace(SharedFolderName))
                    return null;

                return "\\\\" + HostOrIp.Trim() + "\\" + SharedFolderName.Trim();
            }
        }
    }

    public sealed class DiscoveredLanServerDto
    {
        public string ComputerName { get; set; }
        public string IpAddress { get; set; }
        public bool IsOnline { get; set; }
        public string SharedFolders { get; set; }
        public string StatusMessage { get; set; }
    }

    public sealed class DiscoveredMasterDto
    {
        public string DeviceName { get; set; }
        public string IpAddress { get; set; }
        public int Port { get; set; }
    }

    public sealed class PendingPairingRequestDto
    {
        public string RequestId { get; set; }
        public string ClientId { get; set; }
        public string ClientDeviceName { get; set; }
        public string ClientIpAddress { get; set; }
        public int CommandPort { get; set; }
        public DateTime ReceivedAtUtc { get; set; }
    }

    public sealed class HierarchyOrderUpdateDto
    {
        public string FileId { get; set; }
        /// <summary>
        /// DisplayOrder and Chapter give the new placement for the file named by FileId.
        /// </summary>
        public int DisplayOrder { get; set; }
        public string Chapter { get; set; }
    }

    public sealed class HierarchyCacheEntryDto
    {
        public string TopicId { get; set; }
        public string Subject { get; set; }
        public string Chapter { get; set; }
        public string TopicName { get; set; }
        public int DisplayOrder { get; set; }
    }

    public sealed class PairedDeviceDto
    {
        public string ClientId { get; set; }
        public string DeviceName { get; set; }
        public DateTime PairedAtUtc { get; set; }
    }

    public sealed class PairingConfigurationDto
    {
        public string MasterIpAddress { get; set; }
        public int Port { get; set; }
        public string MasterDeviceName { get; set; }
        public string ClientId { get; set; }
        public string MasterRequestCode { get; set; }
        /// <summary>
        /// Flags only that a token is stored; a token value itself travels in
        /// PairingResultDto.Token.
        /// </summary>
        public bool HasStoredToken { get; set; }
    }

    public sealed class PairingResultDto
    {
        public bool Approved { get; set; }
        public string Token { get; set; }
        public string DeviceName { get; set; }
        public string Reason { get; set; }
        public string MasterRequestCode { get; set; }
    }
}
