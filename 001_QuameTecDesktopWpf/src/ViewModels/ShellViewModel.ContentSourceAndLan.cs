using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Enums;
using QuameTec.Infrastructure.Api;
using QuameTec.Infrastructure.Offline.Pairing;

namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed partial class ShellViewModel : BaseViewModel
{
    // Kicks off the two-step delete confirmation for a single Subject row in the offline video
    // list. Deleting "from this subject alone" is really just deleting every video package that
    // shares this Scope/Standard/Subject, so the count shown to the user and the thing actually
    // deleted are the same set.
    private void OpenDeleteOfflineSubjectConfirmation(string subjectLabel)
    {
        if (string.IsNullOrWhiteSpace(subjectLabel) || OfflineSelectedPackage is null || OfflineSelectedStandard is null)
        {
            return;
        }

        // Matches on the rendered labels rather than ids, so a row whose Package, Standard or
        // Subject labels the same as another's is swept into the same delete set.
        var packageIds = OfflineLibraryItems
            .Where(i => PackageLabel(i) == OfflineSelectedPackage
                     && HierarchyLabel(i.Standard) == OfflineSelectedStandard
                     && HierarchyLabel(i.Subject) == subjectLabel)
            .Select(i => i.PackageId)
            .Distinct()
            .ToList();

        // An empty match set opens no dialog at all, since there would be nothing to count or
        // delete.
        if (packageIds.Count == 0)
        {
            return;
        }

        // The id list is captured now, so the confirmed delete acts on exactly the rows counted
        // here even if the library reloads before the user confirms.
        _pendingDeleteScopePackageIds = packageIds;
        DeleteConfirmationInputText = string.Empty;
        DeleteErrorMessage = null;
        // A non-null label is what marks the dialog as open; the close path clears it back to
        // null.
        DeleteConfirmationPackageLabel = $"{OfflineSelectedPackage} - {OfflineSelectedStandard} - {subjectLabel}";
    }

    private void CloseDeleteOfflinePackageConfirmation()
    {
        // While a delete is running the dialog refuses to close, so the pending id list and
        // progress binding stay intact until the batch finishes.
        if (IsOfflineDeleteBusy)
        {
            return;
        }

        DeleteConfirmationPackageLabel = null;
        DeleteConfirmationInputText = string.Empty;
        DeleteErrorMessage = null;
        _pendingDeleteScopePackageIds = null;
    }

    // Lower-cases the confirmation text, turns every run of non-alphanumeric characters into a
    // single space and trims it, so stray dashes or whitespace don't defeat the comparison.
    private static string NormalizeForConfirmation(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Example: "Maths -- Grade_10" becomes "maths grade 10"; underscores and dashes both count
        // as separators.
        var normalized = System.Text.RegularExpressions.Regex.Replace(value.ToLowerInvariant(), @"[^a-z0-9]+", " ");
        // Kept after the first pass, which already leaves only single spaces between runs.
        return System.Text.RegularExpressions.Regex.Replace(normalized, @"\s+", " ").Trim();
    }

    // The actual delete: reports a percent the dialog's progress bar binds to, and handles an
    // individual package's delete failing without throwing away the rest of the batch.
    private async Task ConfirmDeleteOfflinePackageAsync()
    {
        // Both values are read into locals before any await, so a later change to the fields
        // cannot switch the target mid-delete.
        var packageLabel = DeleteConfirmationPackageLabel;
        var packageIds = _pendingDeleteScopePackageIds;
        // A missing label, manager or id list closes the dialog instead of attempting a delete.
        if (string.IsNullOrWhiteSpace(packageLabel) || _offlineContentManager is null || packageIds is null || packageIds.Count == 0)
        {
            CloseDeleteOfflinePackageConfirmation();
            return;
        }

        IsOfflineDeleteBusy = true;
        OfflineDeleteProgressPercent = 0;
        DeleteErrorMessage = null;

        // Progress<int> is created on the UI thread, so each reported percent is posted back there
        // and the bound property updates safely.
        var progress = new Progress<int>(percent => OfflineDeleteProgressPercent = percent);
        var allSucceeded = false;

        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the bound
            // properties set below need.
            var result = await _offlineContentManager.DeletePackagesAsync(packageIds, progress).ConfigureAwait(true);

            // A null result or null failure list counts as zero failures, so it is treated as full
            // success.
            var failedCount = result?.FailedPackageIds?.Count ?? 0;

            if (failedCount > 0)
            {
                // When every id failed, nothing was removed; otherwise the message gives the
                // split, e.g. 2 of 5 item(s).
                DeleteErrorMessage =
                    ((failedCount == packageIds.Count ? "Delete failed - nothing was removed." : $"{failedCount} of {packageIds.Count} item(s) could not be deleted.") +
                     (string.IsNullOrWhiteSpace(result!.LastErrorMessage) ? " Make sure no video from this package is currently playing, then try again." : $" ({result.LastErrorMessage}) Make sure no video from this package is currently playing, then try again."));
            }
            else
            {
                allSucceeded = true;
            }
        }
        catch (Exception ex)
        {
            DeleteErrorMessage = $"Failed to delete package: {ex.Message}";
        }
        finally
        {
            // Cleared in finally so the dialog can be closed again even after an exception.
            IsOfflineDeleteBusy = false;
        }

        // Runs on success and failure alike, because a partial delete still removed some rows.
        await LoadOfflineLibraryAsync().ConfigureAwait(true);

        if (!allSucceeded)
        {
            // Leave the dialog open on failure so whatever DeleteErrorMessage names can actually
            // be acted on; even so, the list has already been refreshed because some rows may
            // now be gone.
            return;
        }

        // Closed before the selection reset, after IsOfflineDeleteBusy is false, so the close
        // guard lets it through.
        CloseDeleteOfflinePackageConfirmation();

        // A successful delete may have removed the last package under the currently drilled-into
        // scope. Step each selection up one level only when the deleted label exactly matches
        // that level's full path, so a successful delete elsewhere in the library never disturbs
        // an unrelated, still-valid selection.
        if (OfflineSelectedPackage == packageLabel)
        {
            // A label equal to the package alone clears the package selection.
            OfflineSelectedPackage = null;
        }
        else if (OfflineSelectedStandard is not null && packageLabel == $"{OfflineSelectedPackage} - {OfflineSelectedStandard}")
        {
            // Matches only a "package - standard" label.
            OfflineSelectedStandard = null;
        }
        else if (OfflineSelectedSubject is not null && OfflineSelectedStandard is not null && packageLabel == $"{OfflineSelectedPackage} - {OfflineSelectedStandard} - {OfflineSelectedSubject}")
        {
            // Matches a full "package - standard - subject" label, the shape built when the
            // subject delete was opened.
            OfflineSelectedSubject = null;
        }
    }

    private async Task SelectContentSourceModeAsync(ContentSourceMode mode)
    {
        // Any mode other than Lan or PairedLan falls back to the local provider.
        IContentProvider provider = mode switch
        {
            ContentSourceMode.Lan => _lanContentProvider,
            ContentSourceMode.PairedLan => _pairedLanContentProvider,
            _ => _localContentProvider
        };

        // A provider absent in this build leaves the current source, mode and selections
        // untouched.
        if (provider is null)
        {
            return;
        }

        _activeContentProvider = provider;
        SelectedContentSourceMode = mode;
        // Selections from the previous source are cleared, because its labels may not exist in the
        // new one.
        OfflineSelectedPackage = null;
        OfflineSelectedStandard = null;
        OfflineSelectedSubject = null;
        OfflineSelectedTopic = null;

        // While the paired source is active its session is re-polled on a timer; any other
        // source stops that timer.
        if (mode == ContentSourceMode.PairedLan)
        {
            StartPairedSessionRefreshTimer();
        }
        else
        {
            StopPairedSessionRefreshTimer();
        }

        // Loads after the timer change, so the list reflects the newly active provider.
        await LoadOfflineLibraryAsync().ConfigureAwait(true);
    }

    // Re-pulls the current LAN share configuration into the ViewModel's editable fields
    // (host/share/username/requires-credentials). The saved password is deliberately never pulled
    // back out - LanPassword starts empty so a saved password is never revealed in plain text
    // just by opening the menu.
    private void RefreshLanSettingsFromConfiguration()
    {
        if (_lanConfigurationService is null)
        {
            return;
        }

        var config = _lanConfigurationService.GetConfiguration();
        LanHostOrIp = config.HostOrIp;
        LanSharedFolderName = config.SharedFolderName;
        LanUsername = config.Username;
        LanRequiresCredentials = config.RequiresCredentials;
        LanPassword = string.Empty;
    }

    // Repopulates PairedMasterConnectionInfo from the current pairing configuration - a purely
    // local read that never contacts the Master.
    private void RefreshPairingSettingsFromConfiguration()
    {
        if (_pairingConfigurationService is null)
        {
            PairedMasterConnectionInfo = null;
            return;
        }

        var pairing = _pairingConfigurationService.GetConfiguration();
        // Both an address and a stored token are needed to count as paired; either alone reads as
        // not paired.
        if (string.IsNullOrWhiteSpace(pairing.MasterIpAddress) || !pairing.HasStoredToken)
        {
            PairedMasterConnectionInfo = "Not paired with a Master.";
            return;
        }

        var deviceName = string.IsNullOrWhiteSpace(pairing.MasterDeviceName) ? "Unknown device" : pairing.MasterDeviceName;
        PairedMasterConnectionInfo = $"{deviceName} ({pairing.MasterIpAddress}:{pairing.Port})";
    }

    private void RefreshDeviceLocalIpAddress()
    {
        DeviceLocalIpAddress = string.Join(", ", GetLocalIPv4Addresses());
    }

    // This device's own IPv4 address(es), so a user whose network search finds nothing can be
    // told exactly what to type by hand. Takes every non-loopback IPv4 address of each interface
    // that reports Up.
    private static IEnumerable<string> GetLocalIPv4Addresses()
    {
        var result = new List<string>();
        foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
            {
                continue;
            }

            // Loopback is filtered both by interface type and by address, since each check catches
            // a different case.
            if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
            {
                continue;
            }

            foreach (var unicast in ni.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    continue;
                }

                if (System.Net.IPAddress.IsLoopback(unicast.Address))
                {
                    continue;
                }

                result.Add(unicast.Address.ToString());
            }
        }

        if (result.Count == 0)
        {
            // The list never comes back empty, so callers joining it always have text to show.
            result.Add("Not connected to a network");
        }

        return result;
    }

    private async Task ChooseLocalContentSourceAsync()
    {
        await SelectContentSourceModeAsync(ContentSourceMode.Local).ConfigureAwait(true);
        // The provider is switched before the choice is saved, so a failed switch still leaves the
        // saved choice in place.
        PersistSourceChoice(ContentSourceMode.Local);
        IsOfflineSourceSetupVisible = false;
    }

    // Saves whatever's currently in the LAN fields, then immediately tests the connection. The
    // LAN share only becomes the active provider once this explicit test reports it reachable.
    private async Task SaveLanSettingsAsync()
    {
        if (_lanConfigurationService is null)
        {
            return;
        }

        // Both fields are required before anything is saved or tested.
        if (string.IsNullOrWhiteSpace(LanHostOrIp) || string.IsNullOrWhiteSpace(LanSharedFolderName))
        {
            LanTestConnectionStatusMessage = "Enter both the server IP/hostname and the shared folder name before connecting.";
            return;
        }

        // Stays "busy" from the moment Connect is pressed until SelectContentSourceModeAsync has
        // finished pulling the content list from the new server.
        IsLanConnectBusy = true;
        LanTestConnectionStatusMessage = $"Connecting to \\\\{LanHostOrIp}\\{LanSharedFolderName}...";

        try
        {
        // The saved preferred mode and setup flag are carried over, so saving LAN fields alone
        // does not change which source launches next time.
        var existing = _lanConfigurationService.GetConfiguration();
        var config = new LanServerConfigurationDto
        {
            HostOrIp = LanHostOrIp,
            SharedFolderName = LanSharedFolderName,
            Username = LanUsername,
            RequiresCredentials = LanRequiresCredentials,
            PreferredMode = existing.PreferredMode,
            SourceSetupCompleted = existing.SourceSetupCompleted
        };

        // The password field is cleared right after saving so it does not linger in the ViewModel.
        _lanConfigurationService.SaveConfiguration(config, LanPassword);
        LanPassword = string.Empty;

        // A failed test leaves the settings saved but the active source unchanged, with the
        // failure text set by the test.
        var isAvailable = await TestLanConnectionAsync().ConfigureAwait(true);
        if (isAvailable)
        {
            await SelectContentSourceModeAsync(ContentSourceMode.Lan).ConfigureAwait(true);
            PersistSourceChoice(ContentSourceMode.Lan);

            LanTestConnectionStatusMessage = $"Connected - now using '{LanSharedFolderName}' on {LanHostOrIp} as the active content source.";

            IsOfflineSourceSetupVisible = false;

            // A new server connection re-syncs the license entitlements so the scope list
            // catches up to the newly connected server.
            await RefreshEntitlementsForCurrentUserAsync().ConfigureAwait(true);
        }
        }
        finally
        {
            // Reset in finally so the Connect button comes back even when a save or switch throws.
            IsLanConnectBusy = false;
        }
    }

    // Re-syncs license entitlements for whoever's currently signed in, then refreshes the
    // drilldown. Does nothing when there's no valid stored offline credential, so it stays safe
    // to call unconditionally after any connect attempt.
    private async Task RefreshEntitlementsForCurrentUserAsync()
    {
        var stored = _offlineCredentialStore?.Load();
        // Returns before using stored, so the Session access below only runs on a credential
        // judged valid.
        if (!IsValidOfflineCredential(stored))
        {
            return;
        }

        await RefreshOfflineLicenseEntitlementsAsync(stored.Session.UserId).ConfigureAwait(true);
        RefreshOfflineDrilldown();
    }

    // Persists which source tile the user picked, so the next app launch can auto-select it.
    private void PersistSourceChoice(ContentSourceMode mode)
    {
        if (_lanConfigurationService is null)
        {
            return;
        }

        var existing = _lanConfigurationService.GetConfiguration();
        existing.PreferredMode = mode;
        existing.SourceSetupCompleted = true;

        // Keep whatever password is already saved on disk - this method only cares about which
        // source tile is chosen, not changing the stored credential.
        _lanConfigurationService.TryGetDecryptedPassword(out var decryptedPassword);
        _lanConfigurationService.SaveConfiguration(existing, decryptedPassword);
    }

    // Checks whether the LAN content provider can currently reach its share.
    private async Task<bool> TestLanConnectionAsync()
    {
        if (_lanContentProvider is null)
        {
            LanTestConnectionStatusMessage = "LAN Server Mode is not available in this build.";
            return false;
        }

        LanTestConnectionStatusMessage = "Testing connection...";

        // The message from the check is shown as-is on failure.
        var availability = await _lanContentProvider.CheckAvailabilityAsync().ConfigureAwait(true);

        LanTestConnectionStatusMessage = availability.IsAvailable
            ? "Connected successfully."
            : availability.Message;

        return availability.IsAvailable;
    }

    // Searches the local network for computers that may host a shared folder.
    private async Task SearchNetworkAsync()
    {
        if (_lanDiscoveryService is null)
        {
            return;
        }

        IsLanDiscoveryBusy = true;
        LanDiscoveryStatusMessage = "Searching the local network...";

        try
        {
            var discovered = await _lanDiscoveryService.DiscoverServersAsync().ConfigureAwait(true);
            // The list is replaced only after discovery returns, so a thrown search keeps the
            // previous results.
            OfflineDiscoveredLanServers.Clear();
            foreach (var server in discovered)
            {
                OfflineDiscoveredLanServers.Add(server);
            }

            LanDiscoveryStatusMessage = OfflineDiscoveredLanServers.Count == 0
                ? "No computers responded on the local network. Try Refresh, or enter a UNC path/IP address manually below."
                : $"Found {OfflineDiscoveredLanServers.Count} computer(s).";
        }
        catch (Exception ex)
        {
            LanDiscoveryStatusMessage = $"Network search failed: {ex.Message}";
        }
        finally
        {
            IsLanDiscoveryBusy = false;
        }
    }

    // Fills in the LAN host from the picked server's IP, then - if a share name was discovered
    // or one is already typed - chains directly into SaveLanSettingsAsync so connecting is one
    // click. When no share name is known, the share-name field gets flagged for the view to
    // focus, so the user's next action is simply typing it.
    private async Task ConnectToDiscoveredServerAsync(DiscoveredLanServerDto server)
    {
        if (server is null)
        {
            return;
        }

        // The host is always overwritten by the picked server, even when no share name is found.
        LanHostOrIp = server.IpAddress;

        var firstShare = ParseFirstShareName(server.SharedFolders);

        // A discovered share replaces whatever share name was typed; with none, an already-typed
        // name is kept and used.
        if (!string.IsNullOrEmpty(firstShare))
        {
            LanSharedFolderName = firstShare;
        }
        else if (string.IsNullOrWhiteSpace(LanSharedFolderName))
        {
            // Tells the user why the other PC shows up here without a share list, and gives
            // them somewhere obvious to type it.
            LanTestConnectionStatusMessage =
                $"Couldn't detect a shared folder name on '{server.ComputerName}' automatically " +
                "(this is normal - Windows usually blocks that from another PC). " +
                "Type the shared folder name below (highlighted) and click Connect & Save.";

            // Toggle-then-set so the view's change handler fires even if the flag was already
            // true from an earlier pick.
            FocusLanShareField = false;
            FocusLanShareField = true;
            return;
        }

        await SaveLanSettingsAsync().ConfigureAwait(true);
    }

    // The SharedFolders summary is a comma-separated list, possibly with parenthesized metadata
    // - e.g. "ServerShare (Disk), ADMIN$ (Disk) (Hidden)". Strips any parenthesized suffix off
    // the first entry before returning it; an entry that is only a parenthesized placeholder
    // yields null rather than being treated as a genuine share name.
    private static string ParseFirstShareName(string sharedFoldersSummary)
    {
        if (string.IsNullOrWhiteSpace(sharedFoldersSummary))
        {
            return null;
        }

        // Example: "ServerShare (Disk), ADMIN$ (Disk) (Hidden)" gives "ServerShare".
        var firstEntry = sharedFoldersSummary.Split(',')[0].Trim();
        var parenIndex = firstEntry.IndexOf('(');
        // parenIndex > 0 rather than >= 0, so an entry that begins with "(" is kept whole and
        // rejected by the check below.
        var name = parenIndex > 0 ? firstEntry.Substring(0, parenIndex).Trim() : firstEntry;
        return name.StartsWith("(", StringComparison.Ordinal) ? null : name;
    }

    // Re-probes an already-discovered server and replaces its row with the fresh result.
    private async Task RefreshDiscoveredServerAsync(DiscoveredLanServerDto server)
    {
        if (server is null || _lanDiscoveryService is null)
        {
            return;
        }

        // Probed by computer name, not IP, so a changed address shows up in the refreshed row.
        var updated = await _lanDiscoveryService.ProbeServerAsync(server.ComputerName).ConfigureAwait(true);
        // If the row was removed or replaced meanwhile, IndexOf returns -1 and the fresh result is
        // dropped.
        var index = OfflineDiscoveredLanServers.IndexOf(server);
        if (index >= 0)
        {
            OfflineDiscoveredLanServers[index] = updated;
        }
    }

    // Manual fallback for networks where search finds nothing - accepts a \\host\share path or
    // a bare host/IP.
    private void ApplyManualLanPath()
    {
        var typed = (LanManualPathOrAddress ?? string.Empty).Trim();
        if (typed.Length == 0)
        {
            return;
        }

        if (typed.StartsWith(@"\\", StringComparison.Ordinal))
        {
            // Example: "\\PC1\Videos\Sub" sets host PC1 and share Videos; deeper segments are
            // ignored.
            var parts = typed.Substring(2).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 1)
            {
                LanHostOrIp = parts[0];
            }

            // A path with only a host leaves the typed share name unchanged.
            if (parts.Length >= 2)
            {
                LanSharedFolderName = parts[1];
            }
        }
        else
        {
            // A non-UNC entry sets only the host and leaves the share name as it was.
            LanHostOrIp = typed;
        }
    }

    // Toggles whether this app instance functions as a Master (hosts its own downloaded content
    // to paired clients). Turning it on requires this device's own Offline Login to have been
    // completed once; otherwise the user is sent to the login screen first.
    private void ToggleMasterMode()
    {
        if (_masterHostingService is null)
        {
            return;
        }

        if (IsMasterModeEnabled)
        {
            // Stop runs before the flag clears, so the state reported afterwards reflects the
            // listener being down.
            _masterHostingService.Stop();
            IsMasterModeEnabled = false;
            MasterModeDeviceInfo = null;
            MasterModeStatusMessage = "Master Mode is off - other devices can no longer pair with this one.";
            SaveWasMasterModeEnabledPreference(false);
            RaisePropertyChanged(nameof(MasterPairingLimitText));
            ReportLanSharingBestEffort();
        }
        else
        {
            // Without a valid offline credential the user is routed to login with a flow kind that
            // marks this as the Master Mode path.
            var stored = _offlineCredentialStore?.Load();
            if (!IsValidOfflineCredential(stored))
            {
                MasterModeStatusMessage = "Verify your mobile number first - Master Mode needs this device's own Offline Login completed once before it can share content.";
                IsOfflineSourceSetupVisible = false;
                IsDeviceLockedOut = false;
                _loginFlowKind = LoginFlowKind.MasterModeOffline;
                LoginMobileNumber = string.Empty;
                LoginOtp = string.Empty;
                IsDeviceLimitReached = false;
                DeviceLimitDevices.Clear();
                SetCurrentScreen(AuthScreen.Login);
                StatusMessage = "Verify your mobile number once to turn on Master Mode.";
                return;
            }

            // Re-read on every start so a changed device cap is picked up without a restart.
            _masterHostingService.MaxPairedClients = ResolveMaxPairedDevicesForMasterMode();

            // A non-null return is an error message; Master Mode stays off and that text is shown.
            var startError = _masterHostingService.Start();
            if (startError is not null)
            {
                MasterModeStatusMessage = startError;
                return;
            }

            IsMasterModeEnabled = true;
            var localIps = string.Join(", ", GetLocalIPv4Addresses());
            // 51823 is treated as the usual port; any other active port is called a fallback in
            // the text.
            MasterModeDeviceInfo = $"Other devices can find this PC as '{Environment.MachineName}'{(_masterHostingService.ActivePort == 51823 ? "." : $" (using fallback port {_masterHostingService.ActivePort} - the usual port was unavailable on this PC).")} If \"Search Network\" doesn't find it, the Client can type this PC's IP address manually: {localIps}.";
            MasterModeStatusMessage = "Master Mode is on - accept pairing requests below as they arrive.";
            SaveWasMasterModeEnabledPreference(true);
            RaisePropertyChanged(nameof(MasterPairingLimitText));
            // Reported after IsRunning is true, so the cloud sees the enabled state.
            ReportLanSharingBestEffort();

            // Re-pull the video order in the background whenever Master Mode is switched on.
            _ = Task.Run(() => SyncOfflineHierarchyBestEffortAsync());
        }
    }

    // Best-effort report to the cloud, off the UI thread: never blocks or rolls back the local
    // toggle the user just made - a missing license sync service or any network/API failure is
    // silently ignored.
    private void ReportLanSharingBestEffort()
    {
        if (_licenseSyncService is null || _masterHostingService is null)
        {
            return;
        }

        // State and a copy of the paired list are taken on the calling thread before the
        // background task runs.
        var isEnabled = _masterHostingService.IsRunning;
        var pairedClients = _masterHostingService.PairedDevices is { } list ? list.ToArray() : Array.Empty<PairedDeviceDto>();

        _ = Task.Run(async () =>
        {
            try
            {
                await _licenseSyncService.ReportLanSharingAsync(isEnabled, pairedClients).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        });
    }

    // Records when the video order was last successfully re-pulled and refreshes the text that
    // shows it.
    private void MarkHierarchySyncCompleted(DateTime syncedAtUtc)
    {
        _lastHierarchySyncedAtUtc = syncedAtUtc;
        RaisePropertyChanged(nameof(HierarchyLastSyncedText));
    }

    private async Task SyncOfflineHierarchyBestEffortAsync()
    {
        try
        {
            await SyncOfflineHierarchyCoreAsync().ConfigureAwait(false);

            // The sync runs off the UI thread, so the completion stamp is marshalled back onto
            // the dispatcher.
            var syncedAtUtc = DateTime.UtcNow;
            // BeginInvoke is not awaited, so the method returns without waiting for the UI update.
            _ = System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => MarkHierarchySyncCompleted(syncedAtUtc)));
        }
        catch
        {
        }
    }

    // Surfaced openly (rather than silent best-effort) since this is explicitly user-initiated.
    private async Task TriggerManualHierarchySyncAsync()
    {
        HierarchySyncStatusMessage = "Syncing video order from the server...";

        try
        {
            var changed = await SyncOfflineHierarchyCoreAsync().ConfigureAwait(true);
            HierarchySyncStatusMessage = changed > 0
                ? $"Synced - {changed} item(s) updated."
                : "Already up to date - no changes needed.";

            // Stamped only after a sync that did not throw, even when nothing changed.
            MarkHierarchySyncCompleted(DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            PairingDiagnosticsLog.Log($"HierarchySync: manual sync threw - {ex}");
            HierarchySyncStatusMessage = "Sync failed - check your internet connection and try again.";
        }
    }

    // Pulls the subject > chapter > video hierarchy from the cloud for the subjects present in
    // the local library, caches it, and applies the per-video display order to the local rows.
    // Returns the number of local rows changed.
    private async Task<int> SyncOfflineHierarchyCoreAsync()
    {
        // An online access token is required; offline-only use skips the sync and reports 0
        // changes.
        var session = _userSessionStore.Load();
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            PairingDiagnosticsLog.Log("HierarchySync: no online session/access token - skipping.");
            return 0;
        }

        var localContent = await _offlineContentManager.GetImportedContentAsync().ConfigureAwait(false);
        if (localContent is null || localContent.Count == 0)
        {
            PairingDiagnosticsLog.Log("HierarchySync: no local offline content - skipping.");
            return 0;
        }

        // Only the subjects already present in the local library are looked up, rather than
        // mirroring the whole cloud catalog.
        var localSubjects = localContent
            .Where(i => !string.IsNullOrWhiteSpace(i.Subject))
            .Select(i => i.Subject)
            .Distinct()
            .ToList();

        PairingDiagnosticsLog.Log($"HierarchySync: local subjects = [{string.Join(", ", localSubjects)}]");

        if (localSubjects.Count == 0)
        {
            return 0;
        }

        var subjects = await _contentApiClient.GetSubjectsAsync().ConfigureAwait(false);
        if (subjects is null || subjects.Count == 0)
        {
            PairingDiagnosticsLog.Log("HierarchySync: GetSubjectsAsync returned no subjects.");
            return 0;
        }

        PairingDiagnosticsLog.Log($"HierarchySync: server subjects = [{string.Join(", ", subjects.Select(s => s.SubjectName))}]");

        var updates = new List<HierarchyOrderUpdateDto>();
        var cacheEntries = new List<HierarchyCacheEntryDto>();
        // Used only for the diagnostic count of matching ids, case-insensitively.
        var localFileIds = new HashSet<string>(
            localContent.Where(i => !string.IsNullOrWhiteSpace(i.FileId)).Select(i => i.FileId),
            StringComparer.OrdinalIgnoreCase);

        foreach (var subjectName in localSubjects)
        {
            // Local and server subject names are matched case-insensitively; an unmatched local
            // subject is skipped.
            var subject = subjects.FirstOrDefault(s => string.Equals(s.SubjectName, subjectName, StringComparison.OrdinalIgnoreCase));
            if (subject is null)
            {
                PairingDiagnosticsLog.Log($"HierarchySync: no server subject matches local subject '{subjectName}'.");
                continue;
            }

            var chapterResponse = await _contentApiClient.GetChaptersAsync(subject.SubjectId).ConfigureAwait(false);
            var chapters = chapterResponse?.Chapters;
            if (chapters is null || chapters.Count == 0)
            {
                PairingDiagnosticsLog.Log($"HierarchySync: subject '{subjectName}' matched but has no chapters.");
                continue;
            }

            // Items without a topic id or display order are skipped; a chapter whose content comes
            // back null is skipped too.
            for (var chapterIndex = 0; chapterIndex < chapters.Count; chapterIndex++)
            {
                var chapter = chapters[chapterIndex];
                var items = await _contentApiClient.GetContentAsync(chapter.ChapterId).ConfigureAwait(false);
                if (items is null)
                {
                    continue;
                }

                foreach (var item in items)
                {
                    if (string.IsNullOrWhiteSpace(item.TopicId) || item.DisplayOrder is null)
                    {
                        continue;
                    }

                    // Offset by the chapter's own 1-based position in the returned list so
                    // videos keep their chapter order across the whole subject.
                    updates.Add(new HierarchyOrderUpdateDto
                    {
                        FileId = item.TopicId,
                        DisplayOrder = ((chapterIndex + 1) * 100000) + item.DisplayOrder.Value,
                        Chapter = chapter.ChapterName
                    });

                    // The cache keeps the raw display order, while the update above keeps the
                    // chapter-offset one.
                    cacheEntries.Add(new HierarchyCacheEntryDto
                    {
                        TopicId = item.TopicId,
                        Subject = subjectName,
                        Chapter = chapter.ChapterName,
                        TopicName = item.TopicName,
                        DisplayOrder = item.DisplayOrder.Value
                    });
                }
            }
        }

        var matchingTopicIds = cacheEntries.Count(e => localFileIds.Contains(e.TopicId));
        PairingDiagnosticsLog.Log($"HierarchySync: server topics seen = {cacheEntries.Count}, of which {matchingTopicIds} match a local FileId exactly.");

        if (cacheEntries.Count > 0)
        {
            // The cache is saved whenever any topic was seen, even if no local row ends up
            // changed.
            await _offlineContentManager.SaveHierarchyCacheAsync(cacheEntries, DateTime.UtcNow).ConfigureAwait(false);
        }

        if (updates.Count == 0)
        {
            return 0;
        }

        var changed = await _offlineContentManager.ApplyHierarchyOrderingAsync(updates).ConfigureAwait(false);
        PairingDiagnosticsLog.Log($"HierarchySync: ApplyHierarchyOrdering changed {changed} local row(s).");

        if (changed > 0)
        {
            // The drilldown is refreshed on the dispatcher because this method may run off the UI
            // thread.
            _ = System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(RefreshOfflineDrilldown));
        }

        return changed;
    }

    // Best-effort teardown on app exit: stops the Master listener and the paired-client command
    // listener if either is running.
    public void StopMasterModeOnExit()
    {
        if (_masterHostingService is not null && _masterHostingService.IsRunning)
        {
            _masterHostingService.Stop();
        }

        if (_pairedClientCommandListener is not null && _pairedClientCommandListener.IsRunning)
        {
            _pairedClientCommandListener.Stop();
        }
    }

    private void AcceptPairingRequest(PendingPairingRequestDto? request)
    {
        if (request is null || _masterHostingService is null)
        {
            return;
        }

        // Acceptance changes the paired list, so the cloud report follows; rejection does not
        // report.
        _masterHostingService.Accept(request.RequestId);
        ReportLanSharingBestEffort();
    }

    private void RejectPairingRequest(PendingPairingRequestDto? request)
    {
        if (request is null || _masterHostingService is null)
        {
            return;
        }

        _masterHostingService.Reject(request.RequestId);
    }

    private void RevokePairedDevice(PairedDeviceDto? device)
    {
        if (device is null || _masterHostingService is null)
        {
            return;
        }

        _masterHostingService.Revoke(device.ClientId);
        ReportLanSharingBestEffort();
    }

    private async Task SearchForMastersAsync()
    {
        if (_pairingDiscoveryService is null)
        {
            return;
        }

        IsPairingDiscoveryBusy = true;
        PairingDiscoveryStatusMessage = "Searching the local network for a Master...";

        try
        {
            var discovered = await _pairingDiscoveryService.DiscoverMastersAsync().ConfigureAwait(true);
            // Cleared only after discovery returns, so a failed search keeps the earlier list.
            OfflineDiscoveredMasters.Clear();
            foreach (var master in discovered)
            {
                OfflineDiscoveredMasters.Add(master);
            }

            PairingDiscoveryStatusMessage = OfflineDiscoveredMasters.Count == 0
                ? "No Master found on the local network. Turn on Master Mode on the other device, then Refresh, or enter its IP address manually below."
                : $"Found {OfflineDiscoveredMasters.Count} Master(s).";
        }
        catch (Exception ex)
        {
            PairingDiscoveryStatusMessage = $"Network search failed: {ex.Message}";
        }
        finally
        {
            IsPairingDiscoveryBusy = false;
        }
    }
}
