/*
 * Holds the bindable state behind the shell screen: LAN and pairing setup, master hosting, login
 * and signup, profile and subscription, dashboard sections, video playback, quizzes, reports and
 * chapter tests. Each stored property wraps a backing field declared in another part of this
 * partial class. Every setter except the quiz index returns early when the new value equals the
 * old one; otherwise it stores the value and raises PropertyChanged through RaisePropertyChanged.
 * Read-only derived properties are recomputed on every read, so the view only refreshes them when
 * some setter also raises their names, as the login mobile number does for its display text.
 * Choosing a board or a medium starts an asynchronous lookup load, which drives a cascade of
 * dependent selection lists. A few values are read straight from hosting, license and pairing
 * service fields, and fall back to null or defaults when those services are absent.
 */
using System;
using System.Collections.ObjectModel;
using QuameTec.Application.DTOs;
using QuameTec.Domain.Enums;

namespace QuameTec.Desktop.Wpf.ViewModels
{
    public sealed partial class ShellViewModel : BaseViewModel
    {
        /// <summary>
        /// The setter is private, so only this class can change the flag. Because of the early
        /// return, setting true twice in a row raises one notification, not two.
        /// </summary>
        public bool IsLanConnectBusy
        {
            get => _isLanConnectBusy;
            private set
            {
                if (_isLanConnectBusy == value)
                {
                    return;
                }

                _isLanConnectBusy = value;
                RaisePropertyChanged(nameof(IsLanConnectBusy));
            }
        }

        /// <summary>
        /// Strings compare by value with ordinal rules, so assigning an equal string raises
        /// nothing. Null and the empty string count as different, so switching between them does
        /// notify.
        /// </summary>
        public string LanDiscoveryStatusMessage
        {
            get => _lanDiscoveryStatusMessage;
            private set
            {
                if (_lanDiscoveryStatusMessage == value)
                {
                    return;
                }

                _lanDiscoveryStatusMessage = value;
                RaisePropertyChanged(nameof(LanDiscoveryStatusMessage));
            }
        }

        /// <summary>
        /// The setter is public so a two-way binding can write the flag back. Setting true while it
        /// is already true raises no event, so a view waiting for a change to refocus will not see
        /// a second request until the flag goes false first.
        /// </summary>
        public bool FocusLanShareField
        {
            get => _focusLanShareField;
            set
            {
                if (_focusLanShareField == value)
                {
                    return;
                }

                _focusLanShareField = value;
                RaisePropertyChanged(nameof(FocusLanShareField));
            }
        }

        public bool IsOfflineSourceSetupVisible
        {
            get => _isOfflineSourceSetupVisible;
            private set
            {
                if (_isOfflineSourceSetupVisible == value)
                {
                    return;
                }

                _isOfflineSourceSetupVisible = value;
                RaisePropertyChanged(nameof(IsOfflineSourceSetupVisible));
            }
        }

        /// <summary>
        /// The mode is kept as a plain string and compared case-sensitively, so two spellings that
        /// differ only in case are treated as a change and both notify.
        /// </summary>
        public string OfflineSetupSelectedMode
        {
            get => _offlineSetupSelectedMode;
            set
            {
                if (_offlineSetupSelectedMode == value)
                {
                    return;
                }

                _offlineSetupSelectedMode = value;
                RaisePropertyChanged(nameof(OfflineSetupSelectedMode));
            }
        }

        public bool IsAdvancedLanSetupExpanded
        {
            get => _isAdvancedLanSetupExpanded;
            set
            {
                if (_isAdvancedLanSetupExpanded == value)
                {
                    return;
                }

                _isAdvancedLanSetupExpanded = value;
                RaisePropertyChanged(nameof(IsAdvancedLanSetupExpanded));
            }
        }

        /// <summary>
        /// The text is stored exactly as typed. Nothing here trims or validates it; any checking
        /// happens wherever it is read.
        /// </summary>
        public string LanManualPathOrAddress
        {
            get => _lanManualPathOrAddress;
            set
            {
                if (_lanManualPathOrAddress == value)
                {
                    return;
                }

                _lanManualPathOrAddress = value;
                RaisePropertyChanged(nameof(LanManualPathOrAddress));
            }
        }

        /// <summary>
        /// Item adds and removes reach the view through the collection's own change events. The
        /// property itself raises nothing, so code should fill or clear this instance rather than
        /// swap in a new one.
        /// </summary>
        public ObservableCollection<DiscoveredLanServerDto> OfflineDiscoveredLanServers { get; private set; } = new ObservableCollection<DiscoveredLanServerDto>();

        public string PairedMasterConnectionInfo
        {
            get => _pairedMasterConnectionInfo;
            private set
            {
                if (_pairedMasterConnectionInfo == value)
                {
                    return;
                }

                _pairedMasterConnectionInfo = value;
                RaisePropertyChanged(nameof(PairedMasterConnectionInfo));
            }
        }

        public string DeviceLocalIpAddress
        {
            get => _deviceLocalIpAddress;
            private set
            {
                if (_deviceLocalIpAddress == value)
                {
                    return;
                }

                _deviceLocalIpAddress = value;
                RaisePropertyChanged(nameof(DeviceLocalIpAddress));
            }
        }

        public bool IsMasterModeEnabled
        {
            get => _isMasterModeEnabled;
            private set
            {
                if (_isMasterModeEnabled == value)
                {
                    return;
                }

                _isMasterModeEnabled = value;
                RaisePropertyChanged(nameof(IsMasterModeEnabled));
            }
        }

