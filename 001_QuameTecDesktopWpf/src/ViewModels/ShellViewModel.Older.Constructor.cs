/*
 * Builds the shell view model for the desktop client. It keeps the API clients and the session
 * store it is given, creates every observable collection the views bind to, and binds each command
 * to a lambda or a helper method. The commands drive the sign-in screens, profile and class
 * switching, learning, quiz, test and PDF navigation, and the clock-check retry. Most of them work
 * by setting screen or visibility properties and emptying collections through ReplaceItems.
 * Profile and class changes write the edited profile back to the session store, reset the learning
 * and quiz state, and then reload subjects and subscription state. The constructor ends by
 * subscribing to unauthorized API responses, seeding the dashboard and starting initialization
 * without waiting for it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using QuameTec.Application.DTOs;
using QuameTec.Application.Exceptions;
using QuameTec.Application.Interfaces;
using QuameTec.Application.Services;
using QuameTec.Domain.Enums;
using QuameTec.Infrastructure.Api;
using WinFormsUserControl = System.Windows.Forms.UserControl;
using UserControl = System.Windows.Controls.UserControl;

namespace QuameTec.Desktop.Wpf.ViewModels
{
    public sealed partial class ShellViewModel : BaseViewModel
    {
        /// <summary>
        /// Collaborators are set once in the constructor. The general, bookmark and
        /// subscription-plans clients stay null when the caller omits them, so code that uses them
        /// must check for null first, as SwitchProfileCommand does for _generalApiClient.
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
        private readonly IUserSessionStore _userSessionStore;
        /// <summary>
        /// Never null after construction, because the constructor falls back to a new
        /// SubscriptionAccessService.
        /// </summary>
        private readonly ISubscriptionAccessService _subscriptionAccessService;
        /// <summary>
        /// Profile and class changes clear this field directly instead of going through a property,
        /// so no change notification is raised for it there.
        /// </summary>
        private string _relearnStatusMessage;
        private AppSection _selectedSection;
        private AuthScreen _currentScreen;
        private string _statusMessage;
        private bool _isBusy;
        private string _loginMobileNumber;
        private string _loginOtp;
        private string _signupFullName;
        private string _signupSchoolName;
        private string _signupCity;
        private string _signupMobileNumber;
        private string _signupOtp;
        /// <summary>
        /// Set to null when a login is submitted and after a successful signup.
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
        private bool _hasResolvedSubscriptionAccess;
        private bool _hasPremiumAccess;
        private string _rawSubscriptionEndDate;
        private string _subscriptionFetchDiagnostic;
        private DispatcherTimer _subscriptionRefreshTimer;
        private string _currentProfileMediumId;
        private string _currentProfileId;
        private string _currentProfileStandardName;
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
        private string _reportAiQuizzesText;
        private string _reportChaptersText;
        private string _reportTopicsText;
        private string _reportTestsText;
        private string _reportTotalScoreText;
        private string _reportGradeText;
        private string _reportGradeColor;
        private string _reportDateText;
        private SubjectCardViewModel _selectedQuizSubject;
        private bool _isQuizChapterSelectionVisible;
        private string _quizChapterSelectionMessage;
        private string _quizApiStatus;
        /// <summary>
        /// Reset to 0 whenever the quiz screen is left through retry, back or quit.
        /// </summary>
        private int _activeAttemptId;
        private bool _isQuizScreenVisible;
        private bool _isQuizResultVisible;
        private bool _isQuizSubjectsLoading;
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
        private bool _isFreeTrialBannerVisible;
        private string _freeTrialText;
        private string _monthlyStudyDaysText;
        private string _bookmarksStatusMessage;
        private string _subscriptionPlansStatusMessage;
        /// <summary>
        /// Written through the ContentTabIndex property by SelectContentTabCommand, which accepts
        /// an int or a numeric string.
        /// </summary>
        private int _contentTabIndex;
        private string _activeChapterId;
        private int _activeTestId;
        /// <summary>
        /// Reset to 0 by BackToTestListCommand and RetryTestCommand, alongside clearing
        /// TestQuestions.
        /// </summary>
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
        private const double ClockSkewToleranceMinutes = 10;
        private bool _isClockTampered;
        private string _clockTamperedMessage;
        private string _maintenanceMessage;
        private string _updateRequiredMessage;
        /// <summary>
        /// OpenUpdateUrlCommand reads this field, and a null or blank value makes that command do
        /// nothing.
        /// </summary>
        private string _updateUrl;
        private int _introSlideIndex;
        public ICommand ShowWelcomeCommand { get; private set; }
        public ICommand ShowLoginCommand { get; private set; }
        public ICommand ShowSignUpCommand { get; private set; }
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
        public HelpViewModel HelpViewModel { get; }
        public string AppVersion { get; } = "v" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        /// <summary>
        /// A fixed literal. Unlike AppVersion, it is not read from the assembly.
        /// </summary>
        public string AppBuildDate { get; } = "May 11, 2026";

        /// <summary>
        /// The last four parameters are optional. Only the subscription access service is replaced
        /// by a default; the other three are stored as null when omitted.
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
            ISubscriptionAccessService subscriptionAccessService = null,
            IBookmarkApiClient bookmarkApiClient = null,
            ISubscriptionPlansApiClient subscriptionPlansApiClient = null,
            IGeneralApiClient generalApiClient = null)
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

            // All bound collections are created before any command or initialization runs, so
            // bindings and command bodies never see a null collection.
            UserTypes = new ObservableCollection<LookupItemDto>();
            Boards = new ObservableCollection<LookupItemDto>();
            Mediums = new ObservableCollection<LookupItemDto>();
            Standards = new ObservableCollection<LookupItemDto>();
            NavigationItems = new ObservableCollection<SidebarNavigationItemViewModel>();
            HelpViewModel = new HelpViewModel();
            // The help form's submit callback returns false without a network call when there is
            // no dashboard client. Because of ConfigureAwait(false), code after the await inside
            // the callback may run off the UI thread.
            HelpViewModel.SetSubmitCallback(async req => _dashboardApiClient != null && await _dashboardApiClient.SubmitCounsellingAsync(req).ConfigureAwait(false));
            MetricCards = new ObservableCollection<DashboardMetricCardViewModel>();
            FeatureCards = new ObservableCollection<DashboardActionCardViewModel>();
            LessonProgressItems = new ObservableCollection<LessonProgressCardViewModel>();
            ExamPapers = new ObservableCollection<ExamPaperCardViewModel>();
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
            IntroSlides = new ObservableCollection<IntroSlideViewModel>();

            ShowWelcomeCommand = new RelayCommand(_ => SetCurrentScreen(AuthScreen.Welcome));

            ShowLoginCommand = new RelayCommand(_ =>
            {
                // Opening the login screen clears the stored session first, then empties the login
                // inputs and the status message, so an earlier session never carries into a new
                // login.
                _userSessionStore.Clear();
                LoginMobileNumber = string.Empty;
                LoginOtp = string.Empty;
                StatusMessage = string.Empty;
                SetCurrentScreen(AuthScreen.Login);
            });

            // Screen change happens inside LoadLookupsAndNavigateAsync, presumably after the
            // signup lookups load; the command only forwards the target screen.
            ShowSignUpCommand = new RelayCommand(async _ => await LoadLookupsAndNavigateAsync(AuthScreen.SignUp));

            SubmitLoginCommand = new RelayCommand(async _ =>
            {
                // A blank or whitespace-only number stops here with a message, before any OTP
                // request.
                if (string.IsNullOrWhiteSpace(LoginMobileNumber))
                {
                    StatusMessage = "Please enter your mobile number.";
                    return;
                }

                _lastSignupMobileNumber = null; // Login flow
                // The flags passed here tell SendOtpInternalAsync that this is a login and that
                // the next screen is LoginOtp.
                await SendOtpInternalAsync(LoginMobileNumber, isLogin: true, targetScreen: AuthScreen.LoginOtp);
            });

            SubmitLoginOtpCommand = new RelayCommand(async _ =>
            {
                await VerifyLoginOtpInternalAsync();
            });

            SubmitSignUpCommand = new RelayCommand(async _ =>
            {
                // All four lookup selections and all four text fields must be filled before an OTP
                // is requested for signup.
                if (SelectedUserType == null ||
                    SelectedBoard == null ||
                    SelectedMedium == null ||
                    SelectedStandard == null ||
                    string.IsNullOrWhiteSpace(SignupFullName) ||
                    string.IsNullOrWhiteSpace(SignupSchoolName) ||
                    string.IsNullOrWhiteSpace(SignupCity) ||
                    string.IsNullOrWhiteSpace(SignupMobileNumber))
                {
                    StatusMessage = "Please complete all signup details, including class, medium, and school information.";
                    return;
                }

                // Same OTP helper as login, called with isSignUp true and SignUpOtp as the target
                // screen.
                await SendOtpInternalAsync(SignupMobileNumber, isLogin: false, isSignUp: true, targetScreen: AuthScreen.SignUpOtp);
            });

            SubmitSignUpOtpCommand = new RelayCommand(async _ =>
            {
                // The full signup check runs again at the OTP step. If any field is now empty, the
                // user is sent back to the SignUp screen instead of calling the API.
                if (SelectedUserType == null ||
                    SelectedBoard == null ||
                    SelectedMedium == null ||
                    SelectedStandard == null ||
                    string.IsNullOrWhiteSpace(SignupFullName) ||
                    string.IsNullOrWhiteSpace(SignupSchoolName) ||
                    string.IsNullOrWhiteSpace(SignupCity) ||
                    string.IsNullOrWhiteSpace(SignupMobileNumber))
                {
                    StatusMessage = "Please complete all signup details.";
                    SetCurrentScreen(AuthScreen.SignUp);
                    return;
                }

                IsBusy = true;
                StatusMessage = "Completing signup...";
                try
                {
                    // Lookup Ids are parsed with int.Parse, so a non-numeric Id throws a
                    // FormatException and lands in the generic catch as "Signup with OTP failed:
                    // ...". Otp is null when SignupOtp is null.
                    var request = new QuameTecSignUpRequestDto
                    {
                        UserType = int.Parse(SelectedUserType.Id),
                        Board = int.Parse(SelectedBoard.Id),
                        Medium = int.Parse(SelectedMedium.Id),
                        Standard = int.Parse(SelectedStandard.Id),
                        FullName = SignupFullName.Trim(),
                        SchoolName = SignupSchoolName.Trim(),
                        City = SignupCity.Trim(),
                        MobileNumber = SignupMobileNumber.Trim(),
                        Otp = SignupOtp?.Trim()
                    };

                    var result = await _authApiClient.SignUpAsync(request);
                    // On success the OTP and the remembered signup number are cleared. The profile
                    // is loaded before the Confirmation screen is shown.
                    if (result.Success)
                    {
                        SignupOtp = string.Empty;
                        _lastSignupMobileNumber = null;
                        StatusMessage = string.Empty;
                        await EnsureProfileLoadedAsync();
                        SetCurrentScreen(AuthScreen.Confirmation);
                    }
                    else
                    {
                        StatusMessage = result.Message;
                    }
                }
                        catch (InvalidOtpException ex) { StatusMessage = ex.Message; }
                catch (CooldownException ex) { StatusMessage = ex.Message; }
                catch (ForbiddenException ex) { StatusMessage = ex.Message; }
                catch (AccountLockedException ex) { StatusMessage = ex.Message; }
                catch (MaxAttemptsExceededException ex) { StatusMessage = ex.Message; }
                catch (RateLimitException ex) { StatusMessage = ex.Message; }
                catch (ServerException ex) { StatusMessage = ex.Message; }
                catch (NetworkException ex) { StatusMessage = ex.Message; }
                catch (TimeoutException ex) { StatusMessage = ex.Message; }
                catch (Exception ex)
                {
                    // Anything not matched by the typed catches above, including a FormatException
                    // from the Id parsing, gets this prefixed message. The typed exceptions show
                    // their own message unchanged.
                    StatusMessage = $"Signup with OTP failed: {ex.Message}";
                }
                finally
                {
                    // Busy is cleared on every path, including failures.
                    IsBusy = false;
                }
            });

            OpenProfileCommand = new RelayCommand(_ => SelectSection(AppSection.Profile));
            LogoutCommand = new RelayCommand(_ => Logout());
            SwitchProfileCommand = new RelayCommand(async _ =>
            {
                // Switching needs both a profile in the session snapshot and the optional general
                // client. If either is missing, only an information box is shown.
                var snapshot = _userSessionStore.GetSnapshot();
                if (snapshot?.Profile == null || _generalApiClient == null)
                {
                    System.Windows.MessageBox.Show("Profile data is not available. Please refresh or log in again.", "Switch Profile", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    return;
                }

                Exception childrenError = null;
                // CaptureErrorAsync turns a failed child-profile request into a warning box
                // instead of an exception escaping the command. The error variable, not the
                // returned value, decides failure.
                var children = await CaptureErrorAsync(() => _generalApiClient.GetChildrenProfilesAsync(), ex => childrenError = ex);
                if (childrenError != null)
                {
                    System.Windows.MessageBox.Show($"Could not load child profiles: {childrenError.Message}", "Switch Profile", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
                // A null or empty list after a successful call is reported separately from a
                // request error.
                if (children == null || children.Count == 0)
                {
                    System.Windows.MessageBox.Show("No other child profiles found under this account. You can add a new profile through the parent registration portal.", "Switch Profile", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    return;
                }

                var dialog = new Views.ProfileSwitcherDialog(children);
                dialog.Owner = System.Windows.Application.Current.MainWindow;
                // ShowDialog returns a nullable bool, and only an explicit true with a chosen
                // child applies the switch. Cancelling or closing the dialog changes nothing.
                if (dialog.ShowDialog() == true && dialog.SelectedChild != null)
                {
                    var selected = dialog.SelectedChild;
                    var updatedProfile = snapshot.Profile;

                    // Each child value replaces the profile value only when it is not null;
                    // Standard, Medium and Board are converted to text first. Id is always
                    // replaced by the child's StudentId.
                    updatedProfile.FullName = selected.FullName ?? updatedProfile.FullName;
                    updatedProfile.SelectedStandardId = selected.Standard?.ToString() ?? updatedProfile.SelectedStandardId;
                    updatedProfile.SelectedMediumId = selected.Medium?.ToString() ?? updatedProfile.SelectedMediumId;
                    updatedProfile.SelectedBoardId = selected.Board?.ToString() ?? updatedProfile.SelectedBoardId;
                    updatedProfile.Id = selected.StudentId.ToString();
                    updatedProfile.DashboardProfileName = selected.FullName ?? updatedProfile.DashboardProfileName;

                    // Resolve IDs from catalog IDs or names into full DTOs
                    updatedProfile.SelectedStandard = Standards.FirstOrDefault(x => x.Id == updatedProfile.SelectedStandardId || x.Name == updatedProfile.SelectedStandardId)
                        ?? new LookupItemDto { Id = updatedProfile.SelectedStandardId, Name = (selected.Standard == null ? updatedProfile.SelectedStandardName : null) ?? updatedProfile.SelectedStandardId ?? "Standard" };
                    // The standard is matched against loaded Standards by Id or by Name. Example:
                    // with id "7" and no loaded item matching "7", a placeholder is built. If the
                    // child supplied a standard, its name becomes "7" and the old name is dropped;
                    // if the child's standard was null, the old SelectedStandardName is kept. The
                    // display name then comes from the resolved item.
                    updatedProfile.SelectedStandardName = updatedProfile.SelectedStandard.Name ?? updatedProfile.SelectedStandard.Id;

                    // Medium and board use the same match by Id or Name. When nothing matches,
                    // their placeholder keeps the existing name if there is one, otherwise the id,
                    // otherwise a fixed word.
                    updatedProfile.SelectedMedium = Mediums.FirstOrDefault(x => x.Id == updatedProfile.SelectedMediumId || x.Name == updatedProfile.SelectedMediumId)
                        ?? new LookupItemDto { Id = updatedProfile.SelectedMediumId, Name = updatedProfile.SelectedMediumName ?? updatedProfile.SelectedMediumId ?? "Medium" };

                    updatedProfile.SelectedBoard = Boards.FirstOrDefault(x => x.Id == updatedProfile.SelectedBoardId || x.Name == updatedProfile.SelectedBoardId)
                        ?? new LookupItemDto { Id = updatedProfile.SelectedBoardId, Name = updatedProfile.SelectedBoardName ?? updatedProfile.SelectedBoardId ?? "Board" };

                    // The session store receives the edited profile before the shell applies it,
                    // so later reads of the snapshot see the new student.
                    _userSessionStore.UpdateProfile(updatedProfile);

                    ApplyProfileToShell(updatedProfile);
                    // Subject, chapter, quiz and relearn state from the previous profile are
                    // cleared before the reload, so no stale cards remain on screen.
                    SelectedSubject = null;
                    IsChapterListVisible = false;
                    ResetChapterSummary();
                    ResetQuizState();
                    _relearnStatusMessage = string.Empty;
                    ReplaceItems(RelearnSubjects, new RelearnSubjectCardViewModel[0]);

                    // Resets the _dashboardLoadAttempted flag so dashboard loading is not treated
                    // as already done for the new profile.
                    _dashboardLoadAttempted = false;

                    // Reload critical data
                    await LoadLearnSubjectsAsync(suppressErrors: true);
                    // When the current section belongs to the subscription module, access is
                    // fetched again and awaited. Otherwise only the view state is refreshed with
                    // forceRefresh.
                    if (IsSubscriptionModuleSection(SelectedSection))
                    {
                        await EnsureMySubscriptionAccessAsync(true);
                    }
                    else
                    {
                        RefreshSubscriptionViewState(forceRefresh: true);
                    }

                    StatusMessage = $"Switched to profile: {selected.FullName}";
                    System.Windows.MessageBox.Show($"Active profile successfully switched to {selected.FullName}!", "Profile Switched", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
            });
            ChangeClassCommand = new RelayCommand(async _ =>
            {
                var snapshot = _userSessionStore.GetSnapshot();
                if (snapshot?.Profile == null)
                {
                    MessageBox.Show("Profile data is not available. Please refresh or log in again.", "Change Class", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The dialog gets a new list built from Standards and the current standard id,
                // falling back to the id of SelectedStandard when the plain id is null.
                var dialog = new QuameTec.Desktop.Wpf.Views.ChangeClassDialog(new System.Collections.Generic.List<LookupItemDto>(Standards), snapshot.Profile.SelectedStandardId ?? snapshot.Profile.SelectedStandard?.Id);
                dialog.Owner = System.Windows.Application.Current.MainWindow;

                if (dialog.ShowDialog() == true && dialog.SelectedStandard != null)
                {
                    var selectedStandard = dialog.SelectedStandard;
                    var updatedProfile = snapshot.Profile;

                    // The chosen standard replaces the id, the name (the id when the name is null)
                    // and the DTO on the profile before it is stored.
                    updatedProfile.SelectedStandardId = selectedStandard.Id;
                    updatedProfile.SelectedStandardName = selectedStandard.Name ?? selectedStandard.Id;
                    updatedProfile.SelectedStandard = selectedStandard;

                    _userSessionStore.UpdateProfile(updatedProfile);

                    // For a locked profile only the shown standard name changes. Because the
                    // backing field is written directly, the change notification is raised by
                    // hand; an unlocked profile goes through ApplyProfileToShell instead.
                    if (IsCurrentProfileLocked())
                    {
                        _currentProfileStandardName = selectedStandard.Name ?? selectedStandard.Id;
                        RaisePropertyChanged(nameof(CurrentProfileStandardName));
                    }
                    else
                    {
                        ApplyProfileToShell(updatedProfile);
                    }

                    // Same reset and reload sequence as profile switching, so the subjects match
                    // the new class.
                    SelectedSubject = null;
                    IsChapterListVisible = false;
                    ResetChapterSummary();
                    ResetQuizState();
                    _relearnStatusMessage = string.Empty;
                    ReplaceItems(RelearnSubjects, new RelearnSubjectCardViewModel[0]);
                    _dashboardLoadAttempted = false;

                    await LoadLearnSubjectsAsync(suppressErrors: true);
                    if (IsSubscriptionModuleSection(SelectedSection))
                    {
                        await EnsureMySubscriptionAccessAsync(true);
                    }
                    else
                    {
                        RefreshSubscriptionViewState(forceRefresh: true);
                    }

                    StatusMessage = $"Class changed to: {selectedStandard.Name}";
                    MessageBox.Show($"Class successfully changed to {selectedStandard.Name}!", "Class Changed", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            });
            // These commands only show an information box and change no state.
            ChapterPreferenceCommand = new RelayCommand(_ => MessageBox.Show("Contact support to update your free chapter preferences.", "Free Chapter Preference", MessageBoxButton.OK, MessageBoxImage.Information));
            AddNewProfileCommand = new RelayCommand(_ => MessageBox.Show("Multiple profile support is coming soon!", "Add New Profile", MessageBoxButton.OK, MessageBoxImage.Information));

            MyBookmarksCommand = new RelayCommand(_ => SelectSection(AppSection.MyBookmarks));
            DownloadedContentCommand = new RelayCommand(_ => MessageBox.Show("Download content option willl be available soon.", "Downloaded Content", MessageBoxButton.OK, MessageBoxImage.Information));
            SubscriptionsCommand = new RelayCommand(_ => SelectSection(AppSection.Subscriptions));
            ContactSalesCommand = new RelayCommand(_ => MessageBox.Show("Contact our Sales Executive:\nPhone: +91 9000000000\nEmail: support@learning.example", "Contact Sales", MessageBoxButton.OK, MessageBoxImage.Information));
            // Parameters of any other type are ignored. The item-selection commands below follow
            // the same type-test pattern.
            NavigateCommand = new RelayCommand(parameter =>
            {
                if (parameter is SidebarNavigationItemViewModel navigationItem)
                {
                    SelectSection(navigationItem.Section);
                }
            });
            SelectLessonVideoCommand = new RelayCommand(parameter =>
            {
                if (parameter is LessonVideoItemViewModel lessonVideo)
                {
                    SelectLessonVideo(lessonVideo);
                }
            });
            SelectSubjectCommand = new RelayCommand(parameter =>
            {
                if (parameter is SubjectCardViewModel subject)
                {
                    SelectSubjectForLearning(subject);
                }
            });
            SelectSubjectForQuizCommand = new RelayCommand(parameter =>
            {
                if (parameter is SubjectCardViewModel subject)
                {
                    SelectSubjectForQuiz(subject);
                }
            });
            // Returns from the chapter list to the subject grid and clears the chapter summary
            // counts.
            BackToSubjectsCommand = new RelayCommand(_ =>
            {
                SelectedSubject = null;
                IsChapterListVisible = false;
                ResetChapterSummary();
            });
            SelectChapterCommand = new RelayCommand(parameter =>
            {
                // The chapter handler's task is not awaited, so the command returns while the
                // chapter is still being handled.
                if (parameter is ChapterCardViewModel chapter) HandleChapterSelectionAsync(chapter);
            });
            // Leaving the lesson list empties the videos, clears the source, and raises
            // VideoSourceRequested with null so subscribers receive no video.
            BackToChaptersCommand = new RelayCommand(_ =>
            {
                IsChapterListVisible = true;
                ReplaceItems(LessonVideos, Array.Empty<LessonVideoItemViewModel>());
                CurrentVideoSource = null;
                VideoSourceRequested?.Invoke(this, null);
            });
            ToggleBookmarkCommand = new RelayCommand(parameter =>
            {
                if (parameter is ChapterCardViewModel chapter) ToggleBookmarkAsync(chapter);
            });
            ToggleQuizChapterCommand = new RelayCommand(parameter =>
            {
                if (parameter is QuizChapterSelectionViewModel item)
                {
                    // A locked chapter opens the purchase dialog instead of changing its
                    // selection; only unlocked chapters toggle.
                    if (item.IsLocked)
                    {
                        ShowSubscriptionPurchaseDialog(item.ChapterName);
                    }
                    else
                        item.IsSelected = !item.IsSelected;
                }
            });
            // Clears the chosen quiz subject, hides chapter selection, and empties both status
            // texts and the chapter list.
            BackToQuizSubjectsCommand = new RelayCommand(_ =>
            {
                SelectedQuizSubject = null;
                IsQuizChapterSelectionVisible = false;
                QuizApiStatus = string.Empty;
                QuizChapterSelectionMessage = string.Empty;
                ReplaceItems(QuizChapters, Array.Empty<QuizChapterSelectionViewModel>());
            });
            GenerateAiQuizCommand = new RelayCommand(_ => GenerateAiQuizAsync());
            // The clicked option is found by reference among the options of questions not yet
            // checked. Within the question that owns it, all other options are deselected, so each
            // question keeps at most one choice. Options of checked questions cannot be changed,
            // and the state properties are raised in every case.
            SelectQuizAnswerCommand = new RelayCommand(parameter =>
            {
                if (!(parameter is QuizAnswerOptionViewModel clicked)) return;
                foreach (var q in QuizQuestions)
                {
                    if (q.IsAnswerChecked) continue;
                    if (q.Options == null) continue;
                    foreach (var opt in q.Options)
                    {
                        if (opt == clicked)
                        {
                            foreach (var o in q.Options) o.IsSelected = false;
                            opt.IsSelected = true;
                        }
                    }
                }
                RaiseQuizQuestionStateProperties();
            });
            // Keeps QuizCurrentIndex at 0 or above.
            PreviousQuizQuestionCommand = new RelayCommand(_ =>
            {
                if (QuizCurrentIndex > 0) QuizCurrentIndex--;
            });
            NextQuizQuestionCommand = new RelayCommand(_ =>
            {
                // With no questions, Count - 1 is -1, so the index never moves forward.
                if (QuizCurrentIndex < QuizQuestions.Count - 1) QuizCurrentIndex++;
            });
            SubmitQuizCommand = new RelayCommand(_ => SubmitQuizAsync());
            // Retry and back-to-chapters share the same reset: both quiz screens are hidden, the
            // questions are cleared and the attempt id returns to 0.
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
            // Only a Yes answer resets the quiz and opens the Dashboard. No leaves the quiz
            // untouched.
            ConfirmNavigateHomeCommand = new RelayCommand(_ =>
            {
                var result = MessageBox.Show("Do you really want to quit the current quiz?", "Quit Quiz", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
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
            // Accepts an int index or a question object. IndexOf returns -1 for an unknown
            // question, which the range check then rejects.
            GoToQuizQuestionCommand = new RelayCommand(parameter =>
            {
                int idx;
                if (parameter is int i) idx = i;
                else if (parameter is QuizQuestionViewModel q) idx = QuizQuestions.IndexOf(q);
                else return;
                if (idx >= 0 && idx < QuizQuestions.Count) QuizCurrentIndex = idx;
            });
            OpenExamPaperPdfCommand = new RelayCommand(parameter =>
            {
                // Only a non-blank string parameter opens the viewer; the URL goes to subscribers
                // of PdfViewerRequested.
                if (parameter is string url && !string.IsNullOrWhiteSpace(url))
                {
                    PdfViewerTitle = "Exam Paper";
                    IsPdfViewerVisible = true;
                    PdfViewerRequested?.Invoke(this, url);
                }
            });
            ClosePdfViewerCommand = new RelayCommand(_ =>
            {
                IsPdfViewerVisible = false;
                // Closing raises PdfViewerRequested with null after hiding the viewer.
                PdfViewerRequested?.Invoke(this, null);
            });
            NavigateFeatureCardCommand = new RelayCommand(parameter =>
            {
                var card = parameter as DashboardActionCardViewModel;
                if (card == null) return;
                // Cards are routed by exact, case-sensitive title text, and any other title does
                // nothing, so renaming a card title breaks its navigation.
                if (card.Title == "Learn with Animation") SelectSection(AppSection.LearnWithAnimation);
                else if (card.Title == "QuizzBuddy AI") SelectSection(AppSection.QuizzBuddAI);
                else if (card.Title == "Re-learn") SelectSection(AppSection.Relearn);
            });
            PracticeAgainCommand = new RelayCommand(_ => SelectSection(AppSection.LearnWithAnimation));
            RemoveBookmarkCommand = new RelayCommand(parameter =>
            {
                if (parameter is BookmarkItemViewModel item) RemoveBookmarkItemAsync(item);
            });
            // A null or wrong-type parameter falls back to the words "this plan" in the message.
            UpgradePlanCommand = new RelayCommand(parameter =>
            {
                var plan = parameter as SubscriptionPlanViewModel;
                var planName = plan != null ? plan.PlanName : "this plan";
                MessageBox.Show("To upgrade to " + planName + ", please contact our sales team:\nPhone: +91 9000000000\nEmail: support@learning.example", "Upgrade Plan", MessageBoxButton.OK, MessageBoxImage.Information);
            });
            RetryClockCheckCommand = new RelayCommand(_ => RetryClockCheckAsync());
            RetrySystemTimeCheckCommand = new RelayCommand(async _ =>
            {
                IsBusy = true;
                StatusMessage = string.Empty;
                try
                {
                    // A null server time is reported as a missing connection. Otherwise the local
                    // clock is checked against it before anything else runs.
                    var serverTimeUtc = await TryFetchServerTimeUtcAsync();
                    if (serverTimeUtc.HasValue)
                    {
                        var nowTampered = IsLocalClockTampered(serverTimeUtc.Value);
                        if (!nowTampered)
                        {
                            // The tamper flag is cleared before the version check, settings fetch
                            // and session restore. If one of those throws, the flag stays false
                            // and the catch shows "Checking failed".
                            IsClockTampered = false;
                            // Resume normal initialization
                            var appSettingsProvider = new AppSettingsProvider();
                            await _authApiClient.VersionCheckAsync(AppVersion, "Wpf");
                            var settings = await _contentApiClient.GetAppSettingsAsync(appSettingsProvider.Get("AdminAppId"));
                            // Maintenance mode also clears the stored session when a login token
                            // is present. Any other settings result, including null, turns
                            // maintenance mode off.
                            if (settings?.IsMaintenanceMode == true) { IsMaintenanceMode = true; MaintenanceMessage = settings.MaintenanceMessage; if (IsLoginTokenAvailable()) _userSessionStore.Clear(); }
                            else IsMaintenanceMode = false;
                            
                            IsUpdateRequired = false;
                            await RestoreSessionAsync();
                        }
                        else
                        {
                            var utcNow = DateTime.UtcNow;
                            // Absolute difference between server and local time. For example,
                            // server 10:00 and local 10:25 give 25 minutes. Math.Round rounds
                            // halves to even, so 12.5 shows as 12.
                            var diff = serverTimeUtc.Value > utcNow ? serverTimeUtc.Value - utcNow : utcNow - serverTimeUtc.Value;
                            StatusMessage = $"Clock is still out of sync (Sync Drift: {Math.Round(diff.TotalMinutes)} min). Please set time correctly.";
                        }
                    }
                    else
                    {
                        StatusMessage = "No internet connection. Please connect to Wi-Fi.";
                    }
                }
                catch (Exception ex)
                {
                    StatusMessage = $"Checking failed: {ex.Message}";
                }

                // This line is reached on both success and failure because the catch handles every
                // exception.
                IsBusy = false;
            });
            IntroNextCommand = new RelayCommand(_ => AdvanceIntroSlide());
            IntroSkipCommand = new RelayCommand(_ => FinishIntro());
            OpenUpdateUrlCommand = new RelayCommand(_ =>
            {
                if (!string.IsNullOrWhiteSpace(_updateUrl))
                {
                    // Any failure to start the process is swallowed, so nothing is shown when the
                    // URL cannot be opened.
                    try { System.Diagnostics.Process.Start(_updateUrl); }
                    catch { }
                }
            });

            SelectContentTabCommand = new RelayCommand(parameter =>
            {
                int tabIndex;
                // A string parameter such as "2" from markup parses to tab 2. Non-numeric text and
                // other types are ignored, and no upper or lower bound is checked here.
                if (parameter is int i) tabIndex = i;
                else if (parameter is string s && int.TryParse(s, out tabIndex)) { }
                else return;
                ContentTabIndex = tabIndex;
            });
            SelectExerciseVideoCommand = new RelayCommand(parameter =>
            {
                if (parameter is LessonVideoItemViewModel video) SelectExerciseVideo(video);
            });
            SelectChapterTestCommand = new RelayCommand(parameter =>
            {
                if (parameter is ChapterTestListItemViewModel test) SelectChapterTestAsync(test);
            });
            StartTestCommand = new RelayCommand(_ => StartTestAsync());
            SelectTestAnswerCommand = new RelayCommand(parameter =>
            {
                // The parameter must be "index|option". For example, "3|B" sets question 3's
                // SelectedOption to "B", while "3|B|C" splits into three parts and is ignored, as
                // is a non-numeric or out-of-range index.
                var parts = (parameter as string)?.Split('|');
                if (parts == null || parts.Length != 2) return;
                if (!int.TryParse(parts[0], out var qIdx)) return;
                if (qIdx < 0 || qIdx >= TestQuestions.Count) return;
                TestQuestions[qIdx].SelectedOption = parts[1];
                RaiseTestQuestionStateProperties();
            });
            PreviousTestQuestionCommand = new RelayCommand(_ =>
            {
                // Keeps TestCurrentIndex at 0 or above.
                if (TestCurrentIndex > 0) TestCurrentIndex--;
            });
            NextTestQuestionCommand = new RelayCommand(_ =>
            {
                // Stays put when there are no questions, since Count - 1 is then -1.
                if (TestCurrentIndex < TestQuestions.Count - 1) TestCurrentIndex++;
            });
            FinishTestCommand = new RelayCommand(_ => FinishTestAsync());
            // Back-to-list and retry share the same reset: both test screens are hidden, the
            // questions are cleared and the test attempt id returns to 0.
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

            // The handler is added to a static event once for each view model built, after every
            // command exists.
            ApiEvents.UnauthorizedResponseReceived += OnUnauthorizedResponseReceived;
            // The dashboard is seeded before initialization starts. InitializeAppAsync is not
            // awaited, so the constructor returns while it is still running.
            SeedDashboard();
            InitializeAppAsync();
        }

        /// <summary>
        /// BackToChaptersCommand raises this event with a null Uri.
        /// </summary>
        public event EventHandler<Uri> VideoSourceRequested;

        /// <summary>
        /// Runs the action and returns its result. On any exception, including one thrown before
        /// the task is returned, it passes the exception to onError and returns default(T), which
        /// is null for reference types. Callers must check the callback, because a null result can
        /// also come from a successful call.
        /// </summary>
        private static async Task<T> CaptureErrorAsync<T>(Func<Task<T>> action, Action<Exception> onError)
        {
            try
            {
                return await action();
            }
            catch (Exception ex)
            {
                onError(ex);
                return default(T);
            }
        }
    }
}
