using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Application.Services;
using QuameTec.Domain.Enums;
using QuameTec.Infrastructure.Api;
using LibVLCSharp.Shared;

namespace QuameTec.Desktop.Wpf.ViewModels
{
    /// <summary>
    /// Main application shell ViewModel. Drives:
    ///  - Auth screens (Welcome / OTP Login / SignUp + OTP)
    ///  - Authenticated main shell (Sidebar nav + hamburger + top profile bar)
    ///  - Dashboard (subject overview pills, metric cards, resume card, lesson
    ///    resume list, exam papers, feature cards, Smart Study Plan, Personalized
    ///    Tuition Plan, Why Choose, CTA banner, profile sidebar, chatbot)
    /// </summary>
    public sealed partial class ShellViewModel : BaseViewModel
    {
        private LoginFlowKind _loginFlowKind = LoginFlowKind.OnlineLogin;
        private string _deleteConfirmationInputText = string.Empty;

        public string AppVersion { get; } = "v" + AppBuildVersion;
        public string AppBuildDate { get; } = "December 05, 2026";

        public ShellViewModel(
            IAuthApiClient authApiClient,
            IDashboardApiClient dashboardApiClient,
            IContentApiClient contentApiClient,
            IAiQuizApiClient aiQuizApiClient,
            IExamPaperApiClient examPaperApiClient,
            IChapterTestApiClient chapterTestApiClient,
            IRelearnApiClient relearnApiClient,
            IUserSessionStore userSessionStore,
            ISubscriptionAccessService? subscriptionAccessService = null,
            IBookmarkApiClient? bookmarkApiClient = null,
            ISubscriptionPlansApiClient? subscriptionPlansApiClient = null,
            IGeneralApiClient? generalApiClient = null,
            ILibraryApiClient? libraryApiClient = null,
            IOfflineCredentialStore? offlineCredentialStore = null,
            IUsbDetectionService? usbDetectionService = null,
            IUsbImportService? usbImportService = null,
            IOfflineContentManager? offlineContentManager = null,
            IEncryptionService? encryptionService = null,
            IDevContentKeyStore? devContentKeyStore = null,
            ILicenseManager? licenseManager = null,
            IDevLicenseIssuer? devLicenseIssuer = null,
            IOfflineStorageLocationService? offlineStorageLocationService = null,
            IContentProvider? localContentProvider = null,
            IContentProvider? lanContentProvider = null,
            ILanConfigurationService? lanConfigurationService = null,
            ILanDiscoveryService? lanDiscoveryService = null,
            IMasterHostingService? masterHostingService = null,
            IPairingDiscoveryService? pairingDiscoveryService = null,
            IPairingConfigurationService? pairingConfigurationService = null,
            IContentProvider? pairedLanContentProvider = null,
            IPairedClientCommandListener? pairedClientCommandListener = null,
            IInstallAuthorizationValidator? installAuthorizationValidator = null,
            IOfflineContentCleanupService? offlineContentCleanupService = null,
            IFieldInstallApiClient? fieldInstallApiClient = null,
            ILicenseSyncService? licenseSyncService = null,
            ILocalPreferencesStore? localPreferencesStore = null,
            IUsageTrackingService? usageTrackingService = null,
            IOfflineIdentitySigner? offlineIdentitySigner = null)
        {
            _authApiClient = authApiClient;
            _dashboardApiClient = dashboardApiClient;
            _contentApiClient = contentApiClient;
            _aiQuizApiClient = aiQuizApiClient;
            _examPaperApiClient = examPaperApiClient;
            _chapterTestApiClient = chapterTestApiClient;
            _relearnApiClient = relearnApiClient;
            _userSessionStore = userSessionStore;
            _subscriptionAccessService = subscriptionAccessService ?? new SubscriptionAccessService();
            _bookmarkApiClient = bookmarkApiClient;
            _subscriptionPlansApiClient = subscriptionPlansApiClient;
            _generalApiClient = generalApiClient;
            _libraryApiClient = libraryApiClient;
            _offlineCredentialStore = offlineCredentialStore;
            _usbDetectionService = usbDetectionService;
            _usbImportService = usbImportService;
            _offlineContentManager = offlineContentManager;
            _encryptionService = encryptionService;
            _devContentKeyStore = devContentKeyStore;
            _licenseManager = licenseManager;
            _devLicenseIssuer = devLicenseIssuer;
            _offlineStorageLocationService = offlineStorageLocationService;
            _localContentProvider = localContentProvider;
            _lanContentProvider = lanContentProvider;
            _lanConfigurationService = lanConfigurationService;
            _lanDiscoveryService = lanDiscoveryService;
            _masterHostingService = masterHostingService;
            if (_masterHostingService != null && _masterHostingService.PairedDevices != null)
            {
                _masterHostingService.PairedDevices.CollectionChanged += (_, __) => RaisePropertyChanged(nameof(MasterPairingLimitText));
            }
            _pairingDiscoveryService = pairingDiscoveryService;
            _pairingConfigurationService = pairingConfigurationService;
            _pairedLanContentProvider = pairedLanContentProvider;
            _pairedClientCommandListener = pairedClientCommandListener;
            _installAuthorizationValidator = installAuthorizationValidator;
            _offlineContentCleanupService = offlineContentCleanupService;
            _fieldInstallApiClient = fieldInstallApiClient;
            _licenseSyncService = licenseSyncService;
            _localPreferencesStore = localPreferencesStore;
            _usageTrackingService = usageTrackingService;
            _offlineIdentitySigner = offlineIdentitySigner;

            // Content starts from this PC's local provider. LAN and paired-Master commands replace
            // it later, and the local-source command restores it.
            _activeContentProvider = _localContentProvider;

            // This runs inside the constructor, so any exception here would stop the shell from
            // being built at all.
            try { _usageTrackingService?.RecordAppLaunch(); }
            catch (Exception) { /* usage tracking is best-effort; never crash startup over it */ }

            // Load the device-wide offline package deletion preference at startup.
            if (_localPreferencesStore != null)
            {
                // If loading fails, the field keeps its default, so package deletion stays at
                // whatever the field's initial value allows.
                try { _allowOfflinePackageDeletion = _localPreferencesStore.Load().AllowOfflinePackageDeletion; }
                catch (Exception) { /* preference is a simple flag; never crash startup over it */ }
            }

            // Offline package expiry warning, checked at every startup without needing internet.
            if (_offlineContentCleanupService != null)
            {
                // The expiry scan runs off the UI thread so startup is not held up by disk access.
                // Its result is marshalled back through the dispatcher further down.
                Task.Run(() =>
                {
                    try
                    {
                        OfflineExpiryCheckResultDto result = _offlineContentCleanupService.CheckExpiringPackages();
                        if (result == null) { return; }

                        string? notice = null;
                        // A clock that looks wrong takes priority over every expiry list. Expired
                        // or expiring titles computed against a bad clock are not shown at all.
                        if (result.ClockLooksImplausible)
                        {
                            notice = "Your system date/time looks incorrect. Offline package expiry can't be checked safely until it's fixed - please correct your system clock.";
                        }
                        else
                        {
                            List<string> parts = new List<string>();
                            if (result.ExpiredPackageTitles != null && result.ExpiredPackageTitles.Count > 0)
                            {
                                // The wording switches between singular and plural. For example,
                                // three titles give "3 offline packages appear expired: A, B, C."
                                parts.Add((result.ExpiredPackageTitles.Count == 1 ? "1 offline package appears expired: " : result.ExpiredPackageTitles.Count + " offline packages appear expired: ")
                                    + string.Join(", ", result.ExpiredPackageTitles)
                                    + ". If this seems wrong, check your system clock is set correctly.");
                            }
                            if (result.ExpiringWithinOneDayPackageTitles != null && result.ExpiringWithinOneDayPackageTitles.Count > 0)
                            {
                                parts.Add((result.ExpiringWithinOneDayPackageTitles.Count == 1 ? "1 offline package will expire within 1 day: " : result.ExpiringWithinOneDayPackageTitles.Count + " offline packages will expire within 1 day: ")
                                    + string.Join(", ", result.ExpiringWithinOneDayPackageTitles) + ".");
                            }
                            // Expired and expiring sentences are joined with a space into one
                            // notice. If both lists are empty, notice stays null and nothing is
                            // shown.
                            if (parts.Count > 0) { notice = string.Join(" ", parts); }
                        }

                        if (notice != null)
                        {
                            // The message is copied to a local before the dispatcher call, so the
                            // queued UI update uses the value computed on this background thread.
                            string capturedMessage = notice;
                            // PackageExpiryNoticeMessage is a bound property, so it is set on the
                            // UI thread through BeginInvoke rather than from the worker thread.
                            global::System.Windows.Application.Current.Dispatcher.BeginInvoke(new global::System.Action(() => { PackageExpiryNoticeMessage = capturedMessage; }));
                        }
                    }
                    catch (Exception) { /* expiry check is informational; never crash startup over it */ }
                });
            }

            // Best-effort background license sync and usage report at startup.
            if (_licenseSyncService != null)
            {
                // Licence sync and the usage report share one background task. The usage report
                // runs only after the sync has finished or failed, and each has its own try/catch
                // so one failing does not skip the other.
                Task.Run(async () =>
                {
                    try
                    {
                        await _licenseSyncService.SyncNowAsync(AppBuildVersion).ConfigureAwait(false);
                    }
                    catch (Exception) { /* installation revalidation is best-effort; never crash startup over it */ }

                    try { await ReportUsageBestEffortAsync().ConfigureAwait(false); }
                    catch (Exception) { /* best-effort; never crash startup over it */ }

                    // The change notification is raised even when both steps failed, so the
                    // bindings always re-read the licence state once the startup attempt is over.
                    RaiseLicenseSyncPropertiesChanged();
                });

                // LAN sharing reporting and the periodic usage timer start only when a licence
                // sync service is present.
                ReportLanSharingBestEffort();

                // Periodic best-effort retry of the usage report.
                StartUsageAutoSyncTimer();
            }

            OfflineDiscoveredLanServers = new ObservableCollection<DiscoveredLanServerDto>();
            OfflineDiscoveredMasters = new ObservableCollection<DiscoveredMasterDto>();
            OfflineDetectedPackages = new ObservableCollection<DetectedOfflinePackageDto>();
            // The default view wraps the same collection. Adding to OfflineDetectedPackages
            // updates the view, and the filter, grouping and sort below apply to what the UI
            // shows.
            OfflineDetectedPackagesView = CollectionViewSource.GetDefaultView(OfflineDetectedPackages);
            OfflineDetectedPackagesView.Filter = FilterDetectedOfflinePackageByDrive;

            // Grouping is by Standard, and the first sort key is also Standard, so the groups
            // appear in ascending order. Within a group, items are sorted by Subject.
            OfflineDetectedPackagesView.GroupDescriptions.Add(new PropertyGroupDescription("Standard"));
            OfflineDetectedPackagesView.SortDescriptions.Add(new SortDescription("Standard", ListSortDirection.Ascending));
            OfflineDetectedPackagesView.SortDescriptions.Add(new SortDescription("Subject", ListSortDirection.Ascending));

            // The drive filter always starts with the "all drives" entry selected, so no package
            // is hidden by the filter when the screen first opens.
            OfflineDriveFilterOptions = new ObservableCollection<string> { AllDrivesFilterLabel };
            _selectedOfflineDriveFilter = AllDrivesFilterLabel;

            // Local offline library
            OfflineLibraryItems = new ObservableCollection<OfflineContentItemDto>();
            OfflinePackageExpiryList = new ObservableCollection<OfflinePackageExpiryViewModel>();
            OfflinePackageOptions = new ObservableCollection<OfflineHierarchyOptionViewModel>();
            OfflineStandardOptions = new ObservableCollection<OfflineHierarchyOptionViewModel>();
            OfflineSubjectOptions = new ObservableCollection<OfflineHierarchyOptionViewModel>();
            OfflineTopicOptions = new ObservableCollection<OfflineHierarchyOptionViewModel>();
            OfflineLessonItems = new ObservableCollection<OfflineContentItemDto>();

            UserTypes = new ObservableCollection<LookupItemDto>();
            Boards = new ObservableCollection<LookupItemDto>();
            Mediums = new ObservableCollection<LookupItemDto>();
            Standards = new ObservableCollection<LookupItemDto>();
            NavigationItems = new ObservableCollection<SidebarNavigationItemViewModel>();
            MetricCards = new ObservableCollection<DashboardMetricCardViewModel>();
            FeatureCards = new ObservableCollection<DashboardActionCardViewModel>();
            LessonProgressItems = new ObservableCollection<LessonProgressCardViewModel>();
            ExamPapers = new ObservableCollection<ExamPaperCardViewModel>();
            LibraryBooks = new ObservableCollection<LibraryBookCardViewModel>();
            LessonVideos = new ObservableCollection<LessonVideoItemViewModel>();
            Subjects = new ObservableCollection<SubjectCardViewModel>();
            Chapters = new ObservableCollection<ChapterCardViewModel>();
            ReportSubjectGrades = new ObservableCollection<ReportSubjectGradeViewModel>();
            ReportMonthlyBars = new ObservableCollection<ReportMonthlyBarViewModel>();
            QuizSubjects = new ObservableCollection<SubjectCardViewModel>();
            QuizChapters = new ObservableCollection<QuizChapterSelectionViewModel>();
            QuizQuestions = new ObservableCollection<QuizQuestionViewModel>();
            ExerciseVideos = new ObservableCollection<LessonVideoItemViewModel>();
            ChapterTests = new ObservableCollection<ChapterTestListItemViewModel>();
            TestQuestions = new ObservableCollection<TestQuestionItemViewModel>();
            RelearnSubjects = new ObservableCollection<RelearnSubjectCardViewModel>();
            BookmarkItems = new ObservableCollection<BookmarkItemViewModel>();
            SubscriptionPlans = new ObservableCollection<SubscriptionPlanViewModel>();
            DeviceLimitDevices = new ObservableCollection<DeviceInfoViewModel>();
            ManageDevices = new ObservableCollection<DeviceInfoViewModel>();

            // Online Install - "Request New Installation" request form
            AvailablePackages = new ObservableCollection<SelectablePackageViewModel>();
            PackageGroups = new ObservableCollection<PackageGroupViewModel>();
            PackagePickerRows = new ObservableCollection<PackagePickerRowViewModel>();

            // Help/support/counselling screen
            HelpViewModel = new HelpViewModel();
            // The help view model cannot reach the API itself. This callback gives it submission
            // and reports false when no dashboard client exists.
            HelpViewModel.SetSubmitCallback(async (request) =>
            {
                if (_dashboardApiClient is null) return false;
                return await _dashboardApiClient.SubmitCounsellingAsync(request).ConfigureAwait(false);
            });

            ShowWelcomeCommand = new RelayCommand(_ =>
            {
                _loginFlowKind = LoginFlowKind.OnlineLogin;
                // Going back to Welcome also ends any field-install session, so a later login does
                // not carry over field-install state.
                EndFieldInstallSession();
                SetCurrentScreen(AuthScreen.Welcome);
            });

            ShowLoginCommand = new RelayCommand(_ =>
            {
                _loginFlowKind = LoginFlowKind.OnlineLogin;
                // Opening the login form clears the stored session and any device-limit state, so
                // a fresh login starts from nothing.
                _userSessionStore.Clear();
                LoginMobileNumber = string.Empty;
                LoginOtp = string.Empty;
                StatusMessage = string.Empty;
                IsDeviceLimitReached = false;
                DeviceLimitDevices.Clear();
                SetCurrentScreen(AuthScreen.Login);
            });

            ShowOfflineLoginCommand = new RelayCommand(async _ =>
            {
                _loginFlowKind = LoginFlowKind.OfflineLogin;
                ResetLoginForm();
                SetCurrentScreen(AuthScreen.OfflineLicenseEntry);
                // The offline licence screen is shown first, then the identity is loaded into it
                // asynchronously.
                await LoadOfflineExecutionIdentityAsync();
            });

            ConfirmFieldInstallTokenCommand = new RelayCommand(_ =>
            {
                ConfirmFieldInstallToken();
            });

            CancelFieldInstallTokenCommand = new RelayCommand(_ =>
            {
                _pendingFieldInstallToken = null;
                FieldInstallTokenStatusMessage = string.Empty;
                RaiseFieldInstallPropertiesChanged();
                SetCurrentScreen(AuthScreen.Welcome);
            });

            EndFieldInstallSessionCommand = new RelayCommand(_ =>
            {
                EndFieldInstallSession();
                SetCurrentScreen(AuthScreen.Welcome);
            });

            ShowFieldInstallRequestsCommand = new RelayCommand(_ =>
            {
                InstallRequestCode = string.Empty;
                InstallRequestStatusText = string.Empty;
                FieldInstallTokenStatusMessage = string.Empty;
                SetCurrentScreen(AuthScreen.FieldInstallTokenEntry);

                // The package catalogue is loaded fire-and-forget, so the request screen appears
                // immediately and fills in when the catalogue arrives.
                _ = LoadPackageCatalogAsync();
            });

            SubmitInstallationRequestCommand = new RelayCommand(async _ =>
            {
                DismissFieldInstallTokenValidationMessage();
                FieldInstallTokenStatusMessage = string.Empty;
                InstallRequestStatusText = string.Empty;
                IsInstallRequestBusy = true;
                try
                {
                    // forceRefreshOverride is false for a normal submit. The
                    // duplicate-confirmation command below passes true to submit again after the
                    // user confirms.
                    await SubmitInstallationRequestCoreAsync(forceRefreshOverride: false);
                }
                catch (Exception)
                {
                    ShowFieldInstallTokenValidationMessage("Unable to submit your request. Please try again.");
                }
                finally
                {
                    IsInstallRequestBusy = false;
                }
            }, _ => _fieldInstallApiClient != null);

            ConfirmSubmitAnotherRequestCommand = new RelayCommand(async _ =>
            {
                // The duplicate prompt is hidden before resubmitting, so it cannot stay open
                // alongside the new result.
                IsDuplicateRequestConfirmationVisible = false;
                DismissFieldInstallTokenValidationMessage();
                FieldInstallTokenStatusMessage = string.Empty;
                InstallRequestStatusText = string.Empty;
                IsInstallRequestBusy = true;
                try
                {
                    await SubmitInstallationRequestCoreAsync(forceRefreshOverride: true);
                }
                catch (Exception)
                {
                    ShowFieldInstallTokenValidationMessage("Unable to submit your request. Please try again.");
                }
                finally
                {
                    IsInstallRequestBusy = false;
                }
            });

            WaitForApprovalCommand = new RelayCommand(_ =>
            {
                IsDuplicateRequestConfirmationVisible = false;
            });

            AddPackagePickerRowCommand = new RelayCommand(_ =>
            {
                AddPackagePickerRow();
            });

            RemovePackagePickerRowCommand = new RelayCommand(row =>
            {
                RemovePackagePickerRow(row as PackagePickerRowViewModel);
            });

            CheckInstallationRequestStatusCommand = new RelayCommand(async _ =>
            {
                DismissFieldInstallTokenValidationMessage();
                FieldInstallTokenStatusMessage = string.Empty;
                InstallRequestStatusText = string.Empty;
                IsInstallRequestBusy = true;
                try
                {
                    await CheckInstallationRequestStatusCoreAsync();
                }
                catch (InvalidOperationException invalidOperation)
                {
                    // Only InvalidOperationException is caught here. Any other exception from the
                    // status check goes past this handler, while the finally still clears the busy
                    // flag.
                    ShowFieldInstallTokenValidationMessage(TokenSessionErrorText(invalidOperation.Message));
                }
                finally
                {
                    IsInstallRequestBusy = false;
                }
            }, _ => _fieldInstallApiClient != null);

            FetchInstallationLicenseCommand = new RelayCommand(async _ =>
            {
                DismissFieldInstallTokenValidationMessage();
                FieldInstallTokenStatusMessage = string.Empty;
                InstallRequestStatusText = string.Empty;
                IsInstallRequestBusy = true;
                try
                {
                    await FetchInstallationLicenseCoreAsync();
                }
                catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException)
                {
                    ShowFieldInstallTokenValidationMessage(TokenSessionErrorText(exception.Message));
                }
                finally
                {
                    IsInstallRequestBusy = false;
                }
            }, _ => _fieldInstallApiClient != null);

