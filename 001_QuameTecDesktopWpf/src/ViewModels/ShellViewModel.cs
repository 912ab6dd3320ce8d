/*
 * Holds the shell's state and three static helpers for a device-revoked marker file. The fields
 * cover injected API clients and services, sign-in and signup input, subscription details,
 * dashboard and report text, quiz and chapter-test progress, PDF and video playback, offline
 * packages, LAN, pairing and master-mode status, and field-install verification. The marker is a
 * file on disk, so it outlives the process and is seen again on the next launch. MarkDeviceRevoked
 * creates the marker, IsDeviceRevoked only tests whether it exists, and ClearDeviceRevokedMarker
 * removes it. All three catch every exception, so a file-system failure never reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Entities;
using QuameTec.Domain.Enums;
using QuameTec.Infrastructure.Diagnostics;

namespace QuameTec.Desktop.Wpf.ViewModels
{
    public sealed partial class ShellViewModel : BaseViewModel
    {
        /// <summary>
        /// The API clients and services marked readonly can be assigned only in a field initializer
        /// or a constructor, so each instance keeps the same dependencies for its whole life.
        /// </summary>
        private readonly IAuthApiClient _authApiClient;
        private readonly IDashboardApiClient _dashboardApiClient;
        private readonly IContentApiClient _contentApiClient;
        private readonly IGeneralApiClient _generalApiClient;
        private readonly IAiQuizApiClient _aiQuizApiClient;
        private readonly IExamPaperApiClient _examPaperApiClient;
        private readonly IChapterTestApiClient _chapterTestApiClient;
        private readonly IRelearnApiClient _relearnApiClient;
        private readonly IBookmarkApiClient _bookmarkApiClient;
        private readonly ISubscriptionPlansApiClient _subscriptionPlansApiClient;
        private readonly ILibraryApiClient _libraryApiClient;
        private readonly IUserSessionStore _userSessionStore;
        /// <summary>
        /// Mutable fields here start at their language defaults until assigned: null for strings
        /// and references, false for bools, 0 for ints and doubles.
        /// </summary>
        private AppSection _selectedSection;
        /// <summary>
        /// A cap of 3 that sits beside the int counter on the next line; that counter starts at 0
        /// as a field default.
        /// </summary>
        private const int MaxAutoDeviceRemovalsPerSignIn = 3;
        private int _autoDeviceRemovalAttempts;
        private string _manageDevicesStatusMessage;

        /// <summary>
        /// Offline credential, install-authorization and content-cleanup services, readonly like
        /// the API clients.
        /// </summary>
        private readonly IOfflineCredentialStore _offlineCredentialStore;
        private readonly IInstallAuthorizationValidator _installAuthorizationValidator;
        private readonly IOfflineContentCleanupService _offlineContentCleanupService;

        private string _loginMobileNumber;
        private string _loginOtp;
        private string _signupFullName;
        private string _signupSchoolName;
        private string _signupCity;
        private string _signupMobileNumber;
        private string _signupOtp;
        /// <summary>
        /// Kept separate from _signupMobileNumber, so the number last used in a signup can differ
        /// from the one currently typed in the form.
        /// </summary>
        private string _lastSignupMobileNumber;
        private LookupItemDto _selectedUserType;
        private LookupItemDto _selectedBoard;
        private LookupItemDto _selectedMedium;
        private LookupItemDto _selectedStandard;
        private string _profileName;
        private string _profileSubtitle;
        private string _profileSchoolName;
        private string _subscriptionPlanName;
        private string _subscriptionSince;
        private string _subscriptionEndDate;
        private string _subscriptionRemainingDays;
        private string _subscriptionStatus;
        /// <summary>
        /// Both flags start false. Until they are set, subscription access counts as unresolved and
        /// premium access as absent.
        /// </summary>
        private bool _hasResolvedSubscriptionAccess;
        private bool _hasPremiumAccess;
        private string _rawSubscriptionEndDate;
        private string _subscriptionFetchDiagnostic;
        /// <summary>
        /// Each DispatcherTimer is null until it is created. A DispatcherTimer raises Tick on the
        /// dispatcher thread it was created on, so tick handlers can update bound properties
        /// directly.
        /// </summary>
        private DispatcherTimer _subscriptionRefreshTimer;
        private DispatcherTimer _usageAutoSyncTimer;
        private string _currentProfileMediumId;
        private string _currentProfileId;
        private string _currentProfileStandardName;
        private string _currentProfileMediumName;
        private string _currentProfileBoardName;
        private string _watermarkPhoneNumber;
        private string _dashboardDateText;
        private string _dashboardSectionTitle;
        private string _dashboardSectionSubtitle;
        private string _videoStatusMessage;
        private string _currentVideoTitle;
        private string _currentVideoSubtitle;
        private Uri _currentVideoSource;
        private LessonVideoItemViewModel _selectedLessonVideo;
        private SubjectCardViewModel _selectedSubject;
        private bool _isChapterListVisible;
        private string _chapterSummaryLessonCount;
        private string _chapterSummaryExerciseCount;
        private string _chapterSummaryTestCount;
        private string _subjectEmptyStateMessage;
        private string _chapterEmptyStateMessage;
        private string _lessonEmptyStateMessage;
        private bool _isChapterError;
        /// <summary>
        /// The report text starts as placeholders: "0" for the counts, "--" for score and grade,
        /// and an empty date. The grade colour is a "#RRGGBB" hex string.
        /// </summary>
        private string _reportAiQuizzesText = "0";
        private string _reportChaptersText = "0";
        private string _reportTopicsText = "0";
        private string _reportTestsText = "0";
        private string _reportTotalScoreText = "--";
        private string _reportGradeText = "--";
        private string _reportGradeColor = "#9E9E9E";
        private string _reportDateText = "";
        private SubjectCardViewModel _selectedQuizSubject;
        private bool _isQuizChapterSelectionVisible;
        private string _quizChapterSelectionMessage;
        private string _quizApiStatus;
        private int _activeAttemptId;
        private bool _isQuizScreenVisible;
        private bool _isQuizResultVisible;
        private int _quizCurrentIndex;
        private string _quizResultScoreText;
        private string _quizResultPercentageText;
        private string _quizResultMessage;
        private string _quizResultGrade;
        private string _quizResultGradeColor;
        private string _quizScreenStatusMessage;
        private string _quizRightAnswersText;
        private string _quizWrongAnswersText;
        private bool _isPdfViewerVisible;
        private string _pdfViewerTitle;
        private bool _isPdfLoading;
        private double _pdfLoadingProgressPercent;
        private bool _isPdfLoadingSizeKnown;
        private string _pdfLoadingSizeText;
        private bool _isOfflineLibraryLoading;
        private bool _isFreeTrialBannerVisible;
        private string _freeTrialText;
        private string _monthlyStudyDaysText;
        private string _bookmarksStatusMessage;
        private string _subscriptionPlansStatusMessage;
        private string _libraryHouseStatusMessage;
        private bool _isLibraryHouseLoading;
        private bool _isClockTampered;
        private string _clockTamperedMessage;
        private string _maintenanceMessage;
        private string _updateRequiredMessage;
        private string _updateUrl;
        /// <summary>
        /// Declared as a double, so the 10-minute tolerance can be compared directly with
        /// TimeSpan.TotalMinutes values without a cast.
        /// </summary>
        private const double ClockSkewToleranceMinutes = 10;
        private int _contentTabIndex;
        private string _activeChapterId;
        private int _activeTestId;
        private int _activeTestAttemptId;
        private ChapterTestListItemViewModel _selectedTest;
        private string _testDetailDescription;
        private string _testDetailInstruction;
        private string _testDetailDurationText;
        private string _testDetailQuestionsText;
        private string _testDetailAttemptsText;
        private bool _isTestScreenVisible;
        private bool _isTestResultVisible;
        private int _testCurrentIndex;
        private string _testStatusMessage;
        private string _testResultScoreText;
        private string _testResultPercentageText;
        private string _testResultCorrectText;
        private string _testResultWrongText;
        private string _testResultTotalText;
        /// <summary>
        /// A constant label for the offline drive filter, kept next to _selectedOfflineDriveFilter,
        /// which holds the current selection.
        /// </summary>
        private const string AllDrivesFilterLabel = "All Drives";
        private string _selectedOfflineDriveFilter;
        /// <summary>
        /// A limit of 5 that sits with the _showAllOfflinePackageExpiry flag, which starts false.
        /// </summary>
        private const int OfflinePackageExpiryCollapsedLimit = 5;
        private InstallAuthorizationToken _pendingFieldInstallToken;
        private string _onlineWatermarkPhoneNumber;
        private readonly IFieldInstallApiClient _fieldInstallApiClient;
        private readonly ILicenseSyncService _licenseSyncService;
        private readonly IUsageTrackingService _usageTrackingService;
        private readonly IOfflineIdentitySigner _offlineIdentitySigner;
        private OfflineContentItemDto _currentlyTrackedOfflineItem;
        private DateTime _currentlyTrackedOfflineStartedAtUtc;
        private InstallAuthorizationToken _activeFieldInstallToken;
        /// <summary>
        /// Nullable, so "no anchor time recorded" stays distinct from any real UTC time.
        /// </summary>
        private DateTime? _fieldInstallAnchorServerTimeUtc;
        private bool _fieldInstallTechnicianVerified;
        private bool _fieldInstallEndUserVerified;
        private string _fieldInstallTechnicianMobile;
        private bool _fieldInstallCompletionReported;
        private readonly IUsbDetectionService _usbDetectionService;
        /// <summary>
        /// Null until a scan creates a CancellationTokenSource. A cancelled source cannot be reset,
        /// so each new scan needs a fresh one.
        /// </summary>
        private CancellationTokenSource _offlineScanCancellation;
        private readonly IUsbImportService _usbImportService;
        private readonly IOfflineContentManager _offlineContentManager;
        private readonly ILocalPreferencesStore _localPreferencesStore;
        private readonly IEncryptionService _encryptionService;
        private readonly IDevContentKeyStore _devContentKeyStore;
        private readonly ILicenseManager _licenseManager;
        private readonly IDevLicenseIssuer _devLicenseIssuer;
        private OfflineLicense _currentOfflineLicense;
        private readonly IOfflineStorageLocationService _offlineStorageLocationService;
        private readonly IContentProvider _localContentProvider;
        private readonly IContentProvider _lanContentProvider;
        private readonly ILanConfigurationService _lanConfigurationService;
        private readonly ILanDiscoveryService _lanDiscoveryService;
        private readonly IMasterHostingService _masterHostingService;
        private readonly IPairingDiscoveryService _pairingDiscoveryService;
        private readonly IPairingConfigurationService _pairingConfigurationService;
        private readonly IContentProvider _pairedLanContentProvider;
        private readonly IPairedClientCommandListener _pairedClientCommandListener;
        /// <summary>
        /// Not readonly, unlike the local, LAN and paired-LAN IContentProvider fields, so it can be
        /// pointed at a different provider at run time.
        /// </summary>
        private IContentProvider _activeContentProvider;
        private bool _isLanConnectBusy;
        private string _lanDiscoveryStatusMessage;
        private bool _isOfflineSourceSetupVisible;
        private string _offlineSetupSelectedMode;
        private bool _isAdvancedLanSetupExpanded;
        private string _lanManualPathOrAddress;
        private bool _focusLanShareField;
        private string _pairedMasterConnectionInfo;
        private string _deviceLocalIpAddress;
        private bool _isMasterModeEnabled;
        private string _masterModeStatusMessage;
        private string _masterModeDeviceInfo;
        private string _hierarchySyncStatusMessage;
        /// <summary>
        /// Nullable, so "never synced" stays distinct from any real sync time.
        /// </summary>
        private DateTime? _lastHierarchySyncedAtUtc;
        private bool _isPairingDiscoveryBusy;
        private string _pairingDiscoveryStatusMessage;
        private bool _isPairingConnectBusy;
        private string _pairingStatusMessage;
        private string _pairingManualHostOrIp;
        private bool _isOfflineScanBusy;
        private bool _isOfflineDriveScanning;
        /// <summary>
        /// The cooldown timer works with an int countdown in seconds and a flag that records
        /// whether an install request has already been sent.
        /// </summary>
        private DispatcherTimer _installRequestCooldownTimer;
        private int _installRequestCooldownSecondsRemaining;
        private bool _hasSubmittedInstallRequestOnce;
        private bool _isDuplicateRequestConfirmationVisible;
        private string _offlineStatusMessage;
        private string _deleteErrorMessage;
        private string _packageExpiryNoticeMessage;
        private bool _showAllOfflinePackageExpiry;
        private bool _isOfflinePlaybackActive;
        private string _currentOfflineVideoTitle;
        private string _currentOfflineVideoSubtitle;
        private string _currentOfflineVideoBreadcrumb;
        private bool _isDeviceLockedOut;
        private string _deviceLockedOutMessage;
        private double _offlineImportProgressPercent;
        private string _offlineImportTransferRateMessage;
        private string _offlinePlaybackSourcePath;
        private string _offlineStorageLocationPath;
        private string _offlineStorageLocationMessage;
        private bool _isOfflineStorageLocationWritable;
        private string _offlineSelectedPackage;
        private string _offlineSelectedStandard;
        private string _offlineSelectedSubject;
        private string _offlineSelectedTopic;
        private bool _allowOfflinePackageDeletion;
        private string _deleteConfirmationPackageLabel;
        /// <summary>
        /// Null until a delete is staged. It holds the package ids covered by the pending delete
        /// confirmation.
        /// </summary>
        private List<string> _pendingDeleteScopePackageIds;
        private bool _isOfflineDeleteBusy;
        private double _offlineDeleteProgressPercent;
        /// <summary>
        /// A fixed lowercase phrase kept next to the delete-confirmation label and the busy and
        /// progress fields.
        /// </summary>
        private const string DeleteConfirmationPhrase = "yes i want to delete this package";
        private const string UncategorizedHierarchyLabel = "Uncategorized";
        private DispatcherTimer _pairedSessionRefreshTimer;
        private readonly ISubscriptionAccessService _subscriptionAccessService;
        /// <summary>
        /// Static, so one list is shared by every ShellViewModel in the process and outlives any
        /// single instance. It is null until first assigned, and List&lt;T&gt; is not safe for
        /// concurrent writes.
        /// </summary>
        private static List<EbalbharatiBookRow> _ebalbharatiBooksCache;

        /// <summary>
        /// A get-only auto-property, so it can be set only during construction.
        /// </summary>
        public HelpViewModel HelpViewModel { get; }

        /// <summary>
        /// Records that the device was revoked by writing the current UTC time into the marker
        /// file. Any failure is logged and swallowed, and in that case no marker may exist, so a
        /// later IsDeviceRevoked returns false.
        /// </summary>
        private static void MarkDeviceRevoked()
        {
            try
            {
                // Path.GetDirectoryName returns null for a root path and an empty string when the
                // path has no folder part, so the whitespace check skips creating a directory in
                // those cases.
                var directory = Path.GetDirectoryName(_deviceRevokedMarkerFilePath);
                if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
                {
                    // Directory.CreateDirectory also creates any missing parent folders, so
                    // File.WriteAllText below does not fail with DirectoryNotFoundException.
                    Directory.CreateDirectory(directory);
                }

                // WriteAllText replaces any existing marker. The "o" round-trip format gives an
                // ISO 8601 timestamp with a UTC "Z" suffix. Only the file's existence is ever
                // checked, not this text.
                File.WriteAllText(_deviceRevokedMarkerFilePath, DateTime.UtcNow.ToString("o"));
                // Checking the file again right after the write puts the result into the log, so
                // the log shows whether the marker actually exists.
                var written = File.Exists(_deviceRevokedMarkerFilePath);
                AppErrorLog.Log(
                    "ForcedLogout",
                    "MarkDeviceRevoked wrote " + _deviceRevokedMarkerFilePath +
                    " - exists immediately after write: " + written);
            }
            catch (Exception ex)
            {
                // Not rethrown: the caller carries on even though the marker may be absent.
                AppErrorLog.LogException(
                    "ForcedLogout",
                    "MarkDeviceRevoked failed to write the marker file at " +
                    _deviceRevokedMarkerFilePath + ".",
                    ex);
            }
        }

        /// <summary>
        /// Deletes the marker so that IsDeviceRevoked returns false afterwards. The log message
        /// says a re-verification succeeded.
        /// </summary>
        private static void ClearDeviceRevokedMarker()
        {
            try
            {
                // Deletes and logs only when the marker exists, so calling this with no marker
                // does nothing and writes no log entry.
                if (File.Exists(_deviceRevokedMarkerFilePath))
                {
                    File.Delete(_deviceRevokedMarkerFilePath);
                    AppErrorLog.Log(
                        "ForcedLogout",
                        "ClearDeviceRevokedMarker deleted " + _deviceRevokedMarkerFilePath +
                        " (re-verification succeeded).");
                }
            }
            catch
            {
                // Ignore marker cleanup failures.
            }
        }

        /// <summary>
        /// Reports revocation purely from whether the marker file exists. The timestamp inside it
        /// is not read.
        /// </summary>
        private static bool IsDeviceRevoked()
        {
            try
            {
                // File.Exists returns false rather than throwing when the path is invalid or
                // access is denied, so the catch below is a further guard.
                return File.Exists(_deviceRevokedMarkerFilePath);
            }
            catch
            {
                // Any error is reported as "not revoked", so a failed check never blocks the
                // caller.
                return false;
            }
        }
    }
}