        public string MasterModeStatusMessage
        {
            get => _masterModeStatusMessage;
            private set
            {
                if (_masterModeStatusMessage == value)
                {
                    return;
                }

                _masterModeStatusMessage = value;
                RaisePropertyChanged(nameof(MasterModeStatusMessage));
            }
        }

        public string MasterModeDeviceInfo
        {
            get => _masterModeDeviceInfo;
            private set
            {
                if (_masterModeDeviceInfo == value)
                {
                    return;
                }

                _masterModeDeviceInfo = value;
                RaisePropertyChanged(nameof(MasterModeDeviceInfo));
            }
        }

        public string HierarchySyncStatusMessage
        {
            get => _hierarchySyncStatusMessage;
            private set
            {
                if (_hierarchySyncStatusMessage == value)
                {
                    return;
                }

                _hierarchySyncStatusMessage = value;
                RaisePropertyChanged(nameof(HierarchySyncStatusMessage));
            }
        }

        /// <summary>
        /// A null timestamp gives null text. Otherwise the UTC value is converted to the machine's
        /// local zone and formatted with a two-digit day, short month name, four-digit year and a
        /// 12-hour clock with an AM/PM marker.
        /// </summary>
        public string HierarchyLastSyncedText =>
            _lastHierarchySyncedAtUtc.HasValue
                ? $"Last synced: {_lastHierarchySyncedAtUtc.Value.ToLocalTime():dd MMM yyyy, hh:mm tt}"
                : null;

        /// <summary>
        /// Passes through the hosting service's live collection, so the view binds to the service's
        /// own list. The value is null while no hosting service is set.
        /// </summary>
        public ObservableCollection<PendingPairingRequestDto> MasterPendingRequests =>
            _masterHostingService?.PendingRequests;

        public ObservableCollection<PairedDeviceDto> MasterPairedDevices =>
            _masterHostingService?.PairedDevices;

        /// <summary>
        /// Null when there is no hosting service. A missing paired list counts as 0, and a limit of
        /// 0 or less shows as 50. For example, 3 paired devices and a limit of 0 give "3 of 50
        /// devices paired"; a limit of 10 gives "3 of 10 devices paired".
        /// </summary>
        public string MasterPairingLimitText =>
            _masterHostingService is null
                ? null
                : $"{(_masterHostingService.PairedDevices?.Count ?? 0)} of {(_masterHostingService.MaxPairedClients > 0 ? _masterHostingService.MaxPairedClients : 50)} devices paired";

        /// <summary>
        /// Same pattern as the LAN server list: the collection notifies for item changes and the
        /// property raises nothing for itself.
        /// </summary>
        public ObservableCollection<DiscoveredMasterDto> OfflineDiscoveredMasters { get; private set; } = new ObservableCollection<DiscoveredMasterDto>();

        public bool IsPairingDiscoveryBusy
        {
            get => _isPairingDiscoveryBusy;
            private set
            {
                if (_isPairingDiscoveryBusy == value)
                {
                    return;
                }

                _isPairingDiscoveryBusy = value;
                RaisePropertyChanged(nameof(IsPairingDiscoveryBusy));
            }
        }

        public string PairingDiscoveryStatusMessage
        {
            get => _pairingDiscoveryStatusMessage;
            private set
            {
                if (_pairingDiscoveryStatusMessage == value)
                {
                    return;
                }

                _pairingDiscoveryStatusMessage = value;
                RaisePropertyChanged(nameof(PairingDiscoveryStatusMessage));
            }
        }

        public bool IsPairingConnectBusy
        {
            get => _isPairingConnectBusy;
            private set
            {
                if (_isPairingConnectBusy == value)
                {
                    return;
                }

                _isPairingConnectBusy = value;
                RaisePropertyChanged(nameof(IsPairingConnectBusy));
            }
        }

        public string PairingStatusMessage
        {
            get => _pairingStatusMessage;
            private set
            {
                if (_pairingStatusMessage == value)
                {
                    return;
                }

                _pairingStatusMessage = value;
                RaisePropertyChanged(nameof(PairingStatusMessage));
            }
        }

        /// <summary>
        /// Kept as typed, with no parsing; a host name or an IP address is just a string at this
        /// point.
        /// </summary>
        public string PairingManualHostOrIp
        {
            get => _pairingManualHostOrIp;
            set
            {
                if (_pairingManualHostOrIp == value)
                {
                    return;
                }

                _pairingManualHostOrIp = value;
                RaisePropertyChanged(nameof(PairingManualHostOrIp));
            }
        }

        public string ManageDevicesStatusMessage
        {
            get => _manageDevicesStatusMessage;
            set
            {
                if (_manageDevicesStatusMessage == value)
                {
                    return;
                }

                _manageDevicesStatusMessage = value;
                RaisePropertyChanged(nameof(ManageDevicesStatusMessage));
            }
        }

        public ObservableCollection<DeviceInfoViewModel> ManageDevices { get; private set; } = new ObservableCollection<DeviceInfoViewModel>();

        /// <summary>
        /// The display property formats this number, so the setter raises both names. Otherwise the
        /// formatted text in the view would stay stale after each edit.
        /// </summary>
        public string LoginMobileNumber
        {
            get => _loginMobileNumber;
            set
            {
                if (_loginMobileNumber == value)
                {
                    return;
                }

                _loginMobileNumber = value;
                RaisePropertyChanged(nameof(LoginMobileNumber));
                RaisePropertyChanged(nameof(LoginMobileDisplay));
            }
        }

