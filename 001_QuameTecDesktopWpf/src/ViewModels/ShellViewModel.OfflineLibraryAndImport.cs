/*
 * Manages the offline side of the shell: it checks package entitlement, runs forced logout, enters
 * the offline library, restores a content source, auto-resumes Master Mode, scans and imports USB
 * or folder packages, loads the library and prepares delete confirmations. EnterOfflineLibrary
 * validates the stored credential, switches the screen and starts
 * InitializeOfflineContentSourceAsync, which ends in LoadOfflineLibraryAsync filling
 * OfflineLibraryItems. Scans fill OfflineDetectedPackages, and imports read from that list and
 * then reload the library. The scan and import paths share IsOfflineScanBusy, the
 * _offlineScanCancellation field and OfflineStatusMessage. Field-install rules come from
 * _activeFieldInstallToken.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuameTec.Application.DTOs;
using QuameTec.Application.Services;
using QuameTec.Application.UseCases;
using QuameTec.Domain.Entities;
using QuameTec.Domain.Enums;
using QuameTec.Infrastructure.Api;
using QuameTec.Infrastructure.Diagnostics;
using Microsoft.Win32;

namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed partial class ShellViewModel : BaseViewModel
{
    /// <summary>
    /// The checks run in a fixed order and the first match decides: a revoked device is refused, a
    /// paired LAN provider is allowed, and a missing licence manager or cached licence is allowed.
    /// After that, a null allowed list is refused, and otherwise the result is an exact lookup in
    /// the licence's allowed list.
    /// </summary>
    private bool IsPackageEntitled(string packageId)
    {
        // A device marked as revoked never gets playback.
        if (IsDeviceRevoked())
            return false;

        // Paired LAN Mode has no licence of its own - entitlement is
        // decided by the paired Master.
        if (_activeContentProvider != null && ReferenceEquals(_activeContentProvider, _pairedLanContentProvider))
            return true;

        // With no licence manager or no cached licence, every package counts as entitled. The
        // allowed-list check below applies only once a licence is loaded.
        if (_licenseManager == null || _currentOfflineLicense == null)
            return true;

        string[] allowed = _currentOfflineLicense.AllowedPackageIds;
        // A null list means nothing is allowed, which differs from the missing-licence case above.
        if (allowed == null)
            return false;

        // Array.IndexOf uses default string equality, which is ordinal and case-sensitive, so an
        // allowed "PKG1" does not match "pkg1".
        return Array.IndexOf(allowed, packageId) >= 0;
    }

    /// <summary>
    /// Nothing changes unless the user confirms the dialog. After that, playback and the refresh
    /// timer stop, packages may be deleted, and then the credential, licence, usage history and
    /// identity are cleared before the Welcome screen is shown.
    /// </summary>
    private async Task ForcedLogoutAsync()
    {
        Window? owner = System.Windows.Application.Current?.MainWindow;
        Views.ForcedLogoutConfirmWindow prompt = new Views.ForcedLogoutConfirmWindow();
        // WPF throws if a window is made its own owner, so the guard skips that case as well as a
        // missing main window.
        if (owner != null && !ReferenceEquals(owner, prompt))
            prompt.Owner = owner;

        // ShowDialog returns a nullable bool, so only an explicit true goes on; false or null
        // cancels the logout entirely.
        if (prompt.ShowDialog() != true)
            return;

        bool deletePackages = prompt.DeleteOfflinePackages;

        // Stop playback before the package folders are (optionally)
        // deleted below, since the app keeps running after logout.
        StopOfflinePlayback();

        // Called before the credential, licence and identity are cleared below.
        StopPairedSessionRefreshTimer();

        if (deletePackages && _offlineContentManager != null)
        {
            // The library holds one row per content item, so Distinct reduces it to packages: 30
            // items spread over 2 packages give 2 ids.
            List<string> packageIds = OfflineLibraryItems.Select(i => i.PackageId).Distinct().ToList();
            if (packageIds.Count > 0)
            {
                IsForcedLogoutDeleteBusy = true;
                ForcedLogoutDeleteProgressPercent = 0;
                // Progress<T> captures the UI synchronization context at construction, so each
                // reported percent updates the bound property on the UI thread.
                IProgress<int> progress = new Progress<int>(percent => ForcedLogoutDeleteProgressPercent = percent);

                try
                {
                    // ConfigureAwait(true) resumes on the UI thread, which the property setters
                    // after the await rely on.
                    await _offlineContentManager.DeletePackagesAsync(packageIds, progress).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    // A delete failure is only logged; logout carries on and some package folders
                    // may remain on disk.
                    AppErrorLog.LogException("ForcedLogout", "Deleting offline packages during Forced Logout failed partway through.", ex);
                }
                finally
                {
                    // In finally, so the busy indicator clears even when deletion throws.
                    IsForcedLogoutDeleteBusy = false;
                }
            }
        }

        IsOfflineSettingsVisible = false;
        _offlineCredentialStore?.Clear();

        try
        {
            // Any exception here is swallowed, so logout still completes.
            _licenseManager?.ClearLicense();
        }
        catch (Exception)
        {
        }

        // Cleared even if ClearLicense threw, so neither IsPackageEntitled nor
        // ResolveMaxPairedDevicesForMasterMode sees the old cached licence.
        _currentOfflineLicense = null;

        try
        {
            _usageTrackingService?.ClearUsageHistory();
        }
        catch (Exception ex)
        {
            AppErrorLog.LogException("ForcedLogout", "ClearUsageHistory failed.", ex);
        }

        ProfileName = string.Empty;
        WatermarkPhoneNumber = string.Empty;
        ClearPhoneCache();
        ClearNameCache();
        // IsPackageEntitled consults IsDeviceRevoked before anything else.
        MarkDeviceRevoked();
        RaisePropertyChanged(nameof(OfflineIdentityName));
        // The screen switches last, after all session state has been cleared.
        SetCurrentScreen(AuthScreen.Welcome);
    }

    /// <summary>
    /// An invalid credential is wiped from the store and sends the user to Welcome. A valid one
    /// clears the lockout, derives a trusted name and phone, and opens the library screen with
    /// every drill-down selection reset. Content-source setup then starts in the background.
    /// </summary>
    private void EnterOfflineLibrary(AuthResultDto credential)
    {
        if (!IsValidOfflineCredential(credential))
        {
            _offlineCredentialStore?.Clear();
            SetCurrentScreen(AuthScreen.Welcome);
            return;
        }

        IsDeviceLockedOut = false;

        // A session saved without an identity signature needs one written back.
        bool needsBackfill = credential.Session is not null && string.IsNullOrWhiteSpace(credential.Session.IdentitySignature);
        // A null session counts as trusted because there is no identity to verify, but it then
        // yields no mobile number or name below.
        bool hasValidIdentity = credential.Session is null || IsOfflineIdentityTrusted(credential.Session);

        // An untrusted identity contributes nothing: a session whose check fails gives null here,
        // even if it carries a mobile number.
        string? trustedMobile = hasValidIdentity && credential.Session is not null ? credential.Session.MobileNumber : null;
        string? trustedDisplayName = hasValidIdentity && credential.Session is not null ? credential.Session.DisplayName : null;

        // Back-fill only when the identity reads back as trusted.
        // Saving here persists the computed signature.
        if (hasValidIdentity && needsBackfill && credential.Session is not null && _offlineCredentialStore is not null)
        {
            try
            {
                // A save failure is logged and entry continues with the values already in memory.
                _offlineCredentialStore.Save(credential);
            }
            catch (Exception ex)
            {
                AppErrorLog.LogException(nameof(ProfileName), "Failed to persist back-filled identity signature.", ex);
            }
        }

        if (credential.Session is not null)
        {
            // The display name wins over the mobile number when both are present. When the
            // identity is untrusted, both are null and the name is normalized from null.
            ProfileName = NormalizeDashboardProfileName(!string.IsNullOrWhiteSpace(trustedDisplayName) ? trustedDisplayName : trustedMobile);
            LockOfflineIdentityNameIfNeeded(ProfileName, true);
        }

        ResolveWatermarkPhone(trustedMobile);
        SetCurrentScreen(AuthScreen.OfflineLibrary);
        // Drill-down selections are reset so the library opens at its top level.
        OfflineSelectedPackage = null;
        OfflineSelectedStandard = null;
        OfflineSelectedSubject = null;
        OfflineSelectedTopic = null;
        RefreshOfflineStorageLocation();
        if (_activeFieldInstallToken is not null)
        {
            // Field install: ask for a manual rescan or folder browse.
            OfflineStatusMessage = "Click 'Rescan USB' or browse to a folder to detect offline content packages.";
        }
        // Started without awaiting, so this method returns while the source is still being
        // resolved, and Master Mode auto-resume below may run before the library loads.
        _ = InitializeOfflineContentSourceAsync();
        // Do not auto-resume Master Mode while a field install session
        // is pending.
        if (_activeFieldInstallToken is null)
        {
            // Runs synchronously in the same call that entered the library.
            TryAutoResumeMasterMode();
        }
    }

    /// <summary>
    /// Loads the preferences, applies the change and saves the whole object back. A null load
    /// starts from default preferences, and any exception, including one thrown by the mutate
    /// delegate, is swallowed.
    /// </summary>
    private void SavePreferences(Action<AppPreferencesDto> mutate)
    {
        if (_localPreferencesStore is null)
            return;

        try
        {
            AppPreferencesDto current = _localPreferencesStore.Load() ?? new AppPreferencesDto();
            mutate(current);
            _localPreferencesStore.Save(current);
        }
        catch
        {
            // Never let a failed preferences save interrupt the user.
        }
    }

    private void SaveWasMasterModeEnabledPreference(bool value)
    {
        // The value is captured by the lambda, so SaveWasMasterModeEnabledPreference(true) stores
        // true on the freshly loaded preferences object.
        SavePreferences(p => p.WasMasterModeEnabled = value);
    }

    /// <summary>Reads the maximum number of simultaneously paired devices
    /// allowed by the current licence, preferring the locally cached
    /// offline licence and falling back to a silent licence check;
    /// defaults to 50 when neither yields a positive limit.</summary>
    private int ResolveMaxPairedDevicesForMasterMode()
    {
        // CheckAutoLogin is called only when nothing is cached, and its licence is used only when
        // Status is exactly "Valid".
        OfflineLicense? license = _currentOfflineLicense;
        if (license is null && _licenseManager is not null)
        {
            try
            {
                LicenseCheckResultDto licenseCheck = _licenseManager.CheckAutoLogin();
                if (licenseCheck.Status == "Valid")
                    license = licenseCheck.License;
            }
            catch
            {
                // Fall through to the safe default below.
            }
        }

        // A limit of 0 or below falls back to 50; a licence allowing 10 devices returns 10.
        return license is not null && license.MaxPairedDevices > 0 ? license.MaxPairedDevices : 50;
    }

    /// <summary>
    /// Resumes only when Master Mode is off, the hosting service and preferences store exist, the
    /// saved flag is true and the stored credential is valid. Every failed condition returns
    /// silently without a status message.
    /// </summary>
    private void TryAutoResumeMasterMode()
    {
        if (IsMasterModeEnabled || _masterHostingService is null || _localPreferencesStore is null)
            return;

        bool wasMasterModeEnabled;
        try
        {
            // A null result from Load throws inside the try and is treated as "do not resume".
            wasMasterModeEnabled = _localPreferencesStore.Load().WasMasterModeEnabled;
        }
        catch
        {
            return;
        }

        if (!wasMasterModeEnabled)
            return;

        // Only auto-resume Master Mode for a valid offline credential.
        AuthResultDto? credential = _offlineCredentialStore?.Load();
        if (!IsValidOfflineCredential(credential))
            return;

        // The limit is set before Start so the host begins with the licence's pairing cap.
        _masterHostingService.MaxPairedClients = ResolveMaxPairedDevicesForMasterMode();
        // Start returns an error string or null; on error Master Mode simply stays off.
        string? error = _masterHostingService.Start();
        if (error is not null)
            return;

        IsMasterModeEnabled = true;
        string reachableHost = string.Join(", ", GetLocalIPv4Addresses());
        // On port 51823 the sentence ends with a full stop; on any other port, such as 51824, it
        // names the fallback port in brackets.
        MasterModeDeviceInfo = $"Other devices can find this PC as '{Environment.MachineName}'" + (_masterHostingService.ActivePort == 51823
            ? "."
            : $" (using fallback port {_masterHostingService.ActivePort} - the usual port was unavailable on this PC).") + $" If \"Search Network\" doesn't find it, the Client can type this PC's IP address manually: {reachableHost}.";
        MasterModeStatusMessage = "Master Mode resumed automatically - accept pairing requests below as they arrive.";
        RaisePropertyChanged(nameof(MasterPairingLimitText));
        ReportLanSharingBestEffort();
    }

    /// <summary>
    /// A pending field install always uses local content. With no saved setup, the source wizard is
    /// shown and the library still loads. Otherwise the preferred LAN or paired source is tried
    /// first, and when it is unreachable the status message explains why before the library loads
    /// below.
    /// </summary>
    private async Task InitializeOfflineContentSourceAsync()
    {
        // A pending Field Install session never adopts or auto-resumes
        // a remembered content source - it always starts from local
        // content.
        if (_activeFieldInstallToken is not null)
        {
            await ChooseLocalContentSourceAsync().ConfigureAwait(true);
            return;
        }

        // Null when the configuration service is absent, which is treated the same as setup never
        // completed.
        QuameTec.Application.DTOs.LanServerConfigurationDto? config = _lanConfigurationService?.GetConfiguration();

        // LoadOfflineLibraryAsync below returns at once if no provider is active yet.
        if (config is null || !config.SourceSetupCompleted)
        {
            // First run: show the content source setup.
            OfflineSetupSelectedMode = null;
            IsAdvancedLanSetupExpanded = false;
            IsOfflineSourceSetupVisible = true;
            await LoadOfflineLibraryAsync().ConfigureAwait(true);
            return;
        }

        if (config.PreferredMode == ContentSourceMode.Lan && _lanContentProvider is not null)
        {
            // When unavailable, control falls through to the final LoadOfflineLibraryAsync, which
            // uses whichever provider is currently active.
            ContentProviderAvailabilityDto availability = await _lanContentProvider.CheckAvailabilityAsync().ConfigureAwait(true);
            if (availability.IsAvailable)
            {
                await SelectContentSourceModeAsync(ContentSourceMode.Lan).ConfigureAwait(true);
                return;
            }

            // Setup already marked complete; stay on the dashboard - never the source-selection wizard.
            OfflineStatusMessage = $"Could not reconnect to the LAN server ({availability.Message}) - using local storage instead.";
        }
        else if (config.PreferredMode == ContentSourceMode.PairedLan && _pairedLanContentProvider is not null)
        {
            // Same pattern as the LAN branch above, but for the paired Master.
            ContentProviderAvailabilityDto availability = await _pairedLanContentProvider.CheckAvailabilityAsync().ConfigureAwait(true);
            if (availability.IsAvailable)
            {
                await SelectContentSourceModeAsync(ContentSourceMode.PairedLan).ConfigureAwait(true);
                return;
            }

            OfflineStatusMessage = $"Could not reconnect to the paired Master ({availability.Message}) - using local storage instead.";
        }

        // Sources other than Lan and PairedLan, or a missing provider, also land here.
        await LoadOfflineLibraryAsync().ConfigureAwait(true);
    }

    /// <summary>Shortens the board name prefix on a detected package's
    /// display title - the board is already shown on its own row.</summary>
    private static void ShortenDetectedPackageBoardLabel(DetectedOfflinePackageDto? package)
    {
        // A null package is ignored; otherwise the title is rewritten in place on the same DTO
        // that is shown in the list.
        if (package is null)
            return;

        package.Title = ShortenBoardPrefix(package.Title, package.Board);
    }

    /// <summary>
    /// Replaces only a leading ordinal, case-sensitive match of the board name. For example, "Board
    /// X Grade 10" with board "Board X" becomes BoardShortLabel("Board X") followed by " Grade 10";
    /// any other title is returned unchanged.
    /// </summary>
    private static string ShortenBoardPrefix(string title, string? board)
    {
        if (string.IsNullOrWhiteSpace(board) || string.IsNullOrWhiteSpace(title))
            return title;

        if (!title.StartsWith(board, StringComparison.Ordinal))
            return title;

        return BoardShortLabel(board) + title.Substring(board.Length);
    }

    /// <summary>
    /// Inspects a user-chosen folder rather than scanning drives. It shares the busy flags and the
    /// cancellation field with ScanForOfflinePackagesAsync, and the finally disposes and nulls that
    /// field.
    /// </summary>
    public async Task InspectManualImportFolderAsync(string folderPath)
    {
        if (_usbDetectionService is null || string.IsNullOrWhiteSpace(folderPath))
            return;

        IsOfflineScanBusy = true;
        IsOfflineDriveScanning = true;
        OfflineStatusMessage = $"Checking '{folderPath}' for QuameTecOffline package(s)...";
        _offlineScanCancellation = new CancellationTokenSource();

        try
        {
            // Lists every package under the folder (a single-subject
            // folder just yields a list of one - handled below).
            IList<DetectedOfflinePackageDto>? detectedList = await _usbDetectionService.InspectFolderAsync(folderPath, _offlineScanCancellation.Token).ConfigureAwait(true);

            // A null or empty result leaves the previously detected list untouched; only a
            // non-empty result replaces it.
            if (detectedList is null || detectedList.Count == 0)
            {
                OfflineStatusMessage = $"No 'QuameTecOffline' package folder found under '{folderPath}'.";
            }
            else
            {
                OfflineDetectedPackages.Clear();
                int verifiedCount = 0;
                int failedCount = 0;

                // Every detected package is listed, including ones that failed signature
                // validation; those are counted separately for the summary.
                foreach (DetectedOfflinePackageDto detected in detectedList)
                {
                    ShortenDetectedPackageBoardLabel(detected);
                    OfflineDetectedPackages.Add(detected);
                    if (detected.IsSignatureVerified)
                        verifiedCount++;
                    else
                        failedCount++;
                }

                RefreshOfflineDriveFilterOptions();

                // A single result gets a specific message, either ready to import or the
                // validation failure text.
                if (detectedList.Count == 1)
                {
                    DetectedOfflinePackageDto detected = detectedList[0];
                    OfflineStatusMessage = detected.IsSignatureVerified
                        ? $"Found '{detected.Title}'. Ready to import."
                        : $"Found a package folder, but it failed validation: {detected.StatusMessage}";
                }
                else
                {
                    // For 3 packages with 2 verified this reads "Found 3 package(s) under 'X' (2
                    // ready to import, 1 failed validation)."; the failed clause is omitted when
                    // the failure count is zero.
                    OfflineStatusMessage = $"Found {detectedList.Count} package(s) under '{folderPath}' ({verifiedCount} ready to import" + (failedCount > 0 ? $", {failedCount} failed validation" : "") + ").";
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation through the shared token lands here rather than in the general handler
            // below.
            OfflineStatusMessage = "Scan stopped.";
        }
        catch (Exception ex)
        {
            OfflineStatusMessage = $"Failed to check folder: {ex.Message}";
        }
        finally
        {
            // Both flags and the token are reset on every exit path, so the UI never stays stuck
            // in the scanning state.
            IsOfflineScanBusy = false;
            IsOfflineDriveScanning = false;
            _offlineScanCancellation?.Dispose();
            _offlineScanCancellation = null;
        }
    }

    /// <summary>
    /// Scans all drives. Unlike InspectManualImportFolderAsync, it clears the detected list even
    /// when nothing is found.
    /// </summary>
    private async Task ScanForOfflinePackagesAsync()
    {
        if (_usbDetectionService is null)
        {
            OfflineStatusMessage = "Offline package installation is not available in this build.";
            return;
        }

        IsOfflineScanBusy = true;
        IsOfflineDriveScanning = true;
        OfflineStatusMessage = "Scanning for USB offline content packages...";
        _offlineScanCancellation = new CancellationTokenSource();

        try
        {
            IList<DetectedOfflinePackageDto> detected = await _usbDetectionService.ScanForPackagesAsync(_offlineScanCancellation.Token).ConfigureAwait(true);

            OfflineDetectedPackages.Clear();
            foreach (DetectedOfflinePackageDto package in detected)
            {
                ShortenDetectedPackageBoardLabel(package);
                OfflineDetectedPackages.Add(package);
            }
            RefreshOfflineDriveFilterOptions();

            if (OfflineDetectedPackages.Count == 0)
            {
                OfflineStatusMessage = "No offline content package found. Insert a USB drive containing a QuameTecOffline package and rescan.";
            }
            else
            {
                // Only the first package is named; the rest are reflected in the count.
                DetectedOfflinePackageDto first = OfflineDetectedPackages[0];
                OfflineStatusMessage = $"Found {OfflineDetectedPackages.Count} package(s). First: '{first.Title}'.";
            }
        }
        catch (OperationCanceledException)
        {
            OfflineStatusMessage = "Scan stopped.";
        }
        catch (Exception ex)
        {
            OfflineStatusMessage = $"Failed to scan for offline packages: {ex.Message}";
        }
        finally
        {
            IsOfflineScanBusy = false;
            IsOfflineDriveScanning = false;
            _offlineScanCancellation?.Dispose();
            _offlineScanCancellation = null;
        }
    }

    /// <summary>
    /// Imports checked, verified packages one at a time. It refuses to start while a scan or
    /// another import holds IsOfflineScanBusy.
    /// </summary>
    private async Task ImportSelectedOfflinePackagesAsync()
    {
        if (_usbImportService is null || IsOfflineScanBusy)
            return;

        List<DetectedOfflinePackageDto> packagesToImport = OfflineDetectedPackages
            .Where(p => p.IsSelected && p.IsSignatureVerified)
            .ToList();

        // Checked packages that failed verification are silently excluded, so a selection of only
        // failed packages reports this message.
        if (packagesToImport.Count == 0)
        {
            OfflineStatusMessage = "No packages checked to import.";
            return;
        }

        int completed = 0;
        int succeeded = 0;

        for (int i = 0; i < packagesToImport.Count; i++)
        {
            DetectedOfflinePackageDto package = packagesToImport[i];
            OfflineStatusMessage = $"Importing package {i + 1} of {packagesToImport.Count}: '{package.Title}'...";

            // Awaited, so the imports never overlap. A per-package message set inside is
            // overwritten by the next iteration or by the summary.
            await ImportOfflinePackageAsync(package).ConfigureAwait(true);

            completed++;
            // HasImportSucceeded is a nullable bool. A package rejected before import starts still
            // counts as completed: 3 checked with one rejected gives "Finished importing 3 of 3
            // package(s) (2 succeeded)."
            if (package.HasImportSucceeded == true)
                succeeded++;
        }

        OfflineStatusMessage = $"Finished importing {completed} of {packagesToImport.Count} package(s) ({succeeded} succeeded).";
    }

    /// <summary>
    /// Under a field install, both verifications and token authorization are required, and validity
    /// overrides are computed from the token. It then imports with progress reporting and, on
    /// success, refreshes entitlements and the library and may report completion of the field
    /// install.
    /// </summary>
    private async Task ImportOfflinePackageAsync(DetectedOfflinePackageDto package)
    {
        if (_usbImportService is null || package is null)
            return;

        DateTime? validUntilUtcOverride = null;
        DateTime? validFromUtcOverride = null;
        if (_activeFieldInstallToken is not null)
        {
            // Both flags must be set; returning here leaves HasImportSucceeded unchanged.
            if (!_fieldInstallTechnicianVerified || !_fieldInstallEndUserVerified)
            {
                OfflineStatusMessage = "Field install: complete both technician and end-user verification before importing.";
                return;
            }

            string[] allowedPackageIds = _activeFieldInstallToken.AllowedPackageIds ?? Array.Empty<string>();
            // The package id must appear in the token's allowed list, compared ordinally.
            if (!allowedPackageIds.Contains(package.PackageId, StringComparer.Ordinal))
            {
                OfflineStatusMessage = $"This package is not authorized by the current install token - only {string.Join(", ", allowedPackageIds)} may be imported under request {_activeFieldInstallToken.RequestId}.";
                return;
            }

            // The whole token grants validity from the anchor time for
            // its content validity days. Tokens of schema version 2 or
            // later may carry a per-package window, which sets the start
            // and caps the end at the token-wide limit.
            DateTime anchorUtc = _fieldInstallAnchorServerTimeUtc ?? DateTime.UtcNow;
            // For example, an anchor time T and 90 validity days give a blanket end of T plus 90
            // days. UtcNow is used when no server anchor time was captured.
            DateTime blanketValidUntil = anchorUtc.AddDays(_activeFieldInstallToken.ContentValidityDays);
            validUntilUtcOverride = blanketValidUntil;

            if (_activeFieldInstallToken.SchemaVersion >= 2 && _activeFieldInstallToken.PackageValidity is not null)
            {
                PackageValidityGroup? matchingGroup = null;
                foreach (PackageValidityGroup group in _activeFieldInstallToken.PackageValidity)
                {
                    // The first group listing the package wins; later groups are not checked.
                    if (group.PackageIds is not null && Array.IndexOf(group.PackageIds, package.PackageId) >= 0)
                    {
                        matchingGroup = group;
                        break;
                    }
                }

                if (matchingGroup is not null)
                {
                    validFromUtcOverride = matchingGroup.StartsAtUtc;
                    // The end is the earlier of the group's end and the blanket end: a group
                    // ending at T+120 gives T+90, and one ending at T+30 gives T+30. Without a
                    // matching group, the start stays null.
                    validUntilUtcOverride = matchingGroup.EndsAtUtc < blanketValidUntil ? matchingGroup.EndsAtUtc : blanketValidUntil;
                }
            }
        }

        // Set here rather than in the caller, so a single import also blocks
        // ImportSelectedOfflinePackagesAsync until the finally clears it.
        IsOfflineScanBusy = true;
        OfflineStatusMessage = $"Importing '{package.Title}'...";
        OfflineImportProgressPercent = 0;
        OfflineImportTransferRateMessage = null;
        package.IsImporting = true;
        package.HasImportSucceeded = null;
        package.ImportProgressPercent = 0;
        package.ImportPhaseMessage = "Starting...";

        // Created on the UI thread, so its callback runs there and can update bound properties.
        IProgress<UsbImportProgressDto> progress = new Progress<UsbImportProgressDto>(p =>
        {
            OfflineImportProgressPercent = p.PercentComplete;
            // While copying, this reads like "lesson.mp4 (3/12): 4.5 MB/s"; any other stage reads
            // like "Verifying 3/12...".
            string phaseMessage = p.Stage == "Copying"
                ? $"{p.CurrentFileName} ({p.CurrentFileIndex}/{p.TotalFiles}): {p.TransferRateMbPerSecond:F1} MB/s"
                : $"{p.Stage} {p.CurrentFileIndex}/{p.TotalFiles}...";
            OfflineImportTransferRateMessage = phaseMessage;
            // Reflect progress on the package row itself, so it's
            // visible which package is importing while others wait.
            package.ImportProgressPercent = p.PercentComplete;
            package.ImportPhaseMessage = phaseMessage;
        });

        try
        {
            // Null overrides are passed when no field install is active.
            ImportOfflinePackageResultDto result = await _usbImportService.ImportAsync(package, progress, validUntilUtcOverride, validFromUtcOverride).ConfigureAwait(true);
            OfflineStatusMessage = result.Message;
            package.HasImportSucceeded = result.Success;
            package.ImportPhaseMessage = result.Message;

            if (result.Success)
            {
                OfflineImportProgressPercent = 100;
                package.ImportProgressPercent = 100;

                // Entitlements are refreshed only when the stored credential is still valid; the
                // library is reloaded either way so the new package appears.
                AuthResultDto? stored = _offlineCredentialStore?.Load();
                if (IsValidOfflineCredential(stored))
                    await RefreshOfflineLicenseEntitlementsAsync(stored!.Session!.UserId).ConfigureAwait(true);
                await LoadOfflineLibraryAsync().ConfigureAwait(true);

                if (_activeFieldInstallToken is not null)
                {
                    IsOfflineSourceSetupVisible = false;

                    // Once every package the token authorized has been
                    // imported, report completion and show the
                    // completion prompt - only once per session.
                    string[] allowedPackageIdsForCompletion = _activeFieldInstallToken.AllowedPackageIds ?? Array.Empty<string>();
                    // Built from the library reloaded just above, so it includes the package
                    // imported in this call.
                    HashSet<string> importedPackageIds = new HashSet<string>(OfflineLibraryItems.Select(i => i.PackageId), StringComparer.Ordinal);
                    // An empty allowed list never counts as complete.
                    bool allAuthorizedPackagesImported = allowedPackageIdsForCompletion.Length > 0 && allowedPackageIdsForCompletion.All(importedPackageIds.Contains);

                    if (allAuthorizedPackagesImported && !_fieldInstallCompletionReported)
                    {
                        // Set before the network call, so a failed report is not retried and the
                        // completion prompt appears only once.
                        _fieldInstallCompletionReported = true;

                        if (_fieldInstallApiClient is not null && !string.IsNullOrWhiteSpace(_activeFieldInstallToken.RequestId))
                        {
                            try
                            {
                                await _fieldInstallApiClient.ReportInstallationCompleteAsync(_activeFieldInstallToken.RequestId, AppBuildVersion).ConfigureAwait(true);
                            }
                            catch (Exception)
                            {
                                // Best-effort - the success is authoritative locally either way.
                            }
                        }

                        RaiseFieldInstallCompletionPropertiesChanged();
                        IsFieldInstallCompletionVisible = true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Marks the package row as failed, so the batch summary counts it as not succeeded.
            OfflineStatusMessage = $"Import failed: {ex.Message}";
            package.HasImportSucceeded = false;
            package.ImportPhaseMessage = $"Import failed: {ex.Message}";
        }
        finally
        {
            // Cleared whether the import succeeded, failed or threw.
            IsOfflineScanBusy = false;
            package.IsImporting = false;
        }
    }

    /// <summary>
    /// Copies the storage service's current path, message and writability into the bound
    /// properties; without the service nothing changes.
    /// </summary>
    private void RefreshOfflineStorageLocation()
    {
        if (_offlineStorageLocationService is null)
            return;

        OfflineStorageLocationDto info = _offlineStorageLocationService.GetCurrentLocation();
        OfflineStorageLocationPath = info.Path;
        OfflineStorageLocationMessage = info.Message;
        IsOfflineStorageLocationWritable = info.IsWritable;
    }

    public void SetOfflineStorageLocation(string folderPath)
    {
        if (_offlineStorageLocationService is null || string.IsNullOrWhiteSpace(folderPath))
            return;

        // The service's returned DTO is shown as-is, so a rejected folder appears through its
        // message and writability flag.
        OfflineStorageLocationDto info = _offlineStorageLocationService.SetLocation(folderPath);
        OfflineStorageLocationPath = info.Path;
        OfflineStorageLocationMessage = info.Message;
        IsOfflineStorageLocationWritable = info.IsWritable;
    }

    /// <summary>
    /// Returns before setting the loading flag when no provider is active. Otherwise it repairs a
    /// missing profile name or watermark phone, checks availability, and replaces the library items
    /// before refreshing the drill-down and expiry list.
    /// </summary>
    private async Task LoadOfflineLibraryAsync()
    {
        if (_activeContentProvider is null)
            return;

        IsOfflineLibraryLoading = true;

        try
        {
            if (IsPlaceholderProfileName(ProfileName))
                TryRecoverProfileNameSilently();
            if (string.IsNullOrWhiteSpace(WatermarkPhoneNumber))
                TryRecoverWatermarkPhoneSilently();

            ContentProviderAvailabilityDto availability = await _activeContentProvider.CheckAvailabilityAsync().ConfigureAwait(true);
            // An unreachable source empties the library and the drill-down and shows the
            // provider's message.
            if (!availability.IsAvailable)
            {
                OfflineLibraryItems.Clear();
                RefreshOfflineDrilldown();
                OfflineStatusMessage = availability.Message;
                return;
            }

            IList<OfflineContentItemDto> items = await _activeContentProvider.GetContentAsync().ConfigureAwait(true);

            // The list is cleared only after GetContentAsync returns, so if it throws, the
            // previous items stay visible alongside the error message.
            OfflineLibraryItems.Clear();
            foreach (OfflineContentItemDto item in items)
            {
                OfflineLibraryItems.Add(item);
            }

            RefreshOfflineDrilldown();
            RefreshOfflinePackageExpiryList();
        }
        catch (Exception ex)
        {
            OfflineStatusMessage = $"Failed to load offline library: {ex.Message}";
        }
        finally
        {
            IsOfflineLibraryLoading = false;
        }
    }

    /// <summary>
    /// Builds one expiry row per package from its first item, sorted by the shortened title.
    /// DateTime.MinValue means no expiry; other dates show in local time, for example "Valid until
    /// 5 Mar 2030".
    /// </summary>
    private void RefreshOfflinePackageExpiryList()
    {
        List<OfflinePackageExpiryViewModel> rows = OfflineLibraryItems
            .GroupBy(i => i.PackageId)
            .Select(g =>
            {
                OfflineContentItemDto first = g.First();

                string expiryText;
                if (first.ValidUntilUtc == DateTime.MinValue)
                    expiryText = "No expiry set";
                else if (first.IsExpired)
                    expiryText = $"Expired on {first.ValidUntilUtc.ToLocalTime():d MMM yyyy}";
                else
                    expiryText = $"Valid until {first.ValidUntilUtc.ToLocalTime():d MMM yyyy}";

                return new OfflinePackageExpiryViewModel
                {
                    PackageId = g.Key,
                    Title = ShortenBoardPrefix(first.PackageTitle, first.Board),
                    IsExpired = first.IsExpired,
                    ExpiryText = expiryText,
                };
            })
            .OrderBy(r => r.Title)
            .ToList();

        // The bound collection is refilled, and the properties raised below are recomputed from
        // it.
        ReplaceItems(OfflinePackageExpiryList, rows);
        RaisePropertyChanged(nameof(OfflinePackageExpiryListVisible));
        RaisePropertyChanged(nameof(CanShowAllOfflinePackageExpiryToggle));
        RaisePropertyChanged(nameof(ShowAllOfflinePackageExpiryToggleLabel));
    }

    /// <summary>
    /// A label can map to several package ids, and all of them go into the pending delete scope.
    /// The typed confirmation text and any earlier error are reset before the label is set.
    /// </summary>
    private void OpenDeleteOfflinePackageConfirmation(string packageLabel)
    {
        if (string.IsNullOrWhiteSpace(packageLabel))
            return;

        List<string> packageIds = OfflineLibraryItems
            .Where(i => PackageLabel(i) == packageLabel)
            .Select(i => i.PackageId)
            .Distinct()
            .ToList();

        if (packageIds.Count == 0)
            return;

        _pendingDeleteScopePackageIds = packageIds;
        DeleteConfirmationInputText = string.Empty;
        DeleteErrorMessage = null;
        DeleteConfirmationPackageLabel = packageLabel;
    }

    /// <summary>
    /// Limits the scope to items of the currently selected package under the given standard. The
    /// confirmation label then reads "Package - Standard".
    /// </summary>
    private void OpenDeleteOfflineStandardConfirmation(string standardLabel)
    {
        if (string.IsNullOrWhiteSpace(standardLabel) || OfflineSelectedPackage is null)
            return;

        List<string> packageIds = OfflineLibraryItems
            .Where(i => PackageLabel(i) == OfflineSelectedPackage && HierarchyLabel(i.Standard) == standardLabel)
            .Select(i => i.PackageId)
            .Distinct()
            .ToList();

        if (packageIds.Count == 0)
            return;

        _pendingDeleteScopePackageIds = packageIds;
        DeleteConfirmationInputText = string.Empty;
        DeleteErrorMessage = null;
        DeleteConfirmationPackageLabel = OfflineSelectedPackage + " - " + standardLabel;
    }
}
