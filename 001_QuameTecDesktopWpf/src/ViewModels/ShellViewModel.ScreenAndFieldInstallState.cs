/*
 * Holds the bindable state of the shell view model. That state covers which screen is shown, where
 * the offline library drilldown stands, the field-install request form and its package picker,
 * licence and profile sync, usage export, and LAN content-source settings. Backed properties
 * compare, assign, then raise PropertyChanged. Computed properties raise nothing themselves, so
 * code that changes their inputs must call the matching Raise helper afterwards. The sync methods
 * set a busy flag, await with ConfigureAwait(true) so later property updates run on the captured
 * context, and clear the flag in a finally block.
 */
using QuameTec.Application.DTOs;
using QuameTec.Application.Services;
using QuameTec.Domain.Enums;
using QuameTec.Domain.Entities;
using QuameTec.Infrastructure.Offline.Security;
using QuameTec.Infrastructure.Offline.Storage;
using QuameTec.Application.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Resources;

namespace QuameTec.Desktop.Wpf.ViewModels
{
    public sealed partial class ShellViewModel : BaseViewModel
    {
        /// <summary>
        /// Backing state for the forced-logout delete progress; both fields change only through the
        /// private setters below.
        /// </summary>
        private bool _isForcedLogoutDeleteBusy;
        private double _forcedLogoutDeleteProgressPercent;

        /// <summary>
        /// The setter returns early on an equal value, so bindings get one PropertyChanged per real
        /// change; most backed properties in this class follow the same guard, assign, raise
        /// pattern.
        /// </summary>
        public bool IsForcedLogoutDeleteBusy
        {
            get { return _isForcedLogoutDeleteBusy; }
            private set
            {
                if (_isForcedLogoutDeleteBusy == value)
                    return;
                _isForcedLogoutDeleteBusy = value;
                RaisePropertyChanged("IsForcedLogoutDeleteBusy");
            }
        }

        public double ForcedLogoutDeleteProgressPercent
        {
            get { return _forcedLogoutDeleteProgressPercent; }
            private set
            {
                // The check uses exact double equality, so any change in the progress value raises
                // a notification, however small.
                if (_forcedLogoutDeleteProgressPercent == value)
                    return;
                _forcedLogoutDeleteProgressPercent = value;
                RaisePropertyChanged("ForcedLogoutDeleteProgressPercent");
            }
        }

        /// <summary>
        /// These flags form a ladder that assumes selections are filled in order: package,
        /// standard, subject, topic. Each flag checks only its own level and the next, so package
        /// set with standard null gives only the Standard level. If a deeper selection were set
        /// while a shallower one was null, more than one flag could be true at once.
        /// </summary>
        public bool IsOfflinePackageLevel { get { return OfflineSelectedPackage == null; } }
        public bool IsOfflineStandardLevel { get { return OfflineSelectedPackage != null && OfflineSelectedStandard == null; } }
        public bool IsOfflineSubjectLevel { get { return OfflineSelectedStandard != null && OfflineSelectedSubject == null; } }
        public bool IsOfflineTopicLevel { get { return OfflineSelectedSubject != null && OfflineSelectedTopic == null; } }
        public bool IsOfflineLessonLevel { get { return OfflineSelectedTopic != null; } }
        /// <summary>
        /// Alias for the package level, so the view can bind a back or root state without knowing
        /// which level counts as root.
        /// </summary>
        public bool IsOfflineDrilldownAtRoot { get { return IsOfflinePackageLevel; } }

        public string OfflineBreadcrumb
        {
            get
            {
                // Null or empty selections are dropped before joining. With package "P", standard
                // "S" and the rest null, the result is "P / S". With nothing selected, the result
                // is an empty string.
                IEnumerable<string> parts = new[] { OfflineSelectedPackage, OfflineSelectedStandard, OfflineSelectedSubject, OfflineSelectedTopic }
                    .Where(p => !string.IsNullOrEmpty(p));
                return string.Join(" / ", parts);
            }
        }

        /// <summary>
        /// None of the level flags or the breadcrumb has a setter, so any code that changes an
        /// OfflineSelected value must call this afterwards, or the view keeps showing the old
        /// level.
        /// </summary>
        private void RaiseOfflineDrilldownLevelChanged()
        {
            RaisePropertyChanged("IsOfflinePackageLevel");
            RaisePropertyChanged("IsOfflineStandardLevel");
            RaisePropertyChanged("IsOfflineSubjectLevel");
            RaisePropertyChanged("IsOfflineTopicLevel");
            RaisePropertyChanged("IsOfflineLessonLevel");
            RaisePropertyChanged("IsOfflineDrilldownAtRoot");
            RaisePropertyChanged("OfflineBreadcrumb");
        }

        /// <summary>
        /// Each collection has a private setter and raises no notification when reassigned, so a
        /// view binds to whichever instance is in place at bind time; later changes reach the view
        /// through ObservableCollection events.
        /// </summary>
        public ObservableCollection<LessonVideoItemViewModel> LessonVideos { get; private set; }
        public ObservableCollection<SubjectCardViewModel> Subjects { get; private set; }
        public ObservableCollection<ChapterCardViewModel> Chapters { get; private set; }
        public ObservableCollection<ReportSubjectGradeViewModel> ReportSubjectGrades { get; private set; }
        public ObservableCollection<ReportMonthlyBarViewModel> ReportMonthlyBars { get; private set; }
        public ObservableCollection<SubjectCardViewModel> QuizSubjects { get; private set; }
        public ObservableCollection<QuizChapterSelectionViewModel> QuizChapters { get; private set; }
        public ObservableCollection<QuizQuestionViewModel> QuizQuestions { get; private set; }
        public ObservableCollection<LessonVideoItemViewModel> ExerciseVideos { get; private set; }
        public ObservableCollection<ChapterTestListItemViewModel> ChapterTests { get; private set; }
        public ObservableCollection<TestQuestionItemViewModel> TestQuestions { get; private set; }