            SyncLicenseNowCommand = new RelayCommand(async _ =>
            {
                DismissFieldInstallTokenValidationMessage();
                FieldInstallTokenStatusMessage = string.Empty;
                InstallRequestStatusText = string.Empty;
                IsInstallRequestBusy = true;
                try
                {
                    // The null-forgiving operator is backed by the command's CanExecute, which
                    // requires _licenseSyncService to be set.
                    LicenseSyncOutcome? outcome = await _licenseSyncService!.SyncNowAsync(AppBuildVersion);
                    string message;
                    // A null outcome means the device is no longer registered. That is checked
                    // first, before any count is read.
                    if (outcome is null)
                        message = "Your device is no longer registered. Please register again when internet is available.";
                    else if (outcome.RefreshSessionPending)
                        message = outcome.ProfileSaveFailedAfterLicenseSave
                            ? "Your license was synchronized successfully, but local profile details could not be saved right now. You may continue using the application, and profile details will be refreshed during the next automatic synchronization."
                            : "Your license has been synchronized successfully. Your profile details will be available after your account is linked to a registered user.";
                    else if (outcome.SuccessCount == 0 && outcome.FailureCount == 0 && outcome.ExpiryChanges.Count == 0 && outcome.AccessChanges.Count == 0)
                        message = "Licence synchronization completed. There are no registered devices to synchronize.";
                    else
                    {
                        List<string> parts = new List<string>();
                        if (outcome.FailureCount > 0)
                            parts.Add($"{outcome.FailureCount} {(outcome.FailureCount == 1 ? "device" : "devices")} could not synchronize");
                        parts.AddRange(outcome.AccessChanges);
                        parts.AddRange(outcome.ExpiryChanges);
                        // Failures and changes are listed one per line. Only when none exist does
                        // the message fall back to the success count, for example "Licence
                        // synchronization completed for 2 devices."
                        message = parts.Count > 0
                            ? string.Join("\n", parts)
                            : $"Licence synchronization completed for {outcome.SuccessCount} {(outcome.SuccessCount == 1 ? "device" : "devices")}.";
                    }
                    FieldInstallTokenStatusMessage = message;
                    RaiseLicenseSyncPropertiesChanged();
                    // The outcome is non-null here, because the null case above only sets a
                    // message and still reaches this line.
                    OfflineLicenseUserProfileText = outcome.UserProfileText;
                    // The session is reloaded only once the licence is linked to a user. While a
                    // refresh is pending, there is no matching session to load.
                    if (!outcome.RefreshSessionPending)
                    {
                        LoadSessionIfItMeansUs();
                    }
                }
                catch (Exception)
                {
                    FieldInstallTokenStatusMessage = "Could not synchronize licence right now. Please try again.";
                }
                finally
                {
                    IsInstallRequestBusy = false;
                }
            }, _ => _licenseSyncService != null);

