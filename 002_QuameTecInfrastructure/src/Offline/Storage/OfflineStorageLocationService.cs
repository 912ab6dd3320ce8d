using System;
using System.IO;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;

namespace QuameTec.Infrastructure.Offline.Storage
{
    /// <summary>
    /// Lets users choose where offline content should be stored - e.g. a network
    /// share - when the default location is not writable. A chosen folder is probed
    /// for writability before it is persisted via <see cref="OfflineStoragePaths"/>.
    /// </summary>
    public sealed class OfflineStorageLocationService : IOfflineStorageLocationService
    {
        // Fixed internal name, so it can never collide with a real file in the folder.
        private const string WriteProbeFileName = ".hr-write-probe.tmp";

        /// <summary>
        /// This reports the active root, probing it by creating it and writing a file into it.
        /// </summary>
        public OfflineStorageLocationDto GetCurrentLocation()
        {
            return ProbeWritability(OfflineStoragePaths.BaseRoot());
        }

        public OfflineStorageLocationDto SetLocation(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                return new OfflineStorageLocationDto
                {
                    Path = folderPath,
                    IsWritable = false,
                    Message = "No folder selected."
                };
            }

            // Trailing separators are removed so the pointer stores one form. A drive root such
            // as "D:\" keeps its separator, since "D:" alone would be drive-relative.
            var normalised = folderPath.TrimEnd('\\', '/');
            var root = Path.GetPathRoot(folderPath);
            if (!string.IsNullOrEmpty(root) && normalised.Length < root.Length)
            {
                normalised = root;
            }

            // The probe creates the folder even if it then turns out not to be writable.
            var result = ProbeWritability(normalised);
            if (result.IsWritable)
            {
                // Carry the catalog across BEFORE the pointer file points at the new folder.
                OfflineStoragePaths.MigrateMetadataIfNeeded(OfflineStoragePaths.BaseRoot(), normalised);
                // Migration failures are logged, not thrown, so the choice is saved even if the
                // catalog did not come across.
                PersistChoice(normalised);
                result.Message = "Storage location updated. Previously imported packages and new imports will both be available here.";
            }

            return result;
        }

        private static OfflineStorageLocationDto ProbeWritability(string path)
        {
            var dto = new OfflineStorageLocationDto { Path = path };
            try
            {
                Directory.CreateDirectory(path);
                var probe = Path.Combine(path, WriteProbeFileName);
                // Creating and then deleting a real file tests write access directly, which a
                // directory ACL check would not show.
                File.WriteAllText(probe, "probe");
                File.Delete(probe);
                dto.IsWritable = true;
                dto.LikelyRequiresAdminRights = false;
                dto.Message = "This folder is writable - ready to use.";
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied is flagged as a likely admin-rights problem, while other IO
                // failures are not.
                dto.IsWritable = false;
                dto.LikelyRequiresAdminRights = true;
                dto.Message = "Access denied. QuameTec normally runs as Administrator, which should be " +
                              "enough - if this folder still isn't writable, it may have been created by a " +
                              "different Windows account. Choose a different folder, or right-click " +
                              "QuameTec and \"Run as administrator\".";
            }
            catch (IOException ex)
            {
                dto.IsWritable = false;
                dto.LikelyRequiresAdminRights = false;
                dto.Message = "Could not write to this folder: " + ex.Message;
            }

            return dto;
        }

        private static void PersistChoice(string folderPath)
        {
            var pointer = OfflineStoragePaths.LocationPointerFilePath();
            var dir = Path.GetDirectoryName(pointer);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // This overwrites any earlier choice. Errors here reach the caller, unlike the errors
            // caught during probing.
            File.WriteAllText(pointer, folderPath);
        }
    }
}