        public ObservableCollection<RelearnSubjectCardViewModel> RelearnSubjects { get; private set; }
        public ObservableCollection<BookmarkItemViewModel> BookmarkItems { get; private set; }
        public ObservableCollection<SubscriptionPlanViewModel> SubscriptionPlans { get; private set; }

        private string _relearnStatusMessage;
        /// <summary>
        /// Status text for the relearn area, with a private setter so only this class updates it.
        /// </summary>
        public string RelearnStatusMessage
        {
            get { return _relearnStatusMessage; }
            private set
            {
                if (_relearnStatusMessage == value) return;
                _relearnStatusMessage = value;
                RaisePropertyChanged("RelearnStatusMessage");
            }
        }

        private AuthScreen _currentScreen;
        public AuthScreen CurrentScreen
        {
            get { return _currentScreen; }
            // Every Is...Visible flag below is derived from CurrentScreen, so this setter
            // re-raises all of them. A new AuthScreen value that gets its own visibility property
            // must also be raised here.
            set
            {
                if (_currentScreen == value) return;
                _currentScreen = value;
                RaisePropertyChanged("CurrentScreen");
                RaisePropertyChanged("IsWelcomeVisible");
                RaisePropertyChanged("IsLoginVisible");
                RaisePropertyChanged("IsLoginOtpVisible");
                RaisePropertyChanged("IsSignUpVisible");
                RaisePropertyChanged("IsSignUpOtpVisible");
                RaisePropertyChanged("IsDashboardVisible");
                RaisePropertyChanged("IsAuthVisible");
                RaisePropertyChanged("IsSystemTimeErrorVisible");
                RaisePropertyChanged("IsMaintenanceVisible");
                RaisePropertyChanged("IsUpdateRequiredVisible");
                RaisePropertyChanged("IsLoadingVisible");
                RaisePropertyChanged("IsOfflineLibraryVisible");
                RaisePropertyChanged("IsFieldInstallTokenEntryVisible");
            }
        }

        /// <summary>
        /// Each flag is true for exactly one AuthScreen value.
        /// </summary>
        public bool IsWelcomeVisible { get { return CurrentScreen == AuthScreen.Welcome; } }
        public bool IsLoginVisible { get { return CurrentScreen == AuthScreen.Login; } }
        public bool IsLoginOtpVisible { get { return CurrentScreen == AuthScreen.LoginOtp; } }
        public bool IsSignUpVisible { get { return CurrentScreen == AuthScreen.SignUp; } }
        public bool IsSignUpOtpVisible { get { return CurrentScreen == AuthScreen.SignUpOtp; } }
        public bool IsDashboardVisible { get { return CurrentScreen == AuthScreen.Dashboard; } }
        public bool IsSystemTimeErrorVisible { get { return CurrentScreen == AuthScreen.SystemTimeError; } }
        public bool IsMaintenanceVisible { get { return CurrentScreen == AuthScreen.Maintenance; } }
        public bool IsUpdateRequiredVisible { get { return CurrentScreen == AuthScreen.UpdateRequired; } }
        public bool IsLoadingVisible { get { return CurrentScreen == AuthScreen.Loading; } }
        public bool IsOfflineLibraryVisible { get { return CurrentScreen == AuthScreen.OfflineLibrary; } }
        public bool IsFieldInstallTokenEntryVisible { get { return CurrentScreen == AuthScreen.FieldInstallTokenEntry; } }
        /// <summary>
        /// This flag is an exclusion list rather than a match. Welcome, Login, LoginOtp, SignUp,
        /// SignUpOtp and FieldInstallTokenEntry all make it true, as does any other screen value
        /// not named here. Dashboard, SystemTimeError, Maintenance, UpdateRequired, Loading and
        /// OfflineLibrary make it false.
        /// </summary>
        public bool IsAuthVisible { get { return !IsDashboardVisible && !IsSystemTimeErrorVisible && !IsMaintenanceVisible && !IsUpdateRequiredVisible && !IsLoadingVisible && !IsOfflineLibraryVisible; } }

        private string _fieldInstallTokenStatusMessage;
        /// <summary>
        /// Feedback text for the field-install token entry screen, set only from inside this class.
        /// </summary>
        public string FieldInstallTokenStatusMessage
        {
            get { return _fieldInstallTokenStatusMessage; }
            private set
            {
                if (_fieldInstallTokenStatusMessage == value) return;
                _fieldInstallTokenStatusMessage = value;
                RaisePropertyChanged("FieldInstallTokenStatusMessage");
            }
        }

        private string _installRequestCode;
        /// <summary>
        /// The setter is public so the view can write the code back. BuildUsageReportForExport uses
        /// this value as its first choice for the licence or user id.
        /// </summary>
        public string InstallRequestCode
        {
            get { return _installRequestCode; }
            set
            {
                if (_installRequestCode == value) return;
                _installRequestCode = value;
                RaisePropertyChanged("InstallRequestCode");
            }
        }