            SyncProfileDetailsNowCommand = new RelayCommand(async _ =>
            {
                DismissFieldInstallTokenValidationMessage();
                FieldInstallTokenStatusMessage = string.Empty;
                InstallRequestStatusText = string.Empty;
                IsInstallRequestBusy = true;
                try
                {
                    await SyncProfileDetailsNowCoreAsync();
                }
                catch (Exception)
                {
                    FieldInstallTokenStatusMessage = "Could not refresh profile details right now. Please try again.";
                }
                finally
                {
                    IsInstallRequestBusy = false;
                }
            }, _ => _dashboardApiClient != null);

            AcknowledgeFieldInstallCompletionCommand = new RelayCommand(_ =>
            {
                IsFieldInstallCompletionVisible = false;
            });

            ShowOfflineSettingsCommand = new RelayCommand(_ =>
            {
                StopOfflinePlayback();

                RefreshOfflineStorageLocation();

                RefreshLanSettingsFromConfiguration();
                RefreshPairingSettingsFromConfiguration();
                RefreshDeviceLocalIpAddress();

                RaiseLicenseSyncPropertiesChanged();

                RefreshOfflinePackageExpiryList();

                IsOfflineSettingsVisible = true;
            });

            CloseOfflineSettingsCommand = new RelayCommand(_ =>
            {
                IsOfflineSettingsVisible = false;
            });

            SelectLocalContentSourceCommand = new RelayCommand(async _ =>
            {
                DismissFieldInstallTokenValidationMessage();
                FieldInstallTokenStatusMessage = string.Empty;

                // Both LAN content flags are cleared and persisted before checking scope, so LAN
                // and paired content are turned off even when the local source is not permitted.
                LanConfiguration cfg = _lanConfigurationService!.Get();
                cfg.UseMasterLanContent = false;
                cfg.UsePairedLanContent = false;
                _lanConfigurationService.Update(cfg);
                // Any Master hosting this PC was doing stops when it switches to its own local
                // content.
                _masterHostingService?.Stop();

                if (ScopePermitsLocalOwnerMode)
                {
                    _activeContentProvider = _localContentProvider;
                    // The paired session is dropped and its refresh timer stopped before the
                    // offline metadata is reloaded from the local provider.
                    DisconnectPairedSession();
                    StopPairedSessionRefreshTimer();
                    MasterModeDashboardSummaryText = null;
                    IsMasterModeDashboardSummaryVisible = false;
                    RaiseLanUiPropertiesChanged();
                    FieldInstallTokenStatusMessage = "Using this PC's own local QuameTec installation.";
                    await InitializeOfflineMetadataAsync();
                }
                else
                {
                    FieldInstallTokenStatusMessage = "Local source is not enabled.";
                }
            });