        public string LoginOtp
        {
            get => _loginOtp;
            set
            {
                if (_loginOtp == value)
                {
                    return;
                }

                _loginOtp = value;
                RaisePropertyChanged(nameof(LoginOtp));
            }
        }

        /// <summary>
        /// The signup fields are stored verbatim. The early return compares case-sensitively, so
        /// changing only the case of a letter still notifies.
        /// </summary>
        public string SignupFullName
        {
            get => _signupFullName;
            set
            {
                if (_signupFullName == value)
                {
                    return;
                }

                _signupFullName = value;
                RaisePropertyChanged(nameof(SignupFullName));
            }
        }

        public string SignupSchoolName
        {
            get => _signupSchoolName;
            set
            {
                if (_signupSchoolName == value)
                {
                    return;
                }

                _signupSchoolName = value;
                RaisePropertyChanged(nameof(SignupSchoolName));
            }
        }

        public string SignupCity
        {
            get => _signupCity;
            set
            {
                if (_signupCity == value)
                {
                    return;
                }

                _signupCity = value;
                RaisePropertyChanged(nameof(SignupCity));
            }
        }

        /// <summary>
        /// Like the login number, this also raises the formatted display name so the view updates
        /// it on every edit.
        /// </summary>
        public string SignupMobileNumber
        {
            get => _signupMobileNumber;
            set
            {
                if (_signupMobileNumber == value)
                {
                    return;
                }

                _signupMobileNumber = value;
                RaisePropertyChanged(nameof(SignupMobileNumber));
                RaisePropertyChanged(nameof(SignupMobileDisplay));
            }
        }

        public string SignupOtp
        {
            get => _signupOtp;
            set
            {
                if (_signupOtp == value)
                {
                    return;
                }

                _signupOtp = value;
                RaisePropertyChanged(nameof(SignupOtp));
            }
        }

        /// <summary>
        /// Lookup items compare by reference, not by content. A new DTO with the same id and text
        /// still counts as a change and raises a notification.
        /// </summary>
        public LookupItemDto SelectedUserType
        {
            get => _selectedUserType;
            set
            {
                if (ReferenceEquals(_selectedUserType, value))
                {
                    return;
                }

                _selectedUserType = value;
                RaisePropertyChanged(nameof(SelectedUserType));
            }
        }

        /// <summary>
        /// Changing the board starts a reload of the medium list that depends on it. Reselecting
        /// the same instance returns early and does not reload.
        /// </summary>
        public LookupItemDto SelectedBoard
        {
            get => _selectedBoard;
            set
            {
                if (ReferenceEquals(_selectedBoard, value))
                {
                    return;
                }

                _selectedBoard = value;
                RaisePropertyChanged(nameof(SelectedBoard));
                // The task is discarded, so the setter returns before the load finishes. The view
                // sees the new board at once, and the medium list fills in later.
                _ = LoadMediumsAsync();
            }
        }

        /// <summary>
        /// Changing the medium triggers the standards load, the next step in the board, medium,
        /// standard cascade.
        /// </summary>
        public LookupItemDto SelectedMedium
        {
            get => _selectedMedium;
            set
            {
                if (ReferenceEquals(_selectedMedium, value))
                {
                    return;
                }

                _selectedMedium = value;
                RaisePropertyChanged(nameof(SelectedMedium));
                // As with the board, the load is not awaited; the standards list fills in after
                // the setter has returned.
                _ = LoadStandardsAsync();
            }
        }

        /// <summary>
        /// The standard ends the cascade, so setting it starts no load.
        /// </summary>
        public LookupItemDto SelectedStandard
        {
            get => _selectedStandard;
            set
            {
                if (ReferenceEquals(_selectedStandard, value))
                {
                    return;
                }

                _selectedStandard = value;
                RaisePropertyChanged(nameof(SelectedStandard));
            }
        }

        /// <summary>
        /// Recomputed from the raw number on each read. It is refreshed only because the number's
        /// setter raises this name.
        /// </summary>
        public string LoginMobileDisplay => FormatMobileDisplay(LoginMobileNumber);

        public string SignupMobileDisplay => FormatMobileDisplay(SignupMobileNumber);

        /// <summary>
        /// Both offline watermark properties read this value as a fallback, so the setter raises
        /// them along with its own name.
        /// </summary>
        public string WatermarkPhoneNumber
        {
            get => _watermarkPhoneNumber;
            set
            {
                if (_watermarkPhoneNumber == value)
                {
                    return;
                }

                _watermarkPhoneNumber = value;
                RaisePropertyChanged(nameof(WatermarkPhoneNumber));
                RaisePropertyChanged(nameof(OfflineWatermarkText));
                RaisePropertyChanged(nameof(OfflineWatermarkRequestCode));
            }
        }

        /// <summary>
        /// Prefers the request code and falls back to the phone number. FirstNonEmpty picks the
        /// first usable entry in that order, so the phone number shows only when no request code is
        /// available.
        /// </summary>
        public string OfflineWatermarkText =>
            FirstNonEmpty(new[] { GetOfflineWatermarkRequestCode(), WatermarkPhoneNumber });

        /// <summary>
        /// Recomputed each time it is read. The view is only told to re-read it when the watermark
        /// phone number changes.
        /// </summary>
        public string OfflineWatermarkRequestCode =>
            GetOfflineWatermarkRequestCode();

