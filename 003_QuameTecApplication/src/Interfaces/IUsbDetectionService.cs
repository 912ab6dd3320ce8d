using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    public interface IUsbDetectionService
    {
        /// <summary>
        /// Enumerates every mounted ready volume that currently contains at least one valid
        /// offline learning package. On a system with no removable media this simply returns
        /// an empty list -- the caller treats an empty result as "nothing to import", never
        /// as an error. Only fixed-disk/USB-removable volumes are considered; network/
        /// optical/RAM-disk volumes (and this app's own Downloads folder) are skipped --
        /// see UsbDetectionService for the full exclusion list.
        /// </summary>
        Task<IList<DetectedOfflinePackageDto>> ScanForPackagesAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Inspects a user-supplied folder (master mode's Scan Folder action)
        /// as a generic folder tree, no DriveInfo-specific
        /// filtering (that's ScanForPackagesAsync's drive-enumeration concern) -- the
        /// folder itself may be a package root (Path A) or contain packages a level
        /// down (Path B), the same two shapes ScanForPackagesAsync itself supports.
        /// </summary>
        Task<IList<DetectedOfflinePackageDto>> InspectFolderAsync(string parentFolderPath, CancellationToken cancellationToken = default);
    }
}