            SaveLanSettingsCommand = new RelayCommand(async _ =>
            {
                DismissFieldInstallTokenValidationMessage();
                FieldInstallTokenStatusMessage = string.Empty;

                // Master LAN settings cannot be saved while this PC is hosting as Master.
                if (_isMasterHosting)
                {
                    FieldInstallTokenStatusMessage = "Please turn off MasterMode before using Master Lan.";
                    return;
                }

                if (ScopePermitsMasterMode)
                {
                    if (_masterHostingService is null)
                    {
                        FieldInstallTokenStatusMessage = "Master LAN hosting is not available on this PC.";
                        return;
                    }

                    // Turning on Master Mode while viewing another Master's content needs explicit
                    // confirmation, because the paired session is disconnected below.
                    if (_isPairedSessionActive
                        && !SimpleYesNoConfirmDialog.Show(
                            "Connected to another Master server",
                            "This PC is currently viewing another Master server's content.\nTurning on Master Mode here will disconnect from that other Master Server.",
                            this,
                            new[] { "Use this PC as Master Server" }))
                    {
                        // Resync the toggles with the unchanged persisted state.
                        RefreshLanSettingsFromConfiguration();
                        FieldInstallTokenStatusMessage = "Master Mode was not enabled.";
                        return;
                    }

                    // The paired session must be torn down before hosting starts, so this PC is
                    // never both a paired client and a Master.
                    DisconnectPairedSession();
                    StopPairedSessionRefreshTimer();
                    MasterModeDashboardSummaryText = null;
                    IsMasterModeDashboardSummaryVisible = false;
                    IsMasterModeEnabled = true;
                    ApplyMasterHostingToggle(true);
                    FieldInstallTokenStatusMessage = "Master Mode updated.";
                    return;
                }

                LanConfiguration cfg = _lanConfigurationService!.Get();
                FieldInstallTokenStatusMessage = "Content visibility/admin access settings for this PC are not enabled. Please contact QuameTec administrator.";
            }, _ => _lanConfigurationService != null);

            TestLanConnectionCommand = new RelayCommand(async _ =>
            {
                DismissFieldInstallTokenValidationMessage();
                FieldInstallTokenStatusMessage = string.Empty;

                LanConfiguration cfg = _lanConfigurationService!.Get();
                // A server is tested only when LAN is enabled and a Master has been discovered.
                // Otherwise the origin is null and the command stops with guidance.
                string? serverOrigin = cfg.LanServerEnabled ? cfg.DiscoveredMasterServer : null;
                if (string.IsNullOrWhiteSpace(serverOrigin))
                {
                    FieldInstallTokenStatusMessage = "Save LAN settings and turn Master Mode on before testing the connection.";
                    return;
                }

                FieldInstallTokenStatusMessage = "Testing connection...";
                string? error;
                bool ok = await _lanContentProvider!.HealthCheckAsync(CancellationToken.None);
                // The provider's LastError is used only when the health check fails. If it is
                // blank, a generic message is shown.
                error = ok ? null : _lanContentProvider.LastError;
                FieldInstallTokenStatusMessage = ok
                    ? "Connection successful."
                    : (string.IsNullOrWhiteSpace(error) ? "Unable to connect to LAN server." : error);
            }, _ => _lanContentProvider != null);

            SearchNetworkCommand = new RelayCommand(async _ =>
            {
                DismissFieldInstallTokenValidationMessage();
                FieldInstallTokenStatusMessage = string.Empty;
                await SearchNetworkAsync();
            }, _ => _lanDiscoveryService != null && !IsLanDiscoveryBusy);

            ConnectToDiscoveredServerCommand = new RelayCommand(async param =>
                await ConnectToDiscoveredServerAsync(param as DiscoveredLanServerDto),
                param => param is DiscoveredLanServerDto);

            RefreshDiscoveredServerCommand = new RelayCommand(async param =>
                await RefreshDiscoveredServerAsync(param as DiscoveredLanServerDto),
                param => param is DiscoveredLanServerDto);

            ApplyManualLanPathCommand = new RelayCommand(_ =>
            {
                ApplyManualLanPath();
            });

            ToggleMasterModeCommand = new RelayCommand(_ =>
            {
                ToggleMasterMode();
            }, _ => _masterHostingService != null);

            SyncOfflineHierarchyCommand = new RelayCommand(async _ =>
            {
                DismissFieldInstallTokenValidationMessage();
                IsLocalSourceScanning = true;
                OfflineStatusMessage = "Loading offline library...";
                try
                {
                    await LoadOfflineLibraryAsync();
                    OfflineStatusMessage = "Updated.";
                }
                catch (Exception)
                {
                    OfflineStatusMessage = "Could not load the offline library - try scanning again.";
                }
                finally
                {
                    IsLocalSourceScanning = false;
                }
            });

            // Pairing request Accept/Reject and paired device management.
            AcceptPairingRequestCommand = new RelayCommand(
                param => AcceptPairingRequest(param as PendingPairingRequestDto),
                param => param is PendingPairingRequestDto);

            RejectPairingRequestCommand = new RelayCommand(
                param => RejectPairingRequest(param as PendingPairingRequestDto),
                param => param is PendingPairingRequestDto);

            RevokePairedDeviceCommand = new RelayCommand(
                param => RevokePairedDevice(param as PairedDeviceDto),
                param => param is PairedDeviceDto);

            SearchForMastersCommand = new RelayCommand(async _ =>
            {
                DismissFieldInstallTokenValidationMessage();
                await SearchForMastersAsync();
            }, _ => _pairingDiscoveryService != null && !IsPairingDiscoveryBusy);

            RequestPairingCommand = new RelayCommand(
                async param => await RequestPairingAsync(param as DiscoveredMasterDto),
                param => param is DiscoveredMasterDto);

            ApplyManualPairingHostCommand = new RelayCommand(async _ =>
            {
                DismissFieldInstallTokenValidationMessage();
                if (_pairingDiscoveryService is null)
                {
                    FieldInstallTokenStatusMessage = "Pairing discovery is not available on this PC.";
                    return;
                }

                string host = ManualPairingHostInput.Trim();
                // A colon is required up front so that a bare IP without a port is rejected with
                // the example format before parsing.
                if (string.IsNullOrWhiteSpace(host) || !host.Contains(":"))
                {
                    FieldInstallTokenStatusMessage = "Enter the Master PC's IP address and port (e.g. 192.168.1.10:5128).";
                    return;
                }

                string ipAddress;
                int port;
                try
                {
                    (ipAddress, port) = LanConnectionTargetValidator.SplitIpAndPort(host);
                }
                catch (ArgumentException argumentException)
                {
                    FieldInstallTokenStatusMessage = argumentException.Message;
                    return;
                }

                // A manually entered host is wrapped as a discovered Master, so it takes the same
                // pairing path as one found on the network.
                await RequestPairingAsync(new DiscoveredMasterDto(ipAddress, port, "Master PC"));
            });

            ShowOfflineSourceSetupCommand = new RelayCommand(_ =>
            {
                RefreshLanSettingsFromConfiguration();
                OfflineSetupSelectedMode = null;
                IsAdvancedLanSetupExpanded = false;
                IsOfflineSourceSetupVisible = true;
            });

            CloseOfflineSourceSetupCommand = new RelayCommand(_ =>
            {
                IsOfflineSourceSetupVisible = false;
            });

            // Clicking the currently selected mode again collapses it.
            SelectOfflineSetupModeCommand = new RelayCommand(param =>
            {
                string? mode = param as string;
                // An ordinal comparison against the current mode lets a second click on the same
                // mode collapse it to null.
                OfflineSetupSelectedMode = string.Equals(OfflineSetupSelectedMode, mode, StringComparison.Ordinal)
                    ? null
                    : mode;
            });

            ToggleAdvancedLanSetupCommand = new RelayCommand(_ =>
            {
                IsAdvancedLanSetupExpanded = !IsAdvancedLanSetupExpanded;
            });

            OfflineLogoutCommand = new RelayCommand(_ =>
            {
                StopOfflinePlayback();
                StopPairedSessionRefreshTimer();
                IsOfflineSettingsVisible = false;
                SetCurrentScreen(AuthScreen.Welcome);
            });

            ForcedLogoutCommand = new RelayCommand(async _ => await ExecuteForcedLogoutAsync());

            ReturnToWelcomeFromOfflineCommand = new RelayCommand(_ =>
            {
                StopOfflinePlayback();
                IsOfflineSettingsVisible = false;
                SetCurrentScreen(AuthScreen.Welcome);
            });