        /// <summary>
        /// Tries two sources in order: the license service's tracked request code, then the master
        /// request code from the pairing configuration. A missing service yields null through the
        /// null-conditional operator.
        /// </summary>
        private string GetOfflineWatermarkRequestCode()
        {
            try
            {
                var trackedRequestCode = _licenseSyncService?.GetTrackedRequestCode();
                // A tracked code that is blank or only whitespace is skipped, so the
                // configuration's code is used instead.
                if (!string.IsNullOrWhiteSpace(trackedRequestCode))
                {
                    return trackedRequestCode;
                }

                // If the pairing service exists but GetConfiguration returns null, reading
                // MasterRequestCode throws. The catch below turns that into null.
                return _pairingConfigurationService?.GetConfiguration().MasterRequestCode;
            }
            catch (Exception)
            {
                // Any exception from either service becomes null, so a failed lookup cannot break
                // the watermark binding; the phone number fallback then applies.
                return null;
            }
        }

        /// <summary>
        /// Kept apart from the offline phone number; changing it does not refresh the offline
        /// watermark properties.
        /// </summary>
        public string OnlineWatermarkPhoneNumber
        {
            get => _onlineWatermarkPhoneNumber;
            set
            {
                if (_onlineWatermarkPhoneNumber == value)
                {
                    return;
                }

                _onlineWatermarkPhoneNumber = value;
                RaisePropertyChanged(nameof(OnlineWatermarkPhoneNumber));
            }
        }

        /// <summary>
        /// The initial and the banner greeting are both derived from the name, so the setter raises
        /// all three.
        /// </summary>
        public string ProfileName
        {
            get => _profileName;
            set
            {
                if (_profileName == value)
                {
                    return;
                }

                _profileName = value;
                RaisePropertyChanged(nameof(ProfileName));
                RaisePropertyChanged(nameof(ProfileInitial));
                RaisePropertyChanged(nameof(DashboardBannerGreeting));
            }
        }

        /// <summary>
        /// A null or whitespace name gives "S". Otherwise the name is trimmed and its first
        /// character upper-cased with invariant rules, so "  anna" gives "A". The whitespace check
        /// ensures Trim leaves at least one character to index.
        /// </summary>
        public string ProfileInitial =>
            string.IsNullOrWhiteSpace(_profileName)
                ? "S"
                : char.ToUpperInvariant(_profileName.Trim()[0]).ToString();

        public string ProfileSubtitle
        {
            get => _profileSubtitle;
            set
            {
                if (_profileSubtitle == value)
                {
                    return;
                }

                _profileSubtitle = value;
                RaisePropertyChanged(nameof(ProfileSubtitle));
            }
        }

        public string ProfileSchoolName
        {
            get => _profileSchoolName;
            set
            {
                if (_profileSchoolName == value)
                {
                    return;
                }

                _profileSchoolName = value;
                RaisePropertyChanged(nameof(ProfileSchoolName));
            }
        }

        /// <summary>
        /// Subscription fields hold text that is already formatted, and they are stored as given.
        /// Nothing here parses or computes dates or day counts.
        /// </summary>
        public string SubscriptionPlanName
        {
            get => _subscriptionPlanName;
            set
            {
                if (_subscriptionPlanName == value)
                {
                    return;
                }

                _subscriptionPlanName = value;
                RaisePropertyChanged(nameof(SubscriptionPlanName));
            }
        }

        public string SubscriptionSince
        {
            get => _subscriptionSince;
            set
            {
                if (_subscriptionSince == value)
                {
                    return;
                }

                _subscriptionSince = value;
                RaisePropertyChanged(nameof(SubscriptionSince));
            }
        }

        public string SubscriptionEndDate
        {
            get => _subscriptionEndDate;
            set
            {
                if (_subscriptionEndDate == value)
                {
                    return;
                }

                _subscriptionEndDate = value;
                RaisePropertyChanged(nameof(SubscriptionEndDate));
            }
        }

        public string SubscriptionRemainingDays
        {
            get => _subscriptionRemainingDays;
            set
            {
                if (_subscriptionRemainingDays == value)
                {
                    return;
                }

                _subscriptionRemainingDays = value;
                RaisePropertyChanged(nameof(SubscriptionRemainingDays));
            }
        }

        public string SubscriptionStatus
        {
            get => _subscriptionStatus;
            set
            {
                if (_subscriptionStatus == value)
                {
                    return;
                }

                _subscriptionStatus = value;
                RaisePropertyChanged(nameof(SubscriptionStatus));
            }
        }

        /// <summary>
        /// Both flags must be true. Until subscription access has been resolved this reads false,
        /// even if the premium flag is already set.
        /// </summary>
        public bool HasActivePremiumSubscription => _hasResolvedSubscriptionAccess && _hasPremiumAccess;

        /// <summary>
        /// The private setter means only this class decides whether the trial banner shows.
        /// </summary>
        public bool IsFreeTrialBannerVisible
        {
            get => _isFreeTrialBannerVisible;
            private set
            {
                if (_isFreeTrialBannerVisible == value)
                {
                    return;
                }

                _isFreeTrialBannerVisible = value;
                RaisePropertyChanged(nameof(IsFreeTrialBannerVisible));
            }
        }

        public string FreeTrialText
        {
            get => _freeTrialText;
            private set
            {
                if (_freeTrialText == value)
                {
                    return;
                }

                _freeTrialText = value;
                RaisePropertyChanged(nameof(FreeTrialText));
            }
        }

