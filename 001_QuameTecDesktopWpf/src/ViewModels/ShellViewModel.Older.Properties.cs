/*
 * Holds the bindable state of the application shell: commands, observable collections that feed
 * lists, and properties for the sign-in flow, dashboard sections, profile, subscription, intro
 * slides, video playback, quizzes and reports. Most setters compare against the backing field,
 * store the new value and raise a change notification by property name. Many setters also raise
 * the names of read-only properties computed from that field, so the view re-reads them.
 * CurrentScreen drives one family of visibility flags and the selected section drives another. The
 * quiz index and question list feed the quiz navigation and button properties, and choosing a
 * board or medium starts loading the next lookup list.
 */
using System;
using System.Windows.Input;
using System.Collections.ObjectModel;
using QuameTec.Application.DTOs;
using QuameTec.Domain.Enums;

namespace QuameTec.Desktop.Wpf.ViewModels
{
    public sealed partial class ShellViewModel : BaseViewModel
    {
        /// <summary>
        /// Commands have private setters, so only this class assigns them. No notification is
        /// raised for them here, so a binding sees the instance present when it first reads the
        /// property.
        /// </summary>
        public ICommand GoToQuizQuestionCommand { get; private set; }
        public ICommand OpenExamPaperPdfCommand { get; private set; }
        public ICommand ClosePdfViewerCommand { get; private set; }
        public event EventHandler<string> PdfViewerRequested;

        /// <summary>
        /// Unlike most setters in this class, this one has no equality check, so assigning the
        /// current value still raises a notification.
        /// </summary>
        public bool IsPdfViewerVisible
        {
            get { return _isPdfViewerVisible; }
            set { _isPdfViewerVisible = value; RaisePropertyChanged("IsPdfViewerVisible"); }
        }

        /// <summary>
        /// Like IsPdfViewerVisible, this setter has no equality check, so every assignment raises a
        /// notification even if the title is unchanged.
        /// </summary>
        public string PdfViewerTitle
        {
            get { return _pdfViewerTitle; }
            set { _pdfViewerTitle = value; RaisePropertyChanged("PdfViewerTitle"); }
        }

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

        /// <summary>
        /// Lookup lists for the sign-up form. SelectedBoard and SelectedMedium below start
        /// LoadMediumsAsync and LoadStandardsAsync, so these lists form a cascade from board to
        /// medium to standard.
        /// </summary>
        public ObservableCollection<LookupItemDto> UserTypes { get; private set; }
        public ObservableCollection<LookupItemDto> Boards { get; private set; }
        public ObservableCollection<LookupItemDto> Mediums { get; private set; }
        public ObservableCollection<LookupItemDto> Standards { get; private set; }
        /// <summary>
        /// ObservableCollection tells the view about added and removed items by itself. Count-based
        /// flags such as HasSubjects or HasQuizChapters are plain getters, though, and refresh only
        /// when their own names are raised.
        /// </summary>
        public ObservableCollection<SidebarNavigationItemViewModel> NavigationItems { get; private set; }
        public ObservableCollection<DashboardMetricCardViewModel> MetricCards { get; private set; }
        public ObservableCollection<DashboardActionCardViewModel> FeatureCards { get; private set; }
        public ObservableCollection<LessonProgressCardViewModel> LessonProgressItems { get; private set; }
        public ObservableCollection<ExamPaperCardViewModel> ExamPapers { get; private set; }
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
        public ICommand RemoveBookmarkCommand { get; private set; }
        public ICommand UpgradePlanCommand { get; private set; }
        public ICommand RetryClockCheckCommand { get; private set; }
        public ICommand RetrySystemTimeCheckCommand { get; private set; }
        public ICommand IntroNextCommand { get; private set; }
        public ICommand IntroSkipCommand { get; private set; }
        public ICommand OpenUpdateUrlCommand { get; private set; }

        /// <summary>
        /// Private setter with an equality guard, so only this class changes the message, and a
        /// repeated identical message raises nothing.
        /// </summary>
        public string RelearnStatusMessage
        {
            get { return _relearnStatusMessage; }
            private set { if (_relearnStatusMessage == value) return; _relearnStatusMessage = value; RaisePropertyChanged("RelearnStatusMessage"); }
        }

        /// <summary>
        /// Single source for which top-level screen is shown. Every Is...Visible flag below is
        /// computed from it, so the setter raises eleven derived names along with CurrentScreen
        /// itself. An AuthScreen value that gets a new flag also needs that flag's name raised
        /// here, or the view keeps showing the old value.
        /// </summary>
        public AuthScreen CurrentScreen
        {
            get { return _currentScreen; }
            set
            {
                // Assigning the screen that is already current returns here and raises nothing, so
                // no visibility bindings are re-evaluated.
                if (_currentScreen == value)
                {
                    return;
                }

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
                RaisePropertyChanged("IsIntroVisible");
            }
        }