            RescanOfflinePackagesCommand = new RelayCommand(async _ =>
            {
                DismissFieldInstallTokenValidationMessage();

                if (_usbDetectionService is null)
                {
                    OfflineStatusMessage = "USB scanning is not available on this PC.";
                    return;
                }

                // The null-forgiving operator assumes the storage location service exists whenever
                // USB detection does. PC-storage mode scans local storage instead of USB.
                OfflineStorageLocationInfoDto storageLocation = _offlineStorageLocationService!.GetLocation();
                if (storageLocation.StorageMode == OfflineStorageModes.PcStorage)
                {
                    await ScanPcStoragePackagesAsync();
                    return;
                }

                IsLocalSourceScanning = true;
                try
                {
                    // syncFirst is false, so a rescan only re-reads packages. The load-library
                    // command passes true.
                    await LoadOfflineLibraryAsync(syncFirst: false);
                }
                finally
                {
                    IsLocalSourceScanning = false;
                }
            });

            StopOfflineScanCommand = new RelayCommand(_ =>
            {
                _offlineScanCancellation?.Cancel();
            });

            ImportOfflinePackageCommand = new RelayCommand(
                async param => await ImportOfflinePackageAsync(param as DetectedOfflinePackageDto),
                CanInteractWithDetectedPackage);

            ImportSelectedOfflinePackagesCommand = new RelayCommand(async _ =>
            {
                // Calling the filter with null tests whether a drive filter is active. If it is,
                // only packages visible in the filtered view are imported. Otherwise every
                // selected package is.
                DetectedOfflinePackageDto[] selected = FilterDetectedOfflinePackageByDrive(null)
                    ? OfflineDetectedPackagesView.OfType<DetectedOfflinePackageDto>().Where(p => p.IsSelected).ToArray()
                    : OfflineDetectedPackages.Where(p => p.IsSelected).ToArray();

                if (selected.Length == 0)
                {
                    OfflineStatusMessage = "Please select at least one package to load.";
                    return;
                }

                // Playback is stopped before importing so that no content is in use while packages
                // are written.
                StopOfflinePlayback();
                IsLocalSourceScanning = true;
                int imported = 0;
                int failed = 0;
                try
                {
                    foreach (DetectedOfflinePackageDto package in selected)
                    {
                        // The per-package busy flag is set and cleared around each import. The
                        // outer scanning flag covers the whole batch.
                        IsOfflineImporting = true;
                        OfflineStatusMessage = $"Loading: {package.DisplayTitle}";
                        try
                        {
                            OfflineContentOperationResultDto result = await _offlineContentManager!.ImportPackageAsync(package);
                            if (result.IsSuccess && result.Package is not null)
                            {
                                ApplyImportedPackageRow(package, result.Package);
                                imported++;
                            }
                            else
                            {
                                package.ActionStatusMessage = "Load failed";
                                failed++;
                            }
                        }
                        catch (Exception)
                        {
                            package.ActionStatusMessage = "Load failed";
                            failed++;
                        }
                        finally
                        {
                            IsOfflineImporting = false;
                        }
                    }

                    OfflineStatusMessage = $"Loaded {imported} package(s).";
                }
                catch (OperationCanceledException)
                {
                    OfflineStatusMessage = $"Loading stopped. {imported} package(s) loaded.";
                }
                finally
                {
                    IsLocalSourceScanning = false;
                }
            });

            // Selects every signature-verified package.
            SelectAllOfflinePackagesCommand = new RelayCommand(_ =>
            {
                int selected = 0;
                foreach (DetectedOfflinePackageDto package in OfflineDetectedPackages)
                {
                    package.IsSelected = package.IsSignatureVerified;
                    if (package.IsSelected) selected++;
                }

                OfflineStatusMessage = selected > 0
                    ? string.Format("Selected {0} package(s) ready to import.", selected)
                    : "No signature-verified packages available to select.";
            });

            UnselectAllOfflinePackagesCommand = new RelayCommand(_ =>
            {
                foreach (DetectedOfflinePackageDto p in OfflineDetectedPackages)
                {
                    p.IsSelected = false;
                }

                OfflineStatusMessage = "Selection cleared.";
            });

            LoadOfflineLibraryCommand = new RelayCommand(async _ =>
            {
                DismissFieldInstallTokenValidationMessage();
                IsLocalSourceScanning = true;
                OfflineStatusMessage = "Loading offline library...";
                try
                {
                    await LoadOfflineLibraryAsync(syncFirst: true);
                    OfflineStatusMessage = "Updated.";
                }
                catch (Exception)
                {
                    OfflineStatusMessage = "Could not load the offline library - try scanning again.";
                }
                finally
                {
                    IsLocalSourceScanning = false;
                }
            });

            RefreshInstalledPackagesCommand = new RelayCommand(async _ =>
            {
                DismissFieldInstallTokenValidationMessage();
                await RefreshInstalledPackagesAsync();
            });

            DismissPackageExpiryNoticeCommand = new RelayCommand(_ => { PackageExpiryNoticeMessage = null; });

            ToggleShowAllOfflinePackageExpiryCommand = new RelayCommand(_ =>
            {
                _showAllOfflinePackageExpiry = !_showAllOfflinePackageExpiry;
                RaisePropertyChanged(nameof(ShowAllOfflinePackageExpiry));
                RaisePropertyChanged(nameof(OfflinePackageExpiryListVisible));
                RaisePropertyChanged(nameof(ShowAllOfflinePackageExpiryToggleLabel));
            });

            PlayOfflineContentCommand = new RelayCommand(param =>
            {
                PlayOfflineContent(param as OfflineContentItemDto);
            }, param =>
            {
                OfflineContentItemDto? dto = param as OfflineContentItemDto;
                // Playback is allowed only for items that have a content key and whose package is
                // still entitled.
                return dto is not null && dto.HasDevContentKey && IsPackageEntitled(dto.PackageId);
            });

            StopOfflinePlaybackCommand = new RelayCommand(_ =>
            {
                StopOfflinePlayback();
            });

            SelectOfflinePackageCommand = new RelayCommand(param =>
            {
                SelectOfflinePackage(param as string);
            });

            DeleteOfflinePackageCommand = new RelayCommand(param =>
            {
                OpenDeleteOfflinePackageConfirmation(param as string);
            });

            DeleteOfflineStandardCommand = new RelayCommand(param =>
            {
                OpenDeleteOfflineStandardConfirmation(param as string);
            });

            ConfirmDeleteOfflinePackageCommand = new RelayCommand(async _ =>
            {
                // The typed phrase is checked again on execute, not only through CanExecute,
                // before anything is deleted.
                if (!IsDeletePackageConfirmationMet())
                {
                    return;
                }

                // The pending target is read before the prompt is closed and the input is cleared.
                // A package target wins over a scope target when both are set.
                OfflinePackageOptionViewModel? target = _pendingDeletePackage;
                IsDeletePackageConfirmationPromptVisible = false;
                DeleteConfirmationInputText = string.Empty;

                if (target is not null)
                {
                    await DeleteOfflinePackageAndRefreshAsync(target.PackageId, target.DisplayName);
                }
                else if (_pendingDeleteScope is not null && _pendingDeleteScopeValue is not null)
                {
                    await DeleteOfflineScopeAndRefreshAsync(_pendingDeleteScope, _pendingDeleteScopeValue);
                }
            }, _ => !IsOfflineDeleteBusy
                    && NormalizeForConfirmation(DeleteConfirmationInputText) == DeleteConfirmationPhrase);

            CancelDeleteOfflinePackageCommand = new RelayCommand(_ =>
            {
                CloseDeleteOfflinePackageConfirmation();
            });

            CopyDeleteConfirmationPhraseCommand = new RelayCommand(_ =>
            {
                // This is the text copied for the user to paste into the confirmation box. It has
                // to normalise to DeleteConfirmationPhrase, or pasting will not enable the delete.
                try { Clipboard.SetText("yes I want to delete this package"); }
                catch (Exception) { /* clipboard access can fail transiently; cosmetic only */ }
            });

            DeleteOfflineSubjectCommand = new RelayCommand(param =>
            {
                OpenDeleteOfflineSubjectConfirmation(param as string);
            });

            SelectOfflineStandardCommand = new RelayCommand(param => SelectOfflineStandard(param as string));
            SelectOfflineSubjectCommand = new RelayCommand(param => SelectOfflineSubject(param as string));
            SelectOfflineTopicCommand = new RelayCommand(param => SelectOfflineTopic(param as string));
            BackOfflineLevelCommand = new RelayCommand(_ => BackOfflineLevel());

            RemoveDeviceCommand = new RelayCommand(async param =>
            {
                await RemoveDeviceAsync(param as DeviceInfoViewModel);
            });

