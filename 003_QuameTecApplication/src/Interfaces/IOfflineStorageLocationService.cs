using QuameTec.Application.DTOs;

namespace QuameTec.Application.Interfaces
{
    public interface IOfflineStorageLocationService
    {
        /// <summary>
        /// Reads the current root without validating or migrating anything.
        /// </summary>
        OfflineStorageLocationDto GetCurrentLocation();

        /// <summary>
        /// Validates then switches the whole offline-storage root to
        /// <paramref name="folderPath"/>, migrating every existing catalog/content/
        /// license path reference to the new location (the old folder itself is
        /// left untouched/empty on disk -- see
        /// QuameTec_OfflineStorageLocation_Readme.txt). Throws InvalidOperationException
        /// on validation failure or a failed catalog update -- nothing is half-switched
        /// in either case.
        /// </summary>
        OfflineStorageLocationDto SetLocation(string folderPath);
    }
}