        public string MonthlyStudyDaysText
        {
            get => _monthlyStudyDaysText;
            private set
            {
                if (_monthlyStudyDaysText == value)
                {
                    return;
                }

                _monthlyStudyDaysText = value;
                RaisePropertyChanged(nameof(MonthlyStudyDaysText));
            }
        }

        public string BookmarksStatusMessage
        {
            get => _bookmarksStatusMessage;
            private set
            {
                if (_bookmarksStatusMessage == value)
                {
                    return;
                }

                _bookmarksStatusMessage = value;
                RaisePropertyChanged(nameof(BookmarksStatusMessage));
            }
        }

        public string SubscriptionPlansStatusMessage
        {
            get => _subscriptionPlansStatusMessage;
            private set
            {
                if (_subscriptionPlansStatusMessage == value)
                {
                    return;
                }

                _subscriptionPlansStatusMessage = value;
                RaisePropertyChanged(nameof(SubscriptionPlansStatusMessage));
            }
        }

        public string MaintenanceMessage
        {
            get => _maintenanceMessage;
            private set
            {
                if (_maintenanceMessage == value)
                {
                    return;
                }

                _maintenanceMessage = value;
                RaisePropertyChanged(nameof(MaintenanceMessage));
            }
        }

        public string UpdateRequiredMessage
        {
            get => _updateRequiredMessage;
            private set
            {
                if (_updateRequiredMessage == value)
                {
                    return;
                }

                _updateRequiredMessage = value;
                RaisePropertyChanged(nameof(UpdateRequiredMessage));
            }
        }

        /// <summary>
        /// A URL made only of whitespace counts as no URL. No notification is raised here, so it
        /// refreshes only when something in the class raises this name.
        /// </summary>
        public bool HasUpdateUrl =>
            !string.IsNullOrWhiteSpace(_updateUrl);

        /// <summary>
        /// Only this class can set the flag. The matching message is a separate property and must
        /// be set on its own.
        /// </summary>
        public bool IsClockTampered
        {
            get => _isClockTampered;
            private set
            {
                if (_isClockTampered == value)
                {
                    return;
                }

                _isClockTampered = value;
                RaisePropertyChanged(nameof(IsClockTampered));
            }
        }

        public string ClockTamperedMessage
        {
            get => _clockTamperedMessage;
            private set
            {
                if (_clockTamperedMessage == value)
                {
                    return;
                }

                _clockTamperedMessage = value;
                RaisePropertyChanged(nameof(ClockTamperedMessage));
            }
        }

        public string DashboardDateText
        {
            get => _dashboardDateText;
            set
            {
                if (_dashboardDateText == value)
                {
                    return;
                }

                _dashboardDateText = value;
                RaisePropertyChanged(nameof(DashboardDateText));
            }
        }

        /// <summary>
        /// Uses the first name pulled from the profile name. A blank result gives the plain
        /// "Welcome Back!", and a name gives "Welcome Back, &lt;first name&gt;!". ProfileName's
        /// setter raises this property, so it refreshes when the name changes.
        /// </summary>
        public string DashboardBannerGreeting
        {
            get
            {
                var firstName = ExtractFirstName(ProfileName);
                return string.IsNullOrWhiteSpace(firstName)
                    ? "Welcome Back!"
                    : $"Welcome Back, {firstName}!";
            }
        }

        /// <summary>
        /// Chooses a packed resource URI by the selected section each time it is read. Only
        /// Learning, AiQuiz, Reports and Help have their own image.
        /// </summary>
        public string DashboardBannerImage
        {
            get
            {
                switch (_selectedSection)
                {
                    case AppSection.Learning:
                        return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Banners/learn_with_animation_hero.png";
                    case AppSection.AiQuiz:
                        return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Banners/quizbuddy_ai_hero.png";
                    case AppSection.Reports:
                        return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Banners/report_hero.png";
                    case AppSection.Help:
                        return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Banners/helpscreen_hero.png";
                    // Dashboard and every section not listed above use the general hero
                    // background.
                    default:
                        return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Banners/hero_background.png";
                }
            }
        }

        public string DashboardSectionTitle
        {
            get => _dashboardSectionTitle;
            set
            {
                if (_dashboardSectionTitle == value)
                {
                    return;
                }

                _dashboardSectionTitle = value;
                RaisePropertyChanged(nameof(DashboardSectionTitle));
            }
        }

        public string DashboardSectionSubtitle
        {
            get => _dashboardSectionSubtitle;
            set
            {
                if (_dashboardSectionSubtitle == value)
                {
                    return;
                }

                _dashboardSectionSubtitle = value;
                RaisePropertyChanged(nameof(DashboardSectionSubtitle));
            }
        }

        public string CurrentVideoTitle
        {
            get => _currentVideoTitle;
            set
            {
                if (_currentVideoTitle == value)
                {
                    return;
                }

                _currentVideoTitle = value;
                RaisePropertyChanged(nameof(CurrentVideoTitle));
            }
        }

        public string CurrentVideoSubtitle
        {
            get => _currentVideoSubtitle;
            set
            {
                if (_currentVideoSubtitle == value)
                {
                    return;
                }

                _currentVideoSubtitle = value;
                RaisePropertyChanged(nameof(CurrentVideoSubtitle));
            }
        }

        /// <summary>
        /// Uri's equality operator compares by value, so assigning an equal Uri raises nothing. The
        /// playable flag depends on this value, so it is raised too.
        /// </summary>
        public Uri CurrentVideoSource
        {
            get => _currentVideoSource;
            set
            {
                if (_currentVideoSource == value)
                {
                    return;
                }

                _currentVideoSource = value;
                RaisePropertyChanged(nameof(CurrentVideoSource));
                RaisePropertyChanged(nameof(HasPlayableVideo));
            }
        }