            ManageDevicesCommand = new RelayCommand(async _ =>
            {
                try
                {
                    IsManageDevicesLoading = true;
                    LoadingMessage = "Loading your devices...";
                    IsManageDevicesVisible = true;
                    // The switch-profile commands are wired before the account and devices load,
                    // so they are ready when the lists fill in.
                    WireSwitchProfileCommands();
                    await LoadAccountAsync();
                    await LoadManagedDevicesAsync();
                }
                finally
                {
                    IsManageDevicesLoading = false;
                    LoadingMessage = string.Empty;
                }
            });

            CloseManageDevicesCommand = new RelayCommand(_ =>
            {
                IsManageDevicesVisible = false;
            });

            RemoveManagedDeviceCommand = new RelayCommand(async param =>
            {
                await RemoveManagedDeviceAsync(param as DeviceInfoViewModel);
            });

            ShowSignUpCommand = new RelayCommand(async _ =>
            {
                ResetLoginForm();
                SetCurrentScreen(AuthScreen.SignUp);
                await LoadSelectionDataAsync();
            });

            SubmitLoginCommand = new RelayCommand(async _ =>
            {
                IsSupportNumberAvailable = false;
                await ExecuteBusyOperationAsync(async () =>
                {
                    string number = LoginMobileNumber;
                    string password = LoginPassword;
                    // A ten-digit entry is taken as a local number and gets the +91 prefix, so
                    // "9876543210" becomes "+919876543210". Any other length, including one
                    // already starting with "+", is sent as typed.
                    string fullNumber = number.Length == 10 ? "+91" + number : number;
                    OtpResponseDto otpResponse = await _authApiClient.LoginPrecheckAsync(new LoginPrecheckRequestDto
                    {
                        MobileNumber = fullNumber,
                        Password = password
                    });
                    await ShowLoginPrecheckOutcomeAsync(otpResponse);
                }, ex =>
                {
                    // Only network-level failures (no connection, a cancelled or timed-out
                    // request) send the user to offline licence entry. Server errors stay on this
                    // screen and show their message instead.
                    if (ex is HttpRequestException || ex is TaskCanceledException || ex.InnerException is TimeoutException)
                    {
                        StatusMessage = "Check your internet connection and try again.";
                        SetCurrentScreen(AuthScreen.OfflineLicenseEntry);
                        // This call is not awaited, so the screen switch above takes effect at
                        // once while the offline identity loads in the background.
                        LoadOfflineExecutionIdentityAsync();
                    }
                    else
                    {
                        StatusMessage = ex.Message;
                    }
                });
            });

            SubmitLoginOtpCommand = new RelayCommand(async _ =>
            {
                await ExecuteBusyOperationAsync(async () =>
                {
                    string number = LoginMobileNumber;
                    // The OTP step must rebuild the number exactly as the precheck did, or the
                    // server would see a different mobile number from the one the code was sent
                    // to.
                    string fullNumber = number.Length == 10 ? "+91" + number : number;
                    AuthSessionResponseDto authSessionResponse = await _authApiClient.VerifyLoginOtpAsync(new VerifyLoginOtpRequest
                    {
                        MobileNumber = fullNumber,
                        Otp = LoginOtp,
                        DeviceId = _deviceInfoService.GetDeviceId(),
                        DeviceName = _deviceInfoService.GetDeviceName(),
                        DeviceType = _deviceInfoService.GetDeviceType(),
                        DeviceOs = _deviceInfoService.GetDeviceOs(),
                        AppVersion = AppBuildVersion
                    });
                    await ApplyAuthenticatedSessionAsync(authSessionResponse);
                }, ex =>
                {
                    // Same offline fallback as the login precheck. A failed OTP verify caused by
                    // the network moves to offline licence entry rather than leaving the user
                    // stuck.
                    if (ex is HttpRequestException || ex is TaskCanceledException || ex.InnerException is TimeoutException)
                    {
                        StatusMessage = "Check your internet connection and try again.";
                        SetCurrentScreen(AuthScreen.OfflineLicenseEntry);
                        LoadOfflineExecutionIdentityAsync();
                    }
                    else
                    {
                        StatusMessage = ex.Message;
                    }
                });
            });

            SubmitSignUpCommand = new RelayCommand(async _ =>
            {
                await ExecuteBusyOperationAsync(async () =>
                {
                    // Both checks run before any network call, so a mismatch or weak password
                    // never reaches the server. They return early with the busy wrapper still
                    // active, so its cleanup still runs.
                    if (SignUpPassword != SignUpConfirmPassword) { StatusMessage = "Password and confirm password must match."; return; }
                    if (!IsStrongPassword(SignUpPassword)) { StatusMessage = "Password must be at least 8 characters and include letters and numbers."; return; }

                    string number = SignUpMobileNumber;
                    // The same ten-digit rule as login, so a user who signs up with ten digits and
                    // later logs in with ten digits maps to the same full number.
                    string fullNumber = number.Length == 10 ? "+91" + number : number;
                    OtpResponseDto otpResponse = await _authApiClient.SignUpAsync(BuildSignUpRequest(fullNumber));
                    StatusMessage = otpResponse.Message;
                    // The screen moves to OTP entry only on success. On failure the server's
                    // message stays visible on the sign-up form.
                    if (otpResponse.IsSuccess) { SetCurrentScreen(AuthScreen.SignUpOtp); }
                });
            });

            SubmitSignUpOtpCommand = new RelayCommand(async _ =>
            {
                await ExecuteBusyOperationAsync(async () =>
                {
                    string number = SignUpMobileNumber;
                    // Must match the number used in SignUpAsync above, since the OTP was issued
                    // for that exact string.
                    string fullNumber = number.Length == 10 ? "+91" + number : number;
                    AuthSessionResponseDto authSessionResponse = await _authApiClient.VerifySignUpOtpAsync(new VerifySignUpOtpRequest
                    {
                        MobileNumber = fullNumber,
                        Otp = SignUpOtp,
                        DeviceId = _deviceInfoService.GetDeviceId(),
                        DeviceName = _deviceInfoService.GetDeviceName(),
                        DeviceType = _deviceInfoService.GetDeviceType(),
                        DeviceOs = _deviceInfoService.GetDeviceOs(),
                        AppVersion = AppBuildVersion
                    });
                    await ApplyAuthenticatedSessionAsync(authSessionResponse);
                });
            });

            OpenProfileCommand = new RelayCommand(_ => { SelectSection(AppSection.Profile); });

            LogoutCommand = new RelayCommand(_ =>
            {
                var result = MessageBox.Show("Do you want to logout?", "Logout", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes) Logout();
            });

            SwitchProfileCommand = new RelayCommand(async param =>
            {
                // Nothing happens for a non-profile parameter, for the profile that is already
                // current, or when there is no main local profile to fall back on.
                if (param is not SelectableProfileViewModel targetBinding || targetBinding.IsCurrent ||
                    _mainLocalProfile is not { } mainProfile)
                {
                    return;
                }

                await ExecuteBusyOperationAsync(async () =>
                {
                    SwitchProfileVisibleError = string.Empty;
                    ProfileSwitchState switchState = await _authApiClient.GetCurrentMainAuthAsync(_deviceInfoService.GetDeviceId());

                    // When switching is enabled on the server, or the account is in its lock grace
                    // period, the disabled overlay is shown and no switch is tried. The main
                    // profile's phone number is used when no support number is given.
                    if (switchState.ProfileSwitchEnabled || switchState.IsInLockGrace)
                    {
                        ShowProfileDisabledOverlay(
                            detailBlue: switchState.BlueDetailLine!,
                            primarySupportMobile: switchState.PrimarySupportMobile ?? mainProfile.PhoneNumber);
                        return;
                    }

                    SignInSwitchProfileEnterCredentialState(targetBinding);
                    // The old current binding is notified before the switch completes, so the
                    // IsCurrent flags in the list refresh together.
                    CurrentLocalProfile?.GetBinding()?.RaisePropertyChanged(nameof(SelectableProfileViewModel.IsCurrent));
                    RaisePropertyChanged(nameof(CurrentLocalProfile));
                    foreach (SelectableProfileViewModel b in SwitchProfileOtherSelectableProfiles) { b.RaisePropertyChanged(nameof(SelectableProfileViewModel.IsCurrent)); }
                    IsSwitchProfileOverlayVisible = true;

                    SwitchProfileAuthenticationResultDto result =
                        await _authApiClient.SwitchProfileAsync(
                            new SwitchProfileCredentialRequest
                            {
                                PhoneNumber = targetBinding.PhoneNumber,
                                Password = string.Empty,
                            },
                            _deviceInfoService.GetDeviceId(),
                            switchState.ProfileSwitchId);

                    await ApplySwitchProfileResultAsync(targetBinding, result);
                });
            });

