/*
 * Holds the shell view model's identity, access and timer helpers. The watermark phone number and
 * the locked offline display name are each kept in a small file protected with DPAPI at machine
 * scope. Both caches share one writer, one reader and one delete helper, and every cache failure
 * is swallowed or logged. Offline identity fields (UserId, MobileNumber, DisplayName) are signed
 * and verified, and every path that changes DisplayName re-signs before saving the offline
 * credential. Chapter access combines a resolved-subscription flag with a premium flag: the first
 * chapter is always free, and a 30-minute timer can lock or unlock chapters while the app runs.
 * Other DispatcherTimers drive the install-request cooldown, usage sync and paired LAN session
 * checks, and revocation by the Master resets the app to local content.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Enums;
using QuameTec.Infrastructure.Diagnostics;

namespace QuameTec.Desktop.Wpf.ViewModels
{
    public sealed partial class ShellViewModel : BaseViewModel
    {
        // Small DPAPI-protected (machine scope) display caches for the watermark phone number
        // and the locked offline identity name. They are kept apart from the offline credential
        // file on purpose: losing one of these caches never affects a still-valid offline login.
        private static void WritePhoneCache(string formattedPhone) {
            // Passes the phone cache's own path and entropy to the shared writer, so this call
            // never throws; a failure only writes a "Watermark" log entry.
            WriteProtectedCache(_phoneCacheFilePath, _phoneCacheDpapiEntropy, formattedPhone, "Watermark",
                "WritePhoneCache failed - watermark number will not survive to next app run via the cache (offline credential's Session.MobileNumber remains the durable copy).");
        }

        private static void ClearPhoneCache() {
            DeleteCacheFile(_phoneCacheFilePath);
        }

        /// <summary>
        /// Returns an empty string when the file is missing or cannot be decrypted, so callers
        /// cannot tell "never cached" apart from "unreadable".
        /// </summary>
        private static string ReadPhoneCache() {
            return ReadProtectedCache(_phoneCacheFilePath, _phoneCacheDpapiEntropy, "Watermark",
                "ReadPhoneCache could not decrypt session.cache - treating as no cache.");
        }

        /// <summary>
        /// Uses path and entropy fields separate from the phone cache, so writing or clearing one
        /// cache leaves the other untouched.
        /// </summary>
        private static void WriteNameCache(string displayName) {
            WriteProtectedCache(_nameCacheFilePath, _nameCacheDpapiEntropy, displayName, "ProfileName",
                "WriteNameCache failed - locked offline identity name will not survive to next app run.");
        }

        private static void ClearNameCache() {
            DeleteCacheFile(_nameCacheFilePath);
        }

        private static string ReadNameCache() {
            return ReadProtectedCache(_nameCacheFilePath, _nameCacheDpapiEntropy, "ProfileName",
                "ReadNameCache could not decrypt profile.cache - treating as no cache.");
        }

        /// <summary>
        /// Creates a missing parent folder, encodes the value as UTF-8, protects it with
        /// LocalMachine scope and then overwrites the whole file. Any Windows account on this
        /// machine can decrypt the result. Any exception from these steps is logged with the
        /// caller's category and message and is not rethrown.
        /// </summary>
        private static void WriteProtectedCache(string filePath, byte[] entropy, string value, string category, string failureMessage) {
            try {
                // GetDirectoryName yields null or empty for a bare file name, and the whitespace
                // check then skips CreateDirectory.
                string directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory)) {
                    Directory.CreateDirectory(directory);
                }
                // A null value is stored as an empty-string blob, which the reader later returns
                // as "", the same as having no cache.
                byte[] plainBytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
                byte[] protectedBytes = ProtectedData.Protect(plainBytes, entropy, DataProtectionScope.LocalMachine);
                File.WriteAllBytes(filePath, protectedBytes);
            }
            catch (Exception ex) {
                AppErrorLog.LogException(category, failureMessage, ex);
            }
        }

        /// <summary>
        /// Mirrors the writer: it reads the bytes, unprotects them with the same entropy and scope,
        /// decodes UTF-8 and trims. A whitespace-only value therefore reads back as empty.
        /// </summary>
        private static string ReadProtectedCache(string filePath, byte[] entropy, string category, string failureMessage) {
            try {
                if (!File.Exists(filePath)) return string.Empty;
                byte[] protectedBytes = File.ReadAllBytes(filePath);
                byte[] plainBytes = ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(plainBytes).Trim();
            }
            catch (Exception ex) {
                AppErrorLog.LogException(category, failureMessage, ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Unlike the writer and reader, this helper swallows failures without logging them.
        /// </summary>
        private static void DeleteCacheFile(string filePath) {
            try {
                if (File.Exists(filePath)) File.Delete(filePath);
            }
            catch {
                // Best-effort: a cache that can't be deleted is simply left behind.
            }
        }

        /// <summary>
        /// Each get reads and decrypts the file again. The getter falls back to ProfileName when
        /// the cache is empty or unreadable.
        /// </summary>
        public string OfflineIdentityName {
            get {
                string cachedName = ReadNameCache();
                return string.IsNullOrWhiteSpace(cachedName) ? ProfileName : cachedName;
            }
        }

        /// <summary>
        /// The first non-placeholder name is locked in. Later calls leave a stored name alone
        /// unless forceUpdate is true. For example, with a name already cached and forceUpdate
        /// false, the method returns at the second check and writes nothing.
        /// </summary>
        private void LockOfflineIdentityNameIfNeeded(string candidateName, bool forceUpdate) {
            if (IsPlaceholderProfileName(candidateName)) return;
            if (!forceUpdate && !string.IsNullOrWhiteSpace(ReadNameCache())) return;
            // The stored name is the trimmed candidate. Normalization only substitutes the default
            // name when the candidate is blank.
            WriteNameCache(NormalizeDashboardProfileName(candidateName));
            // Raised after the write, so bound views re-run the getter and read the new file
            // contents.
            RaisePropertyChanged(nameof(OfflineIdentityName));
        }

        private static string AppBuildVersion {
            get {
                Assembly assembly = Assembly.GetExecutingAssembly();
                var informationalVersion = assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                    .OfType<AssemblyInformationalVersionAttribute>()
                    .FirstOrDefault();
                if (informationalVersion != null && !string.IsNullOrWhiteSpace(informationalVersion.InformationalVersion)) {
                    return informationalVersion.InformationalVersion;
                }
                return assembly.GetName().Version.ToString();
            }
        }

        /// <summary>
        /// Strips a leading "91" from a 12-digit result and always prefixes "+91 ". Trace: "+91
        /// 98765-43210" gives digits "919876543210"; NormalizeMobileNumber already drops the "91",
        /// giving "9876543210", so the result is "+91 9876543210". The prefix is added whatever the
        /// length, so "12345" becomes "+91 12345".
        /// </summary>
        private static string FormatWatermarkPhone(string value) {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            string digits = NormalizeMobileNumber(value);
            if (digits.Length == 12 && digits.StartsWith("91", StringComparison.Ordinal)) {
                digits = digits.Substring(2);
            }
            return "+91 " + digits;
        }

        /// <summary>
        /// Keeps only digits, then removes one leading "91" only when more than 10 digits remain. A
        /// 10-digit number such as "9123456789" is left intact, while "919123456789" becomes
        /// "9123456789".
        /// </summary>
        private static string NormalizeMobileNumber(string value) {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            string digits = new string(value.Where(char.IsDigit).ToArray());
            if (digits.StartsWith("91", StringComparison.Ordinal) && digits.Length > 10) {
                digits = digits.Substring(2);
            }
            return digits;
        }

        /// <summary>
        /// Blank input becomes the default "QuameTec Student"; anything else is only trimmed.
        /// </summary>
        private static string NormalizeDashboardProfileName(string value) {
            return string.IsNullOrWhiteSpace(value) ? "QuameTec Student" : value.Trim();
        }

        /// <summary>
        /// The signature covers UserId, MobileNumber and DisplayName together. Any change to one of
        /// them must be followed by this call before saving, or verification will fail on the next
        /// offline login. If signing throws, the old IdentitySignature stays on the session.
        /// </summary>
        private void SignOfflineIdentity(AuthSessionDto session) {
            if (session == null || _offlineIdentitySigner == null) return;
            try {
                session.IdentitySignature = _offlineIdentitySigner.Sign(session.UserId, session.MobileNumber, session.DisplayName);
            }
            catch (Exception ex) {
                AppErrorLog.LogException("ProfileName", "Failed to sign offline identity fields.", ex);
            }
        }

        /// <summary>
        /// Has three outcomes. With no signer configured, the session is always trusted. With no
        /// stored signature, it is trusted and a signature is set on the session object, which this
        /// method does not save. With a stored signature, the result of Verify is returned. A null
        /// session is never trusted.
        /// </summary>
        private bool IsOfflineIdentityTrusted(QuameTec.Application.DTOs.AuthSessionDto session) {
            const string signatureMigrationCategory = "ProfileName";

            if (session == null) return false;
            if (_offlineIdentitySigner == null) return true;

            // Treated as an older credential rather than a tampered one; the signature is
            // back-filled in memory only.
            if (string.IsNullOrWhiteSpace(session.IdentitySignature)) {
                QuameTec.Infrastructure.Diagnostics.AppErrorLog.Log(signatureMigrationCategory,
                    "Offline credential predates identity signing (no IdentitySignature stored) - trusting its existing fields and back-filling a signature for this device.");
                SignOfflineIdentity(session);
                return true;
            }

            // Verify receives the same three fields in the same order that SignOfflineIdentity
            // passes to Sign.
            bool trusted = _offlineIdentitySigner.Verify(
                session.UserId, session.MobileNumber, session.DisplayName, session.IdentitySignature);
            if (!trusted) {
                QuameTec.Infrastructure.Diagnostics.AppErrorLog.Log(signatureMigrationCategory,
                    "Offline credential's identity fields failed signature verification - the file was edited after it was last saved by the app. Ignoring its MobileNumber/DisplayName.");
            }
            return trusted;
        }
        // Pulls the student's actual full name from the backend using the just-issued
        // token and persists it as DisplayName in the offline credential. If the call fails
        // this is a best-effort no-op: offline login itself must never be blocked here.
        private async System.Threading.Tasks.Task CacheStudentDisplayNameForOfflineUseAsync(QuameTec.Application.DTOs.AuthResultDto justVerified) {
            // After this guard, the finally block clears the session store on every path,
            // including a failed profile fetch.
            if (_dashboardApiClient == null || _userSessionStore == null || justVerified == null) return;

            try {
                // The verified result is saved to the session store before the profile request,
                // and that request takes no token argument of its own.
                _userSessionStore.Save(justVerified, null);
                var profile = await _dashboardApiClient.GetStudentProfileAsync().ConfigureAwait(true);
                // Prefers FullName, then ProfileName. A null profile or two blank names leaves the
                // offline credential unsaved by this method.
                string realName = profile != null
                    ? (!string.IsNullOrWhiteSpace(profile.FullName) ? profile.FullName : profile.ProfileName)
                    : null;
                if (!string.IsNullOrWhiteSpace(realName) && justVerified.Session != null) {
                    justVerified.Session.DisplayName = realName.Trim();
                    // Re-signing must come before Save, because the stored signature would
                    // otherwise no longer match the new DisplayName.
                    SignOfflineIdentity(justVerified.Session);
                    _offlineCredentialStore?.Save(justVerified);
                }
            }
            catch (Exception ex) {
                QuameTec.Infrastructure.Diagnostics.AppErrorLog.LogException("ProfileName", "Could not fetch real student name during Offline Login - will show mobile number instead.", ex);
            }
            finally {
                // Don't leave a still-valid online session lying around after Offline Login -
                // the offline credential itself carries what offline mode needs.
                _userSessionStore.Clear();
            }
        }
        // Best-effort: updates the resolved display name in the durable offline credential.
        private void PersistOfflineDisplayNameBestEffort(string displayName) {
            // Does nothing when the name is blank, there is no store, nothing is stored, or the
            // stored name already matches by ordinal comparison. The last check avoids rewriting
            // and re-signing an unchanged file.
            if (string.IsNullOrWhiteSpace(displayName) || _offlineCredentialStore == null) return;
            try {
                var offlineResult = _offlineCredentialStore.Load();
                if (offlineResult == null) return;
                // A missing session is replaced with an empty one so the name has somewhere to go.
                // Its signature then covers an empty UserId and MobileNumber.
                if (offlineResult.Session == null) offlineResult.Session = new QuameTec.Application.DTOs.AuthSessionDto();
                if (offlineResult.Session.DisplayName == displayName) return;
                offlineResult.Session.DisplayName = displayName;
                SignOfflineIdentity(offlineResult.Session);
                _offlineCredentialStore.Save(offlineResult);
            }
            catch (Exception ex) {
                // Best-effort: a failure here just means offline mode shows the mobile number
                // instead of the name. Never blocks login.
                QuameTec.Infrastructure.Diagnostics.AppErrorLog.LogException("ProfileName", "Failed to persist resolved display name into offline credential file.", ex);
            }
        }
        /// <summary>
        /// Blank parts fall back to "Class" and "Board", and the current calendar year is appended.
        /// For example, ("10th", null) becomes "10th - Board - " followed by the year.
        /// </summary>
        private static string BuildProfileSubtitle(string standardName, string boardName)
        {
            return SafeText(standardName, "Class") + " - " + SafeText(boardName, "Board") + " - " + DateTime.Today.Year.ToString();
        }

        private static string SafeText(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, trimmed, or "" when every
        /// argument is blank. For example, (null, "  ", " Abc ") returns "Abc".
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The month abbreviation in "dd MMM yyyy" comes from the current culture.
        /// </summary>
        private static string FormatSubscriptionDate(DateTime date)
        {
            return date.ToString("dd MMM yyyy");
        }

        /// <summary>
        /// Blank input comes back unchanged, null included. Text that the current culture cannot
        /// parse is returned trimmed rather than reformatted.
        /// </summary>
        private static string FormatSubscriptionDate(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return raw;
            DateTime parsed;
            return DateTime.TryParse(raw, out parsed) ? parsed.ToString("dd MMM yyyy") : raw.Trim();
        }

        /// <summary>
        /// Upper-cases the first character and lower-cases the rest, so " hINDI " becomes "Hindi".
        /// Blank input is returned unchanged.
        /// </summary>
        private static string CapitalizeFirst(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return value;
            string trimmed = value.Trim();
            return char.ToUpper(trimmed[0]).ToString() + (trimmed.Length > 1 ? trimmed.Substring(1).ToLower() : string.Empty);
        }

        // "First chapter only is free; everything else requires an active premium subscription."
        // Read live from the backend, cached for HasFullChapterAccess/HasAiQuizAccess below.
        private bool HasFullChapterAccess
        {
            // Both flags must be true. Until subscription access has been resolved, a true premium
            // flag still grants nothing.
            get { return _hasResolvedSubscriptionAccess && _hasPremiumAccess; }
        }

        private bool HasAiQuizAccess
        {
            // The AI quiz uses exactly the same gate as full chapter access.
            get { return HasFullChapterAccess; }
        }

        /// <summary>
        /// The first entry in Chapters is always open. Any other chapter needs full access, and the
        /// purchase dialog appears only when the caller asks for it.
        /// </summary>
        private bool EnsureChapterAccess(ChapterCardViewModel chapter, bool showPurchaseDialog) {
            if (chapter == null) { return false; }
            // This is a reference comparison, so a different ChapterCardViewModel instance with
            // the same id as the first chapter does not count as the free chapter.
            if (Chapters.Count > 0 && Chapters[0] == chapter) { return true; }
            if (HasFullChapterAccess) { return true; }
            if (showPurchaseDialog) { ShowSubscriptionPurchaseDialog(chapter.ChapterName); }
            return false;
        }
        // chapterId-based check, for callers that have no ChapterCardViewModel at hand.
        private bool EnsureChapterAccess(string chapterId, bool showPurchaseDialog, out ChapterCardViewModel chapter) {
            // Ids are matched case-insensitively, and a known chapter gets the same first-chapter
            // rule as the overload above.
            chapter = Chapters.FirstOrDefault(c => string.Equals(c.ChapterId, chapterId, StringComparison.OrdinalIgnoreCase));
            if (chapter != null) {
                return EnsureChapterAccess(chapter, showPurchaseDialog);
            }

            // An unknown chapter id (not currently in the Chapters list) is allowed only
            // with full chapter access.
            if (HasFullChapterAccess) {
                return true;
            }

            if (showPurchaseDialog) {
                ShowSubscriptionPurchaseDialog("this chapter");
            }

            return false;
        }

        /// <summary>
        /// Passing "AI Quiz" in any letter case selects the quiz wording; blank names become "this
        /// chapter". Choosing Yes runs ContactSalesCommand when it can execute and then opens the
        /// Profile section. Choosing No changes nothing.
        /// </summary>
        private void ShowSubscriptionPurchaseDialog(string chapterName) {
            var displayChapterName = string.IsNullOrWhiteSpace(chapterName) ? "this chapter" : chapterName;
            var message = string.Equals(displayChapterName, "AI Quiz", StringComparison.OrdinalIgnoreCase)
                ? "AI Quiz is available with a QuameTec subscription.\n\n"
                : "Free access includes only the first chapter of each subject.\n\n" + displayChapterName + " is available with a QuameTec subscription.\n\n";
            message += "Choose Yes to view purchase help and contact sales, or No to stay on the free preview.";

            MessageBoxResult result = MessageBox.Show(
                message,
                "Unlock Premium Chapters",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (result == MessageBoxResult.Yes) {
                // Contacting sales is the purchase path; then show the profile section.
                if (ContactSalesCommand != null && ContactSalesCommand.CanExecute(null)) {
                    ContactSalesCommand.Execute(null);
                }
                SelectSection(AppSection.Profile);
            }
        }

        /// <summary>
        /// Counts down from 50 seconds, one tick per second, and stops and discards the timer when
        /// the count reaches 0.
        /// </summary>
        private void StartInstallRequestCooldown() {
            // Stop/clear any timer from a previous request first, so a second request made
            // before the first countdown ended never has two timers both reading/writing
            // InstallRequestCooldownSecondsRemaining.
            if (_installRequestCooldownTimer != null)
            {
                _installRequestCooldownTimer.Stop();
                _installRequestCooldownTimer = null;
            }

            InstallRequestCooldownSecondsRemaining = 50;
            _installRequestCooldownTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _installRequestCooldownTimer.Tick += delegate {
                // Math.Max keeps the count at 0 or above even if the property was set lower
                // elsewhere between ticks.
                InstallRequestCooldownSecondsRemaining = Math.Max(0, InstallRequestCooldownSecondsRemaining - 1);
                if (InstallRequestCooldownSecondsRemaining == 0) {
                    _installRequestCooldownTimer.Stop();
                    _installRequestCooldownTimer = null;
                }
            };
            _installRequestCooldownTimer.Start();
        }

        // Periodically re-checks subscription access, so a subscription that starts or ends
        // while the app is already open is reflected without a manual refresh.
        private void StartSubscriptionRefreshTimer() {
            // Stopping first means calling this again restarts the interval instead of adding a
            // second timer.
            StopSubscriptionRefreshTimer();
            _subscriptionRefreshTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
            // The first background refresh happens 30 minutes after start, not immediately.
            _subscriptionRefreshTimer.Tick += async delegate { await RefreshSubscriptionAccessAsync(); };
            _subscriptionRefreshTimer.Start();
        }

        private void StopSubscriptionRefreshTimer() {
            if (_subscriptionRefreshTimer == null) return;
            _subscriptionRefreshTimer.Stop();
            _subscriptionRefreshTimer = null;
        }

        /// <summary>
        /// Unlike the other start methods, this one does nothing when a timer already exists, so
        /// repeated calls keep the original schedule.
        /// </summary>
        private void StartUsageAutoSyncTimer() {
            if (_usageAutoSyncTimer != null) return;
            _usageAutoSyncTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(20) };
            _usageAutoSyncTimer.Tick += async delegate { await SyncLicenseNowAsync(); };
            _usageAutoSyncTimer.Start();
        }

        // Periodically re-checks that this paired LAN client is still trusted by its Master
        // (the check itself only runs in LAN client mode), checks once right away, and also
        // listens for the Master's direct unpair/offline notifications.
        private void StartPairedSessionRefreshTimer() {
            StopPairedSessionRefreshTimer();
            // The timer only covers later checks; the immediate check follows separately.
            _pairedSessionRefreshTimer = new System.Windows.Threading.DispatcherTimer { Interval = PairedSessionRefreshInterval };
            _pairedSessionRefreshTimer.Tick += async delegate { await CheckPairedSessionStillValidAsync(); };
            _pairedSessionRefreshTimer.Start();
            // Fire-and-forget: the first check runs without waiting for the first interval to
            // pass.
            _ = CheckPairedSessionStillValidAsync();

            // The listener is given the same handlers the timer path uses, so a push notification
            // and a polled revocation lead to the same reset.
            _pairedClientCommandListener?.Start(HandlePairedSessionRevoked, HandleMasterWentOffline);
        }

        /// <summary>
        /// Also stops the command listener. Because the revocation handler calls this first, no
        /// further checks or notifications arrive during the reset.
        /// </summary>
        private void StopPairedSessionRefreshTimer() {
            if (_pairedSessionRefreshTimer != null) {
                _pairedSessionRefreshTimer.Stop();
                _pairedSessionRefreshTimer = null;
            }
            _pairedClientCommandListener?.Stop();
        }

        // Looks for the Master's discovery beacon by device name and, if its address changed,
        // saves the new address. Returns true only when the configuration was updated.
        private async Task<bool> TryRediscoverMasterAsync(PairingConfigurationDto config) {
            // Without a discovery service or a stored Master device name, there is nothing to
            // match, so no discovery runs.
            if (_pairingDiscoveryService == null || string.IsNullOrWhiteSpace(config.MasterDeviceName)) {
                return false;
            }

            try {
                IList<DiscoveredMasterDto> discovered = await _pairingDiscoveryService.DiscoverMastersAsync().ConfigureAwait(true);
                if (discovered == null) return false;

                // Device names are compared case-insensitively, and the first matching beacon wins
                // if several share a name.
                DiscoveredMasterDto match = discovered.FirstOrDefault(m => string.Equals(m.DeviceName, config.MasterDeviceName, StringComparison.OrdinalIgnoreCase));
                if (match == null) return false;

                // An identical address and port counts as "not updated", and nothing is saved.
                if (string.Equals(match.IpAddress, config.MasterIpAddress, StringComparison.Ordinal) && match.Port == config.Port) {
                    return false;
                }

                config.MasterIpAddress = match.IpAddress;
                config.Port = match.Port;
                _pairingConfigurationService.SaveConfiguration(config, null);
                return true;
            }
            catch (Exception) {
                return false;
            }
        }

        private async Task CheckPairedSessionStillValidAsync() {
            // Runs only in PairedLan mode and only when the paired provider also implements the
            // validator interface; otherwise it is a silent no-op.
            if (SelectedContentSourceMode != ContentSourceMode.PairedLan) return;

            var validator = _pairedLanContentProvider as IPairedSessionValidator;
            if (validator == null) return;

            PairedSessionValidationResultDto result = await validator.ValidateSessionAsync().ConfigureAwait(true);
            if (result.IsRevoked) {
                HandlePairedSessionRevoked(result.Message);
            }
        }

        private void HandlePairedSessionRevoked(string message) {
            StopPairedSessionRefreshTimer();

            // Clear the revoked pairing configuration before switching back to local content,
            // so nothing more is loaded from the forgotten Master.
            _pairingConfigurationService?.ClearConfiguration();

            // Clear what is already shown from the Master's content.
            OfflineLibraryItems.Clear();
            RefreshOfflineDrilldown();

            // A non-blank message from the Master is kept and has the reconnect hint appended.
            OfflineStatusMessage = string.IsNullOrWhiteSpace(message)
                ? "This device's pairing was revoked by the Master. Reconnect to keep watching its content."
                : message + " Reconnect to keep watching its content.";

            // Reset the offline setup wizard and switch back to the local offline source.
            OfflineSetupSelectedMode = null;
            IsAdvancedLanSetupExpanded = false;
            IsOfflineSourceSetupVisible = true;
            // The provider is swapped before the mode is set and persisted, so anything reacting
            // to the mode change already sees local content.
            _activeContentProvider = _localContentProvider;
            SelectedContentSourceMode = ContentSourceMode.Local;
            PersistSourceChoice(ContentSourceMode.Local);
            // Reloads the library from the local provider without awaiting.
            _ = LoadOfflineLibraryAsync();
        }

        /// <summary>
        /// Only the status text changes; the pairing, the timer and the listener stay active.
        /// </summary>
        private void HandleMasterWentOffline(string message) {
            OfflineStatusMessage = string.IsNullOrWhiteSpace(message)
                ? "The paired device went offline. We'll reconnect automatically once it's back."
                : message + " We'll reconnect automatically once it's back.";
        }

        // Re-checks subscription access against the backend in the background (no modal
        // loading spinner) and can both enable and disable access depending on backend
        // state. Used by the 30-minute refresh timer.
        private async Task RefreshSubscriptionAccessAsync() {
            // The value is captured before the fetch so a change in either direction can be
            // detected afterwards.
            bool hadPremium = _hasPremiumAccess;

            try {
                // A null subscription revokes premium access. An exception leaves the previous
                // access value unchanged and only records the message. Neither path changes
                // _hasResolvedSubscriptionAccess.
                var subscription = await _dashboardApiClient.GetSubscriptionAsync(_currentProfileId);
                if (subscription != null) {
                    _subscriptionFetchDiagnostic = null;
                    _rawSubscriptionEndDate = FirstNonEmpty(subscription.EndDate, subscription.ExpiryDate);
                    _hasPremiumAccess = _subscriptionAccessService.ResolvePremiumAccess(subscription);
                }
                else {
                    _hasPremiumAccess = false;
                }
                RaisePropertyChanged(nameof(HasActivePremiumSubscription));
            }
            catch (Exception ex) {
                _subscriptionFetchDiagnostic = ex.Message;
                Trace.TraceError("[Subscription] Background refresh failed: {0}", ex);
            }

            // Chapter locks are recomputed only on a change. The expiry box appears only when
            // access goes from true to false; gaining access is silent.
            if (hadPremium != _hasPremiumAccess) {
                RefreshChapterLockStates();

                if (hadPremium && !_hasPremiumAccess) {
                    MessageBox.Show(
                        "Your QuameTec subscription has expired.\n\nAccess has been updated to the free preview.",
                        "Subscription Expired",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
        }

        // In-place update of IsLocked/AccessBadgeText/AccessHint on every existing
        // ChapterCardViewModel. Also leaves the chapter contents for a chapter that just
        // became locked, rather than letting the student keep opening its videos.
        private void RefreshChapterLockStates()
        {
            // Index 0 is never locked. Without full access, three chapters get badges "Preview",
            // "Premium", "Premium"; with full access, every chapter gets "Included".
            for (int i = 0; i < Chapters.Count; i++)
            {
                var chapter = Chapters[i];
                bool shouldLockChapter = i != 0 && !HasFullChapterAccess;
                chapter.IsLocked = shouldLockChapter;
                chapter.AccessBadgeText = shouldLockChapter ? "Premium" : (HasFullChapterAccess ? "Included" : "Preview");
                chapter.AccessHint = shouldLockChapter
                    ? "Unlock this chapter with a subscription."
                    : (HasFullChapterAccess ? "Included in your subscription." : "Included in free access.");
            }

            // Only redirect when a chapter's contents were showing (IsChapterListVisible false)
            // and that active chapter is now locked.
            if (!HasFullChapterAccess && !IsChapterListVisible && !string.IsNullOrWhiteSpace(_activeChapterId))
            {
                // Looks the active chapter up by id because lock state lives on the list entries,
                // not on the open view.
                var activeChapter = Chapters.FirstOrDefault(c => string.Equals(c.ChapterId, _activeChapterId, StringComparison.OrdinalIgnoreCase));
                if (activeChapter != null && activeChapter.IsLocked)
                {
                    // Returns to the chapter list and empties the video list so none of the locked
                    // chapter's videos can still be opened.
                    IsChapterListVisible = true;
                    _activeChapterId = null;
                    ReplaceItems(LessonVideos, Array.Empty<LessonVideoItemViewModel>());
                    VideoStatusMessage = "Subscription expired. Renew to access this chapter.";
                }
            }

            RaiseLearningCollectionStates();
        }

        /// <summary>
        /// Returns 0 for anything that is not a positive integer: "12" gives 12, while "0", "-3",
        /// "abc" and null all give 0.
        /// </summary>
        private static int ParsePositiveNumber(string value)
        {
            int parsed;
            return int.TryParse(value, out parsed) && parsed > 0 ? parsed : 0;
        }

        /// <summary>
        /// Builds a modal picker in code and returns the chosen profile, or null when the dialog is
        /// cancelled or closed. Combo indices line up with the profiles list because the items are
        /// added in the same order.
        /// </summary>
        private static ProfileListItemDto ShowProfilePickerDialog(IList<ProfileListItemDto> profiles, string currentProfileId)
        {
            var win = new Window
            {
                Title = "Switch Profile",
                Width = 420, Height = 220,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = System.Windows.Media.Brushes.White
            };

            var heading = new System.Windows.Controls.TextBlock
            {
                Text = "Choose a profile",
                Margin = new Thickness(20, 20, 20, 4),
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.Black
            };

            var info = new System.Windows.Controls.TextBlock
            {
                Text = "Switching profile refreshes subscription, class, and learning data.",
                Margin = new Thickness(20, 0, 20, 8),
                TextWrapping = TextWrapping.Wrap,
                Foreground = System.Windows.Media.Brushes.DimGray
            };

            var combo = new System.Windows.Controls.ComboBox
            {
                Margin = new Thickness(20, 8, 20, 8),
                Height = 36,
                FontSize = 14
            };
            for (int i = 0; i < profiles.Count; i++)
            {
                var p = profiles[i];
                combo.Items.Add(BuildProfileOptionText(p, currentProfileId));
                // Later matches overwrite earlier ones, so the last profile matching the current
                // id or marked active is preselected. If the current profile is at index 0 and the
                // profile at index 2 has IsActive "1", index 2 is selected.
                if (string.Equals(p.ProfileId, currentProfileId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(p.IsActive, "true", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(p.IsActive, "1", StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i;
                }
            }
            // With no match, the first profile is preselected so OK always has something to
            // return.
            if (combo.SelectedIndex < 0 && combo.Items.Count > 0) combo.SelectedIndex = 0;

            var okBtn = new System.Windows.Controls.Button
            {
                Content = "Switch Profile",
                Width = 130, Height = 36,
                Margin = new Thickness(20, 4, 8, 4),
                Background = System.Windows.Media.Brushes.Firebrick,
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.SemiBold,
                BorderThickness = new Thickness(0),
                IsDefault = true
            };
            var cancelBtn = new System.Windows.Controls.Button
            {
                Content = "Cancel",
                Width = 80, Height = 36,
                Margin = new Thickness(8, 4, 20, 4),
                Background = System.Windows.Media.Brushes.White,
                Foreground = System.Windows.Media.Brushes.Black
            };

            ProfileListItemDto selected = null;
            okBtn.Click += delegate {
                // The index guard keeps an out-of-range selection from closing the dialog or
                // reading past the list.
                if (combo.SelectedIndex < 0 || combo.SelectedIndex >= profiles.Count) return;
                selected = profiles[combo.SelectedIndex];
                win.DialogResult = true;
                win.Close();
            };
            cancelBtn.Click += delegate {
                win.DialogResult = false;
                win.Close();
            };

            var btnPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            btnPanel.Children.Add(okBtn);
            btnPanel.Children.Add(cancelBtn);

            var stack = new System.Windows.Controls.StackPanel();
            stack.Children.Add(heading);
            stack.Children.Add(info);
            stack.Children.Add(combo);
            stack.Children.Add(btnPanel);
            win.Content = stack;

            // Only the OK handler sets DialogResult to true, so a closed or cancelled dialog
            // yields null even if a profile was selected.
            return win.ShowDialog() == true ? selected : null;
        }

        /// <summary>
        /// Produces text like "Name (Current)  |  10th - CBSE - English". The medium part is
        /// omitted when blank, and "(Current)" uses the same match rule as the preselection loop.
        /// </summary>
        private static string BuildProfileOptionText(ProfileListItemDto profile, string currentProfileId)
        {
            string name = GetProfileDisplayName(profile);
            string standard = SafeText(profile?.StandardName, "Class");
            string board = SafeText(profile?.BoardName, "Board");
            string medium = profile?.MediumName;

            string label = standard + " - " + board;
            if (!string.IsNullOrWhiteSpace(medium))
                label += " - " + medium;

            string currentSuffix = (profile != null &&
                               (string.Equals(profile.ProfileId, currentProfileId, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(profile.IsActive, "true", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(profile.IsActive, "1", StringComparison.OrdinalIgnoreCase)))
                ? " (Current)"
                : string.Empty;

            return name + currentSuffix + "  |  " + label;
        }

        private static string GetProfileDisplayName(ProfileListItemDto profile)
        {
            // Prefers ProfileName over FullName, the reverse of the offline-name fetch, and falls
            // back to "QuameTec Student".
            return SafeText(FirstNonEmpty(profile?.ProfileName, profile?.FullName), "QuameTec Student");
        }

        private async Task ShowChangeClassDialogAsync()
        {
            // Pull the full standard list for the current medium so the dialog can show every
            // standard the student's medium offers, not just the current one.
            IList<LookupItemDto> standards = new List<LookupItemDto>();
            // Without a current medium id, the list stays empty and the user sees the warning
            // below.
            if (!string.IsNullOrWhiteSpace(_currentProfileMediumId))
            {
                standards = await _authApiClient.GetStandardsAsync(new LookupRequestDto { MediumId = _currentProfileMediumId });
            }

            if (standards == null || standards.Count == 0)
            {
                MessageBox.Show(
                    "Could not load class list for your current medium. Please try again later.",
                    "Change Class", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var selectedItem = ShowClassPickerDialog(standards, _currentProfileStandardName);
            if (selectedItem == null) return;

            // No profile id is passed; the backend resolves the student from the session.
            var ok = await _dashboardApiClient.SubmitClassChangeAsync(selectedItem.Id, null);
            if (ok)
            {
                _currentProfileStandardName = selectedItem.Name;
                // Rebuilds the subtitle by taking the second '-'-separated segment of the old one
                // as the board. "9th - CBSE - year" becomes "10th - CBSE - year" with the current
                // year. The subtitle shows the requested class while approval is still pending.
                ProfileSubtitle = BuildProfileSubtitle(selectedItem.Name, ProfileSubtitle.Split('-').Length > 1 ? ProfileSubtitle.Split('-')[1].Trim() : string.Empty);
                MessageBox.Show(
                    "Your class change request to " + selectedItem.Name + " has been submitted and is pending admin approval.",
                    "Change Class", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(
                    "Failed to submit the class change request. Please try again later.",
                    "Change Class", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