        /// <summary>
        /// True whenever a source is set. No check is made that the file exists or can be played.
        /// </summary>
        public bool HasPlayableVideo => CurrentVideoSource != null;

        public string VideoStatusMessage
        {
            get => _videoStatusMessage;
            set
            {
                if (_videoStatusMessage == value)
                {
                    return;
                }

                _videoStatusMessage = value;
                RaisePropertyChanged(nameof(VideoStatusMessage));
            }
        }

        /// <summary>
        /// Selection compares by reference, so only a different item instance notifies.
        /// </summary>
        public LessonVideoItemViewModel SelectedLessonVideo
        {
            get => _selectedLessonVideo;
            set
            {
                if (ReferenceEquals(_selectedLessonVideo, value))
                {
                    return;
                }

                _selectedLessonVideo = value;
                RaisePropertyChanged(nameof(SelectedLessonVideo));
            }
        }

        /// <summary>
        /// Each section flag asks IsSectionSelected about one section on every read. They refresh
        /// only when the code that changes the section raises their names.
        /// </summary>
        public bool IsHomeSectionSelected => IsSectionSelected(AppSection.Dashboard);

        /// <summary>
        /// Always the opposite of the home flag.
        /// </summary>
        public bool IsNonHomeSectionSelected => !IsHomeSectionSelected;

        public bool IsLearningSectionSelected => IsSectionSelected(AppSection.Learning);

        /// <summary>
        /// Same test as the home flag: the banner shows only on the Dashboard section.
        /// </summary>
        public bool IsBannerVisible => IsSectionSelected(AppSection.Dashboard);

        /// <summary>
        /// Despite its name, this flag is true for the AiQuiz section.
        /// </summary>
        public bool IsDownloadsSectionSelected => IsSectionSelected(AppSection.AiQuiz);

        public bool IsLibraryHouseSectionSelected => IsSectionSelected(AppSection.LibraryHouse);

        public bool IsReportsSectionSelected => IsSectionSelected(AppSection.Reports);

        public bool IsProfileSectionSelected => IsSectionSelected(AppSection.Profile);

        public bool IsHelpSectionSelected => IsSectionSelected(AppSection.Help);

        public bool IsRelearnSectionSelected => IsSectionSelected(AppSection.Relearn);

        public bool IsBookmarksSectionSelected => IsSectionSelected(AppSection.Bookmarks);

        public bool IsSubscriptionPlansSectionSelected => IsSectionSelected(AppSection.SubscriptionPlans);

        /// <summary>
        /// The selected-subject flag is derived from this field, so the setter raises it too.
        /// Setting null clears the selection and makes that flag false.
        /// </summary>
        public SubjectCardViewModel SelectedQuizSubject
        {
            get => _selectedQuizSubject;
            set
            {
                if (ReferenceEquals(_selectedQuizSubject, value))
                {
                    return;
                }

                _selectedQuizSubject = value;
                RaisePropertyChanged(nameof(SelectedQuizSubject));
                RaisePropertyChanged(nameof(IsQuizSubjectSelected));
            }
        }

        public bool IsQuizSubjectSelected => _selectedQuizSubject != null;

        public bool IsQuizChapterSelectionVisible
        {
            get => _isQuizChapterSelectionVisible;
            set
            {
                if (_isQuizChapterSelectionVisible == value)
                {
                    return;
                }

                _isQuizChapterSelectionVisible = value;
                RaisePropertyChanged(nameof(IsQuizChapterSelectionVisible));
            }
        }

        public string QuizChapterSelectionMessage
        {
            get => _quizChapterSelectionMessage;
            set
            {
                if (_quizChapterSelectionMessage == value)
                {
                    return;
                }

                _quizChapterSelectionMessage = value;
                RaisePropertyChanged(nameof(QuizChapterSelectionMessage));
            }
        }

        /// <summary>
        /// Reads the chapter count on each access. It does not refresh by itself when items are
        /// added or removed.
        /// </summary>
        public bool HasQuizChapters => QuizChapters.Count > 0;

        /// <summary>
        /// The error flag is derived from this status, so both names are raised on every change.
        /// </summary>
        public string QuizApiStatus
        {
            get => _quizApiStatus;
            set
            {
                if (_quizApiStatus == value)
                {
                    return;
                }

                _quizApiStatus = value;
                RaisePropertyChanged(nameof(QuizApiStatus));
                RaisePropertyChanged(nameof(IsQuizGenerationError));
            }
        }

        /// <summary>
        /// Matches the exact lowercase text "error"; "Error" or "error " does not count.
        /// </summary>
        public bool IsQuizGenerationError => _quizApiStatus == "error";

        /// <summary>
        /// Showing or hiding the quiz screen changes whether the chapter panel is visible, so the
        /// setter raises that derived name as well.
        /// </summary>
        public bool IsQuizScreenVisible
        {
            get => _isQuizScreenVisible;
            set
            {
                if (_isQuizScreenVisible == value)
                {
                    return;
                }

                _isQuizScreenVisible = value;
                RaisePropertyChanged(nameof(IsQuizScreenVisible));
                RaisePropertyChanged(nameof(IsQuizChapterPanelVisible));
            }
        }