            // Change Class - lets the user update Board + Standard.
            ChangeClassCommand = new RelayCommand(async _ =>
            {
                await ExecuteBusyOperationAsync(async () =>
                {
                    LoadingMessage = "Loading class options...";
                    await LoadSelectionDataAsync(true);
                    SyncProfileSelections();
                });
            });

            ChapterPreferenceCommand = new RelayCommand(_ => { MessageBox.Show("Contact support to update your free chapter preferences.", "Free Chapter Preference", MessageBoxButton.OK, MessageBoxImage.Information); });

            // Add New Profile - placeholder until multi-profile API is available
            AddNewProfileCommand = new RelayCommand(_ =>
            {
                MessageBox.Show("Multiple profile support is coming soon!", "Add New Profile", MessageBoxButton.OK, MessageBoxImage.Information);
            });

            // Menu shortcuts
            MyBookmarksCommand = new RelayCommand(_ => SelectSection(AppSection.Checklist));
            DownloadedContentCommand = new RelayCommand(_ =>
            {
                MessageBox.Show("Download content option willl be available soon.", "Downloaded Content", MessageBoxButton.OK, MessageBoxImage.Information);
            });
            SubscriptionsCommand = new RelayCommand(_ => SelectSection(AppSection.Subscriptions));
            ContactSalesCommand = new RelayCommand(_ =>
            {
                MessageBox.Show("Contact our Sales Executive:\nPhone: +91 00000 00000\nEmail: sales@tutoring.example", "Contact Sales", MessageBoxButton.OK, MessageBoxImage.Information);
            });

            NavigateCommand = new RelayCommand(parameter => { if (parameter is SidebarNavigationItemViewModel item) { SelectSection(item.Section); } });
            SelectLessonVideoCommand = new RelayCommand(parameter => { if (parameter is LessonVideoItemViewModel item) { SelectLessonVideo(item); } });
            SelectSubjectCommand = new RelayCommand(parameter => { if (parameter is SubjectCardViewModel subject) { SelectSubjectForLearning(subject); } });
            SelectSubjectForQuizCommand = new RelayCommand(parameter => { if (parameter is SubjectCardViewModel subject) { SelectSubjectForQuiz(subject); } });
            BackToSubjectsCommand = new RelayCommand(_ => { SelectedSubject = null; IsChapterListVisible = false; ResetChapterSummary(); });
            SelectChapterCommand = new RelayCommand(parameter => { if (parameter is ChapterCardViewModel chapter) { _ = HandleChapterSelectionAsync(chapter); } });
            BackToChaptersCommand = new RelayCommand(_ => { IsChapterListVisible = true; ReplaceItems(LessonVideos, Array.Empty<LessonVideoItemViewModel>()); CurrentVideoSource = null; VideoSourceRequested?.Invoke(this, null); });
            ToggleBookmarkCommand = new RelayCommand(parameter => { if (parameter is ChapterCardViewModel chapter) { _ = ToggleBookmarkAsync(chapter); } });
            ToggleQuizChapterCommand = new RelayCommand(parameter =>
            {
                if (parameter is QuizChapterSelectionViewModel chapter)
                {
                    if (chapter.IsLocked)
                    {
                        ShowSubscriptionPurchaseDialog(chapter.ChapterName);
                    }
                    else
                        chapter.IsSelected = !chapter.IsSelected;
                }
            });
            BackToQuizSubjectsCommand = new RelayCommand(_ =>
            {
                SelectedQuizSubject = null;
                IsQuizChapterSelectionVisible = false;
                QuizApiStatus = string.Empty;
                QuizChapterSelectionMessage = string.Empty;
                ReplaceItems(QuizChapters, Array.Empty<QuizChapterSelectionViewModel>());
            });

            GenerateAiQuizCommand = new RelayCommand(_ => { _ = GenerateAiQuizAsync(); });
            SelectQuizAnswerCommand = new RelayCommand(parameter =>
            {
                // The answer can only change on questions whose answer has not been checked yet.
                // Finding the option by reference keeps the choice to the one question that owns
                // it.
                if (parameter is not QuizAnswerOptionViewModel option) return;
                foreach (var question in QuizQuestions)
                {
                    if (question.IsAnswerChecked) continue;
                    if (question.Options is null) continue;
                    foreach (var opt in question.Options)
                        if (ReferenceEquals(opt, option))
                        {
                            // All options are cleared before the chosen one is set, so each
                            // question has at most one selected option.
                            foreach (var o in question.Options) o.IsSelected = false;
                            opt.IsSelected = true;
                        }
                }
                RaiseQuizQuestionStateProperties();
            });
            PreviousQuizQuestionCommand = new RelayCommand(_ => { if (QuizCurrentIndex > 0) QuizCurrentIndex--; });
            // Both navigation commands keep QuizCurrentIndex between 0 and Count - 1. With no
            // questions, Next does nothing.
            NextQuizQuestionCommand = new RelayCommand(_ => { if (QuizCurrentIndex < QuizQuestions.Count - 1) QuizCurrentIndex++; });
            SubmitQuizCommand = new RelayCommand(_ => { _ = SubmitQuizAsync(); });
            RetryQuizCommand = new RelayCommand(_ =>
            {
                IsQuizScreenVisible = false;
                IsQuizResultVisible = false;
                QuizScreenStatusMessage = string.Empty;
                ReplaceItems(QuizQuestions, Array.Empty<QuizQuestionViewModel>());
                // Resetting the attempt id to 0 means the next quiz starts a new attempt instead
                // of reusing the old one.
                _activeAttemptId = 0;
            });
            BackToQuizChaptersCommand = new RelayCommand(_ =>
            {
                IsQuizScreenVisible = false;
                IsQuizResultVisible = false;
                QuizScreenStatusMessage = string.Empty;
                ReplaceItems(QuizQuestions, Array.Empty<QuizQuestionViewModel>());
                _activeAttemptId = 0;
            });
            ConfirmNavigateHomeCommand = new RelayCommand(_ =>
            {
                var result = System.Windows.MessageBox.Show(
                    "Do you really want to quit the current quiz?",
                    "Quit Quiz", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    IsQuizScreenVisible = false;
                    IsQuizResultVisible = false;
                    QuizScreenStatusMessage = string.Empty;
                    ReplaceItems(QuizQuestions, Array.Empty<QuizQuestionViewModel>());
                    _activeAttemptId = 0;
                    SelectSection(AppSection.Dashboard);
                }
            });
            CheckAnswerCommand = new RelayCommand(_ => CheckCurrentAnswer());
            QuizPrimaryActionCommand = new RelayCommand(_ => HandleQuizPrimaryActionAsync());

            GoToQuizQuestionCommand = new RelayCommand(parameter =>
            {
                int target;
                if (parameter is int number)
                    target = number;
                else if (parameter is QuizQuestionViewModel question)
                    target = QuizQuestions.IndexOf(question);
                else return;
                // A question that is not in the list gives IndexOf -1, and that is ignored here
                // like any other out-of-range number.
                if (target >= 0 && target < QuizQuestions.Count)
                    QuizCurrentIndex = target;
            });

            OpenExamPaperPdfCommand = new RelayCommand(parameter =>
            {
                if (parameter is string pdfUrl && !string.IsNullOrWhiteSpace(pdfUrl))
                {
                    PdfViewerTitle = "Exam Paper";
                    IsPdfViewerVisible = true;
                    PdfViewerRequested?.Invoke(this, pdfUrl);
                }
            });
            OpenLibraryBookCommand = new RelayCommand(parameter =>
            {
                if (parameter is LibraryBookCardViewModel book && !string.IsNullOrWhiteSpace(book.PdfUrl))
                {
                    PdfViewerTitle = book.BookTitle;
                    IsPdfViewerVisible = true;
                    PdfViewerRequested?.Invoke(this, book.PdfUrl);
                }
            });
            ClosePdfViewerCommand = new RelayCommand(_ =>
            {
                IsPdfViewerVisible = false;
                // A null path tells the viewer host to release the open PDF.
                PdfViewerRequested?.Invoke(this, null);
            });
            NavigateFeatureCardCommand = new RelayCommand(parameter =>
            {
                if (parameter is DashboardActionCardViewModel card)
                {
                    // Routing depends on the exact card titles built for the dashboard. A card
                    // whose title does not match does nothing.
                    if (card.Title == "Learn with Animation") SelectSection(AppSection.Learn);
                    else if (card.Title == "QuizzBuddy AI") SelectSection(AppSection.AiQuiz);
                    else if (card.Title == "Library House") SelectSection(AppSection.Library);
                    else if (card.Title == "Re-learn") SelectSection(AppSection.ReLearn);
                }
            });
            PracticeAgainCommand = new RelayCommand(_ => { SelectSection(AppSection.Learn); });
            RemoveBookmarkCommand = new RelayCommand(parameter => { if (parameter is BookmarkItemViewModel item) { _ = RemoveBookmarkItemAsync(item); } });
            UpgradePlanCommand = new RelayCommand(parameter =>
            {
                string planName = parameter is SubscriptionPlanViewModel plan ? plan.PlanName : "this plan";
                MessageBox.Show("To upgrade to " + planName + ", please contact our sales team:\nPhone: +91 00000 00000\nEmail: sales@tutoring.example", "Upgrade Plan", MessageBoxButton.OK, MessageBoxImage.Information);
            });

