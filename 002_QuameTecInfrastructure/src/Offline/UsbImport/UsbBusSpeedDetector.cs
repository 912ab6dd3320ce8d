using System;
using System.Management;

namespace QuameTec.Infrastructure.Offline.UsbImport
{
    // Estimates whether a given drive is attached via USB 3.x or legacy USB 2.0,
    // using only WMI - no kernel driver or shell extension required.
    //
    // Approach: for a logical drive letter (e.g. "F:"), find the physical disk it lives on
    // and check that it is a USB disk. The negotiated link speed is not exposed by WMI,
    // so the disk's model string is checked for a speed hint first; failing that, the
    // machine's USB host controllers are classified: any xHCI controller means USB 3.x,
    // otherwise any EHCI ("Enhanced") controller means USB 2.0.
    //
    // LIMITATION: the controller check does not determine which controller hosts the disk,
    // so a slow device on a machine with any xHCI controller still reports as "USB 3.x".
    internal static class UsbBusSpeedDetector
    {
        public const string Usb3 = "USB 3.x";
        public const string Usb2 = "USB 2.0";
        public const string Usb1 = "USB 1.1";
        public const string Unknown = "Unknown";

        // Classifies the bus speed for the volume mounted at e.g. "F:\" (or "F:").
        // Returns Unknown if the drive isn't USB, can't be matched, or WMI access fails.
        public static string DetectBusSpeed(string driveLetter)
        {
            try
            {
                string model, devicePath;
                if (!TryFindUsbPhysicalDisk(driveLetter, out model, out devicePath))
                {
                    return Unknown;
                }

                // Prefer an explicit hint in the disk's own model string when present.
                string fromModel = ClassifyFromModelName(model);
                if (fromModel != Unknown) return fromModel;

                return ClassifyFromHostControllers();
            }
            catch (ManagementException)
            {
                return Unknown;
            }
            catch (UnauthorizedAccessException)
            {
                return Unknown;
            }
        }

        private static bool TryFindUsbPhysicalDisk(string driveLetter, out string model, out string pnpDeviceId)
        {
            model = null;
            pnpDeviceId = null;

            // WMI Win32_LogicalDisk.DeviceID has the form "F:", so the trailing backslash of "F:\"
            // is removed.
            string normalized = driveLetter.TrimEnd('\\');

            using (ManagementObjectSearcher partitions = new ManagementObjectSearcher(
                "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + EscapeWql(normalized) + "'} WHERE AssocClass = Win32_LogicalDiskToPartition"))
            {
                foreach (ManagementObject partition in partitions.Get())
                {
                    using (ManagementObjectSearcher disks = new ManagementObjectSearcher(
                        "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + EscapeWql(Convert.ToString(partition["DeviceID"])) + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition"))
                    {
                        foreach (ManagementObject disk in disks.Get())
                        {
                            string interfaceType = disk["InterfaceType"] as string;
                            // Missing properties become empty strings so the substring checks
                            // below cannot throw on null.
                            string pnp = disk["PNPDeviceID"] as string ?? string.Empty;
                            string diskModel = disk["Model"] as string ?? string.Empty;

                            bool isUsb = string.Equals(interfaceType, "USB", StringComparison.OrdinalIgnoreCase)
                                         || pnp.StartsWith("USBSTOR\\", StringComparison.OrdinalIgnoreCase)
                                         || pnp.IndexOf("VEN_USB", StringComparison.OrdinalIgnoreCase) >= 0
                                         || pnp.IndexOf("VEN__USB", StringComparison.OrdinalIgnoreCase) >= 0
                                         || diskModel.IndexOf("USB", StringComparison.OrdinalIgnoreCase) >= 0;

                            // Only the first disk backing the first partition is examined; a
                            // non-USB first match ends the search.
                            if (!isUsb) return false;

                            model = diskModel;
                            pnpDeviceId = pnp;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private static string EscapeWql(string value)
        {
            // Backslashes are escaped before quotes so the quote escape's backslash is not
            // doubled.
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private static string ClassifyFromModelName(string model)
        {
            if (string.IsNullOrEmpty(model)) return Unknown;

            // Plain "3.0"/"2.0" substrings also match version numbers unrelated to USB in a model
            // name.
            if (model.IndexOf("3.2", StringComparison.OrdinalIgnoreCase) >= 0
                || model.IndexOf("3.1", StringComparison.OrdinalIgnoreCase) >= 0
                || model.IndexOf("3.0", StringComparison.OrdinalIgnoreCase) >= 0
                || model.IndexOf("USB3", StringComparison.OrdinalIgnoreCase) >= 0
                || model.IndexOf("USB 3", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Usb3;
            }

            // Checked after the 3.x patterns, so a name containing both hints is classified as USB
            // 3.x.
            if (model.IndexOf("2.0", StringComparison.OrdinalIgnoreCase) >= 0
                || model.IndexOf("USB2", StringComparison.OrdinalIgnoreCase) >= 0
                || model.IndexOf("USB 2", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Usb2;
            }

            return Unknown;
        }

        private static string ClassifyFromHostControllers()
        {
            // Looks at every controller on the machine, not the one the disk is attached to.
            using (ManagementObjectSearcher controllers = new ManagementObjectSearcher("SELECT Name FROM Win32_USBController"))
            {
                bool sawXhci = false;
                bool sawEhci = false;

                foreach (ManagementObject controller in controllers.Get())
                {
                    string name = controller["Name"] as string ?? string.Empty;

                    // xHCI-class controllers ("eXtensible", "xHCI", and 3.x-specific terms
                    // like "USB 3.1") can all negotiate the USB 3.x SuperSpeed range;
                    // EHCI ("Enhanced") controllers are the legacy USB 2.0 generation.
                    if (name.IndexOf("eXtensible", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("xHCI", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("USB 3", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("USB3", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        sawXhci = true;
                    }
                    else if (name.IndexOf("Enhanced", StringComparison.OrdinalIgnoreCase) >= 0
                             || name.IndexOf("EHCI", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        sawEhci = true;
                    }
                }

                // If any USB3-capable controller exists at all, assume the fast path is
                // available. Fall back to USB 2.0 when only EHCI controllers were found,
                // and to USB 1.1 otherwise.
                if (sawXhci) return Usb3;
                // With no recognized controller, including an empty result, the method falls
                // through to USB 1.1.
                if (sawEhci) return Usb2;
            }

            return Usb1;
        }
    }
}