        /// <summary>
        /// Each of these ten flags is true for exactly one AuthScreen value, so at most one of them
        /// is true at any moment.
        /// </summary>
        public bool IsWelcomeVisible
        {
            get { return CurrentScreen == AuthScreen.Welcome; }
        }

        public bool IsLoginVisible
        {
            get { return CurrentScreen == AuthScreen.Login; }
        }

        public bool IsLoginOtpVisible
        {
            get { return CurrentScreen == AuthScreen.LoginOtp; }
        }

        public bool IsSignUpVisible
        {
            get { return CurrentScreen == AuthScreen.SignUp; }
        }

        public bool IsSignUpOtpVisible
        {
            get { return CurrentScreen == AuthScreen.SignUpOtp; }
        }

        public bool IsDashboardVisible
        {
            get { return CurrentScreen == AuthScreen.Dashboard; }
        }

        public bool IsSystemTimeErrorVisible
        {
            get { return CurrentScreen == AuthScreen.SystemTimeError; }
        }

        public bool IsMaintenanceVisible
        {
            get { return CurrentScreen == AuthScreen.Maintenance; }
        }

        public bool IsUpdateRequiredVisible
        {
            get { return CurrentScreen == AuthScreen.UpdateRequired; }
        }

        public bool IsIntroVisible
        {
            get { return CurrentScreen == AuthScreen.Intro; }
        }

        /// <summary>
        /// True for any screen that is not Dashboard, SystemTimeError, Maintenance, UpdateRequired
        /// or Intro. That covers Welcome, Login, LoginOtp, SignUp and SignUpOtp, and also any
        /// AuthScreen value without a flag of its own. For example, Login gives true and
        /// Maintenance gives false.
        /// </summary>
        public bool IsAuthVisible
        {
            get { return !IsDashboardVisible && !IsSystemTimeErrorVisible && !IsMaintenanceVisible && !IsUpdateRequiredVisible && !IsIntroVisible; }
        }

        public string StatusMessage
        {
            get { return _statusMessage; }
            set
            {
                if (_statusMessage == value)
                {
                    return;
                }

                _statusMessage = value;
                RaisePropertyChanged("StatusMessage");
            }
        }

        /// <summary>
        /// The equality guard means setting IsBusy to true twice raises only one notification.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy == value)
                {
                    return;
                }

