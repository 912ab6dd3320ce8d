using System;
using System.Net;
using System.Runtime.InteropServices;

namespace QuameTec.Infrastructure.Offline.Playback
{
    /// <summary>
    /// Resolves which process owns a loopback TCP connection, via
    /// <c>GetExtendedTcpTable</c> (IPv4, owner-PID rows).
    ///
    /// The port columns of each row hold the port in network byte order in their low 16 bits, so
    /// every port here is converted to network order before it is compared.
    /// </summary>
    public static class LoopbackClientProcess
    {
        // GetExtendedTcpTable options (iphlpapi.h).
        private const int AF_INET = 2;
        private const int TCP_TABLE_OWNER_PID_LISTENER = 3;
        private const int TCP_TABLE_OWNER_PID_CONNECTIONS = 4;
        private const int NO_ERROR = 0;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int GetExtendedTcpTable(
            IntPtr pTcpTable,
            ref int pdwSize,
            bool bOrder,
            int ulAf,
            int tableClass,
            int reserved);

        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCPROW_OWNER_PID
        {
            public uint State;
            public uint LocalAddr;
            public uint LocalPort;   // network order, right-aligned
            public uint RemoteAddr;
            public uint RemotePort;  // network order, right-aligned
            public uint OwningPid;
        }

        /// <summary>
        /// Example: port 8080 (0x1F90) becomes 0x901F on a little-endian host; the short cast keeps
        /// ports above 32767 from overflowing.
        /// </summary>
        private static ushort ToNetworkPort(int port) =>
            unchecked((ushort)IPAddress.HostToNetworkOrder((short)port));

        /// <summary>
        /// PID owning the loopback connection whose client end is
        /// <paramref name="clientEndPoint"/> and whose server end is on port
        /// <paramref name="serverPort"/>, or null if no table row matches (the
        /// connection raced away) or the table cannot be read.
        /// </summary>
        public static int? FindOwningPid(IPEndPoint clientEndPoint, int serverPort)
        {
            if (clientEndPoint == null) return null;
            if (clientEndPoint.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return null;

            // In the client's row the local end is the client endpoint, so match it exactly.
            // GetAddressBytes returns the address in network order, as the table stores it.
            var localAddr = BitConverter.ToUInt32(clientEndPoint.Address.GetAddressBytes(), 0);
            var localPort = ToNetworkPort(clientEndPoint.Port);
            var remotePort = ToNetworkPort(serverPort);

            return FindPid(TCP_TABLE_OWNER_PID_CONNECTIONS,
                row => row.LocalAddr == localAddr
                       && unchecked((ushort)row.LocalPort) == localPort
                       && unchecked((ushort)row.RemotePort) == remotePort);
        }

        /// <summary>PID owning the listener on <paramref name="port"/>, or null.</summary>
        public static int? FindListeningPid(int port)
        {
            var localPort = ToNetworkPort(port);
            // Only the port is matched, so the first listener on that port wins whatever its bound
            // address.
            return FindPid(TCP_TABLE_OWNER_PID_LISTENER, row => unchecked((ushort)row.LocalPort) == localPort);
        }

        private static int? FindPid(int tableClass, Func<MIB_TCPROW_OWNER_PID, bool> match)
        {
            var size = 0;
            IntPtr buffer = IntPtr.Zero;

            try
            {
                // The required size is discovered in-band: the first call expects
                // ERROR_INSUFFICIENT_BUFFER with `size` filled in. Rows can be added between that
                // and the next call, so retry a few times.
                var result = GetExtendedTcpTable(IntPtr.Zero, ref size, false, AF_INET, tableClass, 0);
                // If the table keeps growing, this gives up after five reallocations and the
                // result check below returns null.
                for (var attempt = 0; attempt < 5 && result == ERROR_INSUFFICIENT_BUFFER; attempt++)
                {
                    // Free the previous, too-small buffer before allocating at the newly reported
                    // size, so a retry does not leak it.
                    if (buffer != IntPtr.Zero) { Marshal.FreeHGlobal(buffer); buffer = IntPtr.Zero; }
                    buffer = Marshal.AllocHGlobal(size);
                    result = GetExtendedTcpTable(buffer, ref size, false, AF_INET, tableClass, 0);
                }

                // A first call that already returned NO_ERROR leaves buffer unallocated, which is
                // also treated as no result.
                if (result != NO_ERROR || buffer == IntPtr.Zero) return null;

                // Table layout: a 4-byte row count (dwNumEntries) followed directly by the rows;
                // that is why the rows start at offset 4.
                var rowCount = Marshal.ReadInt32(buffer);
                var row = IntPtr.Add(buffer, 4);
                // Six uint fields, so 24 bytes per row.
                var rowSize = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));

                for (var i = 0; i < rowCount; i++)
                {
                    var parsed = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(row, typeof(MIB_TCPROW_OWNER_PID));
                    if (match(parsed)) return (int)parsed.OwningPid;
                    row = IntPtr.Add(row, rowSize);
                }

                return null;
            }
            finally
            {
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
