/*
 * Builds the application shell view model in one pass: it stores the injected API clients and
 * services, starts best-effort startup work, creates the observable collections the views bind to,
 * and wires each UI command to its handler. Only the first eight dependencies are required, and
 * every other one may be null. Most commands check for a missing service, either in their
 * can-execute predicate or inside the handler they call. Background startup tasks run on the
 * thread pool and post any user-facing notice back through the WPF dispatcher. The constructor
 * ends by seeding the dashboard and then starting asynchronous initialization without waiting for
 * it.
 */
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
        /// <summary>
        /// Records which login path is in progress. Both ShowWelcomeCommand and ShowLoginCommand
        /// set it back to online login before they change screens.
        /// </summary>
        private LoginFlowKind _loginFlowKind = LoginFlowKind.OnlineLogin;
        /// <summary>
        /// Backing text for the delete-confirmation box. The delete confirm command is enabled only
        /// when this text, after NormalizeForConfirmation, equals DeleteConfirmationPhrase.
        /// </summary>
        private string _deleteConfirmationInputText = string.Empty;

        /// <summary>
        /// The display version is AppBuildVersion with a "v" in front, computed once when the
        /// instance is created.
        /// </summary>
        public string AppVersion { get; } = "v" + AppBuildVersion;
        /// <summary>
        /// Read once from the generated build info, so the value stays fixed for the life of the
        /// view model.
        /// </summary>
        public string AppBuildDate { get; } = Properties.BuildInfo.BuildDate;

        /// <summary>
        /// Takes eight required clients and stores, followed by a long list of optional services
        /// that default to null. Some features, such as LAN sharing, pairing, field install,
        /// license sync and USB import, are used only when their service is supplied. The body runs
        /// in a fixed order: assign fields, start best-effort startup work, build collections and
        /// views, create commands, subscribe to unauthorized API responses, then seed and
        /// initialize.
        /// </summary>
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
            // The required dependencies are stored as given, with no null checks here.
            _authApiClient = authApiClient;
            _dashboardApiClient = dashboardApiClient;
            _contentApiClient = contentApiClient;
            _aiQuizApiClient = aiQuizApiClient;
            _examPaperApiClient = examPaperApiClient;
            _chapterTestApiClient = chapterTestApiClient;
            _relearnApiClient = relearnApiClient;
            _userSessionStore = userSessionStore;
            // This is the only optional dependency that gets a fallback instance. Code that reads
            // _subscriptionAccessService can therefore use it without a null check.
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
            // Both the hosting service and its PairedDevices collection are checked, because
            // either can be null.
            if (_masterHostingService != null && _masterHostingService.PairedDevices != null)
            {
                // Each change to the paired-device collection raises a change notification for
                // MasterPairingLimitText. This keeps the bound limit text current while devices
                // pair or are revoked.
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

            // Content starts from the local provider, which may itself be null. The field is
            // assigned only after all providers have been stored, so it picks up the injected
            // value.
            _activeContentProvider = _localContentProvider;

            // The launch is recorded before any other startup work. A null tracker skips the call,
            // and any exception is swallowed.
            try { _usageTrackingService?.RecordAppLaunch(); }
            catch (Exception) { /* usage tracking is best-effort; never crash startup over it */ }

            // Load the device-wide offline package deletion preference at startup.
            if (_localPreferencesStore != null)
            {
                // If loading throws, _allowOfflinePackageDeletion keeps whatever value it already
                // had.
                try { _allowOfflinePackageDeletion = _localPreferencesStore.Load().AllowOfflinePackageDeletion; }
                catch (Exception) { /* preference is a simple flag; never crash startup over it */ }
            }

            // Offline package expiry warning, checked at every startup without needing internet.
            if (_offlineContentCleanupService != null)
            {
                // The expiry check runs on the thread pool so that it does not hold up
                // construction or the UI thread.
                Task.Run(() =>
                {
                    try
                    {
                        // A null result ends the task quietly, and no notice is shown.
                        OfflineExpiryCheckResultDto result = _offlineContentCleanupService.CheckExpiringPackages();
                        if (result == null) { return; }

                        string? notice = null;
                        // A clock flagged as implausible takes priority: the expired and expiring
                        // lists are ignored and only the clock warning is shown.
                        if (result.ClockLooksImplausible)
                        {
                            notice = "Your system date/time looks incorrect. Offline package expiry can't be checked safely until it's fixed - please correct your system clock.";
                        }
                        else
                        {
                            // The notice is built from up to two sentences, one for expired
                            // packages and one for packages expiring soon. Each sentence is added
                            // only when its list is non-null and non-empty.
                            List<string> parts = new List<string>();
                            if (result.ExpiredPackageTitles != null && result.ExpiredPackageTitles.Count > 0)
                            {
                                // The wording depends on the count. With one title "A", the text
                                // is "1 offline package appears expired: A. If this seems wrong,
                                // ...". With titles "A" and "B", it is "2 offline packages appear
                                // expired: A, B. ...".
                                parts.Add((result.ExpiredPackageTitles.Count == 1 ? "1 offline package appears expired: " : result.ExpiredPackageTitles.Count + " offline packages appear expired: ")
                                    + string.Join(", ", result.ExpiredPackageTitles)
                                    + ". If this seems wrong, check your system clock is set correctly.");
                            }
                            if (result.ExpiringWithinOneDayPackageTitles != null && result.ExpiringWithinOneDayPackageTitles.Count > 0)
                            {
                                // This uses the same singular and plural rule as the expired
                                // sentence, listing the titles that expire within one day.
                                parts.Add((result.ExpiringWithinOneDayPackageTitles.Count == 1 ? "1 offline package will expire within 1 day: " : result.ExpiringWithinOneDayPackageTitles.Count + " offline packages will expire within 1 day: ")
                                    + string.Join(", ", result.ExpiringWithinOneDayPackageTitles) + ".");
                            }
                            // If both sentences are present, they are joined with a space. If
                            // neither is present, notice stays null and no message is posted.
                            if (parts.Count > 0) { notice = string.Join(" ", parts); }
                        }

                        if (notice != null)
                        {
                            // The message is copied to a local variable so the dispatcher callback
                            // does not depend on notice after the task moves on.
                            string capturedMessage = notice;
                            // PackageExpiryNoticeMessage is bound in the UI, so it is set on the
                            // UI thread through the dispatcher. BeginInvoke queues the update
                            // without waiting for it.
                            global::System.Windows.Application.Current.Dispatcher.BeginInvoke(new global::System.Action(() => { PackageExpiryNoticeMessage = capturedMessage; }));
                        }
                    }
                    catch (Exception) { /* expiry check is informational; never crash startup over it */ }
                });
            }

            // Best-effort background license sync and usage report at startup.
            if (_licenseSyncService != null)
            {
                // The sync runs first and the usage report second. Each is wrapped separately, so
                // a failed sync still lets the report run.
                Task.Run(async () =>
                {
                    try
                    {
                        // The current build version is passed so the sync can send it along.
                        // ConfigureAwait(false) keeps the continuation off the UI thread.
                        await _licenseSyncService.SyncNowAsync(AppBuildVersion).ConfigureAwait(false);
                    }
                    catch (Exception) { /* installation revalidation is best-effort; never crash startup over it */ }

                    try { await ReportUsageBestEffortAsync().ConfigureAwait(false); }
                    catch (Exception) { /* best-effort; never crash startup over it */ }

                    // Property-change notifications for the license-sync properties are raised
                    // after both steps, whether or not either step failed.
                    RaiseLicenseSyncPropertiesChanged();
                });

                // The LAN sharing report and the auto-sync timer start only when a license sync
                // service exists.
                ReportLanSharingBestEffort();

                // Periodic best-effort retry of the usage report.
                StartUsageAutoSyncTimer();
            }

            // These collections are created before any command exists, so bound lists and command
            // handlers never see null.
            OfflineDiscoveredLanServers = new ObservableCollection<DiscoveredLanServerDto>();
            OfflineDiscoveredMasters = new ObservableCollection<DiscoveredMasterDto>();
            OfflineDetectedPackages = new ObservableCollection<DetectedOfflinePackageDto>();
            // The default view is the one WPF binds to for OfflineDetectedPackages. Its filter,
            // grouping and sorting therefore apply to every list bound to that collection.
            OfflineDetectedPackagesView = CollectionViewSource.GetDefaultView(OfflineDetectedPackages);
            // The source collection is still empty when the drive filter is attached. By the time
            // items arrive, _selectedOfflineDriveFilter has been set just below.
            OfflineDetectedPackagesView.Filter = FilterDetectedOfflinePackageByDrive;

            // Packages are grouped by Standard. Within each group they are sorted by Standard and
            // then Subject, so group order follows Standard.
            OfflineDetectedPackagesView.GroupDescriptions.Add(new PropertyGroupDescription("Standard"));
            OfflineDetectedPackagesView.SortDescriptions.Add(new SortDescription("Standard", ListSortDirection.Ascending));
            OfflineDetectedPackagesView.SortDescriptions.Add(new SortDescription("Subject", ListSortDirection.Ascending));

            // The drive filter starts with only the all-drives option, and that option is
            // selected. The backing field is set directly, so no property-change notification is
            // raised during construction.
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
            // Counselling requests go through the dashboard client. If that client is null, the
            // callback reports failure by returning false.
            HelpViewModel.SetSubmitCallback(async (request) =>
            {
                if (_dashboardApiClient is null) return false;
                return await _dashboardApiClient.SubmitCounsellingAsync(request).ConfigureAwait(false);
            });

            // Returning to Welcome also ends any field-install session, so no install session
            // stays active after leaving.
            ShowWelcomeCommand = new RelayCommand(_ =>
            {
                _loginFlowKind = LoginFlowKind.OnlineLogin;
                EndFieldInstallSession();
                SetCurrentScreen(AuthScreen.Welcome);
            });

            // Opening online login clears the stored session, the login inputs, the status text
            // and any device-limit state left from an earlier attempt.
            ShowLoginCommand = new RelayCommand(_ =>
            {
                _loginFlowKind = LoginFlowKind.OnlineLogin;
                _userSessionStore.Clear();
                LoginMobileNumber = string.Empty;
                LoginOtp = string.Empty;
                StatusMessage = string.Empty;
                IsDeviceLimitReached = false;
                DeviceLimitDevices.Clear();
                SetCurrentScreen(AuthScreen.Login);
            });

            ShowOfflineLoginCommand = new RelayCommand(async _ => await ShowOfflineLoginAsync());

            ConfirmFieldInstallTokenCommand = new RelayCommand(_ =>
            {
                ConfirmFieldInstallToken();
            });

            // Cancelling token entry drops the pending token and refreshes the field-install
            // bindings before going back to Welcome.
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

            // The request form is reset and shown first. The package catalog then loads in the
            // background without being awaited, so the screen can appear before the catalog is
            // filled.
            ShowFieldInstallRequestsCommand = new RelayCommand(_ =>
            {
                InstallRequestCode = string.Empty;
                InstallRequestStatusText = string.Empty;
                FieldInstallTokenStatusMessage = string.Empty;
                SetCurrentScreen(AuthScreen.FieldInstallTokenEntry);

                _ = LoadPackageCatalogAsync();
            });

            // These commands are disabled when no field-install client was supplied. The same
            // pattern, a can-execute that checks for a service, is used for license sync, profile
            // sync, LAN and pairing below.
            SubmitInstallationRequestCommand = new RelayCommand(SubmitInstallationRequest, _ => _fieldInstallApiClient != null);

            ConfirmSubmitAnotherRequestCommand = new RelayCommand(ConfirmDuplicateInstallationRequest);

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

            CheckInstallationRequestStatusCommand = new RelayCommand(CheckInstallationRequestStatus, _ => _fieldInstallApiClient != null);

            FetchInstallationLicenseCommand = new RelayCommand(FetchInstallationLicense, _ => _fieldInstallApiClient != null);

            SyncLicenseNowCommand = new RelayCommand(SyncLicenseNow, _ => _licenseSyncService != null);

            SyncProfileDetailsNowCommand = new RelayCommand(SyncProfileDetailsNow, _ => _dashboardApiClient != null);

            AcknowledgeFieldInstallCompletionCommand = new RelayCommand(_ =>
            {
                IsFieldInstallCompletionVisible = false;
            });

            // Opening settings first stops offline playback. It then reloads storage, LAN,
            // pairing, IP, license and expiry information so the panel shows fresh data before it
            // is made visible.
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

            SelectLocalContentSourceCommand = new RelayCommand(ChooseLocalContentSource);

            SaveLanSettingsCommand = new RelayCommand(SaveLanSettings, _ => _lanConfigurationService != null);

            TestLanConnectionCommand = new RelayCommand(TestLanConnection, _ => _lanContentProvider != null);

            // Searching is also blocked while a discovery is already running. This relies on the
            // command re-checking IsLanDiscoveryBusy.
            SearchNetworkCommand = new RelayCommand(SearchNetwork, _ => _lanDiscoveryService != null && !IsLanDiscoveryBusy);

            // The async handler runs only for a DiscoveredLanServerDto, and the can-execute
            // predicate rejects any other parameter.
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

            // Toggling master mode is available only when a hosting service exists.
            ToggleMasterModeCommand = new RelayCommand(_ =>
            {
                ToggleMasterMode();
            }, _ => _masterHostingService != null);

            SyncOfflineHierarchyCommand = new RelayCommand(TriggerManualHierarchySync);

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

            SearchForMastersCommand = new RelayCommand(SearchForMasters, _ => _pairingDiscoveryService != null && !IsPairingDiscoveryBusy);

            RequestPairingCommand = new RelayCommand(
                async param => await RequestPairingAsync(param as DiscoveredMasterDto),
                param => param is DiscoveredMasterDto);

            ApplyManualPairingHostCommand = new RelayCommand(ApplyManualPairingHost);

            // Each time the setup panel opens, it starts with LAN settings reloaded, no mode
            // selected and the advanced section collapsed.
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
                // The comparison is ordinal. If "A" is selected, clicking "A" clears the selection
                // to null and clicking "B" selects "B". A non-string parameter becomes null.
                OfflineSetupSelectedMode = string.Equals(OfflineSetupSelectedMode, mode, StringComparison.Ordinal)
                    ? null
                    : mode;
            });

            ToggleAdvancedLanSetupCommand = new RelayCommand(_ =>
            {
                IsAdvancedLanSetupExpanded = !IsAdvancedLanSetupExpanded;
            });

            // Offline logout also stops the paired-session refresh timer, which the plain
            // return-to-Welcome command below does not do.
            OfflineLogoutCommand = new RelayCommand(_ =>
            {
                StopOfflinePlayback();
                StopPairedSessionRefreshTimer();
                IsOfflineSettingsVisible = false;
                SetCurrentScreen(AuthScreen.Welcome);
            });

            ForcedLogoutCommand = new RelayCommand(ForcedLogout);

            ReturnToWelcomeFromOfflineCommand = new RelayCommand(_ =>
            {
                StopOfflinePlayback();
                IsOfflineSettingsVisible = false;
                SetCurrentScreen(AuthScreen.Welcome);
            });

            RescanOfflinePackagesCommand = new RelayCommand(ScanForOfflinePackages);

            StopOfflineScanCommand = new RelayCommand(_ =>
            {
                // Cancellation is requested only if a scan source exists. With no scan running,
                // the command does nothing.
                _offlineScanCancellation?.Cancel();
            });

            // Importing a single package is gated by CanImportSelectedOfflinePackage, which
            // receives the command parameter.
            ImportOfflinePackageCommand = new RelayCommand(
                async param => await ImportOfflinePackageAsync(param as DetectedOfflinePackageDto),
                CanImportSelectedOfflinePackage);

            ImportSelectedOfflinePackagesCommand = new RelayCommand(ImportSelectedOfflinePackages);

            // Selects every signature-verified package.
            SelectAllOfflinePackagesCommand = new RelayCommand(_ =>
            {
                int selected = 0;
                foreach (DetectedOfflinePackageDto package in OfflineDetectedPackages)
                {
                    package.IsSelected = package.IsSignatureVerified;
                    if (package.IsSelected) selected++;
                }

                // For example, if there are three detected packages and two are verified, selected
                // is 2 and the message reads "Selected 2 package(s) ready to import.".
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

            LoadOfflineLibraryCommand = new RelayCommand(LoadOfflineLibrary);

            RefreshInstalledPackagesCommand = new RelayCommand(RefreshOfflineLibrary);

            DismissPackageExpiryNoticeCommand = new RelayCommand(_ => { PackageExpiryNoticeMessage = null; });

            // The flag is flipped directly, so each dependent property is announced by hand to
            // update the list visibility and the toggle label.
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

            // The confirm button stays disabled while a delete is running and until the typed text
            // matches the confirmation phrase after normalization.
            ConfirmDeleteOfflinePackageCommand = new RelayCommand(async _ => await ConfirmDeleteOfflinePackageAsync(), _ => !IsOfflineDeleteBusy
                    && NormalizeForConfirmation(DeleteConfirmationInputText) == DeleteConfirmationPhrase);

            CancelDeleteOfflinePackageCommand = new RelayCommand(_ =>
            {
                CloseDeleteOfflinePackageConfirmation();
            });

            CopyDeleteConfirmationPhraseCommand = new RelayCommand(_ =>
            {
                // Clipboard access can throw, and the failure is ignored because copying is only a
                // convenience.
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

            ManageDevicesCommand = new RelayCommand(async _ => await OpenManageDevicesAsync());

            CloseManageDevicesCommand = new RelayCommand(_ =>
            {
                IsManageDevicesVisible = false;
            });

            RemoveManagedDeviceCommand = new RelayCommand(async param =>
            {
                await RemoveManagedDeviceAsync(param as DeviceInfoViewModel);
            });

            ShowSignUpCommand = new RelayCommand(ExecuteShowSignUp);

            SubmitLoginCommand = new RelayCommand(ExecuteSubmitLogin);

            SubmitLoginOtpCommand = new RelayCommand(ExecuteSubmitLoginOtp);

            SubmitSignUpCommand = new RelayCommand(ExecuteSubmitSignUp);

            SubmitSignUpOtpCommand = new RelayCommand(ExecuteSubmitSignUpOtp);

            OpenProfileCommand = new RelayCommand(_ => { SelectSection(AppSection.Profile); });

            LogoutCommand = new RelayCommand(_ =>
            {
                // Logout runs only if the user answers Yes. Answering No leaves the session
                // untouched.
                var result = MessageBox.Show("Do you want to logout?", "Logout", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes) Logout();
            });

            SwitchProfileCommand = new RelayCommand(async _ => await ShowSwitchProfileDialogAsync());

            // Change Class - lets the user update Board + Standard.
            ChangeClassCommand = new RelayCommand(async _ => await ShowChangeClassDialogAsync());

            ChapterPreferenceCommand = new RelayCommand(_ => { MessageBox.Show("Contact support to update your free chapter preferences.", "Free Chapter Preference", MessageBoxButton.OK, MessageBoxImage.Information); });

            // Add New Profile - placeholder until multi-profile API is available
            AddNewProfileCommand = new RelayCommand(_ =>
            {
                MessageBox.Show("Multiple profile support is coming soon!", "Add New Profile", MessageBoxButton.OK, MessageBoxImage.Information);
            });

            // Menu shortcuts
            MyBookmarksCommand = new RelayCommand(_ => SelectSection(AppSection.Bookmarks));
            DownloadedContentCommand = new RelayCommand(_ =>
            {
                MessageBox.Show("Download content option willl be available soon.", "Downloaded Content", MessageBoxButton.OK, MessageBoxImage.Information);
            });
            SubscriptionsCommand = new RelayCommand(_ => SelectSection(AppSection.SubscriptionPlans));
            ContactSalesCommand = new RelayCommand(_ =>
            {
                MessageBox.Show("Contact our Sales Executive:\nPhone: +91 00000 00000\nEmail: sales@tutoring.example", "Contact Sales", MessageBoxButton.OK, MessageBoxImage.Information);
            });

            // Each of these handlers checks the parameter's type, and any other type is ignored.
            NavigateCommand = new RelayCommand(parameter => { if (parameter is SidebarNavigationItemViewModel item) { SelectSection(item.Section); } });
            SelectLessonVideoCommand = new RelayCommand(parameter => { if (parameter is LessonVideoItemViewModel item) { SelectLessonVideo(item); } });
            SelectSubjectCommand = new RelayCommand(parameter => { if (parameter is SubjectCardViewModel subject) { SelectSubjectForLearning(subject); } });
            SelectSubjectForQuizCommand = new RelayCommand(parameter => { if (parameter is SubjectCardViewModel subject) { SelectSubjectForQuiz(subject); } });
            BackToSubjectsCommand = new RelayCommand(_ => { SelectedSubject = null; IsChapterListVisible = false; ResetChapterSummary(); });
            // The chapter selection and bookmark toggle tasks are started but not awaited, so the
            // command returns at once.
            SelectChapterCommand = new RelayCommand(parameter => { if (parameter is ChapterCardViewModel chapter) { _ = HandleChapterSelectionAsync(chapter); } });
            // Going back empties the video list and clears the current source.
            // VideoSourceRequested is then raised with null so the view can release its player.
            BackToChaptersCommand = new RelayCommand(_ => { IsChapterListVisible = true; ReplaceItems(LessonVideos, Array.Empty<LessonVideoItemViewModel>()); CurrentVideoSource = null; VideoSourceRequested?.Invoke(this, null); });
            ToggleBookmarkCommand = new RelayCommand(parameter => { if (parameter is ChapterCardViewModel chapter) { _ = ToggleBookmarkAsync(chapter); } });
            // A locked chapter opens the subscription purchase dialog instead of being selected.
            // An unlocked chapter toggles its IsSelected flag.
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
            // The question that owns the clicked option is found by reference. All of its options
            // are cleared and then the clicked one is set, so each question keeps a single choice.
            // Questions whose answer has already been checked are skipped and cannot change.
            SelectQuizAnswerCommand = new RelayCommand(parameter =>
            {
                if (parameter is not QuizAnswerOptionViewModel option) return;
                foreach (var question in QuizQuestions)
                {
                    if (question.IsAnswerChecked) continue;
                    if (question.Options is null) continue;
                    foreach (var opt in question.Options)
                        if (ReferenceEquals(opt, option))
                        {
                            foreach (var o in question.Options) o.IsSelected = false;
                            opt.IsSelected = true;
                        }
                }
                RaiseQuizQuestionStateProperties();
            });
            // The index stays within range. For example, with 5 questions, Previous does nothing
            // at index 0 and Next does nothing at index 4.
            PreviousQuizQuestionCommand = new RelayCommand(_ => { if (QuizCurrentIndex > 0) QuizCurrentIndex--; });
            NextQuizQuestionCommand = new RelayCommand(_ => { if (QuizCurrentIndex < QuizQuestions.Count - 1) QuizCurrentIndex++; });
            SubmitQuizCommand = new RelayCommand(_ => { _ = SubmitQuizAsync(); });
            // Retry and Back do the same reset: they hide the quiz and result, clear the message
            // and questions, and set the attempt id to 0.
            RetryQuizCommand = new RelayCommand(_ =>
            {
                IsQuizScreenVisible = false;
                IsQuizResultVisible = false;
                QuizScreenStatusMessage = string.Empty;
                ReplaceItems(QuizQuestions, Array.Empty<QuizQuestionViewModel>());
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
            // Leaving the quiz asks for confirmation first. Only on Yes is the quiz state reset
            // and the dashboard opened.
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

            // Accepts either a question index or the question view model. A question not in the
            // list gives an IndexOf result of -1, which the range check rejects.
            GoToQuizQuestionCommand = new RelayCommand(parameter =>
            {
                int target;
                if (parameter is int number)
                    target = number;
                else if (parameter is QuizQuestionViewModel question)
                    target = QuizQuestions.IndexOf(question);
                else return;
                if (target >= 0 && target < QuizQuestions.Count)
                    QuizCurrentIndex = target;
            });

            // After the viewer opens, the view count is updated for the paper whose question or
            // answer URL matches. If no paper matches, the id passed is null.
            OpenExamPaperPdfCommand = new RelayCommand(parameter =>
            {
                if (parameter is string pdfUrl && !string.IsNullOrWhiteSpace(pdfUrl))
                {
                    PdfViewerTitle = "Exam Paper";
                    IsPdfViewerVisible = true;
                    PdfViewerRequested?.Invoke(this, pdfUrl);
                    _ = UpdateExamPaperViewCountAsync(ExamPapers.FirstOrDefault(p => p.QuestionPdfUrl == pdfUrl || p.AnswerPdfUrl == pdfUrl)?.PaperId);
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
            // Raising PdfViewerRequested with null tells the view to clear the document.
            ClosePdfViewerCommand = new RelayCommand(_ =>
            {
                IsPdfViewerVisible = false;
                PdfViewerRequested?.Invoke(this, null);
            });
            NavigateFeatureCardCommand = new RelayCommand(parameter =>
            {
                if (parameter is DashboardActionCardViewModel card)
                {
                    // The section is chosen by matching the card's exact title. Any other title
                    // does nothing.
                    if (card.Title == "Learn with Animation") SelectSection(AppSection.Learning);
                    else if (card.Title == "QuizzBuddy AI") SelectSection(AppSection.AiQuiz);
                    else if (card.Title == "Library House") SelectSection(AppSection.LibraryHouse);
                    else if (card.Title == "Re-learn") SelectSection(AppSection.Relearn);
                }
            });
            PracticeAgainCommand = new RelayCommand(_ => { SelectSection(AppSection.Learning); });
            RemoveBookmarkCommand = new RelayCommand(parameter => { if (parameter is BookmarkItemViewModel item) { _ = RemoveBookmarkItemAsync(item); } });
            UpgradePlanCommand = new RelayCommand(parameter =>
            {
                // If the parameter is not a plan, the message uses the words "this plan" in place
                // of a plan name.
                string planName = parameter is SubscriptionPlanViewModel plan ? plan.PlanName : "this plan";
                MessageBox.Show("To upgrade to " + planName + ", please contact our sales team:\nPhone: +91 00000 00000\nEmail: sales@tutoring.example", "Upgrade Plan", MessageBoxButton.OK, MessageBoxImage.Information);
            });

            RetryClockCheckCommand = new RelayCommand(_ => RetryClockCheckAsync());

            RetrySystemTimeCheckCommand = new RelayCommand(RetrySystemTimeCheck);
            OpenUpdateUrlCommand = new RelayCommand(_ =>
            {
                // Nothing happens when no update URL is set. A failure to start the browser is
                // swallowed.
                if (!string.IsNullOrWhiteSpace(_updateUrl))
                {
                    try { Process.Start(_updateUrl); }
                    catch { /* opening the browser is best-effort */ }
                }
            });
            SelectContentTabCommand = new RelayCommand(parameter =>
            {
                int tab;
                // Accepts an int or a numeric string, so "2" selects tab 2. Any other parameter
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
                // The parameter has the form "index|option". For example, "3|B" sets question 3's
                // selected option to "B". Any text without exactly one bar, with a non-numeric
                // index or with an out-of-range index is ignored.
                var parts = p.Split('|');
                if (parts.Length != 2) return;
                if (!int.TryParse(parts[0], out int idx)) return;
                if (idx < 0 || idx >= TestQuestions.Count) return;
                TestQuestions[idx].SelectedOption = parts[1];
                RaiseTestQuestionStateProperties();
            });
            // Test navigation is bounded the same way as quiz navigation.
            PreviousTestQuestionCommand = new RelayCommand(_ => { if (TestCurrentIndex > 0) TestCurrentIndex--; });
            NextTestQuestionCommand = new RelayCommand(_ => { if (TestCurrentIndex < TestQuestions.Count - 1) TestCurrentIndex++; });
            FinishTestCommand = new RelayCommand(_ => _ = FinishTestAsync());
            // Back and Retry do the same reset of the test screen, messages, questions and attempt
            // id.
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

            // The dashboard is seeded synchronously before initialization starts.
            // InitializeAppAsync is not awaited, so the constructor returns while startup is still
            // running.
            SeedDashboard();
            _ = InitializeAppAsync();
        }
    }
}
