/*
 * Offers packages from a configured network share as offline content items. Each immediate
 * subfolder of the share that holds a manifest.json is checked by the package validator. Each of
 * its manifest entries becomes an item pointing at "<FileId>.hrenc" in that folder. The
 * availability check, the scan and stream opening each reread the LAN configuration. When the
 * configuration requires credentials, they connect to the share with the saved password before
 * touching the filesystem. Content keys come only from the injected dev key store.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Entities;
using QuameTec.Domain.Enums;
using QuameTec.Infrastructure.Offline.Dev;

namespace QuameTec.Infrastructure.Offline.Providers
{
    /// <summary>
    /// LAN Server Mode: reads packages from the network share configured
    /// in LAN Settings.
    ///
    /// When LAN Settings has NOT been configured yet, this provider simply
    /// reports unavailable rather than guessing any path at all.
    /// </summary>
    public sealed class LanContentProvider : IContentProvider
    {
        /// <summary>
        /// Only subfolders containing a file with this exact name are treated as packages; other
        /// subfolders are skipped before validation runs.
        /// </summary>
        private const string ManifestFileName = "manifest.json";

        private readonly ILanConfigurationService _lanConfigurationService;
        private readonly INetworkShareConnector _shareConnector;
        private readonly IPackageValidator _packageValidator;
        private readonly IDevContentKeyStore _devContentKeyStore;

        /// <summary>
        /// All four dependencies are required; a null one throws at construction rather than on
        /// first use.
        /// </summary>
        public LanContentProvider(
            ILanConfigurationService lanConfigurationService,
            INetworkShareConnector shareConnector,
            IPackageValidator packageValidator,
            IDevContentKeyStore devContentKeyStore)
        {
            if (lanConfigurationService == null) throw new ArgumentNullException("lanConfigurationService");
            if (shareConnector == null) throw new ArgumentNullException("shareConnector");
            if (packageValidator == null) throw new ArgumentNullException("packageValidator");
            if (devContentKeyStore == null) throw new ArgumentNullException("devContentKeyStore");

            _lanConfigurationService = lanConfigurationService;
            _shareConnector = shareConnector;
            _packageValidator = packageValidator;
            _devContentKeyStore = devContentKeyStore;
        }

        public ContentSourceMode Mode
        {
            get { return ContentSourceMode.Lan; }
        }

        public Task<ContentProviderAvailabilityDto> CheckAvailabilityAsync()
        {
            // The configuration read, share connection and directory probe all block, so they run
            // on a thread-pool thread and the caller awaits the result.
            return Task.Run(new Func<ContentProviderAvailabilityDto>(CheckAvailability));
        }

        private ContentProviderAvailabilityDto CheckAvailability()
        {
            // A null configuration is handled like an empty shared folder path and reported as not
            // configured.
            LanServerConfigurationDto config = _lanConfigurationService.GetConfiguration();
            string sharedFolderPath = config != null ? config.SharedFolderPath : null;

            if (string.IsNullOrWhiteSpace(sharedFolderPath))
            {
                return Unavailable("LAN Server Mode is not configured yet. Open LAN Settings to set the server address and shared folder.");
            }

            // Connecting comes before the existence check so that the folder is probed with
            // credentials applied. The connector's exception message is appended to the
            // unavailable text.
            try
            {
                EnsureConnected(config);
            }
            catch (Exception ex)
            {
                return Unavailable("Could not connect to '" + sharedFolderPath + "' - check the server address/credentials and that it is reachable. " + ex.Message);
            }

            // Directory.Exists returns false instead of throwing when a path can't be reached, so
            // this message covers both a missing and an inaccessible folder.
            if (!Directory.Exists(sharedFolderPath))
            {
                return Unavailable("The shared folder '" + sharedFolderPath + "' was not found on the server.");
            }

            return new ContentProviderAvailabilityDto { IsAvailable = true };
        }

        public Task<IList<OfflineContentItemDto>> GetContentAsync()
        {
            return Task.Run(new Func<IList<OfflineContentItemDto>>(Scan));
        }

        /// <summary>
        /// Repeats the availability steps, but each failure ends in an empty or partial list rather
        /// than a message.
        /// </summary>
        private IList<OfflineContentItemDto> Scan()
        {
            List<OfflineContentItemDto> results = new List<OfflineContentItemDto>();

            LanServerConfigurationDto config = _lanConfigurationService.GetConfiguration();
            string sharedFolderPath = config != null ? config.SharedFolderPath : null;

            if (string.IsNullOrWhiteSpace(sharedFolderPath))
            {
                return results;
            }

            try
            {
                EnsureConnected(config);
            }
            catch (Exception)
            {
                return results;
            }

            if (!Directory.Exists(sharedFolderPath))
            {
                return results;
            }

            // Only immediate subdirectories are examined; files at the share root and deeper
            // nesting are not scanned.
            string[] packageFolders = Directory.GetDirectories(sharedFolderPath);
            foreach (string packageFolder in packageFolders)
            {
                OfflineContentItemDto[] items;
                // An exception in one package folder, from the validator or from I/O, skips only
                // that folder, so one broken package doesn't hide the others.
                try
                {
                    items = ScanPackageFolder(packageFolder);
                }
                catch (Exception)
                {
                    continue;
                }

                // Null means the folder had no manifest or failed validation.
                if (items != null)
                {
                    results.AddRange(items);
                }
            }

            return results;
        }

        private OfflineContentItemDto[] ScanPackageFolder(string packageFolder)
        {
            string manifestPath = Path.Combine(packageFolder, ManifestFileName);
            if (!File.Exists(manifestPath)) return null;

            // Packages that fail structure or signature validation contribute nothing. So do
            // validated manifests that lack a Files list.
            PackageValidationResultDto validation = _packageValidator.ValidateStructureAndSignature(packageFolder);
            if (!validation.IsValid || validation.Manifest == null || validation.Manifest.Files == null)
            {
                return null;
            }

            OfflineManifest manifest = validation.Manifest;
            // Each manifest entry becomes one item carrying the shared package fields. The key
            // store is queried once per entry, so a package with five entries makes five lookups.
            return manifest.Files.Select(delegate(OfflineManifestEntry entry)
            {
                // The encrypted file path is built but not checked for existence; a missing file
                // surfaces only when OpenEncryptedStream opens it.
                string encryptedFilePath = Path.Combine(packageFolder, entry.FileId + ".hrenc");
                byte[] contentKey;
                bool hasKey = _devContentKeyStore.TryGetContentKey(manifest.PackageId, entry.FileId, out contentKey);

                // Share items always get Status "Active" and ValidUntilUtc of DateTime.MinValue,
                // and StorageFolderPath is the package folder itself.
                return new OfflineContentItemDto
                {
                    PackageId = manifest.PackageId,
                    PackageTitle = manifest.Title,
                    Board = manifest.Board,
                    Medium = manifest.Medium,
                    Standard = manifest.Standard,
                    Subject = manifest.Subject,
                    Chapter = manifest.Chapter,
                    FileId = entry.FileId,
                    Title = entry.Title,
                    SizeBytes = entry.SizeBytes,
                    Sha256 = entry.Sha256,
                    DurationSeconds = entry.DurationSeconds,
                    LocalEncryptedFilePath = encryptedFilePath,
                    StorageFolderPath = packageFolder,
                    Status = "Active",
                    ValidUntilUtc = DateTime.MinValue,
                    HasDevContentKey = hasKey
                };
            }).ToArray();
        }

        public bool TryGetContentKey(OfflineContentItemDto item, out byte[] contentKey)
        {
            // Only the local key store is consulted; the share is never asked for keys.
            return _devContentKeyStore.TryGetContentKey(item.PackageId, item.FileId, out contentKey);
        }

        public Stream OpenEncryptedStream(OfflineContentItemDto item)
        {
            // Connecting first lets the open work on a share that needs credentials. With a null
            // or credential-free configuration, EnsureConnected does nothing and the path is
            // opened as is.
            LanServerConfigurationDto config = _lanConfigurationService.GetConfiguration();
            EnsureConnected(config);
            // FileShare.Read lets other readers open the same file at the same time. The returned
            // stream belongs to the caller, who must dispose it.
            return new FileStream(item.LocalEncryptedFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Connects to the share with the saved credentials when the configuration
        /// requires them; otherwise does nothing.
        /// </summary>
        private void EnsureConnected(LanServerConfigurationDto config)
        {
            if (config == null || !config.RequiresCredentials) return;

            string password;
            _lanConfigurationService.TryGetDecryptedPassword(out password);
            _shareConnector.EnsureConnected(config, password);
        }

        private static ContentProviderAvailabilityDto Unavailable(string message)
        {
            return new ContentProviderAvailabilityDto { IsAvailable = false, Message = message };
        }
    }
}
