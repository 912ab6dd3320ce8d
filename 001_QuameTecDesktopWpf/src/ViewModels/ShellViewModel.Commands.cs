using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using QuameTec.Application.DTOs;

namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed partial class ShellViewModel : BaseViewModel
{
    /// <summary>
    /// Subscribers receive the Uri of the video source to load.
    /// </summary>
    public event EventHandler<Uri>? VideoSourceRequested;

    /// <summary>
    /// Subscribers receive the string argument supplied when a PDF viewer is requested.
    /// </summary>
    public event EventHandler<string>? PdfViewerRequested;

    /// <summary>
    /// Every command has a private setter, so commands can only be assigned inside the class. These
    /// auto-properties raise no change notification, so a binding that reads a command before it is
    /// assigned keeps the empty value.
    /// </summary>
    public ICommand ShowWelcomeCommand { get; private set; }
    public ICommand ShowLoginCommand { get; private set; }
    public ICommand ShowOfflineLoginCommand { get; private set; }
    public ICommand ConfirmFieldInstallTokenCommand { get; private set; }
    public ICommand CancelFieldInstallTokenCommand { get; private set; }
    public ICommand EndFieldInstallSessionCommand { get; private set; }
    public ICommand ShowFieldInstallRequestsCommand { get; private set; }
    public ICommand SubmitInstallationRequestCommand { get; private set; }
    public ICommand ConfirmSubmitAnotherRequestCommand { get; private set; }
    public ICommand WaitForApprovalCommand { get; private set; }
    public ICommand AddPackagePickerRowCommand { get; private set; }
    public ICommand RemovePackagePickerRowCommand { get; private set; }
    public ICommand CheckInstallationRequestStatusCommand { get; private set; }
    public ICommand FetchInstallationLicenseCommand { get; private set; }
    public ICommand SyncLicenseNowCommand { get; private set; }
    public ICommand SyncProfileDetailsNowCommand { get; private set; }
    public ICommand AcknowledgeFieldInstallCompletionCommand { get; private set; }
    public ICommand ShowOfflineSettingsCommand { get; private set; }
    public ICommand CloseOfflineSettingsCommand { get; private set; }
    public ICommand SelectLocalContentSourceCommand { get; private set; }
    public ICommand SaveLanSettingsCommand { get; private set; }
    public ICommand TestLanConnectionCommand { get; private set; }
    public ICommand SearchNetworkCommand { get; private set; }
    public ICommand ConnectToDiscoveredServerCommand { get; private set; }
    public ICommand RefreshDiscoveredServerCommand { get; private set; }
    public ICommand ApplyManualLanPathCommand { get; private set; }
    public ICommand ToggleMasterModeCommand { get; private set; }
    public ICommand SyncOfflineHierarchyCommand { get; private set; }
    public ICommand AcceptPairingRequestCommand { get; private set; }
    public ICommand RejectPairingRequestCommand { get; private set; }
    public ICommand RevokePairedDeviceCommand { get; private set; }
    public ICommand SearchForMastersCommand { get; private set; }
    public ICommand RequestPairingCommand { get; private set; }
    public ICommand ApplyManualPairingHostCommand { get; private set; }
    public ICommand ShowOfflineSourceSetupCommand { get; private set; }
    public ICommand CloseOfflineSourceSetupCommand { get; private set; }
    public ICommand SelectOfflineSetupModeCommand { get; private set; }
    public ICommand ToggleAdvancedLanSetupCommand { get; private set; }
    public ICommand OfflineLogoutCommand { get; private set; }
    public ICommand ForcedLogoutCommand { get; private set; }
    public ICommand ReturnToWelcomeFromOfflineCommand { get; private set; }
    public ICommand RescanOfflinePackagesCommand { get; private set; }
    public ICommand StopOfflineScanCommand { get; private set; }
    public ICommand ImportOfflinePackageCommand { get; private set; }
    public ICommand ImportSelectedOfflinePackagesCommand { get; private set; }
    public ICommand SelectAllOfflinePackagesCommand { get; private set; }
    public ICommand UnselectAllOfflinePackagesCommand { get; private set; }
    public ICommand LoadOfflineLibraryCommand { get; private set; }
    public ICommand RefreshInstalledPackagesCommand { get; private set; }
    public ICommand DismissPackageExpiryNoticeCommand { get; private set; }
    public ICommand ToggleShowAllOfflinePackageExpiryCommand { get; private set; }
    public ICommand PlayOfflineContentCommand { get; private set; }
    public ICommand StopOfflinePlaybackCommand { get; private set; }
    public ICommand SelectOfflinePackageCommand { get; private set; }
    public ICommand DeleteOfflinePackageCommand { get; private set; }
    public ICommand DeleteOfflineStandardCommand { get; private set; }
    public ICommand ConfirmDeleteOfflinePackageCommand { get; private set; }
    public ICommand CancelDeleteOfflinePackageCommand { get; private set; }
    public ICommand CopyDeleteConfirmationPhraseCommand { get; private set; }
    public ICommand DeleteOfflineSubjectCommand { get; private set; }
    public ICommand SelectOfflineStandardCommand { get; private set; }
    public ICommand SelectOfflineSubjectCommand { get; private set; }
    public ICommand SelectOfflineTopicCommand { get; private set; }
    public ICommand BackOfflineLevelCommand { get; private set; }

    /// <summary>
    /// Commands for sign-up and device management, grouped apart from the offline and field-install
    /// commands above.
    /// </summary>
    public ICommand ShowSignUpCommand { get; private set; }
    public ICommand RemoveDeviceCommand { get; private set; }
    public ICommand ManageDevicesCommand { get; private set; }
    public ICommand CloseManageDevicesCommand { get; private set; }
    public ICommand RemoveManagedDeviceCommand { get; private set; }

    /// <summary>
    /// Commands for online login, profile, lesson, quiz, test, PDF and update flows.
    /// </summary>
    public ICommand SubmitLoginCommand { get; private set; }
    public ICommand SubmitLoginOtpCommand { get; private set; }
    public ICommand SubmitSignUpCommand { get; private set; }
    public ICommand SubmitSignUpOtpCommand { get; private set; }
    public ICommand OpenProfileCommand { get; private set; }
    public ICommand LogoutCommand { get; private set; }
    public ICommand SwitchProfileCommand { get; private set; }
    public ICommand ChangeClassCommand { get; private set; }
    public ICommand ChapterPreferenceCommand { get; private set; }
    public ICommand AddNewProfileCommand { get; private set; }
    public ICommand MyBookmarksCommand { get; private set; }
    public ICommand DownloadedContentCommand { get; private set; }
    public ICommand SubscriptionsCommand { get; private set; }
    public ICommand ContactSalesCommand { get; private set; }
    public ICommand NavigateCommand { get; private set; }
    public ICommand SelectLessonVideoCommand { get; private set; }
    public ICommand SelectSubjectCommand { get; private set; }
    public ICommand SelectSubjectForQuizCommand { get; private set; }
    public ICommand BackToSubjectsCommand { get; private set; }
    public ICommand SelectChapterCommand { get; private set; }
    public ICommand BackToChaptersCommand { get; private set; }
    public ICommand ToggleBookmarkCommand { get; private set; }
    public ICommand ToggleQuizChapterCommand { get; private set; }
    public ICommand BackToQuizSubjectsCommand { get; private set; }
    public ICommand GenerateAiQuizCommand { get; private set; }
    public ICommand SelectQuizAnswerCommand { get; private set; }
    public ICommand PreviousQuizQuestionCommand { get; private set; }
    public ICommand NextQuizQuestionCommand { get; private set; }
    public ICommand SubmitQuizCommand { get; private set; }
    public ICommand RetryQuizCommand { get; private set; }
    public ICommand BackToQuizChaptersCommand { get; private set; }
    public ICommand ConfirmNavigateHomeCommand { get; private set; }
    public ICommand CheckAnswerCommand { get; private set; }
    public ICommand QuizPrimaryActionCommand { get; private set; }
    public ICommand GoToQuizQuestionCommand { get; private set; }
    public ICommand OpenExamPaperPdfCommand { get; private set; }
    public ICommand OpenLibraryBookCommand { get; private set; }
    public ICommand ClosePdfViewerCommand { get; private set; }
    public ICommand NavigateFeatureCardCommand { get; private set; }
    public ICommand SelectContentTabCommand { get; private set; }
    public ICommand SelectExerciseVideoCommand { get; private set; }
    public ICommand SelectChapterTestCommand { get; private set; }
    public ICommand StartTestCommand { get; private set; }
    public ICommand SelectTestAnswerCommand { get; private set; }
    public ICommand PreviousTestQuestionCommand { get; private set; }
    public ICommand NextTestQuestionCommand { get; private set; }
    public ICommand FinishTestCommand { get; private set; }
    public ICommand BackToTestListCommand { get; private set; }
    public ICommand RetryTestCommand { get; private set; }
    public ICommand PracticeAgainCommand { get; private set; }
    public ICommand RemoveBookmarkCommand { get; private set; }
    public ICommand UpgradePlanCommand { get; private set; }
    public ICommand RetryClockCheckCommand { get; private set; }
    public ICommand RetrySystemTimeCheckCommand { get; private set; }
    public ICommand OpenUpdateUrlCommand { get; private set; }

    /// <summary>
    /// Unlike the PDF loading properties below, these two setters raise PropertyChanged on every
    /// assignment, even when the value is unchanged.
    /// </summary>
    public bool IsPdfViewerVisible
    {
        get => _isPdfViewerVisible;
        set { _isPdfViewerVisible = value; RaisePropertyChanged(nameof(IsPdfViewerVisible)); }
    }

    public string PdfViewerTitle
    {
        get => _pdfViewerTitle;
        set { _pdfViewerTitle = value; RaisePropertyChanged(nameof(PdfViewerTitle)); }
    }

    /// <summary>
    /// The PDF loading indicator is split into separate properties: busy flag, percentage, whether
    /// the total size is known, and the size text. Each one notifies only on a real change, so
    /// repeated progress reports with the same value cause no binding updates.
    /// </summary>
    public bool IsPdfLoading
    {
        get => _isPdfLoading;
        set { if (_isPdfLoading == value) return; _isPdfLoading = value; RaisePropertyChanged(nameof(IsPdfLoading)); }
    }

    public double PdfLoadingProgressPercent
    {
        get => _pdfLoadingProgressPercent;
        // The comparison is exact on double. Setting 42.0 twice raises once, while 42.0 followed
        // by 42.0000001 raises twice.
        set { if (_pdfLoadingProgressPercent == value) return; _pdfLoadingProgressPercent = value; RaisePropertyChanged(nameof(PdfLoadingProgressPercent)); }
    }

    public bool IsPdfLoadingSizeKnown
    {
        get => _isPdfLoadingSizeKnown;
        set { if (_isPdfLoadingSizeKnown == value) return; _isPdfLoadingSizeKnown = value; RaisePropertyChanged(nameof(IsPdfLoadingSizeKnown)); }
    }

    public string PdfLoadingSizeText
    {
        get => _pdfLoadingSizeText;
        set { if (_pdfLoadingSizeText == value) return; _pdfLoadingSizeText = value; RaisePropertyChanged(nameof(PdfLoadingSizeText)); }
    }

    /// <summary>
    /// Busy flag for loading the offline library; repeated assignments of the same value are
    /// ignored.
    /// </summary>
    public bool IsOfflineLibraryLoading
    {
        get => _isOfflineLibraryLoading;
        set { if (_isOfflineLibraryLoading == value) return; _isOfflineLibraryLoading = value; RaisePropertyChanged(nameof(IsOfflineLibraryLoading)); }
    }
    /// <summary>
    /// These collections are auto-properties with private setters that raise no notification.
    /// Swapping in a new instance after bindings attach goes unseen, so changes must be made to the
    /// existing collection itself.
    /// </summary>
    public ObservableCollection<LookupItemDto> UserTypes { get; private set; }
    public ObservableCollection<LookupItemDto> Boards { get; private set; }
    public ObservableCollection<LookupItemDto> Mediums { get; private set; }
    public ObservableCollection<LookupItemDto> Standards { get; private set; }
    public ObservableCollection<SidebarNavigationItemViewModel> NavigationItems { get; private set; }
    public ObservableCollection<DashboardMetricCardViewModel> MetricCards { get; private set; }
    public ObservableCollection<DashboardActionCardViewModel> FeatureCards { get; private set; }
    public ObservableCollection<LessonProgressCardViewModel> LessonProgressItems { get; private set; }
    public ObservableCollection<ExamPaperCardViewModel> ExamPapers { get; private set; }
    public ObservableCollection<LibraryBookCardViewModel> LibraryBooks { get; private set; }

    /// <summary>
    /// Both library-house properties can only be set inside the class and notify only when the
    /// value actually changes.
    /// </summary>
    public string LibraryHouseStatusMessage
    {
        get => _libraryHouseStatusMessage;
        private set { if (_libraryHouseStatusMessage == value) return; _libraryHouseStatusMessage = value; RaisePropertyChanged(nameof(LibraryHouseStatusMessage)); }
    }

    public bool IsLibraryHouseLoading
    {
        get => _isLibraryHouseLoading;
        private set { if (_isLibraryHouseLoading == value) return; _isLibraryHouseLoading = value; RaisePropertyChanged(nameof(IsLibraryHouseLoading)); }
    }
    /// <summary>
    /// Source list for both the drive filter options and OfflineDetectedPackagesView. After
    /// changing it, call RefreshOfflineDriveFilterOptions so the drive list and the selection match
    /// the packages.
    /// </summary>
    public ObservableCollection<DetectedOfflinePackageDto> OfflineDetectedPackages { get; private set; }

    /// <summary>
    /// The null! initializer only silences nullable analysis. A real view must be assigned before
    /// SelectedOfflineDriveFilter changes or RefreshOfflineDriveFilterOptions runs, because both
    /// call Refresh on it.
    /// </summary>
    public ICollectionView OfflineDetectedPackagesView { get; private set; } = null!;

    /// <summary>
    /// After a rebuild, the first entry is always AllDrivesFilterLabel, followed by the distinct
    /// drive letters.
    /// </summary>
    public ObservableCollection<string> OfflineDriveFilterOptions { get; private set; }

    public string? SelectedOfflineDriveFilter
    {
        get => _selectedOfflineDriveFilter;
        set
        {
            // This check is ordinal and case-sensitive, so changing "E:" to "e:" counts as a
            // change and triggers a refresh, even though the filter treats them alike.
            if (_selectedOfflineDriveFilter == value) return;
            _selectedOfflineDriveFilter = value;
            RaisePropertyChanged(nameof(SelectedOfflineDriveFilter));
            // Refresh re-runs the view's filter over every package so the visible list matches the
            // new drive.
            OfflineDetectedPackagesView.Refresh();
        }
    }

    /// <summary>
    /// The filter lets everything through when the selection is null, empty or the all-drives
    /// label. Otherwise it keeps only DetectedOfflinePackageDto items whose DriveLetter matches
    /// ignoring case: with the filter at "e:", a package on "E:" passes, while one on "D:" and any
    /// item of another type are rejected.
    /// </summary>
    private bool FilterDetectedOfflinePackageByDrive(object item)
    {
        if (string.IsNullOrEmpty(SelectedOfflineDriveFilter) || SelectedOfflineDriveFilter == AllDrivesFilterLabel)
            return true;

        return item is DetectedOfflinePackageDto p &&
               string.Equals(p.DriveLetter, SelectedOfflineDriveFilter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rebuilds the drive options from the current packages. Blank letters are dropped, duplicates
    /// are merged ignoring case (the first spelling seen is kept), and the rest are sorted.
    /// Example: packages on "E:", "e:", "D:" and "" give the options [all-drives label, "D:",
    /// "E:"].
    /// </summary>
    private void RefreshOfflineDriveFilterOptions()
    {
        var drives = OfflineDetectedPackages
            .Select(p => p.DriveLetter)
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The all-drives label is inserted before the drives, so it always sits at index 0 and the
        // count of real drives is Count minus one.
        OfflineDriveFilterOptions.Clear();
        OfflineDriveFilterOptions.Add(AllDrivesFilterLabel);
        foreach (var d in drives)
            OfflineDriveFilterOptions.Add(d);
        // HasMultipleOfflineDrives is computed from the collection and cannot notify itself, so it
        // is raised here once the list is rebuilt.
        RaisePropertyChanged(nameof(HasMultipleOfflineDrives));

        // A selection that no longer matches any option, such as a drive whose packages have
        // disappeared, must be replaced; a null selection never matches a drive letter.
        if (!OfflineDriveFilterOptions.Contains(SelectedOfflineDriveFilter, StringComparer.OrdinalIgnoreCase))
        {
            // With exactly one drive, that drive is preselected; with zero or several, the
            // all-drives label is used. The new value is in the list and the old one was not, so
            // they differ and the setter refreshes the view itself.
            SelectedOfflineDriveFilter = drives.Count == 1 ? drives[0] : AllDrivesFilterLabel;
        }
        else
        {
            // The selection is still valid, so the setter would not run; refresh explicitly so
            // packages added or removed since the last rebuild are filtered. Each branch therefore
            // refreshes exactly once.
            OfflineDetectedPackagesView.Refresh();
        }
    }

    /// <summary>
    /// The threshold is 2 because the all-drives label takes one slot: two real drives give a Count
    /// of 3, which is true, while a single drive gives 2, which is false.
    /// </summary>
    public bool HasMultipleOfflineDrives => OfflineDriveFilterOptions.Count > 2;
    public ObservableCollection<OfflineContentItemDto> OfflineLibraryItems { get; private set; }
    public ObservableCollection<OfflineHierarchyOptionViewModel> OfflinePackageOptions { get; private set; }
    public ObservableCollection<OfflinePackageExpiryViewModel> OfflinePackageExpiryList { get; private set; }

    /// <summary>
    /// The expiry toggle properties are all computed from _showAllOfflinePackageExpiry and the list
    /// count. None of them notifies on its own, so bindings update only when their names are
    /// raised.
    /// </summary>
    public bool ShowAllOfflinePackageExpiry => _showAllOfflinePackageExpiry;

    /// <summary>
    /// The toggle is offered only when the list has more entries than
    /// OfflinePackageExpiryCollapsedLimit; at or below that limit, the collapsed view already shows
    /// every entry.
    /// </summary>
    public bool CanShowAllOfflinePackageExpiryToggle =>
        OfflinePackageExpiryList != null && OfflinePackageExpiryList.Count > OfflinePackageExpiryCollapsedLimit;

    /// <summary>
    /// With the list collapsed and 12 entries, the label reads "Show all (12)"; once expanded, it
    /// reads "Show less".
    /// </summary>
    public string ShowAllOfflinePackageExpiryToggleLabel =>
        _showAllOfflinePackageExpiry
            ? "Show less"
            : "Show all (" + OfflinePackageExpiryList.Count + ")";

    /// <summary>
    /// A null list yields an empty sequence. Otherwise the list is returned whole when expanded, or
    /// its first OfflinePackageExpiryCollapsedLimit entries when collapsed; Take simply returns
    /// every entry if there are fewer.
    /// </summary>
    public IEnumerable<OfflinePackageExpiryViewModel> OfflinePackageExpiryListVisible
    {
        get
        {
            if (OfflinePackageExpiryList == null)
                return Enumerable.Empty<OfflinePackageExpiryViewModel>();
            return _showAllOfflinePackageExpiry
                ? OfflinePackageExpiryList
                : OfflinePackageExpiryList.Take(OfflinePackageExpiryCollapsedLimit);
        }
    }

    /// <summary>
    /// Options for each level of the offline drill-down (standard, subject, topic) and the lessons
    /// at the deepest level.
    /// </summary>
    public ObservableCollection<OfflineHierarchyOptionViewModel> OfflineStandardOptions { get; private set; }
    public ObservableCollection<OfflineHierarchyOptionViewModel> OfflineSubjectOptions { get; private set; }
    public ObservableCollection<OfflineHierarchyOptionViewModel> OfflineTopicOptions { get; private set; }
    public ObservableCollection<OfflineContentItemDto> OfflineLessonItems { get; private set; }

    /// <summary>
    /// Subscribers receive an OfflineStreamRequest describing the offline content to stream.
    /// </summary>
    public event EventHandler<OfflineStreamRequest>? OfflineStreamRequested;

    /// <summary>
    /// Carries no data; only signals subscribers to scroll the field-install form back to its top.
    /// </summary>
    public event EventHandler? ScrollFieldInstallFormToTopRequested;

    public bool IsOfflinePlaybackActive
    {
        get => _isOfflinePlaybackActive;
        private set
        {
            if (_isOfflinePlaybackActive == value) return;
            _isOfflinePlaybackActive = value;
            RaisePropertyChanged(nameof(IsOfflinePlaybackActive));
            // HasPlayableOfflineVideo simply mirrors this flag, so its name is raised here as
            // well; without it, bindings to the derived property would go stale.
            RaisePropertyChanged(nameof(HasPlayableOfflineVideo));
        }
    }

    public string? CurrentOfflineVideoTitle
    {
        get => _currentOfflineVideoTitle;
        private set { if (_currentOfflineVideoTitle == value) return; _currentOfflineVideoTitle = value; RaisePropertyChanged(nameof(CurrentOfflineVideoTitle)); }
    }

    public string? CurrentOfflineVideoSubtitle
    {
        get => _currentOfflineVideoSubtitle;
        private set { if (_currentOfflineVideoSubtitle == value) return; _currentOfflineVideoSubtitle = value; RaisePropertyChanged(nameof(CurrentOfflineVideoSubtitle)); }
    }

    public string? CurrentOfflineVideoBreadcrumb
    {
        get => _currentOfflineVideoBreadcrumb;
        private set { if (_currentOfflineVideoBreadcrumb == value) return; _currentOfflineVideoBreadcrumb = value; RaisePropertyChanged(nameof(CurrentOfflineVideoBreadcrumb)); }
    }

    /// <summary>
    /// Computed from IsOfflinePlaybackActive, which raises this name whenever it changes.
    /// </summary>
    public bool HasPlayableOfflineVideo => IsOfflinePlaybackActive;

    /// <summary>
    /// Lockout flag and message are separate properties and can only be set inside the class; each
    /// notifies only on change.
    /// </summary>
    public bool IsDeviceLockedOut
    {
        get => _isDeviceLockedOut;
        private set { if (_isDeviceLockedOut == value) return; _isDeviceLockedOut = value; RaisePropertyChanged(nameof(IsDeviceLockedOut)); }
    }

    public string? DeviceLockedOutMessage
    {
        get => _deviceLockedOutMessage;
        private set { if (_deviceLockedOutMessage == value) return; _deviceLockedOutMessage = value; RaisePropertyChanged(nameof(DeviceLockedOutMessage)); }
    }

    /// <summary>
    /// Two independent busy flags for offline scanning: a general scan-busy state and a
    /// drive-scanning state.
    /// </summary>
    public bool IsOfflineScanBusy
    {
        get => _isOfflineScanBusy;
        private set { if (_isOfflineScanBusy == value) return; _isOfflineScanBusy = value; RaisePropertyChanged(nameof(IsOfflineScanBusy)); }
    }

    public bool IsOfflineDriveScanning
    {
        get => _isOfflineDriveScanning;
        private set { if (_isOfflineDriveScanning == value) return; _isOfflineDriveScanning = value; RaisePropertyChanged(nameof(IsOfflineDriveScanning)); }
    }

    public int InstallRequestCooldownSecondsRemaining
    {
        get => _installRequestCooldownSecondsRemaining;
        private set
        {
            if (_installRequestCooldownSecondsRemaining == value) return;
            _installRequestCooldownSecondsRemaining = value;
            RaisePropertyChanged(nameof(InstallRequestCooldownSecondsRemaining));
            // IsInstallRequestCooldownActive depends on this count, so it is raised on every
            // change. Counting from 1 to 0 flips it to false; 5 to 4 leaves it true but still
            // raises it.
            RaisePropertyChanged(nameof(IsInstallRequestCooldownActive));
        }
    }

    /// <summary>
    /// Visibility of the prompt asking whether to submit a duplicate installation request.
    /// </summary>
    public bool IsDuplicateRequestConfirmationVisible
    {
        get => _isDuplicateRequestConfirmationVisible;
        private set { if (_isDuplicateRequestConfirmationVisible == value) return; _isDuplicateRequestConfirmationVisible = value; RaisePropertyChanged(nameof(IsDuplicateRequestConfirmationVisible)); }
    }

    /// <summary>
    /// Active only while the remaining seconds are positive; both zero and a negative value count
    /// as inactive.
    /// </summary>
    public bool IsInstallRequestCooldownActive => InstallRequestCooldownSecondsRemaining > 0;

    /// <summary>
    /// Status text for offline operations; an unchanged string causes no binding update.
    /// </summary>
    public string OfflineStatusMessage
    {
        get => _offlineStatusMessage;
        private set
        {
            if (_offlineStatusMessage == value) return;
            _offlineStatusMessage = value;
            RaisePropertyChanged(nameof(OfflineStatusMessage));
        }
    }

    public string? PackageExpiryNoticeMessage
    {
        get => _packageExpiryNoticeMessage;
        private set
        {
            if (_packageExpiryNoticeMessage == value) return;
            _packageExpiryNoticeMessage = value;
            RaisePropertyChanged(nameof(PackageExpiryNoticeMessage));
            // HasPackageExpiryNotice is derived from this message and is raised with it, so the
            // notice appears and disappears together with the text.
            RaisePropertyChanged(nameof(HasPackageExpiryNotice));
        }
    }

    /// <summary>
    /// Both null and an empty string mean there is no notice to show.
    /// </summary>
    public bool HasPackageExpiryNotice => !string.IsNullOrEmpty(PackageExpiryNoticeMessage);

    /// <summary>
    /// Import progress and transfer-rate text; each notifies only on an exact change of value.
    /// </summary>
    public double OfflineImportProgressPercent
    {
        get => _offlineImportProgressPercent;
        private set { if (_offlineImportProgressPercent == value) return; _offlineImportProgressPercent = value; RaisePropertyChanged(nameof(OfflineImportProgressPercent)); }
    }

    public string OfflineImportTransferRateMessage
    {
        get => _offlineImportTransferRateMessage;
        private set { if (_offlineImportTransferRateMessage == value) return; _offlineImportTransferRateMessage = value; RaisePropertyChanged(nameof(OfflineImportTransferRateMessage)); }
    }

    /// <summary>
    /// Source path for offline playback; can only be set inside the class.
    /// </summary>
    public string OfflinePlaybackSourcePath
    {
        get => _offlinePlaybackSourcePath;
        private set
        {
            if (_offlinePlaybackSourcePath == value) return;
            _offlinePlaybackSourcePath = value;
            RaisePropertyChanged(nameof(OfflinePlaybackSourcePath));
        }
    }

    /// <summary>
    /// The storage path, its message and the writable flag are set independently, so a maintainer
    /// updating one must update the others to keep them consistent.
    /// </summary>
    public string OfflineStorageLocationPath
    {
        get => _offlineStorageLocationPath;
        private set
        {
            if (_offlineStorageLocationPath == value) return;
            _offlineStorageLocationPath = value;
            RaisePropertyChanged(nameof(OfflineStorageLocationPath));
        }
    }

    public string OfflineStorageLocationMessage
    {
        get => _offlineStorageLocationMessage;
        private set
        {
            if (_offlineStorageLocationMessage == value) return;
            _offlineStorageLocationMessage = value;
            RaisePropertyChanged(nameof(OfflineStorageLocationMessage));
        }
    }

    public bool IsOfflineStorageLocationWritable
    {
        get => _isOfflineStorageLocationWritable;
        private set { if (_isOfflineStorageLocationWritable == value) return; _isOfflineStorageLocationWritable = value; RaisePropertyChanged(nameof(IsOfflineStorageLocationWritable)); }
    }
    public string OfflineSelectedPackage
    {
        get => _offlineSelectedPackage;
        private set
        {
            if (_offlineSelectedPackage == value) return;
            _offlineSelectedPackage = value;
            RaisePropertyChanged(nameof(OfflineSelectedPackage));
            // The four selection setters (package, standard, subject, topic) all call
            // RaiseOfflineDrilldownLevelChanged after their own notification, and only when the
            // value actually changes.
            RaiseOfflineDrilldownLevelChanged();
        }
    }

    public string OfflineSelectedStandard
    {
        get => _offlineSelectedStandard;
        private set
        {
            if (_offlineSelectedStandard == value) return;
            _offlineSelectedStandard = value;
            RaisePropertyChanged(nameof(OfflineSelectedStandard));
            RaiseOfflineDrilldownLevelChanged();
        }
    }

    public string OfflineSelectedSubject
    {
        get => _offlineSelectedSubject;
        private set
        {
            if (_offlineSelectedSubject == value) return;
            _offlineSelectedSubject = value;
            RaisePropertyChanged(nameof(OfflineSelectedSubject));
            RaiseOfflineDrilldownLevelChanged();
        }
    }

    public string OfflineSelectedTopic
    {
        get => _offlineSelectedTopic;
        private set
        {
            if (_offlineSelectedTopic == value) return;
            _offlineSelectedTopic = value;
            RaisePropertyChanged(nameof(OfflineSelectedTopic));
            RaiseOfflineDrilldownLevelChanged();
        }
    }

    public bool AllowOfflinePackageDeletion
    {
        get => _allowOfflinePackageDeletion;
        set
        {
            if (_allowOfflinePackageDeletion == value) return;
            _allowOfflinePackageDeletion = value;
            RaisePropertyChanged(nameof(AllowOfflinePackageDeletion));
            // This setter is public and persists the value through SavePreferences. Because of the
            // equality guard above, assigning the current value again causes no save.
            SavePreferences(p => p.AllowOfflinePackageDeletion = value);
        }
    }

    public string DeleteConfirmationPackageLabel
    {
        get => _deleteConfirmationPackageLabel;
        private set
        {
            if (_deleteConfirmationPackageLabel == value) return;
            _deleteConfirmationPackageLabel = value;
            RaisePropertyChanged(nameof(DeleteConfirmationPackageLabel));
            // IsDeleteConfirmationVisible is derived from this label and is raised with it. A
            // non-null label opens the confirmation; null closes it.
            RaisePropertyChanged(nameof(IsDeleteConfirmationVisible));
        }
    }

    /// <summary>
    /// Only a null label hides the confirmation; an empty string still counts as visible.
    /// </summary>
    public bool IsDeleteConfirmationVisible => DeleteConfirmationPackageLabel is not null;

    public string DeleteConfirmationInputText
    {
        get => _deleteConfirmationInputText;
        set
        {
            if (_deleteConfirmationInputText == value) return;
            _deleteConfirmationInputText = value;
            // Every change to the typed text asks the confirm command to re-evaluate CanExecute,
            // so the confirm button's enabled state follows each keystroke. If the command is not
            // a RelayCommand, or is not yet assigned, the as-cast yields null and nothing happens.
            RaisePropertyChanged(nameof(DeleteConfirmationInputText));
            (ConfirmDeleteOfflinePackageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public bool IsOfflineDeleteBusy
    {
        get => _isOfflineDeleteBusy;
        private set
        {
            if (_isOfflineDeleteBusy == value) return;
            _isOfflineDeleteBusy = value;
            // A change in the busy state also re-queries the confirm command, so the confirm
            // button's enabled state is re-evaluated when a delete starts or ends.
            RaisePropertyChanged(nameof(IsOfflineDeleteBusy));
            (ConfirmDeleteOfflinePackageCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Error text for a failed delete; it notifies only on change.
    /// </summary>
    public string DeleteErrorMessage
    {
        get => _deleteErrorMessage;
        private set { if (_deleteErrorMessage == value) return; _deleteErrorMessage = value; RaisePropertyChanged(nameof(DeleteErrorMessage)); }
    }

    public double OfflineDeleteProgressPercent
    {
        get => _offlineDeleteProgressPercent;
        // This setter uses an inequality test instead of an early return, but behaves the same:
        // notification fires only on an exact change in the double.
        private set { if (_offlineDeleteProgressPercent != value) { _offlineDeleteProgressPercent = value; RaisePropertyChanged(nameof(OfflineDeleteProgressPercent)); } }
    }
}
