/*
 * Collects the hardware addresses of the machine's network adapters and turns a list of addresses
 * into a URL query string. GetMacAddresses skips loopback and tunnel adapters and formats each
 * address as colon-separated uppercase hex. It returns the addresses with duplicates removed,
 * sorted case-insensitively. BuildMacQueryString escapes each non-blank entry as a repeated mac
 * parameter and optionally appends appVersion.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace QuameTec.Infrastructure.Offline.Security
{
    public static class DeviceFingerprintHelper
    {
        /// <summary>
        /// Returns the hardware addresses of all network adapters except loopback and tunnel adapters.
        /// </summary>
        public static string[] GetMacAddresses()
        {
            try
            {
                // Adapters with no address bytes are dropped. Sorting after Distinct makes the
                // same set of adapters always produce the same array, whatever order the adapters
                // are enumerated in.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic =>
                        nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                        nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .Select(nic => FormatMac(nic.GetPhysicalAddress()))
                    .Where(mac => !string.IsNullOrEmpty(mac))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(mac => mac, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            catch (Exception)
            {
                // Any failure while enumerating adapters yields an empty array instead of an
                // exception.
                return new string[0];
            }
        }

        private static string FormatMac(PhysicalAddress address)
        {
            if (address == null)
                return null;

            var bytes = address.GetAddressBytes();
            if (bytes == null || bytes.Length == 0)
                return null;

            // Example: bytes 0x00, 0x1A, 0x2B become "00:1A:2B".
            return string.Join(":", bytes.Select(b => b.ToString("X2")));
        }

        public static string BuildMacQueryString(System.Collections.Generic.IEnumerable<string> macAddresses)
        {
            return BuildMacQueryString(macAddresses, null);
        }

        public static string BuildMacQueryString(System.Collections.Generic.IEnumerable<string> macAddresses, string appVersion)
        {
            var query = (macAddresses ?? new string[0])
                .Where(m => !string.IsNullOrWhiteSpace(m))
                .Select(m => "mac=" + Uri.EscapeDataString(m))
                .ToList();

            if (!string.IsNullOrWhiteSpace(appVersion))
            {
                query.Add("appVersion=" + Uri.EscapeDataString(appVersion));
            }

            // Example: ["00:1A"] with appVersion "1.0" gives "?mac=00%3A1A&appVersion=1.0". With
            // no usable entries and no version, the result is an empty string with no leading "?".
            return query.Count == 0
                ? string.Empty
                : "?" + string.Join("&", query);
        }
    }
}