        private string _installRequestStatusText;
        /// <summary>
        /// Progress and result text for an install request, shown next to IsInstallRequestBusy.
        /// </summary>
        public string InstallRequestStatusText
        {
            get { return _installRequestStatusText; }
            private set
            {
                if (_installRequestStatusText == value) return;
                _installRequestStatusText = value;
                RaisePropertyChanged("InstallRequestStatusText");
            }
        }

        private bool _isInstallRequestBusy;
        /// <summary>
        /// Busy flag for the install request; the view can bind it to disable input while a request
        /// runs.
        /// </summary>
        public bool IsInstallRequestBusy
        {
            get { return _isInstallRequestBusy; }
            private set
            {
                if (_isInstallRequestBusy == value) return;
                _isInstallRequestBusy = value;
                RaisePropertyChanged("IsInstallRequestBusy");
            }
        }

        private string _newRequestSchoolName;
        /// <summary>
        /// NewRequest properties hold form input for a new install request. Each raises only its
        /// own change, and none is validated here.
        /// </summary>
        public string NewRequestSchoolName
        {
            get { return _newRequestSchoolName; }
            set
            {
                if (_newRequestSchoolName == value) return;
                _newRequestSchoolName = value;
                RaisePropertyChanged("NewRequestSchoolName");
            }
        }

        private string _newRequestSchoolRegion;
        public string NewRequestSchoolRegion
        {
            get { return _newRequestSchoolRegion; }
            set
            {
                if (_newRequestSchoolRegion == value) return;
                _newRequestSchoolRegion = value;
                RaisePropertyChanged("NewRequestSchoolRegion");
            }
        }

        private string _newRequestTechnicianMobile;
        public string NewRequestTechnicianMobile
        {
            get { return _newRequestTechnicianMobile; }
            set
            {
                if (_newRequestTechnicianMobile == value) return;
                _newRequestTechnicianMobile = value;
                RaisePropertyChanged("NewRequestTechnicianMobile");
            }
        }

        private string _newRequestEndUserMobile;
        public string NewRequestEndUserMobile
        {
            get { return _newRequestEndUserMobile; }
            set
            {
                if (_newRequestEndUserMobile == value) return;
                _newRequestEndUserMobile = value;
                RaisePropertyChanged("NewRequestEndUserMobile");
            }
        }

        private string _newRequestEndUserFirstName;
        public string NewRequestEndUserFirstName
        {
            get { return _newRequestEndUserFirstName; }
            set
            {
                if (_newRequestEndUserFirstName == value) return;
                _newRequestEndUserFirstName = value;
                RaisePropertyChanged("NewRequestEndUserFirstName");
            }
        }

        private string _newRequestEndUserSurname;
        public string NewRequestEndUserSurname
        {
            get { return _newRequestEndUserSurname; }
            set
            {
                if (_newRequestEndUserSurname == value) return;
                _newRequestEndUserSurname = value;
                RaisePropertyChanged("NewRequestEndUserSurname");
            }
        }

        private string _newRequestDeploymentType;
        public string NewRequestDeploymentType
        {
            get { return _newRequestDeploymentType; }
            set
            {
                if (_newRequestDeploymentType == value) return;
                _newRequestDeploymentType = value;
                RaisePropertyChanged("NewRequestDeploymentType");
            }
        }

        private string _newRequestPackageIds;
        /// <summary>
        /// All package ids are held as one string here; PackagePickerRows holds the per-row
        /// selections separately.
        /// </summary>
        public string NewRequestPackageIds
        {
            get { return _newRequestPackageIds; }
            set
            {
                if (_newRequestPackageIds == value) return;
                _newRequestPackageIds = value;
                RaisePropertyChanged("NewRequestPackageIds");
            }
        }

        /// <summary>
        /// HasPackageCatalogItems and TotalSelectedPackageCount are computed from this collection
        /// on every read, and nothing here raises them when it or its items change.
        /// </summary>
        public ObservableCollection<SelectablePackageViewModel> AvailablePackages { get; private set; }

        /// <summary>
        /// The selectable packages, organised in groups.
        /// </summary>
        public ObservableCollection<PackageGroupViewModel> PackageGroups { get; private set; }

        /// <summary>
        /// One row per package the installer wants to include.
        /// </summary>
        public ObservableCollection<PackagePickerRowViewModel> PackagePickerRows { get; private set; }

        /// <summary>
        /// If the groups are A, B and C and the rows show A and C, the new row defaults to B. If
        /// all three are shown, it defaults to A. If PackageGroups is empty, the row gets a null
        /// group. Rows with no group do not count as showing one.
        /// </summary>
        private void AddPackagePickerRow()
        {
            // the first package group that no row is already showing; if every group is already shown, just default the new row to the first group.
            HashSet<PackageGroupViewModel> alreadyShown = new HashSet<PackageGroupViewModel>(
                PackagePickerRows
                    .Select(r => r.SelectedGroup)
                    .Where(g => g != null));
            PackageGroupViewModel defaultGroup = PackageGroups.FirstOrDefault(g => !alreadyShown.Contains(g)) ?? PackageGroups.FirstOrDefault();
            PackagePickerRows.Add(new PackagePickerRowViewModel { SelectedGroup = defaultGroup });
        }

        private void RemovePackagePickerRow(PackagePickerRowViewModel row)
        {
            // keep at least one row
            if (row == null || PackagePickerRows.Count <= 1) return;
            // Collection.Remove returns false and changes nothing when the row is not in the
            // collection.
            PackagePickerRows.Remove(row);
        }

