using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;

namespace QuameTec.Infrastructure.Offline.Lan
{
    /// <summary>
    /// Authenticates a Windows network share for the current session via the native
    /// <c>WNetAddConnection2</c> call in <c>mpr.dll</c>. A no-op when the configured share does not
    /// require credentials.
    /// </summary>
    public sealed class NetworkShareConnector : INetworkShareConnector
    {
        /// <summary>
        /// <c>RESOURCETYPE_DISK</c> from <c>winnetwk.h</c>.
        /// </summary>
        private const int RESOURCETYPE_DISK = 0x00000001;

        /// <summary>
        /// Returned by <c>WNetAddConnection2</c> when the connection is already assigned - treated
        /// as success since the caller just needs the share to be reachable.
        /// </summary>
        private const int ERROR_ALREADY_ASSIGNED = 85;

        private const int ERROR_SUCCESS = 0;

        /// <summary>
        /// <c>NETRESOURCE</c>, with its strings marshalled as Unicode to match the wide-character
        /// entry point used below.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string? lpLocalName;
            public string? lpRemoteName;
            public string? lpComment;
            public string? lpProvider;
        }

        /// <summary>
        /// <c>WNetAddConnection2</c> in <c>mpr.dll</c>, Unicode variant.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WNetAddConnection2(
            ref NETRESOURCE netResource,
            string? password,
            string? username,
            int flags);

        /// <summary>
        /// <c>WNetCancelConnection2</c> in <c>mpr.dll</c>, used by
        /// <see cref="Disconnect"/>.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(
            string name,
            int flags,
            bool force);

        /// <inheritdoc />
        public void EnsureConnected(LanServerConfigurationDto configuration, string? password)
        {
            if (configuration == null)
                throw new ArgumentNullException("configuration");

            // Open shares are reached with the current logon, so no connection is made for them.
            if (!configuration.RequiresCredentials)
                return;

            // The path is checked before any native call so a half-finished setup gives a clear
            // message instead of a Win32 error.
            string sharedFolderPath = configuration.SharedFolderPath;
            if (string.IsNullOrWhiteSpace(sharedFolderPath))
            {
                throw new InvalidOperationException(
                    "LAN Server Mode is not fully configured - server address/shared folder missing.");
            }

            NETRESOURCE resource = new NETRESOURCE
            {
                dwType = RESOURCETYPE_DISK,
                lpRemoteName = sharedFolderPath
            };

            // Flags 0 makes the connection last only for this session. A null password or username
            // lets Windows use its defaults for that argument.
            int result = WNetAddConnection2(ref resource, password, configuration.Username, 0);
            // An already assigned connection counts as success because the caller only needs the
            // share reachable.
            if (result != ERROR_SUCCESS && result != ERROR_ALREADY_ASSIGNED)
            {
                throw new Win32Exception(
                    result,
                    "Could not connect to '" + sharedFolderPath + "' with the configured credentials.");
            }
        }

        /// <inheritdoc />
        public void Disconnect(LanServerConfigurationDto configuration)
        {
            // A null or incomplete configuration is ignored, so Disconnect can be called
            // unconditionally during teardown.
            if (configuration == null)
                return;

            string sharedFolderPath = configuration.SharedFolderPath;
            if (string.IsNullOrWhiteSpace(sharedFolderPath))
                return;

            // Force is true so the connection is dropped even when files on it are open; the
            // return code is ignored, making disconnect best effort.
            WNetCancelConnection2(sharedFolderPath, 0, true);
        }
    }
}