                _isBusy = value;
                RaisePropertyChanged("IsBusy");
            }
        }

        /// <summary>
        /// Private setter, so only this class toggles the quiz-subjects loading flag. The guard
        /// skips notifications when the value does not change.
        /// </summary>
        public bool IsQuizSubjectsLoading
        {
            get { return _isQuizSubjectsLoading; }
            private set
            {
                if (_isQuizSubjectsLoading == value)
                {
                    return;
                }

                _isQuizSubjectsLoading = value;
                RaisePropertyChanged("IsQuizSubjectsLoading");
            }
        }

        /// <summary>
        /// Raises LoginMobileDisplay as well, because that property is computed from this number on
        /// every read and has no backing field to notify from.
        /// </summary>
        public string LoginMobileNumber
        {
            get { return _loginMobileNumber; }
            set
            {
                if (_loginMobileNumber == value)
                {
                    return;
                }

                _loginMobileNumber = value;
                RaisePropertyChanged("LoginMobileNumber");
                RaisePropertyChanged("LoginMobileDisplay");
            }
        }

        /// <summary>
        /// Raw OTP text as typed. The setter stores it as given, with no trimming or length check.
        /// </summary>
        public string LoginOtp
        {
            get { return _loginOtp; }
            set
            {
                if (_loginOtp == value)
                {
                    return;
                }

                _loginOtp = value;
                RaisePropertyChanged("LoginOtp");
            }
        }

        public string SignupFullName
        {
            get { return _signupFullName; }
            set
            {
                if (_signupFullName == value)
                {
                    return;
                }

                _signupFullName = value;
                RaisePropertyChanged("SignupFullName");
            }
        }

        public string SignupSchoolName
        {
            get { return _signupSchoolName; }
            set
            {
                if (_signupSchoolName == value)
                {
                    return;
                }

                _signupSchoolName = value;
                RaisePropertyChanged("SignupSchoolName");
            }
        }

        public string SignupCity
        {
            get { return _signupCity; }
            set
            {
                if (_signupCity == value)
                {
                    return;
                }

                _signupCity = value;
                RaisePropertyChanged("SignupCity");
            }
        }

        /// <summary>
        /// Mirrors LoginMobileNumber: a change also raises SignupMobileDisplay, which is derived
        /// from this value.
        /// </summary>
        public string SignupMobileNumber
        {
            get { return _signupMobileNumber; }
            set
            {
                if (_signupMobileNumber == value)
                {
                    return;
                }

                _signupMobileNumber = value;
                RaisePropertyChanged("SignupMobileNumber");
                RaisePropertyChanged("SignupMobileDisplay");
            }
        }

        public string SignupOtp
        {
            get { return _signupOtp; }
            set
            {
                if (_signupOtp == value)
                {
                    return;
                }

                _signupOtp = value;
                RaisePropertyChanged("SignupOtp");
            }
        }

        /// <summary>
        /// Plain guarded setter. Unlike board and medium, choosing a user type starts no follow-up
        /// load.
        /// </summary>
        public LookupItemDto SelectedUserType
        {
            get { return _selectedUserType; }
            set
            {
                if (_selectedUserType == value)
                {
                    return;
                }

                _selectedUserType = value;
                RaisePropertyChanged("SelectedUserType");
            }
        }

        /// <summary>
        /// Choosing a board starts LoadMediumsAsync without awaiting it, so the setter returns
        /// while that load may still be running. The equality guard means reselecting the same
        /// board does not start another load.
        /// </summary>
        public LookupItemDto SelectedBoard
        {
            get { return _selectedBoard; }
            set
            {
                if (_selectedBoard == value)
                {
                    return;
                }

                _selectedBoard = value;
                RaisePropertyChanged("SelectedBoard");
                // Runs after the notification is raised, so the new board is already readable
                // through SelectedBoard when the load begins.
                LoadMediumsAsync();
            }
        }

        /// <summary>
        /// Second step of the cascade: a new medium starts LoadStandardsAsync, again without
        /// awaiting it. Reselecting the same medium starts nothing.
        /// </summary>
        public LookupItemDto SelectedMedium
        {
            get { return _selectedMedium; }
            set
            {
                if (_selectedMedium == value)
                {
                    return;
                }

                _selectedMedium = value;
                RaisePropertyChanged("SelectedMedium");
                LoadStandardsAsync();
            }
        }

        /// <summary>
        /// Last step of the lookup cascade. A change here only raises its own notification and
        /// starts no further load.
        /// </summary>
        public LookupItemDto SelectedStandard
        {
            get { return _selectedStandard; }
            set
            {
                if (_selectedStandard == value)
                {
                    return;
                }

                _selectedStandard = value;
                RaisePropertyChanged("SelectedStandard");
            }
        }

        /// <summary>
        /// Computed on every read by FormatMobileDisplay from LoginMobileNumber. It refreshes in
        /// the view only because the LoginMobileNumber setter raises this name.
        /// </summary>
        public string LoginMobileDisplay
        {
            get { return FormatMobileDisplay(LoginMobileNumber); }
        }

        /// <summary>
        /// Same arrangement as LoginMobileDisplay, but fed by SignupMobileNumber, whose setter
        /// raises this name.
        /// </summary>
        public string SignupMobileDisplay
        {
            get { return FormatMobileDisplay(SignupMobileNumber); }
        }

        public string WatermarkPhoneNumber
        {
            get { return _watermarkPhoneNumber; }
            set { if (_watermarkPhoneNumber == value) return; _watermarkPhoneNumber = value; RaisePropertyChanged("WatermarkPhoneNumber"); }
        }

        /// <summary>
        /// Also raises ProfileInitial and DashboardBannerGreeting, since both are computed from the
        /// profile name on read.
        /// </summary>
        public string ProfileName
        {
            get { return _profileName; }
            set
            {
                if (_profileName == value)
                {
                    return;
                }

                _profileName = value;
                RaisePropertyChanged("ProfileName");
                RaisePropertyChanged("ProfileInitial");
                RaisePropertyChanged("DashboardBannerGreeting");
            }
        }

        /// <summary>
        /// First character of the trimmed name, upper-cased with invariant culture. For example, "
        /// ab" trims to "ab" and gives "A".
        /// </summary>
        public string ProfileInitial
        {
            get
            {
                // Covers null, empty and whitespace-only names. Without this check, a
                // whitespace-only name would trim to an empty string and trimmed[0] would throw
                // IndexOutOfRangeException.
                if (string.IsNullOrWhiteSpace(_profileName))
                {
                    return "S";
                }

                string trimmed = _profileName.Trim();
                return char.ToUpperInvariant(trimmed[0]).ToString();
            }
        }

        public string ProfileSubtitle
        {
            get { return _profileSubtitle; }
            set
            {
                if (_profileSubtitle == value) return;
                _profileSubtitle = value;
                RaisePropertyChanged("ProfileSubtitle");
            }
        }

        /// <summary>
        /// Requires both flags. While _hasResolvedSubscriptionAccess is false the result is false,
        /// whatever _hasPremiumAccess holds. Being computed, it reaches the view only when its name
        /// is raised.
        /// </summary>
        public bool HasActivePremiumSubscription => _hasResolvedSubscriptionAccess && _hasPremiumAccess;

        public string ProfileSchoolName
        {
            get { return _profileSchoolName; }
            set
            {
                if (_profileSchoolName == value) return;
                _profileSchoolName = value;
                RaisePropertyChanged("ProfileSchoolName");
            }
        }

        /// <summary>
        /// The subscription fields are display strings, not dates or numbers. They are shown
        /// exactly as assigned, with no parsing or formatting here.
        /// </summary>
        public string SubscriptionPlanName
        {
            get { return _subscriptionPlanName; }
            set { if (_subscriptionPlanName == value) return; _subscriptionPlanName = value; RaisePropertyChanged("SubscriptionPlanName"); }
        }

        public string SubscriptionSince
        {
            get { return _subscriptionSince; }
            set { if (_subscriptionSince == value) return; _subscriptionSince = value; RaisePropertyChanged("SubscriptionSince"); }
        }

        public string SubscriptionEndDate
        {
            get { return _subscriptionEndDate; }
            set { if (_subscriptionEndDate == value) return; _subscriptionEndDate = value; RaisePropertyChanged("SubscriptionEndDate"); }
        }

        public string SubscriptionRemainingDays
        {
            get { return _subscriptionRemainingDays; }
            set { if (_subscriptionRemainingDays == value) return; _subscriptionRemainingDays = value; RaisePropertyChanged("SubscriptionRemainingDays"); }
        }

        public string SubscriptionStatus
        {
            get { return _subscriptionStatus; }
            set { if (_subscriptionStatus == value) return; _subscriptionStatus = value; RaisePropertyChanged("SubscriptionStatus"); }
        }

        /// <summary>
        /// Private setter, so only this class decides whether the free-trial banner shows. The
        /// guard skips repeat notifications.
        /// </summary>
        public bool IsFreeTrialBannerVisible
        {
            get { return _isFreeTrialBannerVisible; }
            private set
            {
                if (_isFreeTrialBannerVisible == value) return;
                _isFreeTrialBannerVisible = value;
                RaisePropertyChanged("IsFreeTrialBannerVisible");
            }
        }

        public string FreeTrialText
        {
            get { return _freeTrialText; }
            private set { if (_freeTrialText == value) return; _freeTrialText = value; RaisePropertyChanged("FreeTrialText"); }
        }

        public string MonthlyStudyDaysText
        {
            get { return _monthlyStudyDaysText; }
            private set { if (_monthlyStudyDaysText == value) return; _monthlyStudyDaysText = value; RaisePropertyChanged("MonthlyStudyDaysText"); }
        }

        public string BookmarksStatusMessage
        {
            get { return _bookmarksStatusMessage; }
            private set { if (_bookmarksStatusMessage == value) return; _bookmarksStatusMessage = value; RaisePropertyChanged("BookmarksStatusMessage"); }
        }

        public string SubscriptionPlansStatusMessage
        {
            get { return _subscriptionPlansStatusMessage; }
            private set { if (_subscriptionPlansStatusMessage == value) return; _subscriptionPlansStatusMessage = value; RaisePropertyChanged("SubscriptionPlansStatusMessage"); }
        }

        public string MaintenanceMessage
        {
            get { return _maintenanceMessage; }
            private set { if (_maintenanceMessage == value) return; _maintenanceMessage = value; RaisePropertyChanged("MaintenanceMessage"); }
        }

        public string UpdateRequiredMessage
        {
            get { return _updateRequiredMessage; }
            private set { if (_updateRequiredMessage == value) return; _updateRequiredMessage = value; RaisePropertyChanged("UpdateRequiredMessage"); }
        }

        /// <summary>
        /// Computed on read: true when _updateUrl holds any non-whitespace text. Null, empty or
        /// blank values give false.
        /// </summary>
        public bool HasUpdateUrl
        {
            get { return !string.IsNullOrWhiteSpace(_updateUrl); }
        }

        public ObservableCollection<IntroSlideViewModel> IntroSlides { get; private set; }

        /// <summary>
        /// Raises CurrentIntroSlide and IntroIsLastSlide too, because both are computed from the
        /// index. The setter itself does not bound the value.
        /// </summary>
        public int IntroSlideIndex
        {
            get { return _introSlideIndex; }
            private set
            {
                if (_introSlideIndex == value) return;
                _introSlideIndex = value;
                RaisePropertyChanged("IntroSlideIndex");
                RaisePropertyChanged("CurrentIntroSlide");
                RaisePropertyChanged("IntroIsLastSlide");
            }
        }

        /// <summary>
        /// Returns null when there are no slides or the index is at or past the end. For example,
        /// index 3 with 3 slides gives null, while index 2 gives the last slide.
        /// </summary>
        public IntroSlideViewModel CurrentIntroSlide
        {
            get { return IntroSlides.Count > 0 && _introSlideIndex < IntroSlides.Count ? IntroSlides[_introSlideIndex] : null; }
        }

        /// <summary>
        /// With 3 slides, index 2 gives true and index 1 gives false. Any index beyond the end also
        /// counts as last, and an empty list gives false.
        /// </summary>
        public bool IntroIsLastSlide
        {
            get { return IntroSlides.Count > 0 && _introSlideIndex >= IntroSlides.Count - 1; }
        }

        /// <summary>
        /// Private setter: the clock check state changes only from within this class, and the guard
        /// prevents duplicate notifications.
        /// </summary>
        public bool IsClockTampered
        {
            get { return _isClockTampered; }
            private set
            {
                if (_isClockTampered == value) return;
                _isClockTampered = value;
                RaisePropertyChanged("IsClockTampered");
            }
        }

        public string ClockTamperedMessage
        {
            get { return _clockTamperedMessage; }
            private set
            {
                if (_clockTamperedMessage == value) return;
                _clockTamperedMessage = value;
                RaisePropertyChanged("ClockTamperedMessage");
            }
        }

        public string DashboardDateText
        {
            get { return _dashboardDateText; }
            set
            {
                if (_dashboardDateText == value)
                {
                    return;
                }

                _dashboardDateText = value;
                RaisePropertyChanged("DashboardDateText");
            }
        }

        /// <summary>
        /// Uses the first name extracted from ProfileName. If that result is null or whitespace,
        /// the greeting is "Welcome Back!"; otherwise it is formatted as "Welcome Back, {first
        /// name}!".
        /// </summary>
        public string DashboardBannerGreeting
        {
            get
            {
                string firstName = ExtractFirstName(ProfileName);
                return string.IsNullOrWhiteSpace(firstName)
                    ? "Welcome Back!"
                    : string.Format("Welcome Back, {0}!", firstName);
            }
        }

        /// <summary>
        /// Keyed on the selected section. Home and any section not listed fall through to the
        /// default background. The pack URIs name the assembly QuameTec.Desktop.Wpf, so they stop
        /// resolving if that assembly is renamed.
        /// </summary>
        public string DashboardBannerImage
        {
            get
            {
                switch (_selectedSection)
                {
                    case AppSection.Learning:
                        return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Banners/learn_with_animation_hero.png";
                    case AppSection.QuizBuddyAi:
                        return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Banners/quizbuddy_ai_hero.png";
                    case AppSection.Report:
                        return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Banners/report_hero.png";
                    default:
                        return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Banners/hero_background.png";
                }
            }
        }

        public string DashboardSectionTitle
        {
            get { return _dashboardSectionTitle; }
            set
            {
                if (_dashboardSectionTitle == value)
                {
                    return;
                }

                _dashboardSectionTitle = value;
                RaisePropertyChanged("DashboardSectionTitle");
            }
        }

        public string DashboardSectionSubtitle
        {
            get { return _dashboardSectionSubtitle; }
            set
            {
                if (_dashboardSectionSubtitle == value)
                {
                    return;
                }

                _dashboardSectionSubtitle = value;
                RaisePropertyChanged("DashboardSectionSubtitle");
            }
        }

        public string CurrentVideoTitle
        {
            get { return _currentVideoTitle; }
            set
            {
                if (_currentVideoTitle == value)
                {
                    return;
                }

                _currentVideoTitle = value;
                RaisePropertyChanged("CurrentVideoTitle");
            }
        }

        public string CurrentVideoSubtitle
        {
            get { return _currentVideoSubtitle; }
            set
            {
                if (_currentVideoSubtitle == value)
                {
                    return;
                }

                _currentVideoSubtitle = value;
                RaisePropertyChanged("CurrentVideoSubtitle");
            }
        }

        /// <summary>
        /// Also raises HasPlayableVideo, which is computed from this value. The comparison uses
        /// Uri's equality operator.
        /// </summary>
        public Uri CurrentVideoSource
        {
            get { return _currentVideoSource; }
            set
            {
                if (_currentVideoSource == value)
                {
                    return;
                }

                _currentVideoSource = value;
                RaisePropertyChanged("CurrentVideoSource");
                RaisePropertyChanged("HasPlayableVideo");
            }
        }

        /// <summary>
        /// False whenever no source is set, so the player can be hidden until a Uri is assigned.
        /// </summary>
        public bool HasPlayableVideo
        {
            get { return CurrentVideoSource != null; }
        }

        public string VideoStatusMessage
        {
            get { return _videoStatusMessage; }
            set
            {
                if (_videoStatusMessage == value)
                {
                    return;
                }

                _videoStatusMessage = value;
                RaisePropertyChanged("VideoStatusMessage");
            }
        }

        /// <summary>
        /// Plain guarded setter. Selecting a video here does not by itself change
        /// CurrentVideoSource.
        /// </summary>
        public LessonVideoItemViewModel SelectedLessonVideo
        {
            get { return _selectedLessonVideo; }
            set
            {
                if (_selectedLessonVideo == value)
                {
                    return;
                }

                _selectedLessonVideo = value;
                RaisePropertyChanged("SelectedLessonVideo");
            }
        }

        /// <summary>
        /// Each section flag asks IsSectionSelected about one AppSection value. They have no
        /// backing fields, so they refresh only when their names are raised after the section
        /// changes.
        /// </summary>
        public bool IsHomeSectionSelected
        {
            get { return IsSectionSelected(AppSection.Home); }
        }

        /// <summary>
        /// Plain negation of IsHomeSectionSelected, so exactly one of the two is true.
        /// </summary>
        public bool IsNonHomeSectionSelected
        {
            get { return !IsHomeSectionSelected; }
        }

        public bool IsLearningSectionSelected
        {
            get { return IsSectionSelected(AppSection.Learning); }
        }

        /// <summary>
        /// Same test as IsHomeSectionSelected, so the banner shows only while Home is the selected
        /// section.
        /// </summary>
        public bool IsBannerVisible
        {
            get { return IsSectionSelected(AppSection.Home); }
        }

        /// <summary>
        /// True when the QuizBuddyAi section is selected.
        /// </summary>
        public bool IsDownloadsSectionSelected
        {
            get { return IsSectionSelected(AppSection.QuizBuddyAi); }
        }

        public bool IsReportsSectionSelected
        {
            get { return IsSectionSelected(AppSection.Report); }
        }

        public bool IsProfileSectionSelected
        {
            get { return IsSectionSelected(AppSection.ProfileInfo); }
        }

        public bool IsHelpSectionSelected
        {
            get { return IsSectionSelected(AppSection.HelpSupport); }
        }

        public bool IsRelearnSectionSelected
        {
            get { return IsSectionSelected(AppSection.Relearn); }
        }

        public bool IsBookmarksSectionSelected
        {
            get { return IsSectionSelected(AppSection.Bookmarks); }
        }

        public bool IsSubscriptionPlansSectionSelected
        {
            get { return IsSectionSelected(AppSection.SubscriptionPlans); }
        }

        /// <summary>
        /// Also raises IsQuizSubjectSelected, which is simply a null test on this field.
        /// </summary>
        public SubjectCardViewModel SelectedQuizSubject
        {
            get { return _selectedQuizSubject; }
            set
            {
                if (_selectedQuizSubject == value) return;
                _selectedQuizSubject = value;
                RaisePropertyChanged("SelectedQuizSubject");
                RaisePropertyChanged("IsQuizSubjectSelected");
            }
        }

        public bool IsQuizSubjectSelected
        {
            get { return _selectedQuizSubject != null; }
        }

        public bool IsQuizChapterSelectionVisible
        {
            get { return _isQuizChapterSelectionVisible; }
            set
            {
                if (_isQuizChapterSelectionVisible == value) return;
                _isQuizChapterSelectionVisible = value;
                RaisePropertyChanged("IsQuizChapterSelectionVisible");
            }
        }

        public string QuizChapterSelectionMessage
        {
            get { return _quizChapterSelectionMessage; }
            set
            {
                if (_quizChapterSelectionMessage == value) return;
                _quizChapterSelectionMessage = value;
                RaisePropertyChanged("QuizChapterSelectionMessage");
            }
        }

        /// <summary>
        /// Count-based and not stored, so it reflects changes to QuizChapters only when
        /// "HasQuizChapters" is raised.
        /// </summary>
        public bool HasQuizChapters
        {
            get { return QuizChapters.Count > 0; }
        }

        /// <summary>
        /// Also raises IsQuizGenerationError, which is derived from this string.
        /// </summary>
        public string QuizApiStatus
        {
            get { return _quizApiStatus; }
            set
            {
                if (_quizApiStatus == value) return;
                _quizApiStatus = value;
                RaisePropertyChanged("QuizApiStatus");
                RaisePropertyChanged("IsQuizGenerationError");
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on "error". For example, "Error" or "error " gives false.
        /// </summary>
        public bool IsQuizGenerationError
        {
            get { return _quizApiStatus == "error"; }
        }

        /// <summary>
        /// Both this flag and IsQuizResultVisible raise IsQuizChapterPanelVisible, because the
        /// panel depends on the two together.
        /// </summary>
        public bool IsQuizScreenVisible
        {
            get { return _isQuizScreenVisible; }
            set
            {
                if (_isQuizScreenVisible == value) return;
                _isQuizScreenVisible = value;
                RaisePropertyChanged("IsQuizScreenVisible");
                RaisePropertyChanged("IsQuizChapterPanelVisible");
            }
        }

        public bool IsQuizResultVisible
        {
            get { return _isQuizResultVisible; }
            set
            {
                if (_isQuizResultVisible == value) return;
                _isQuizResultVisible = value;
                RaisePropertyChanged("IsQuizResultVisible");
                RaisePropertyChanged("IsQuizChapterPanelVisible");
            }
        }

        /// <summary>
        /// The chapter panel shows only when neither the quiz screen nor the result is visible. For
        /// example, screen false and result true gives false.
        /// </summary>
        public bool IsQuizChapterPanelVisible
        {
            get { return !_isQuizScreenVisible && !_isQuizResultVisible; }
        }

        /// <summary>
        /// Has no equality guard and no range check. Each assignment stores the value, updates the
        /// per-question selection state, and then raises the quiz state properties, in that order.
        /// </summary>
        public int QuizCurrentIndex
        {
            get { return _quizCurrentIndex; }
            set
            {
                _quizCurrentIndex = value;
                UpdateQuizQuestionSelectionState();
                RaiseQuizQuestionStateProperties();
            }
        }

        /// <summary>
        /// Returns null for an empty list or any index outside 0 to Count-1, so the dependent
        /// getters below treat an out-of-range index as no question.
        /// </summary>
        public QuizQuestionViewModel CurrentQuizQuestion
        {
            get
            {
                if (QuizQuestions.Count == 0 || _quizCurrentIndex < 0 || _quizCurrentIndex >= QuizQuestions.Count) return null;
                return QuizQuestions[_quizCurrentIndex];
            }
        }

        /// <summary>
        /// One-based for display: index 0 with 5 questions gives "Question 1 of 5". An empty list
        /// gives an empty string.
        /// </summary>
        public string QuizProgressText
        {
            get { return QuizQuestions.Count == 0 ? string.Empty : "Question " + (_quizCurrentIndex + 1) + " of " + QuizQuestions.Count; }
        }

        /// <summary>
        /// True only when the index is above 0, so the first question cannot step back.
        /// </summary>
        public bool CanGoPrevious
        {
            get { return _quizCurrentIndex > 0; }
        }

        /// <summary>
        /// With 5 questions, index 3 gives true and index 4 gives false. With no questions the
        /// bound is -1, so index 0 gives false.
        /// </summary>
        public bool CanGoNext
        {
            get { return _quizCurrentIndex < QuizQuestions.Count - 1; }
        }

        /// <summary>
        /// Needs a non-empty list. With 5 questions, only index 4 gives true.
        /// </summary>
        public bool IsLastQuestion
        {
            get { return QuizQuestions.Count > 0 && _quizCurrentIndex == QuizQuestions.Count - 1; }
        }

        /// <summary>
        /// False when there is no current question, so callers need no null check of their own.
        /// </summary>
        public bool IsCurrentAnswerChecked
        {
            get { return CurrentQuizQuestion != null && CurrentQuizQuestion.IsAnswerChecked; }
        }

        /// <summary>
        /// A null, empty or whitespace answer from GetAnswer counts as unanswered.
        /// </summary>
        public bool IsCurrentQuestionAnswered
        {
            get { return CurrentQuizQuestion != null && !string.IsNullOrWhiteSpace(CurrentQuizQuestion.GetAnswer()); }
        }

        /// <summary>
        /// The primary button is usable once an answer has been entered, or once it has been
        /// checked; with no current question it is disabled.
        /// </summary>
        public bool CanUseQuizPrimaryAction
        {
            get { return CurrentQuizQuestion != null && (IsCurrentAnswerChecked || IsCurrentQuestionAnswered); }
        }

        /// <summary>
        /// Two-stage button. Before checking it reads "Check Answer"; after checking it reads
        /// "Submit" on the last question and "next" otherwise. For example, a checked answer at
        /// index 4 of 5 gives "Submit".
        /// </summary>
        public string QuizPrimaryActionText
        {
            get { return IsCurrentAnswerChecked ? (IsLastQuestion ? "Submit" : "next") : "Check Answer"; }
        }

        public string QuizScreenStatusMessage
        {
            get { return _quizScreenStatusMessage; }
            set
            {
                if (_quizScreenStatusMessage == value) return;
                _quizScreenStatusMessage = value;
                RaisePropertyChanged("QuizScreenStatusMessage");
            }
        }

        /// <summary>
        /// The result fields are prepared strings, shown as assigned without further formatting.
        /// </summary>
        public string QuizResultScoreText
        {
            get { return _quizResultScoreText; }
            set
            {
                if (_quizResultScoreText == value) return;
                _quizResultScoreText = value;
                RaisePropertyChanged("QuizResultScoreText");
            }
        }

        public string QuizResultPercentageText
        {
            get { return _quizResultPercentageText; }
            set
            {
                if (_quizResultPercentageText == value) return;
                _quizResultPercentageText = value;
                RaisePropertyChanged("QuizResultPercentageText");
            }
        }

        public string QuizResultMessage
        {
            get { return _quizResultMessage; }
            set
            {
                if (_quizResultMessage == value) return;
                _quizResultMessage = value;
                RaisePropertyChanged("QuizResultMessage");
            }
        }

        public string QuizResultGrade
        {
            get { return _quizResultGrade; }
            set
            {
                if (_quizResultGrade == value) return;
                _quizResultGrade = value;
                RaisePropertyChanged("QuizResultGrade");
            }
        }

        public string QuizResultGradeColor
        {
            get { return _quizResultGradeColor; }
            set
            {
                if (_quizResultGradeColor == value) return;
                _quizResultGradeColor = value;
                RaisePropertyChanged("QuizResultGradeColor");
            }
        }

        public string QuizRightAnswersText
        {
            get { return _quizRightAnswersText; }
            set
            {
                if (_quizRightAnswersText == value) return;
                _quizRightAnswersText = value;
                RaisePropertyChanged("QuizRightAnswersText");
            }
        }

        public string QuizWrongAnswersText
        {
            get { return _quizWrongAnswersText; }
            set
            {
                if (_quizWrongAnswersText == value) return;
                _quizWrongAnswersText = value;
                RaisePropertyChanged("QuizWrongAnswersText");
            }
        }

        /// <summary>
        /// The report values are display strings. Each setter only stores the text and notifies
        /// when it changes.
        /// </summary>
        public string ReportAiQuizzesText
        {
            get { return _reportAiQuizzesText; }
            set { if (_reportAiQuizzesText == value) return; _reportAiQuizzesText = value; RaisePropertyChanged("ReportAiQuizzesText"); }
        }

        public string ReportChaptersText
        {
            get { return _reportChaptersText; }
            set { if (_reportChaptersText == value) return; _reportChaptersText = value; RaisePropertyChanged("ReportChaptersText"); }
        }

        public string ReportTopicsText
        {
            get { return _reportTopicsText; }
            set { if (_reportTopicsText == value) return; _reportTopicsText = value; RaisePropertyChanged("ReportTopicsText"); }
        }

        public string ReportTestsText
        {
            get { return _reportTestsText; }
            set { if (_reportTestsText == value) return; _reportTestsText = value; RaisePropertyChanged("ReportTestsText"); }
        }

        public string ReportTotalScoreText
        {
            get { return _reportTotalScoreText; }
            set { if (_reportTotalScoreText == value) return; _reportTotalScoreText = value; RaisePropertyChanged("ReportTotalScoreText"); }
        }

        public string ReportGradeText
        {
            get { return _reportGradeText; }
            set { if (_reportGradeText == value) return; _reportGradeText = value; RaisePropertyChanged("ReportGradeText"); }
        }

        public string ReportGradeColor
        {
            get { return _reportGradeColor; }
            set { if (_reportGradeColor == value) return; _reportGradeColor = value; RaisePropertyChanged("ReportGradeColor"); }
        }

        public string ReportDateText
        {
            get { return _reportDateText; }
            set { if (_reportDateText == value) return; _reportDateText = value; RaisePropertyChanged("ReportDateText"); }
        }

        /// <summary>
        /// Each Has... flag counts its collection on read. Like HasQuizChapters, it updates in the
        /// view only when its name is raised.
        /// </summary>
        public bool HasSubjects
        {
            get { return Subjects.Count > 0; }
        }

        public bool HasChapters
        {
            get { return Chapters.Count > 0; }
        }

        public bool HasLessonVideos
        {
            get { return LessonVideos.Count > 0; }
        }

        public bool HasExerciseVideos
        {
            get { return ExerciseVideos.Count > 0; }
        }

        public bool HasChapterTests
        {
            get { return ChapterTests.Count > 0; }
        }

        /// <summary>
        /// Raises IsLessonTabActive, IsExerciseTabActive and IsTestTabActive, because the tab flags
        /// are computed from this index.
        /// </summary>
        public int ContentTabIndex
        {
            get { return _contentTabIndex; }
            set
            {
                if (_contentTabIndex == value) return;
                _contentTabIndex = value;
                RaisePropertyChanged("ContentTabIndex");
                RaisePropertyChanged("IsLessonTabActive");
                RaisePropertyChanged("IsExerciseTabActive");
                RaisePropertyChanged("IsTestTabActive");
            }
        }

        /// <summary>
        /// Index 0 is the lesson tab.
        /// </summary>
        public bool IsLessonTabActive
        {
            get { return _contentTabIndex == 0; }
        }
    }
}