        private bool _isPackageCatalogLoading;
        /// <summary>
        /// The setter is public, unlike most flags in this class, so loading code outside this
        /// class can set it.
        /// </summary>
        public bool IsPackageCatalogLoading
        {
            get { return _isPackageCatalogLoading; }
            set
            {
                if (_isPackageCatalogLoading == value) return;
                _isPackageCatalogLoading = value;
                RaisePropertyChanged("IsPackageCatalogLoading");
            }
        }

        public bool HasPackageCatalogItems { get { return AvailablePackages.Count > 0; } }

        /// <summary>
        /// Counts the selected packages by scanning every package on each read, not from a stored
        /// total.
        /// </summary>
        public int TotalSelectedPackageCount { get { return AvailablePackages.Count(p => p.IsSelected); } }

        private string _packageCatalogStatusMessage;
        public string PackageCatalogStatusMessage
        {
            get { return _packageCatalogStatusMessage; }
            set
            {
                if (_packageCatalogStatusMessage == value) return;
                _packageCatalogStatusMessage = value;
                RaisePropertyChanged("PackageCatalogStatusMessage");
            }
        }

        /// <summary>
        /// These properties read the pending token. With no token, the strings read null and the
        /// validity days read 0. Because they are computed, RaiseFieldInstallPropertiesChanged must
        /// be called after the token changes.
        /// </summary>
        public string PendingFieldInstallSchoolName { get { return _pendingFieldInstallToken == null ? null : _pendingFieldInstallToken.SchoolName; } }
        public string PendingFieldInstallDeploymentType { get { return _pendingFieldInstallToken == null ? null : _pendingFieldInstallToken.DeploymentType; } }
        public string PendingFieldInstallRequestId { get { return _pendingFieldInstallToken == null ? null : _pendingFieldInstallToken.RequestId; } }
        public int PendingFieldInstallContentValidityDays { get { return _pendingFieldInstallToken == null ? 0 : _pendingFieldInstallToken.ContentValidityDays; } }
        public bool HasPendingFieldInstallToken { get { return _pendingFieldInstallToken != null; } }

