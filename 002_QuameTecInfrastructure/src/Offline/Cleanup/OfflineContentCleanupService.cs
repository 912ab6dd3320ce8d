using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Infrastructure.Offline.Storage;

namespace QuameTec.Infrastructure.Offline.Cleanup
{
    /// <summary>
    /// Scans the imported packages' validity windows and names the ones that have expired or
    /// expire within a day. Each notice is given once per package and validity date: the notices
    /// already given, and the time of the last check, are kept in
    /// <c>Metadata\expiry-notices.json</c> beside the catalog.
    /// </summary>
    public sealed class OfflineContentCleanupService : IOfflineContentCleanupService
    {
        private const string StateFileName = "expiry-notices.json";
        private static readonly TimeSpan OneDay = TimeSpan.FromDays(1);

        private readonly IOfflineCatalogRepository _catalogRepository;

        public OfflineContentCleanupService(IOfflineCatalogRepository catalogRepository)
        {
            if (catalogRepository == null) throw new ArgumentNullException("catalogRepository");
            _catalogRepository = catalogRepository;
        }

        public OfflineExpiryCheckResultDto CheckExpiringPackages()
        {
            DateTime nowUtc = DateTime.UtcNow;
            var result = new OfflineExpiryCheckResultDto
            {
                ExpiredPackageTitles = new List<string>(),
                ExpiringWithinOneDayPackageTitles = new List<string>()
            };

            string statePath = Path.Combine(OfflineStoragePaths.MetadataRoot(), StateFileName);
            NoticeState state = LoadState(statePath);

            // One row per file, package fields repeated: one entry per package is enough.
            var packages = _catalogRepository.GetAllContent()
                .GroupBy(item => item.PackageId)
                .Select(group => group.First())
                .ToList();

            // The clock is implausible when it stands before the last check, or before a package
            // was even built. Then nothing is reported or marked as shown, so the notices still
            // come once the clock is right again.
            DateTime latestKnownUtc = state.LastCheckedUtc;
            foreach (var package in packages)
            {
                DateTime? packagedAtUtc = _catalogRepository.GetInstalledPackagedAtUtc(package.PackageId);
                if (packagedAtUtc.HasValue && packagedAtUtc.Value.ToUniversalTime() > latestKnownUtc)
                {
                    latestKnownUtc = packagedAtUtc.Value.ToUniversalTime();
                }
            }
            if (nowUtc + OneDay < latestKnownUtc)
            {
                result.ClockLooksImplausible = true;
                return result;
            }

            var shown = new HashSet<string>(state.ShownNotices ?? new List<string>(), StringComparer.Ordinal);
            var stillRelevant = new List<string>();
            foreach (var package in packages)
            {
                // MinValue means the package never expires.
                if (package.ValidUntilUtc == DateTime.MinValue) continue;

                DateTime validUntilUtc = package.ValidUntilUtc.ToUniversalTime();
                bool expired = nowUtc > validUntilUtc;
                if (!expired && validUntilUtc - nowUtc > OneDay) continue;

                // The validity date is part of the key, so a renewed package is announced again.
                string key = (expired ? "expired|" : "expiring|") + package.PackageId + "|" + validUntilUtc.ToString("o", CultureInfo.InvariantCulture);
                stillRelevant.Add(key);
                if (shown.Contains(key)) continue;

                (expired ? result.ExpiredPackageTitles : result.ExpiringWithinOneDayPackageTitles).Add(package.PackageTitle);
            }

            // Notices for packages no longer installed or no longer due drop out of the file.
            SaveState(statePath, new NoticeState { LastCheckedUtc = nowUtc, ShownNotices = stillRelevant });
            return result;
        }

        private static NoticeState LoadState(string statePath)
        {
            try
            {
                if (File.Exists(statePath))
                {
                    NoticeState state = new JavaScriptSerializer().Deserialize<NoticeState>(File.ReadAllText(statePath));
                    if (state != null)
                    {
                        state.LastCheckedUtc = state.LastCheckedUtc.ToUniversalTime();
                        return state;
                    }
                }
            }
            catch (Exception)
            {
                // An unreadable state file is started afresh.
            }

            return new NoticeState { LastCheckedUtc = DateTime.MinValue, ShownNotices = new List<string>() };
        }

        private static void SaveState(string statePath, NoticeState state)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(statePath));
            File.WriteAllText(statePath, new JavaScriptSerializer().Serialize(state));
        }

        private sealed class NoticeState
        {
            public DateTime LastCheckedUtc { get; set; }
            public List<string> ShownNotices { get; set; }
        }
    }
}