        /// <summary>
        /// The result view has the same effect on the chapter panel as the quiz screen.
        /// </summary>
        public bool IsQuizResultVisible
        {
            get => _isQuizResultVisible;
            set
            {
                if (_isQuizResultVisible == value)
                {
                    return;
                }

                _isQuizResultVisible = value;
                RaisePropertyChanged(nameof(IsQuizResultVisible));
                RaisePropertyChanged(nameof(IsQuizChapterPanelVisible));
            }
        }

        /// <summary>
        /// The chapter panel shows only while neither the quiz screen nor the result view is
        /// visible.
        /// </summary>
        public bool IsQuizChapterPanelVisible =>
            !_isQuizScreenVisible && !_isQuizResultVisible;

        /// <summary>
        /// This setter has no equality guard and no range check. Setting the same index again still
        /// re-runs the selection update and raises every question-state property.
        /// </summary>
        public int QuizCurrentIndex
        {
            get => _quizCurrentIndex;
            set
            {
                _quizCurrentIndex = value;
                // The per-question selection state is updated before the notifications go out, so
                // views that re-read state get current values.
                UpdateQuizQuestionSelectionState();
                RaiseQuizQuestionStateProperties();
            }
        }

        /// <summary>
        /// Returns null for an empty question list or an out-of-range index, for example index 3
        /// when there are 3 questions.
        /// </summary>
        public QuizQuestionViewModel CurrentQuizQuestion =>
            QuizQuestions.Count > 0 && _quizCurrentIndex >= 0 && _quizCurrentIndex < QuizQuestions.Count
                ? QuizQuestions[_quizCurrentIndex]
                : null;

        /// <summary>
        /// Shows the index as one-based: index 2 of 3 questions reads "Question 3 of 3". An empty
        /// list gives empty text.
        /// </summary>
        public string QuizProgressText =>
            QuizQuestions.Count == 0
                ? string.Empty
                : $"Question {_quizCurrentIndex + 1} of {QuizQuestions.Count}";

        public bool CanGoPrevious => _quizCurrentIndex > 0;

        /// <summary>
        /// With 3 questions, indexes 0 and 1 allow next and index 2 does not. With no questions the
        /// bound is -1, so this is false.
        /// </summary>
        public bool CanGoNext => _quizCurrentIndex < QuizQuestions.Count - 1;

        /// <summary>
        /// The count check keeps an empty list from matching index -1 as the last question.
        /// </summary>
        public bool IsLastQuestion => QuizQuestions.Count > 0 && _quizCurrentIndex == QuizQuestions.Count - 1;

        public bool IsCurrentAnswerChecked => CurrentQuizQuestion != null && CurrentQuizQuestion.IsAnswerChecked;

        /// <summary>
        /// An answer made only of whitespace counts as unanswered.
        /// </summary>
        public bool IsCurrentQuestionAnswered => CurrentQuizQuestion != null &&
                                                 !string.IsNullOrWhiteSpace(CurrentQuizQuestion.GetAnswer());

        /// <summary>
        /// The main button is usable once an answer has been given, or after it has been checked,
        /// and never when there is no current question.
        /// </summary>
        public bool CanUseQuizPrimaryAction => CurrentQuizQuestion != null &&
                                               (IsCurrentAnswerChecked || IsCurrentQuestionAnswered);

        /// <summary>
        /// Before checking, the button reads "Check Answer". After checking, it reads "Submit" on
        /// the last question and "next" on any other.
        /// </summary>
        public string QuizPrimaryActionText => IsCurrentAnswerChecked
            ? (IsLastQuestion ? "Submit" : "next")
            : "Check Answer";

        public string QuizScreenStatusMessage
        {
            get => _quizScreenStatusMessage;
            set
            {
                if (_quizScreenStatusMessage == value)
                {
                    return;
                }

                _quizScreenStatusMessage = value;
                RaisePropertyChanged(nameof(QuizScreenStatusMessage));
            }
        }

        /// <summary>
        /// The result and report texts are preformatted strings and are stored as given. Grade
        /// colors are strings too, not brushes.
        /// </summary>
        public string QuizResultScoreText
        {
            get => _quizResultScoreText;
            set
            {
                if (_quizResultScoreText == value)
                {
                    return;
                }

                _quizResultScoreText = value;
                RaisePropertyChanged(nameof(QuizResultScoreText));
            }
        }

        public string QuizResultPercentageText
        {
            get => _quizResultPercentageText;
            set
            {
                if (_quizResultPercentageText == value)
                {
                    return;
                }

                _quizResultPercentageText = value;
                RaisePropertyChanged(nameof(QuizResultPercentageText));
            }
        }

        public string QuizResultMessage
        {
            get => _quizResultMessage;
            set
            {
                if (_quizResultMessage == value)
                {
                    return;
                }

                _quizResultMessage = value;
                RaisePropertyChanged(nameof(QuizResultMessage));
            }
        }

        public string QuizResultGrade
        {
            get => _quizResultGrade;
            set
            {
                if (_quizResultGrade == value)
                {
                    return;
                }

                _quizResultGrade = value;
                RaisePropertyChanged(nameof(QuizResultGrade));
            }
        }

        public string QuizResultGradeColor
        {
            get => _quizResultGradeColor;
            set
            {
                if (_quizResultGradeColor == value)
                {
                    return;
                }

                _quizResultGradeColor = value;
                RaisePropertyChanged(nameof(QuizResultGradeColor));
            }
        }

        public string QuizRightAnswersText
        {
            get => _quizRightAnswersText;
            set
            {
                if (_quizRightAnswersText == value)
                {
                    return;
                }

                _quizRightAnswersText = value;
                RaisePropertyChanged(nameof(QuizRightAnswersText));
            }
        }