        public string FieldInstallStepLabel
        {
            get
            {
                // The technician step comes first and the end-user step second; any other login
                // flow kind gives an empty label.
                if (_loginFlowKind == LoginFlowKind.FieldInstallTechnician)
                    return "Technician Verification (step 1 of 2)";

                if (_loginFlowKind == LoginFlowKind.FieldInstallEndUser)
                {
                    // Once a technician mobile is known, the end-user label adds that number,
                    // formatted by FormatWatermarkPhone, so the user can see who verified step
                    // one.
                    return string.IsNullOrWhiteSpace(_fieldInstallTechnicianMobile)
                        ? "End-User Verification (step 2 of 2)"
                        : "End-User Verification (step 2 of 2) - Technician: " + FormatWatermarkPhone(_fieldInstallTechnicianMobile);
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// A session counts as active once an active token is present, as opposed to the pending
        /// token above.
        /// </summary>
        public bool IsFieldInstallSessionActive { get { return _activeFieldInstallToken != null; } }

        public string ActiveFieldInstallSummary
        {
            get
            {
                if (_activeFieldInstallToken == null) return string.Empty;

                // The school name and request id always appear. The technician and licence expiry
                // are appended only when known.
                string summary = string.Format("Field Install Session Active - {0} ({1})",
                    _activeFieldInstallToken.SchoolName,
                    _activeFieldInstallToken.RequestId);

                if (!string.IsNullOrWhiteSpace(_fieldInstallTechnicianMobile))
                {
                    summary += " - Technician: " + FormatWatermarkPhone(_fieldInstallTechnicianMobile);
                }

                // Expiry counts from the anchored server time, not the local clock. With
                // ContentValidityDays of 30, it falls 30 days after the anchor, then is converted
                // to local time and formatted day, short month name, year in the current culture.
                // Without an anchor, no expiry is shown.
                if (_fieldInstallAnchorServerTimeUtc.HasValue)
                {
                    DateTime expiresUtc = _fieldInstallAnchorServerTimeUtc.Value.AddDays(_activeFieldInstallToken.ContentValidityDays);
                    summary += " - Licensed until " + expiresUtc.ToLocalTime().ToString("d MMM yyyy");
                }

                return summary;
            }
        }

        private bool _isFieldInstallCompletionVisible;
        /// <summary>
        /// Public setter so the completion panel can be shown and dismissed;
        /// RaiseFieldInstallCompletionPropertiesChanged refreshes the values it displays.
        /// </summary>
        public bool IsFieldInstallCompletionVisible
        {
            get { return _isFieldInstallCompletionVisible; }
            set
            {
                if (_isFieldInstallCompletionVisible == value) return;
                _isFieldInstallCompletionVisible = value;
                RaisePropertyChanged("IsFieldInstallCompletionVisible");
            }
        }

        /// <summary>
        /// The completion values come from the active token, so they read null once no active token
        /// remains.
        /// </summary>
        public string FieldInstallCompletionSchoolName { get { return _activeFieldInstallToken == null ? null : _activeFieldInstallToken.SchoolName; } }
        public string FieldInstallCompletionRequestId { get { return _activeFieldInstallToken == null ? null : _activeFieldInstallToken.RequestId; } }
        public string FieldInstallCompletionTechnician { get { return string.IsNullOrWhiteSpace(_fieldInstallTechnicianMobile) ? null : FormatWatermarkPhone(_fieldInstallTechnicianMobile); } }
        public string FieldInstallCompletionLicensedUntilText
        {
            get
            {
                // A null result needs both the token and the anchor time; otherwise the same
                // anchor-plus-validity-days calculation as ActiveFieldInstallSummary keeps the two
                // texts in agreement.
                if (_activeFieldInstallToken == null || !_fieldInstallAnchorServerTimeUtc.HasValue) return null;
                DateTime expiresUtc = _fieldInstallAnchorServerTimeUtc.Value.AddDays(_activeFieldInstallToken.ContentValidityDays);
                return "Licensed until " + expiresUtc.ToLocalTime().ToString("d MMM yyyy");
            }
        }
        /// <summary>
        /// Reads a fresh status from the licence sync service on every get; reads null when no
        /// service is set.
        /// </summary>
        public string FieldInstallCompletionSyncText { get { return _licenseSyncService == null ? null : _licenseSyncService.GetStatus().SyncDueByText; } }

        /// <summary>
        /// Raises every completion property at once, since all but the visibility flag are computed
        /// and have no setter to raise them.
        /// </summary>
        private void RaiseFieldInstallCompletionPropertiesChanged()
        {
            RaisePropertyChanged("IsFieldInstallCompletionVisible");
            RaisePropertyChanged("FieldInstallCompletionSchoolName");
            RaisePropertyChanged("FieldInstallCompletionRequestId");
            RaisePropertyChanged("FieldInstallCompletionTechnician");
            RaisePropertyChanged("FieldInstallCompletionLicensedUntilText");
            RaisePropertyChanged("FieldInstallCompletionSyncText");
        }

        /// <summary>
        /// Covers the step label, the active session and the pending token, but not the completion
        /// panel, which has its own helper.
        /// </summary>
        private void RaiseFieldInstallPropertiesChanged()
        {
            RaisePropertyChanged("FieldInstallStepLabel");
            RaisePropertyChanged("IsFieldInstallSessionActive");
            RaisePropertyChanged("ActiveFieldInstallSummary");
            RaisePropertyChanged("HasPendingFieldInstallToken");
            RaisePropertyChanged("PendingFieldInstallSchoolName");
            RaisePropertyChanged("PendingFieldInstallDeploymentType");
            RaisePropertyChanged("PendingFieldInstallRequestId");
            RaisePropertyChanged("PendingFieldInstallContentValidityDays");
        }

        /// <summary>
        /// Busy flag for SyncLicenseNowAsync; it is cleared in that method's finally block even
        /// when the sync throws.
        /// </summary>
        private bool _isLicenseSyncBusy;
        public bool IsLicenseSyncBusy
        {
            get { return _isLicenseSyncBusy; }
            private set
            {
                if (_isLicenseSyncBusy == value) return;
                _isLicenseSyncBusy = value;
                RaisePropertyChanged("IsLicenseSyncBusy");
            }
        }

        /// <summary>
        /// Each property calls GetStatus() separately on every read, so one
        /// RaiseLicenseSyncPropertiesChanged can trigger several status reads. With no service, the
        /// flags read false, the day count reads 0 and the texts read null.
        /// </summary>
        public bool HasTrackedLicenseSync { get { return _licenseSyncService != null && _licenseSyncService.GetStatus().HasTrackedLicense; } }
        public bool IsLicenseSyncBlocked { get { return _licenseSyncService != null && _licenseSyncService.GetStatus().IsGracePeriodExpired; } }
        public int LicenseSyncDaysRemaining { get { return _licenseSyncService == null ? 0 : _licenseSyncService.GetStatus().DaysRemainingInGrace; } }
        public string LicenseSyncStatusMessage { get { return _licenseSyncService == null ? null : _licenseSyncService.GetStatus().StatusMessage; } }
        public string LicenseSyncLastSyncedText { get { return _licenseSyncService == null ? null : _licenseSyncService.GetStatus().LastSuccessfulSyncText; } }
        public string LicenseSyncDeviceBindingText { get { return _licenseSyncService == null ? null : _licenseSyncService.GetStatus().DeviceBindingText; } }
        public string LicenseSyncDueByText { get { return _licenseSyncService == null ? null : _licenseSyncService.GetStatus().SyncDueByText; } }

        private void RaiseLicenseSyncPropertiesChanged()
        {
            RaisePropertyChanged("HasTrackedLicenseSync");
            RaisePropertyChanged("IsLicenseSyncBlocked");
            RaisePropertyChanged("LicenseSyncDaysRemaining");
            RaisePropertyChanged("LicenseSyncStatusMessage");
            RaisePropertyChanged("LicenseSyncLastSyncedText");
            RaisePropertyChanged("LicenseSyncDeviceBindingText");
            RaisePropertyChanged("LicenseSyncDueByText");
            // Also re-raises OfflineWatermarkRequestCode so its binding reads it again after a
            // sync.
            RaisePropertyChanged("OfflineWatermarkRequestCode");
        }

        /// <summary>
        /// Steps run in order: licence sync, LAN sharing report, then usage report. If SyncNowAsync
        /// throws, both reports are skipped and the exception reaches the caller. The finally block
        /// still clears the busy flag and refreshes every licence property.
        /// </summary>
        private async Task SyncLicenseNowAsync()
        {
            if (_licenseSyncService == null) return;
            IsLicenseSyncBusy = true;
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the property changes
                // that follow are raised from that same context.
                await _licenseSyncService.SyncNowAsync(AppBuildVersion).ConfigureAwait(true);
                ReportLanSharingBestEffort();
                await ReportUsageBestEffortAsync().ConfigureAwait(true);
            }
            finally
            {
                IsLicenseSyncBusy = false;
                RaiseLicenseSyncPropertiesChanged();
            }
        }

        /// <summary>
        /// Builds the usage report for export from the local usage store and profile, without any network call. Returns an empty report if the usage store is unavailable or fails.
        /// </summary>
        public UsageReportDto BuildUsageReportForExport(
            out string userName,
            out string schoolOrVillage,
            out string licenseOrUserId,
            out string deviceId)
        {
            // Recovery may replace ProfileName, but the name exported just below comes from
            // OfflineIdentityName.
            if (IsPlaceholderProfileName(ProfileName))
            {
                TryRecoverProfileNameSilently();
            }

            // A blank value, or the generic "QuameTec Student" placeholder, is exported as "Not
            // Available" rather than a real-looking name.
            userName = IsPlaceholderProfileName(OfflineIdentityName) ? "Not Available" : OfflineIdentityName;
            // an active field-install session's school takes precedence over the profile's school.
            schoolOrVillage = FirstNonEmpty(
                _activeFieldInstallToken == null ? null : _activeFieldInstallToken.SchoolName,
                ProfileSchoolName);
            // Recovers the watermark phone from local data before it is used as the second
            // fallback for the id below.
            if (string.IsNullOrWhiteSpace(WatermarkPhoneNumber))
            {
                TryRecoverWatermarkPhoneSilently();
            }

            // Arguments are in priority order: install request code, then watermark phone, then
            // the literal "Not Available" as the last resort.
            licenseOrUserId = FirstNonEmpty(InstallRequestCode, WatermarkPhoneNumber, "Not Available");
            // Every MAC address is joined with ", ", so two adapters give "A, B". A null result
            // from the helper becomes an empty string.
            deviceId = string.Join(", ", DeviceFingerprintHelper.GetMacAddresses() ?? new string[0]);

            // All out parameters are assigned before this try, so callers get them even when the
            // report falls back to an empty one.
            try
            {
                return _usageTrackingService != null ? _usageTrackingService.GetUsageReport() : new UsageReportDto();
            }
            catch (System.Exception)
            {
                return new UsageReportDto();
            }
        }

        private bool _isProfileSyncBusy;
        /// <summary>
        /// Busy flag for SyncProfileDetailsNowAsync, cleared in its finally block.
        /// </summary>
        public bool IsProfileSyncBusy
        {
            get { return _isProfileSyncBusy; }
            private set
            {
                if (_isProfileSyncBusy == value) return;
                _isProfileSyncBusy = value;
                RaisePropertyChanged("IsProfileSyncBusy");
            }
        }

        private string _profileSyncStatusMessage;
        public string ProfileSyncStatusMessage
        {
            get { return _profileSyncStatusMessage; }
            private set
            {
                if (_profileSyncStatusMessage == value) return;
                _profileSyncStatusMessage = value;
                RaisePropertyChanged("ProfileSyncStatusMessage");
            }
        }

        /// <summary>
        /// Every outcome, including an exception, ends with a user-facing message in
        /// ProfileSyncStatusMessage. Unlike the licence sync, this method catches its own failures
        /// instead of letting them reach the caller.
        /// </summary>
        private async Task SyncProfileDetailsNowAsync()
        {
            if (_dashboardApiClient == null)
            {
                ProfileSyncStatusMessage = "Sync isn't available on this build.";
                return;
            }

            IsProfileSyncBusy = true;
            ProfileSyncStatusMessage = "Checking for updated profile details...";
            try
            {
                // Prefers the online session token and falls back to the offline credential token.
                // Each store's Load() is called twice, once for the null check and once to read
                // the token.
                string accessToken = FirstNonEmpty(
                    _userSessionStore != null && _userSessionStore.Load() != null ? _userSessionStore.Load().AccessToken : null,
                    _offlineCredentialStore != null && _offlineCredentialStore.Load() != null ? _offlineCredentialStore.Load().AccessToken : null);

                StudentProfileSyncResultDto result = await _dashboardApiClient.TryGetStudentProfileAsync(accessToken).ConfigureAwait(true);

                // Result flags are checked in this order, and each one returns early with its own
                // message. The finally block still clears the busy flag on those returns.
                if (result.NoAccessToken)
                {
                    ProfileSyncStatusMessage = "This device has no saved login session to sync with - sign in online once (Sign Up/Login) to enable syncing.";
                    return;
                }

                if (result.Unauthorized)
                {
                    ProfileSyncStatusMessage = "This device's saved login has expired - sign in online once to refresh it, then try again.";
                    return;
                }

                if (!result.Success || result.Profile == null)
                {
                    ProfileSyncStatusMessage = "Couldn't reach the admin panel - check your connection and try again.";
                    return;
                }

                StudentProfileDto profile = result.Profile;
                // FullName wins when it is not blank; otherwise ProfileName is used, and if both
                // are blank no name update happens.
                string fetchedName = !string.IsNullOrWhiteSpace(profile.FullName) ? profile.FullName : profile.ProfileName;

                bool changed = false;

                if (!string.IsNullOrWhiteSpace(fetchedName))
                {
                    string normalized = NormalizeDashboardProfileName(fetchedName);
                    // The change is judged against OfflineIdentityName, but ProfileName is
                    // assigned and persisted whether or not it changed.
                    if (normalized != OfflineIdentityName) changed = true;

                    ProfileName = normalized;
                    PersistOfflineDisplayNameBestEffort(ProfileName);
                    LockOfflineIdentityNameIfNeeded(ProfileName, true);
                }

                // A blank school from the server keeps the local school; only a non-blank,
                // different value replaces it and counts as a change.
                if (!string.IsNullOrWhiteSpace(profile.SchoolName) && profile.SchoolName != ProfileSchoolName)
                {
                    ProfileSchoolName = profile.SchoolName;
                    changed = true;
                }

                ProfileSyncStatusMessage = changed
                    ? "Profile details updated from the admin panel."
                    : "Already up to date - no changes found.";
            }
            catch (Exception exception)
            {
                // Logged under the "ProfileName" category. The user sees the same message as for
                // an unreachable server, so both cases look alike on screen.
                QuameTec.Infrastructure.Diagnostics.AppErrorLog.LogException("ProfileName", "SyncProfileDetailsNowAsync failed.", exception);
                ProfileSyncStatusMessage = "Couldn't reach the admin panel - check your connection and try again.";
            }
            finally
            {
                IsProfileSyncBusy = false;
            }
        }

        private static bool IsPlaceholderProfileName(string name)
        {
            // Blank names and "QuameTec Student", compared case-insensitively after trimming,
            // both count as placeholders.
            return string.IsNullOrWhiteSpace(name)
                || string.Equals(name.Trim(), "QuameTec Student", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recovers the profile name from locally saved data only: the saved online session first, then a trusted offline credential session. Makes no network call.
        /// </summary>
        private void TryRecoverProfileNameSilently()
        {
            // If the online session yields a name that is still a placeholder after normalising,
            // control falls through to the offline store. If that also fails, ProfileName keeps
            // the placeholder.
            QuameTec.Application.DTOs.AuthResultDto online = _userSessionStore != null ? _userSessionStore.Load() : null;
            if (online != null && online.Session != null && !string.IsNullOrWhiteSpace(online.Session.DisplayName))
            {
                ProfileName = NormalizeDashboardProfileName(online.Session.DisplayName);
                if (!IsPlaceholderProfileName(ProfileName)) return;
            }

            QuameTec.Application.DTOs.AuthResultDto offline = _offlineCredentialStore != null ? _offlineCredentialStore.Load() : null;
            // The offline name is used only when IsOfflineIdentityTrusted accepts the session;
            // unlike the online branch, there is no placeholder re-check after it.
            if (offline != null && offline.Session != null && !string.IsNullOrWhiteSpace(offline.Session.DisplayName)
                && IsOfflineIdentityTrusted(offline.Session))
            {
                ProfileName = NormalizeDashboardProfileName(offline.Session.DisplayName);
            }
        }

        /// <summary>
        /// Best-effort usage report upload after a licence sync. Never throws; failures to send are written to the diagnostics log.
        /// </summary>
        private async Task ReportUsageBestEffortAsync()
        {
            // Both services are needed, because the report is read from one and sent through the
            // other.
            if (_licenseSyncService == null || _usageTrackingService == null) return;

            UsageReportDto report;
            try
            {
                // The read has its own try so that a local read failure returns quietly, while a
                // failure to send below is logged.
                report = _usageTrackingService.GetUsageReport();
            }
            catch (System.Exception)
            {
                // the local usage store could not be read - nothing to send.
                return;
            }

            try
            {
                bool succeeded = await _licenseSyncService.ReportUsageAsync(report).ConfigureAwait(true);
                // A false result is logged like an exception but is not retried here; the next
                // licence sync sends again.
                if (!succeeded)
                {
                    QuameTec.Infrastructure.Diagnostics.AppErrorLog.Log("UsageSync", "ReportUsageAsync returned false - usage data was not sent to the admin panel this attempt.");
                }
            }
            catch (System.Exception ex)
            {
                QuameTec.Infrastructure.Diagnostics.AppErrorLog.LogException("UsageSync", "ReportUsageAsync failed - usage data was not sent to the admin panel this attempt.", ex);
            }
        }

        private string _statusMessage;
        /// <summary>
        /// General status text with a public setter, shared by flows outside this section.
        /// </summary>
        public string StatusMessage
        {
            get { return _statusMessage; }
            set
            {
                if (_statusMessage == value) return;
                _statusMessage = value;
                RaisePropertyChanged("StatusMessage");
            }
        }

        private bool _isBusy;
        /// <summary>
        /// Shared busy flag with a public setter; unlike the dedicated busy flags above, nothing in
        /// this section sets or clears it.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy == value) return;
                _isBusy = value;
                RaisePropertyChanged("IsBusy");
            }
        }

        private bool _isQuizSubjectsLoading;
        public bool IsQuizSubjectsLoading
        {
            get { return _isQuizSubjectsLoading; }
            private set
            {
                if (_isQuizSubjectsLoading == value) return;
                _isQuizSubjectsLoading = value;
                RaisePropertyChanged("IsQuizSubjectsLoading");
            }
        }

        private bool _isDeviceLimitReached;
        /// <summary>
        /// Set when sign-in hits the device limit; DeviceLimitMessage and DeviceLimitDevices carry
        /// the details to show.
        /// </summary>
        public bool IsDeviceLimitReached
        {
            get { return _isDeviceLimitReached; }
            set
            {
                if (_isDeviceLimitReached == value) return;
                _isDeviceLimitReached = value;
                RaisePropertyChanged("IsDeviceLimitReached");
            }
        }

        private string _deviceLimitMessage;
        public string DeviceLimitMessage
        {
            get { return _deviceLimitMessage; }
            set
            {
                if (_deviceLimitMessage == value) return;
                _deviceLimitMessage = value;
                RaisePropertyChanged("DeviceLimitMessage");
            }
        }

        /// <summary>
        /// Devices listed for the device-limit prompt, filled through the collection rather than by
        /// reassignment.
        /// </summary>
        public ObservableCollection<DeviceInfoViewModel> DeviceLimitDevices { get; private set; }

        private bool _isManageDevicesVisible;
        public bool IsManageDevicesVisible
        {
            get { return _isManageDevicesVisible; }
            set
            {
                if (_isManageDevicesVisible == value) return;
                _isManageDevicesVisible = value;
                RaisePropertyChanged("IsManageDevicesVisible");
            }
        }

        private bool _isOfflineSettingsVisible;
        public bool IsOfflineSettingsVisible
        {
            get { return _isOfflineSettingsVisible; }
            set
            {
                if (_isOfflineSettingsVisible == value) return;
                _isOfflineSettingsVisible = value;
                RaisePropertyChanged("IsOfflineSettingsVisible");
            }
        }

        private ContentSourceMode _selectedContentSourceMode;
        /// <summary>
        /// Raises the two mode flags as well, since they are computed from this value. A mode other
        /// than Local or Lan makes both flags false.
        /// </summary>
        public ContentSourceMode SelectedContentSourceMode
        {
            get { return _selectedContentSourceMode; }
            private set
            {
                if (_selectedContentSourceMode == value) return;
                _selectedContentSourceMode = value;
                RaisePropertyChanged("SelectedContentSourceMode");
                RaisePropertyChanged("IsLocalContentSourceMode");
                RaisePropertyChanged("IsLanContentSourceMode");
            }
        }

        public bool IsLocalContentSourceMode { get { return SelectedContentSourceMode == ContentSourceMode.Local; } }
        public bool IsLanContentSourceMode { get { return SelectedContentSourceMode == ContentSourceMode.Lan; } }

        /// <summary>
        /// Field initializers run at construction and cannot call instance members, which is why
        /// the settings readers are static. The primary LAN IP is tried first, and the server name
        /// is used when that setting is missing or blank.
        /// </summary>
        private string _lanHostOrIp = ReadSettingValue("PrimaryLanIpAddress") ?? ReadSettingValue("LanServerName");
        /// <summary>
        /// Computed from the LAN content provider field on each read, with no change notification
        /// here.
        /// </summary>
        public bool IsLanContentSourceAvailable { get { return _lanContentProvider != null; } }
        public string LanHostOrIp { get { return _lanHostOrIp; } set { if (_lanHostOrIp == value) return; _lanHostOrIp = value; RaisePropertyChanged("LanHostOrIp"); } }

        private string _lanSharedFolderName = ReadSettingValue("LanSharedFolderName");
        public string LanSharedFolderName { get { return _lanSharedFolderName; } set { if (_lanSharedFolderName == value) return; _lanSharedFolderName = value; RaisePropertyChanged("LanSharedFolderName"); } }

        private string _lanUsername = ReadSettingValue("LanUsername");
        public string LanUsername { get { return _lanUsername; } set { if (_lanUsername == value) return; _lanUsername = value; RaisePropertyChanged("LanUsername"); } }

        /// <summary>
        /// The password is read from settings through a shared key constant. This setter, like the
        /// other LAN setters, only updates the field and notifies, with no write back to settings.
        /// </summary>
        private string _lanPassword = ReadSettingValue(QuameTec.Infrastructure.Sharing.Configuration.LanCredentialPersistenceSettingKeys.Password);
        public string LanPassword { get { return _lanPassword; } set { if (_lanPassword == value) return; _lanPassword = value; RaisePropertyChanged("LanPassword"); } }

        /// <summary>
        /// Read through ServiceRegistry.ReadBoolean, which takes no default here.
        /// </summary>
        private bool _lanRequiresCredentials = ReadBooleanSettingValue(QuameTec.Infrastructure.Sharing.Configuration.LanCredentialPersistenceSettingKeys.RequiresCredentials);
        public bool LanRequiresCredentials { get { return _lanRequiresCredentials; } set { if (_lanRequiresCredentials == value) return; _lanRequiresCredentials = value; RaisePropertyChanged("LanRequiresCredentials"); } }

        private string _lanTestConnectionStatusMessage;
        /// <summary>
        /// Result text for a LAN connection test, settable only from this class.
        /// </summary>
        public string LanTestConnectionStatusMessage { get { return _lanTestConnectionStatusMessage; } private set { if (_lanTestConnectionStatusMessage == value) return; _lanTestConnectionStatusMessage = value; RaisePropertyChanged("LanTestConnectionStatusMessage"); } }

        private bool _isLanDiscoveryBusy;
        /// <summary>
        /// Busy flag for LAN discovery, private so only this class toggles it.
        /// </summary>
        public bool IsLanDiscoveryBusy { get { return _isLanDiscoveryBusy; } private set { if (_isLanDiscoveryBusy == value) return; _isLanDiscoveryBusy = value; RaisePropertyChanged("IsLanDiscoveryBusy"); } }

        /// <summary>
        /// appSettings value read by ServiceRegistry; missing or blank reads as null.
        /// </summary>
        private static string ReadSettingValue(string key)
        {
            // Passes null as the default so that callers can chain fallbacks with ??, as the LAN
            // host field does.
            return Bootstrapper.ServiceRegistry.ReadSetting(key, null);
        }

        private static bool ReadBooleanSettingValue(string key)
        {
            // Unlike ReadSettingValue, no default is passed, so what a missing key yields is up to
            // ServiceRegistry.ReadBoolean.
            return Bootstrapper.ServiceRegistry.ReadBoolean(key);
        }
    }
}