            RetryClockCheckCommand = new RelayCommand(_ => RetryClockCheckAsync());

            RetrySystemTimeCheckCommand = new RelayCommand(async _ =>
            {
                SystemTimeDiagnosticCheckMessage = null;
                SystemTimeDiagnosticDetail = null;
                SystemTimeDiagnosticForceDialogInSimulator = null;

                // The time check service lives on the App object. Under any other Application type
                // the diagnostic is reported as unavailable.
                var service = global::System.Windows.Application.Current is QuameTec.Desktop.Wpf.App currentApp
                    ? currentApp.SystemTimeCheckService
                    : null;
                if (service is null)
                {
                    SystemTimeDiagnosticCheckMessage = "Diagnostic check unavailable on this device.";
                    return;
                }

                var result = await service.RetryAsync();
                switch (result.Kind)
                {
                    case SystemTimeCheckResultKind.YourSystemIsCorrect:
                        SystemTimeDiagnosticCheckMessage = "Your system is working fine. If you are still experiencing the issue, please contact support.";
                        break;
                    case SystemTimeCheckResultKind.InternetConnectionIssue:
                        SystemTimeDiagnosticCheckMessage = "Possibly your internet connection is not working.";
                        break;
                    case SystemTimeCheckResultKind.Inconclusive:
                        SystemTimeDiagnosticCheckMessage = "Unable to determine right now. Please check your connection and try again.";
                        break;
                    case SystemTimeCheckResultKind.NeedsAttention:
                        SystemTimeDiagnosticCheckMessage = result.AffectedOfflineFeaturesDescription is null
                            ? "You may need to update the system clock manually for some services to work."
                            : $"You may need to update the system clock manually for {result.AffectedOfflineFeaturesDescription} to work.";
                        if (result.Diagnostics is not null)
                        {
                            _systemTimeDiagnostics = result.Diagnostics;
                            _systemTimeDiagnosticCachedClockSnapshot = result.CachedClockSnapshotForDisplay;
                            SystemTimeDiagnosticDetail = result.Diagnostics.FormatAffectedServerHttpResults();
                        }
                        if (global::System.Windows.Application.Current is QuameTec.Desktop.Wpf.App clockProbeApp)
                        {
                            // Cached clock drift and display strategy are cleared, so the next
                            // check queries again instead of reusing the result that needed
                            // attention.
                            clockProbeApp.ClockDriftQueryService.ClearCacheForDiagnosticRetry();
                            clockProbeApp.SystemTimeRemediationFlow.ClearDisplayStrategyCache();
                        }
                        // The simulators are reset before being rebuilt from the new diagnostics,
                        // so values from an earlier run never survive.
                        _systemTimeDiagnosticClockSimulator = null;
                        _systemTimeDiagnosticTimezoneSimulator = null;
                        _systemTimeDiagnosticDateTimeSettingsSimulator = null;
                        if (result.Diagnostics is not null)
                        {
                            _systemTimeDiagnosticForceDialogInSimulator = result.Diagnostics.ForceDialogInSimulator;
                        }
                        if (result.Diagnostics is not null)
                        {
                            string existingSnapshotJson = _systemTimeDiagnosticUserSupportSimulator?.SupportSnapshotJson
                                ?? QuameTec.Domain.Helpers.SystemTimeUserSupportDiagnosticTrigger
                                    .NormalizeClockTimezoneSupportSnapshotJson(null);
                            _systemTimeDiagnosticUserSupportSimulator =
                                QuameTec.Domain.Helpers.SystemTimeUserSupportDiagnosticTrigger
                                    .FromDiagnosticJsonPayload(
                                        result.Diagnostics.ForceDialogInSimulator,
                                        existingSnapshotJson);
                            // The rebuilt trigger is marked as not manually requested, because
                            // this came from an automatic retry.
                            _systemTimeDiagnosticUserSupportSimulator = _systemTimeDiagnosticUserSupportSimulator with
                            {
                                IsManuallyRequested = false
                            };
                        }
                        else
                        {
                            _systemTimeDiagnosticUserSupportSimulator = null;
                        }
                        if (result.Diagnostics is not null && _systemTimeDiagnosticForceDialogInSimulator is { } phase3WasSimulator)
                        {
                            var app = global::System.Windows.Application.Current as QuameTec.Desktop.Wpf.App;
                            if (app is not null)
                            {
                                _systemTimeDiagnosticClockSimulator = ClockDateTimeSupportTrigger
                                    .FromDiagnosticJsonPayload(phase3WasSimulator, app.SystemTimeRemediationFlow.LastObservedClockSupport);
                                _systemTimeDiagnosticTimezoneSimulator = app.SystemTimeRemediationFlow
                                    .BuildClockTimezoneSimulatorFromCurrentObservedState(phase3WasSimulator);
                            }
                            else
                            {
                                // Without the App object, the clock simulator is built from a
                                // normalised empty snapshot, and the timezone simulator stays
                                // null.
                                _systemTimeDiagnosticClockSimulator = new ClockDateTimeSupportTrigger(
                                    phase3WasSimulator,
                                    ClockDateTimeSupportTrigger.NormalizeClockSupportSnapshotJson(null));
                            }
                        }
                        break;
                }
            });
            OpenUpdateUrlCommand = new RelayCommand(_ =>
            {
                if (!string.IsNullOrWhiteSpace(_updateUrl))
                {
                    try { Process.Start(_updateUrl); }
                    catch { /* opening the browser is best-effort */ }
                }
            });
            SelectContentTabCommand = new RelayCommand(parameter =>
            {
                int tab;
                // The tab comes either as an int or as a string holding an int. Anything else
                // leaves the tab unchanged.
                if (parameter is int n) tab = n; else if (parameter is string s && int.TryParse(s, out var parsed)) tab = parsed; else return;
                ContentTabIndex = tab;
            });
            SelectExerciseVideoCommand = new RelayCommand(parameter => { if (parameter is LessonVideoItemViewModel item) SelectExerciseVideo(item); });
            SelectChapterTestCommand = new RelayCommand(parameter => { if (parameter is ChapterTestListItemViewModel item) _ = SelectChapterTestAsync(item); });
            StartTestCommand = new RelayCommand(_ => _ = StartTestAsync());
            SelectTestAnswerCommand = new RelayCommand(parameter =>
            {
                if (parameter is not string p) return;
                // The parameter must have the form "index|option". For example, "2|B" sets option
                // B on the third question. A bad index or wrong shape is ignored.
                var parts = p.Split('|');
                if (parts.Length != 2) return;
                if (!int.TryParse(parts[0], out int idx)) return;
                if (idx < 0 || idx >= TestQuestions.Count) return;
                TestQuestions[idx].SelectedOption = parts[1];
                RaiseTestQuestionStateProperties();
            });
            PreviousTestQuestionCommand = new RelayCommand(_ => { if (TestCurrentIndex > 0) TestCurrentIndex--; });
            NextTestQuestionCommand = new RelayCommand(_ => { if (TestCurrentIndex < TestQuestions.Count - 1) TestCurrentIndex++; });
            FinishTestCommand = new RelayCommand(_ => _ = FinishTestAsync());
            BackToTestListCommand = new RelayCommand(_ =>
            {
                IsTestScreenVisible = false;
                IsTestResultVisible = false;
                TestStatusMessage = string.Empty;
                ReplaceItems(TestQuestions, Array.Empty<TestQuestionItemViewModel>());
                _activeTestAttemptId = 0;
            });
            RetryTestCommand = new RelayCommand(_ =>
            {
                IsTestScreenVisible = false;
                IsTestResultVisible = false;
                TestStatusMessage = string.Empty;
                ReplaceItems(TestQuestions, Array.Empty<TestQuestionItemViewModel>());
                _activeTestAttemptId = 0;
            });

            // Log out gracefully when the API reports an unauthorized response.
            ApiEvents.UnauthorizedResponseReceived += OnUnauthorizedResponseReceived;

            // The dashboard is seeded with placeholder content before the async start-up, so the
            // UI has something to show while loading.
            SeedDashboard();
            _ = InitializeAppAsync();
        }
    }
}