        public string QuizWrongAnswersText
        {
            get => _quizWrongAnswersText;
            set
            {
                if (_quizWrongAnswersText == value)
                {
                    return;
                }

                _quizWrongAnswersText = value;
                RaisePropertyChanged(nameof(QuizWrongAnswersText));
            }
        }

        /// <summary>
        /// Report fields follow the same store-and-notify pattern with no parsing.
        /// </summary>
        public string ReportAiQuizzesText
        {
            get => _reportAiQuizzesText;
            set
            {
                if (_reportAiQuizzesText == value)
                {
                    return;
                }

                _reportAiQuizzesText = value;
                RaisePropertyChanged(nameof(ReportAiQuizzesText));
            }
        }

        public string ReportChaptersText
        {
            get => _reportChaptersText;
            set
            {
                if (_reportChaptersText == value)
                {
                    return;
                }

                _reportChaptersText = value;
                RaisePropertyChanged(nameof(ReportChaptersText));
            }
        }

        public string ReportTopicsText
        {
            get => _reportTopicsText;
            set
            {
                if (_reportTopicsText == value)
                {
                    return;
                }

                _reportTopicsText = value;
                RaisePropertyChanged(nameof(ReportTopicsText));
            }
        }

        public string ReportTestsText
        {
            get => _reportTestsText;
            set
            {
                if (_reportTestsText == value)
                {
                    return;
                }

                _reportTestsText = value;
                RaisePropertyChanged(nameof(ReportTestsText));
            }
        }

        public string ReportTotalScoreText
        {
            get => _reportTotalScoreText;
            set
            {
                if (_reportTotalScoreText == value)
                {
                    return;
                }

                _reportTotalScoreText = value;
                RaisePropertyChanged(nameof(ReportTotalScoreText));
            }
        }

        public string ReportGradeText
        {
            get => _reportGradeText;
            set
            {
                if (_reportGradeText == value)
                {
                    return;
                }

                _reportGradeText = value;
                RaisePropertyChanged(nameof(ReportGradeText));
            }
        }

        public string ReportGradeColor
        {
            get => _reportGradeColor;
            set
            {
                if (_reportGradeColor == value)
                {
                    return;
                }

                _reportGradeColor = value;
                RaisePropertyChanged(nameof(ReportGradeColor));
            }
        }

        public string ReportDateText
        {
            get => _reportDateText;
            set
            {
                if (_reportDateText == value)
                {
                    return;
                }

                _reportDateText = value;
                RaisePropertyChanged(nameof(ReportDateText));
            }
        }

        /// <summary>
        /// The content flags read each collection's count on every access. The view sees them
        /// change only when this class raises their names.
        /// </summary>
        public bool HasSubjects => Subjects.Count > 0;

        public bool HasChapters => Chapters.Count > 0;

        public bool HasLessonVideos => LessonVideos.Count > 0;

        public bool HasExerciseVideos => ExerciseVideos.Count > 0;

        public bool HasChapterTests => ChapterTests.Count > 0;

        /// <summary>
        /// Raises all three tab flags with the index, so only one tab shows as active. Any value
        /// other than 0, 1 or 2 leaves all three false.
        /// </summary>
        public int ContentTabIndex
        {
            get => _contentTabIndex;
            set
            {
                if (_contentTabIndex == value)
                {
                    return;
                }

                _contentTabIndex = value;
                RaisePropertyChanged(nameof(ContentTabIndex));
                RaisePropertyChanged(nameof(IsLessonTabActive));
                RaisePropertyChanged(nameof(IsExerciseTabActive));
                RaisePropertyChanged(nameof(IsTestTabActive));
            }
        }

        /// <summary>
        /// Index 0 is the lesson tab, 1 the exercise tab and 2 the test tab.
        /// </summary>
        public bool IsLessonTabActive => _contentTabIndex == 0;

        public bool IsExerciseTabActive => _contentTabIndex == 1;

        public bool IsTestTabActive => _contentTabIndex == 2;

        /// <summary>
        /// Compares by reference and also raises the has-selection flag, which turns false when
        /// this is set to null.
        /// </summary>
        public ChapterTestListItemViewModel SelectedTest
        {
            get => _selectedTest;
            set
            {
                if (ReferenceEquals(_selectedTest, value))
                {
                    return;
                }

                _selectedTest = value;
                RaisePropertyChanged(nameof(SelectedTest));
                RaisePropertyChanged(nameof(HasSelectedTest));
            }
        }

        public bool HasSelectedTest => _selectedTest != null;

        /// <summary>
        /// Test detail texts are stored as given, with no formatting here.
        /// </summary>
        public string TestDetailDescription
        {
            get => _testDetailDescription;
            set
            {
                if (_testDetailDescription == value)
                {
                    return;
                }

                _testDetailDescription = value;
                RaisePropertyChanged(nameof(TestDetailDescription));
            }
        }

        public string TestDetailInstruction
        {
            get => _testDetailInstruction;
            set
            {
                if (_testDetailInstruction == value)
                {
                    return;
                }

                _testDetailInstruction = value;
                RaisePropertyChanged(nameof(TestDetailInstruction));
            }
        }

        public string TestDetailDurationText
        {
            get => _testDetailDurationText;
            set
            {
                if (_testDetailDurationText == value)
                {
                    return;
                }

                _testDetailDurationText = value;
                RaisePropertyChanged(nameof(TestDetailDurationText));
            }
        }
    }
}
