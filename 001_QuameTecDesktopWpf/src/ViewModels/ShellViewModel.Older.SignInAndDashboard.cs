/*
 * Holds the bindable state and sign-in flow behind the shell's test panel, learning lists,
 * one-time-password (OTP) login and sign-up, and entry to the dashboard. Property setters skip
 * unchanged values, and several also raise the names of computed properties derived from the same
 * field, so bindings refresh together. Login sends an OTP and then verifies it through
 * VerifyAndStoreAsync. Sign-up loads lookups, sends an OTP, remembers the number it went to, then
 * verifies and creates the profile. Both paths save the session and call EnterDashboard, which
 * checks the session and clock, resolves profile and watermark details, then starts loading
 * dashboard data without awaiting it. IsBusy guards the submit methods against overlapping
 * requests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using QuameTec.Application.DTOs;
using QuameTec.Desktop.Wpf.Views;
using QuameTec.Domain.Enums;
using LibVLCSharp.Shared;

namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed partial class ShellViewModel : BaseViewModel
{
    /// <summary>
    /// Tab index 1 means exercises and 2 means tests. Both values are computed on each read from
    /// _contentTabIndex, so whatever assigns that field must raise these names for bindings to
    /// update.
    /// </summary>
    public bool IsExerciseTabActive => _contentTabIndex == 1;
    public bool IsTestTabActive => _contentTabIndex == 2;

    /// <summary>
    /// Null means no test is chosen. The setter also raises HasSelectedTest, which is derived from
    /// this field.
    /// </summary>
    private ChapterTestListItemViewModel _selectedTest;
    public ChapterTestListItemViewModel SelectedTest
    {
        get => _selectedTest;
        set
        {
            // Compares by reference, so assigning the same item instance again raises nothing.
            if (_selectedTest == value) return;
            _selectedTest = value;
            RaisePropertyChanged(nameof(SelectedTest));
            RaisePropertyChanged(nameof(HasSelectedTest));
        }
    }
    public bool HasSelectedTest => _selectedTest != null;

    private string _testDetailDescription;
    public string TestDetailDescription
    {
        get => _testDetailDescription;
        set { if (_testDetailDescription == value) return; _testDetailDescription = value; RaisePropertyChanged(nameof(TestDetailDescription)); }
    }

    private string _testDetailInstruction;
    public string TestDetailInstruction
    {
        get => _testDetailInstruction;
        set { if (_testDetailInstruction == value) return; _testDetailInstruction = value; RaisePropertyChanged(nameof(TestDetailInstruction)); }
    }

    private string _testDetailDurationText;
    public string TestDetailDurationText
    {
        get => _testDetailDurationText;
        set { if (_testDetailDurationText == value) return; _testDetailDurationText = value; RaisePropertyChanged(nameof(TestDetailDurationText)); }
    }

    private string _testDetailQuestionsText;
    public string TestDetailQuestionsText
    {
        get => _testDetailQuestionsText;
        set { if (_testDetailQuestionsText == value) return; _testDetailQuestionsText = value; RaisePropertyChanged(nameof(TestDetailQuestionsText)); }
    }

    private string _testDetailAttemptsText;
    public string TestDetailAttemptsText
    {
        get => _testDetailAttemptsText;
        set { if (_testDetailAttemptsText == value) return; _testDetailAttemptsText = value; RaisePropertyChanged(nameof(TestDetailAttemptsText)); }
    }

    /// <summary>
    /// Set while a test is being taken. The setter also raises IsTestListPanelVisible, because that
    /// value is computed from this flag and the result flag.
    /// </summary>
    private bool _isTestScreenVisible;
    public bool IsTestScreenVisible
    {
        get => _isTestScreenVisible;
        set { if (_isTestScreenVisible == value) return; _isTestScreenVisible = value; RaisePropertyChanged(nameof(IsTestScreenVisible)); RaisePropertyChanged(nameof(IsTestListPanelVisible)); }
    }

    /// <summary>
    /// Set while a test result is shown. It also raises IsTestListPanelVisible for the same reason
    /// as the test-screen flag.
    /// </summary>
    private bool _isTestResultVisible;
    public bool IsTestResultVisible
    {
        get => _isTestResultVisible;
        set { if (_isTestResultVisible == value) return; _isTestResultVisible = value; RaisePropertyChanged(nameof(IsTestResultVisible)); RaisePropertyChanged(nameof(IsTestListPanelVisible)); }
    }

    /// <summary>
    /// The list panel shows only when neither the test screen nor the result is showing. For
    /// example, test screen on and result off gives false, and both off gives true.
    /// </summary>
    public bool IsTestListPanelVisible => !_isTestScreenVisible && !_isTestResultVisible;

    /// <summary>
    /// Has no equality or range check. Every assignment, even of the same value, reruns
    /// UpdateTestQuestionSelectionState and RaiseTestQuestionStateProperties. An out-of-range value
    /// is stored as given, and CurrentTestQuestion then yields null.
    /// </summary>
    public int TestCurrentIndex
    {
        get => _testCurrentIndex;
        set
        {
            _testCurrentIndex = value;
            UpdateTestQuestionSelectionState();
            RaiseTestQuestionStateProperties();
        }
    }

    /// <summary>
    /// Bounds-checked lookup. With 5 questions, index 4 returns the last one, while index 5 or -1
    /// returns null instead of throwing.
    /// </summary>
    public TestQuestionItemViewModel CurrentTestQuestion =>
        TestQuestions.Count > 0 && _testCurrentIndex >= 0 && _testCurrentIndex < TestQuestions.Count ? TestQuestions[_testCurrentIndex] : null;

    /// <summary>
    /// Records the option key on the current question. It is ignored when there is no current
    /// question or the key is blank, then re-raises the question state so derived properties such
    /// as progress and navigation refresh.
    /// </summary>
    public void SelectAnswerFromView(string optionKey)
    {
        var question = CurrentTestQuestion;
        if (question == null || string.IsNullOrWhiteSpace(optionKey)) return;
        question.SelectedOption = optionKey;
        RaiseTestQuestionStateProperties();
    }

    /// <summary>
    /// Shows a 1-based position: index 0 of 5 questions reads "Question 1 of 5". It is empty when
    /// there are no questions.
    /// </summary>
    public string TestProgressText => TestQuestions.Count > 0
        ? $"Question {_testCurrentIndex + 1} of {TestQuestions.Count}"
        : string.Empty;

    /// <summary>
    /// With an empty list, TestCanGoNext evaluates 0 &lt; -1 and is false. IsLastTestQuestion
    /// checks the count first, so an empty list also gives false rather than matching index 0 to
    /// -1.
    /// </summary>
    public bool TestCanGoPrevious => _testCurrentIndex > 0;
    public bool TestCanGoNext => _testCurrentIndex < TestQuestions.Count - 1;
    public bool IsLastTestQuestion => TestQuestions.Count > 0 && _testCurrentIndex == TestQuestions.Count - 1;

    /// <summary>
    /// Free-text status shown on the test screen. Only the change notification is handled here.
    /// </summary>
    private string _testStatusMessage;
    public string TestStatusMessage
    {
        get => _testStatusMessage;
        set { if (_testStatusMessage == value) return; _testStatusMessage = value; RaisePropertyChanged(nameof(TestStatusMessage)); }
    }

    /// <summary>
    /// Result texts are plain display strings. Each setter raises only its own name.
    /// </summary>
    private string _testResultScoreText;
    public string TestResultScoreText
    {
        get => _testResultScoreText;
        set { if (_testResultScoreText == value) return; _testResultScoreText = value; RaisePropertyChanged(nameof(TestResultScoreText)); }
    }

    private string _testResultPercentageText;
    public string TestResultPercentageText
    {
        get => _testResultPercentageText;
        set { if (_testResultPercentageText == value) return; _testResultPercentageText = value; RaisePropertyChanged(nameof(TestResultPercentageText)); }
    }

    private string _testResultCorrectText;
    public string TestResultCorrectText
    {
        get => _testResultCorrectText;
        set { if (_testResultCorrectText == value) return; _testResultCorrectText = value; RaisePropertyChanged(nameof(TestResultCorrectText)); }
    }

    private string _testResultWrongText;
    public string TestResultWrongText
    {
        get => _testResultWrongText;
        set { if (_testResultWrongText == value) return; _testResultWrongText = value; RaisePropertyChanged(nameof(TestResultWrongText)); }
    }

    private string _testResultTotalText;
    public string TestResultTotalText
    {
        get => _testResultTotalText;
        set { if (_testResultTotalText == value) return; _testResultTotalText = value; RaisePropertyChanged(nameof(TestResultTotalText)); }
    }

    /// <summary>
    /// Placeholder text for an empty subject list, seeded by SeedDashboard until real subjects
    /// arrive.
    /// </summary>
    private string _subjectEmptyStateMessage;
    public string SubjectEmptyStateMessage
    {
        get => _subjectEmptyStateMessage;
        set
        {
            if (_subjectEmptyStateMessage == value) return;
            _subjectEmptyStateMessage = value;
            RaisePropertyChanged(nameof(SubjectEmptyStateMessage));
        }
    }

    private string _chapterEmptyStateMessage;
    public string ChapterEmptyStateMessage
    {
        get => _chapterEmptyStateMessage;
        set
        {
            if (_chapterEmptyStateMessage == value) return;
            _chapterEmptyStateMessage = value;
            RaisePropertyChanged(nameof(ChapterEmptyStateMessage));
        }
    }

    /// <summary>
    /// Flags a failed chapter load so the view can switch to an error state.
    /// </summary>
    private bool _isChapterError;
    public bool IsChapterError
    {
        get => _isChapterError;
        set
        {
            if (_isChapterError == value) return;
            _isChapterError = value;
            RaisePropertyChanged(nameof(IsChapterError));
        }
    }

    private string _lessonEmptyStateMessage;
    public string LessonEmptyStateMessage
    {
        get => _lessonEmptyStateMessage;
        set
        {
            if (_lessonEmptyStateMessage == value) return;
            _lessonEmptyStateMessage = value;
            RaisePropertyChanged(nameof(LessonEmptyStateMessage));
        }
    }

    /// <summary>
    /// The setter also raises IsSubjectSelectedForLearning and IsVideoPlayerVisible, both of which
    /// are computed from this field.
    /// </summary>
    private SubjectCardViewModel _selectedSubject;
    public SubjectCardViewModel SelectedSubject
    {
        get => _selectedSubject;
        set
        {
            if (_selectedSubject == value) return;
            _selectedSubject = value;
            RaisePropertyChanged(nameof(SelectedSubject));
            RaisePropertyChanged(nameof(IsSubjectSelectedForLearning));
            RaisePropertyChanged(nameof(IsVideoPlayerVisible));
        }
    }

    public bool IsSubjectSelectedForLearning => _selectedSubject != null;

    private bool _isChapterListVisible;
    /// <summary>
    /// The setter also raises IsVideoPlayerVisible, which depends on this flag.
    /// </summary>
    public bool IsChapterListVisible
    {
        get => _isChapterListVisible;
        set
        {
            if (_isChapterListVisible == value) return;
            _isChapterListVisible = value;
            RaisePropertyChanged(nameof(IsChapterListVisible));
            RaisePropertyChanged(nameof(IsVideoPlayerVisible));
        }
    }
    /// <summary>
    /// The player shows only when a subject is chosen and the chapter list is hidden. A subject
    /// with the chapter list open gives false.
    /// </summary>
    public bool IsVideoPlayerVisible => _selectedSubject != null && !_isChapterListVisible;

    /// <summary>
    /// Chapter summary counts are kept as display strings, not numbers.
    /// </summary>
    private string _chapterSummaryLessonCount;
    public string ChapterSummaryLessonCount
    {
        get => _chapterSummaryLessonCount;
        set
        {
            if (_chapterSummaryLessonCount == value) return;
            _chapterSummaryLessonCount = value;
            RaisePropertyChanged(nameof(ChapterSummaryLessonCount));
        }
    }

    private string _chapterSummaryExerciseCount;
    public string ChapterSummaryExerciseCount
    {
        get => _chapterSummaryExerciseCount;
        set
        {
            if (_chapterSummaryExerciseCount == value) return;
            _chapterSummaryExerciseCount = value;
            RaisePropertyChanged(nameof(ChapterSummaryExerciseCount));
        }
    }

    private string _chapterSummaryTestCount;
    public string ChapterSummaryTestCount
    {
        get => _chapterSummaryTestCount;
        set
        {
            if (_chapterSummaryTestCount == value) return;
            _chapterSummaryTestCount = value;
            RaisePropertyChanged(nameof(ChapterSummaryTestCount));
        }
    }

    /// <summary>
    /// Clears StatusMessage on every screen change so a message does not carry over. Callers that
    /// want text on the new screen set it after this call, as the OTP senders do.
    /// </summary>
    private void SetCurrentScreen(AuthScreen screen)
    {
        CurrentScreen = screen;
        StatusMessage = string.Empty;
    }

    /// <summary>
    /// First step of login: checks the number, asks the server to send an OTP, and on success moves
    /// to the OTP entry screen.
    /// </summary>
    private async Task SubmitLoginAsync()
    {
        // Stops a second tap from sending another request while one is in flight.
        if (IsBusy)
        {
            return;
        }

        // The normalized number is written back to LoginMobileNumber, so the OTP step and the
        // watermark later use the same form.
        var mobileNumber = NormalizeMobileNumber(LoginMobileNumber);
        if (string.IsNullOrWhiteSpace(mobileNumber))
        {
            StatusMessage = "Enter your mobile number to receive an OTP.";
            return;
        }

        LoginMobileNumber = mobileNumber;

        // No catch block: an exception from the API propagates to the caller, and finally still
        // resets IsBusy.
        try
        {
            IsBusy = true;
            StatusMessage = "Sending login OTP...";
            var result = await _authApiClient.SendLoginOtpAsync(new LoginOtpRequestDto
            {
                MobileNumber = mobileNumber
            });
            // The server message stays visible on failure. On success it is replaced by a fixed
            // prompt after the screen switch, which clears it.
            StatusMessage = result.Message;
            if (result.IsSuccess)
            {
                SetCurrentScreen(AuthScreen.LoginOtp);
                StatusMessage = "OTP sent. Enter it to continue.";
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Second login step. The verify request starts while the arguments are evaluated, before
    /// VerifyAndStoreAsync sets IsBusy or its status text. The null profile name leaves ProfileName
    /// untouched, and the fixed failure text replaces any server message.
    /// </summary>
    private async Task SubmitLoginOtpAsync()
    {
        if (IsBusy)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(LoginOtp))
        {
            StatusMessage = "Enter the OTP sent to your mobile number.";
            return;
        }

        await VerifyAndStoreAsync(
            _authApiClient.VerifyLoginOtpAsync(new VerifyOtpRequestDto
            {
                MobileNumber = NormalizeMobileNumber(LoginMobileNumber),
                Otp = LoginOtp
            }),
            NormalizeMobileNumber(LoginMobileNumber),
            null,
            "Invalid OTP. Please try again.");
    }

    /// <summary>
    /// First sign-up step. Every profile field and the normalized number must be present before an
    /// OTP is requested.
    /// </summary>
    private async Task SubmitSignUpAsync()
    {
        if (IsBusy)
        {
            return;
        }

        var mobileNumber = NormalizeMobileNumber(SignupMobileNumber);
        if (string.IsNullOrWhiteSpace(SignupFullName) ||
            string.IsNullOrWhiteSpace(SignupSchoolName) ||
            SelectedBoard is null ||
            SelectedMedium is null ||
            SelectedStandard is null ||
            string.IsNullOrWhiteSpace(SignupCity) ||
            string.IsNullOrWhiteSpace(mobileNumber))
        {
            StatusMessage = "Complete all sign up fields before requesting an OTP.";
            return;
        }
        SignupMobileNumber = mobileNumber;
        try
        {
            IsBusy = true;
            StatusMessage = "Sending sign up OTP...";
            // TypeId comes from ParseTypeId. Only the number and type go in this request; the full
            // profile is sent after verification.
            var result = await _authApiClient.SendSignupOtpAsync(new SignupOtpRequestDto
            {
                MobileNumber = mobileNumber,
                TypeId = ParseTypeId()
            });
            StatusMessage = result.Message;
            if (result.IsSuccess)
            {
                // Stored only on success. SubmitSignUpOtpAsync verifies against this value, not
                // the current SignupMobileNumber text, so edits made after sending do not change
                // which number is verified.
                _lastSignupMobileNumber = mobileNumber;
                SetCurrentScreen(AuthScreen.SignUpOtp);
                StatusMessage = "OTP sent. Verify it to complete registration.";
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Two server calls in sequence: verify the OTP, then create the profile. A failed verification
    /// returns early with the server message, and finally still clears IsBusy.
    /// </summary>
    private async Task SubmitSignUpOtpAsync()
    {
        if (IsBusy)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(SignupOtp))
        {
            StatusMessage = "Enter the OTP sent for sign up.";
            return;
        }

        try
        {
            IsBusy = true;
            StatusMessage = "Verifying sign up OTP...";
            var verification = await _authApiClient.VerifySignupOtpAsync(new VerifyOtpRequestDto
            {
                MobileNumber = _lastSignupMobileNumber,
                Otp = SignupOtp
            });
            if (!verification.IsSuccess)
            {
                StatusMessage = verification.Message;
                return;
            }

            StatusMessage = "OTP verified. Creating student profile...";
            // Board, medium and standard are sent by name, taken from the current selections,
            // together with the normalized number.
            var signupResult = await _authApiClient.CompleteSignupAsync(new SignupProfileRequestDto
            {
                FullName = SignupFullName,
                SchoolName = SignupSchoolName,
                BoardName = SelectedBoard.Name,
                MediumName = SelectedMedium.Name,
                StandardName = SelectedStandard.Name,
                City = SignupCity,
                MobileNumber = NormalizeMobileNumber(SignupMobileNumber)
            });

            if (signupResult.IsSuccess)
            {
                // Ensures a session object exists so the mobile number can be filled in before it
                // is saved.
                if (signupResult.Session == null)
                {
                    signupResult.Session = new AuthSessionDto();
                }

                if (string.IsNullOrWhiteSpace(signupResult.Session.MobileNumber))
                {
                    signupResult.Session.MobileNumber = NormalizeMobileNumber(SignupMobileNumber);
                }

                // Order matters. The session is saved first, then ApplySignupProfileMetadata sets
                // ProfileName from the signup name, and EnterDashboard only replaces ProfileName
                // when it is blank, so the signup name survives. This path saves without a server
                // time sample, unlike VerifyAndStoreAsync.
                _userSessionStore.Save(signupResult);
                ApplySignupProfileMetadata();
                EnterDashboard(signupResult);
            }
            else
            {
                StatusMessage = signupResult.Message;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Shared completion for login verification. It awaits the given request, fills a missing
    /// session or mobile number, saves with a sampled server time, applies an optional profile
    /// name, and enters the dashboard. On failure, failureMessage takes priority over the server
    /// message.
    /// </summary>
    private async Task VerifyAndStoreAsync(Task<AuthResultDto> task, string mobileNumber, string preferredProfileName, string failureMessage = null)
    {
        try
        {
            IsBusy = true;
            StatusMessage = "Verifying OTP...";
            var result = await task;

            if (result.IsSuccess)
            {
                if (result.Session == null)
                {
                    result.Session = new AuthSessionDto();
                }

                if (string.IsNullOrWhiteSpace(result.Session.MobileNumber) && !string.IsNullOrWhiteSpace(mobileNumber))
                {
                    result.Session.MobileNumber = mobileNumber;
                }

                // Any exception from the time sample is swallowed and the session is saved with a
                // null time. ConfigureAwait(true) resumes on the UI thread so the property updates
                // that follow run there.
                DateTime? serverTime = null;
                try
                {
                    serverTime = await _dashboardApiClient.SampleServerTimeAsync().ConfigureAwait(true);
                }
                catch { }

                _userSessionStore.Save(result, serverTime);

                if (!string.IsNullOrWhiteSpace(preferredProfileName))
                {
                    ProfileName = preferredProfileName;
                }

                EnterDashboard(result);
            }
            else
            {
                StatusMessage = failureMessage ?? result.Message;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Switches to the sign-up screen at once, then loads user types and boards only when Boards is
    /// empty. A later visit skips the network, while an empty board result leads to another load
    /// next time.
    /// </summary>
    private async Task PrepareSignupAsync()
    {
        SetCurrentScreen(AuthScreen.SignUp);

        if (Boards.Count > 0)
        {
            return;
        }

        IsBusy = true;
        StatusMessage = "Loading signup options...";
        try
        {
            var userTypes = await _authApiClient.GetUserTypesAsync();
            ReplaceItems(UserTypes, userTypes);
            // Picks the first entry only when nothing is already selected, so a user's earlier
            // choice is kept.
            if (UserTypes.Count > 0 && SelectedUserType is null)
            {
                SelectedUserType = UserTypes[0];
            }

            var boards = await _authApiClient.GetBoardsAsync();
            ReplaceItems(Boards, boards);
            if (Boards.Count > 0 && SelectedBoard is null)
            {
                SelectedBoard = Boards[0];
            }
            StatusMessage = string.Empty;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Resets the medium and standard lists for the current board, then fetches that board's
    /// mediums and selects the first. Being async void, it cannot be awaited, and the lists fill
    /// whenever the request completes.
    /// </summary>
    private async void LoadMediumsAsync()
    {
        ReplaceItems(Mediums, Array.Empty<LookupItemDto>());
        ReplaceItems(Standards, Array.Empty<LookupItemDto>());
        // Clears the backing fields directly, bypassing the SelectedMedium and SelectedStandard
        // setters, then raises both names by hand so bindings still see the reset.
        _selectedMedium = null;
        _selectedStandard = null;
        RaisePropertyChanged(nameof(SelectedMedium));
        RaisePropertyChanged(nameof(SelectedStandard));

        if (SelectedBoard is null)
        {
            return;
        }

        var mediums = await _authApiClient.GetMediumsAsync(new LookupRequestDto { BoardId = SelectedBoard.Id });
        ReplaceItems(Mediums, mediums);
        if (Mediums.Count > 0)
        {
            SelectedMedium = Mediums[0];
        }
    }

    /// <summary>
    /// Same pattern one level down: clears standards, then fetches them for the selected medium and
    /// selects the first, or leaves them empty when no medium is chosen.
    /// </summary>
    private async void LoadStandardsAsync()
    {
        ReplaceItems(Standards, Array.Empty<LookupItemDto>());
        _selectedStandard = null;
        RaisePropertyChanged(nameof(SelectedStandard));

        if (SelectedMedium is null)
        {
            return;
        }

        var standards = await _authApiClient.GetStandardsAsync(new LookupRequestDto { MediumId = SelectedMedium.Id });
        ReplaceItems(Standards, standards);
        if (Standards.Count > 0)
        {
            SelectedStandard = Standards[0];
        }
    }

    /// <summary>
    /// Fills the dashboard with placeholder profile text, fixed sample cards and zeroed report
    /// values so the view has content before the API data loads, then selects the Dashboard
    /// section.
    /// </summary>
    private void SeedDashboard()
    {
        ProfileName = "QuameTec Student";
        ProfileSubtitle = "Loading profile";
        ProfileSchoolName = string.Empty;
        SubscriptionPlanName = "QuameTec Plus";
        SubscriptionSince = "—";
        SubscriptionEndDate = "—";
        SubscriptionRemainingDays = string.Empty;
        SubscriptionStatus = string.Empty;
        // The access flags are written as fields, so HasActivePremiumSubscription is raised by
        // hand to refresh its binding.
        _hasResolvedSubscriptionAccess = false;
        _hasPremiumAccess = false;
        RaisePropertyChanged(nameof(HasActivePremiumSubscription));
        // Formatted with the current culture: full month name, two-digit day and four-digit year.
        DashboardDateText = System.DateTime.Today.ToString("MMMM dd, yyyy");
        // Six sidebar entries, each mapped to an AppSection. Only Home starts selected.
        ReplaceItems(NavigationItems, new[]
        {
            new SidebarNavigationItemViewModel
            {
                Title = "Home",
                IconText = "HM",
                IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Sidebar/sb_home_icon.png",
                Section = AppSection.Dashboard,
                IsSelected = true
            },
            new SidebarNavigationItemViewModel
            {
                Title = "Subjects",
                IconText = "SB",
                IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Sidebar/sb_subjects_icon.png",
                Section = AppSection.Learning
            },
            new SidebarNavigationItemViewModel
            {
                Title = "AI Quiz",
                IconText = "AI",
                IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Sidebar/sb_ai_icon.png",
                Section = AppSection.QuizBuddy
            },
            new SidebarNavigationItemViewModel
            {
                Title = "Reports",
                IconText = "RP",
                IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Sidebar/sb_reports_icon.png",
                Section = AppSection.Reports
            },
            new SidebarNavigationItemViewModel
            {
                Title = "Help",
                IconText = "HP",
                IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Sidebar/sb_help_icon.png",
                Section = AppSection.Help
            },
            new SidebarNavigationItemViewModel
            {
                Title = "Re-Learn",
                IconText = "RL",
                IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Sidebar/sb_redo_icon.png",
                Section = AppSection.Relearn
            }
        });

        ReplaceItems(MetricCards, new[]
        {
            new DashboardMetricCardViewModel { Accent = "#FFFFE2A8", Value = "245", Label = "Topics", IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Images/Icons/topics_icon.png" },
            new DashboardMetricCardViewModel { Accent = "#FFD5E5FF", Value = "4", Label = "Quizzes", IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Images/Icons/quizzes_icon.png" },
            new DashboardMetricCardViewModel { Accent = "#FFFFD1D1", Value = "2", Label = "Mistakes", IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Images/Icons/mistakes_icon.png" },
            new DashboardMetricCardViewModel { Accent = "#FFD7F0D9", Value = "98%", Label = "Average", IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Images/Icons/average_icon.png" }
        });

        ReplaceItems(FeatureCards, new[]
        {
            new DashboardActionCardViewModel
            {
                Accent = "#FFDFF5FF",
                Title = "Learn with Animation",
                Subtitle = "Visual lessons & concept explainers",
                IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Images/Icons/learnwithanimation_icon.png"
            },
            new DashboardActionCardViewModel
            {
                Accent = "#FFF4E8FF",
                Title = "QuizzBuddy AI",
                Subtitle = "Practice with adaptive questions",
                IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Images/Icons/QuizzBuddyAI_icon.png"
            },
            new DashboardActionCardViewModel
            {
                Accent = "#FFEAF7E5",
                Title = "Re-learn",
                Subtitle = "Review weak areas & revisit topics",
                IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Images/Icons/relearn_icon.png"
            }
        });

        ReplaceItems(LessonProgressItems, new[]
        {
            new LessonProgressCardViewModel { Subject = "Science", ProgressText = "40%", CompletedText = "4 of 18 lessons Completed", ProgressValue = 40 },
            new LessonProgressCardViewModel { Subject = "Mathematics", ProgressText = "80%", CompletedText = "14 of 18 lessons Completed", ProgressValue = 80 },
            new LessonProgressCardViewModel { Subject = "English", ProgressText = "40%", CompletedText = "4 of 18 lessons Completed", ProgressValue = 40 }
        });

        ReplaceItems(ExamPapers, new[]
        {
            new ExamPaperCardViewModel
            {
                Title = "1. Gravitation",
                Subtitle = "Science 1 (Set-2)",
                ViewsText = "254 views",
                PrimaryActionText = "Question Paper",
                SecondaryActionText = "Model Answer"
            },
            new ExamPaperCardViewModel
            {
                Title = "2. Statistics",
                Subtitle = "Maths 1 (Set-2)",
                ViewsText = "245 views",
                PrimaryActionText = "Question Paper",
                SecondaryActionText = "Model Answer"
            }
        });

        CurrentVideoTitle = "No lesson selected";
        CurrentVideoSubtitle = "Pick a lesson from Learn with Animation to start playback.";
        VideoStatusMessage = "Loading lessons after login...";
        SubjectEmptyStateMessage = "Subjects will appear here after the content API returns your assigned subjects.";
        ChapterEmptyStateMessage = "Select a subject to load its chapters.";
        LessonEmptyStateMessage = "Choose a chapter to see its lesson queue.";
        ReportAiQuizzesText = "0";
        ReportChaptersText = "0";
        ReportTopicsText = "0";
        ReportTestsText = "0";
        ReportTotalScoreText = "0%";
        ReportGradeText = "--";
        ReportGradeColor = "#FF888888";
        ReportDateText = System.DateTime.Today.ToString("MMMM yyyy");
        // Month labels are fixed English abbreviations regardless of culture. Index i is 0-based,
        // so the current month matches at i + 1: in March, Month is 3 and the bar at i = 2 is
        // flagged.
        var months = new[] { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
        var currentMonth = System.DateTime.Today.Month;
        ReplaceItems(ReportMonthlyBars, months.Select((m, i) => new ReportMonthlyBarViewModel
        {
            MonthLabel = m,
            Average = 0,
            IsCurrentMonth = i + 1 == currentMonth
        }));
        SelectSection(AppSection.Dashboard);
    }

    /// <summary>
    /// Profile name comes from the signup full name. The subtitle reads "class - board - year",
    /// using "10th" and "CBSE" when no standard or board is selected.
    /// </summary>
    private void ApplySignupProfileMetadata()
    {
        ProfileName = NormalizeDashboardProfileName(SignupFullName);
        var classLabel = SelectedStandard != null ? SelectedStandard.Name : "10th";
        var boardLabel = SelectedBoard != null ? SelectedBoard.Name : "CBSE";
        ProfileSubtitle = $"{classLabel} - {boardLabel} - {System.DateTime.Today.Year}";
    }

    /// <summary>
    /// Gatekeeper for the dashboard. It rejects invalid sessions, blocks on clock skew, resolves
    /// profile and watermark data, switches screens, then starts data loading.
    /// </summary>
    private void EnterDashboard(AuthResultDto result)
    {
        if (!IsValidSession(result))
        {
            // An invalid session is removed from the store and the user is sent back to Welcome,
            // with nothing else changed.
            _userSessionStore.Clear();
            SetCurrentScreen(AuthScreen.Welcome);
            return;
        }

        // Clock skew check — server returns UTC time in response; compare with local clock
        if (!string.IsNullOrWhiteSpace(result.ServerTimeUtc))
        {
            // An unparseable server time skips the check entirely. RoundtripKind keeps a trailing
            // Z or offset, so ToUniversalTime converts correctly; a value without zone information
            // is Unspecified and is treated as local time.
            if (DateTime.TryParse(result.ServerTimeUtc, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var serverUtcTime))
            {
                var localUtc = DateTime.UtcNow;
                var serverDateTimeUtc = serverUtcTime.ToUniversalTime();
                // Skew is positive when the server is ahead of the local clock. Server 10:30 UTC
                // against local 10:00 gives +30. Local 10:30 against server 10:00 gives -30, which
                // never exceeds a tolerance of zero or more.
                var skew = (serverDateTimeUtc - localUtc).TotalMinutes;

                if (skew > ClockSkewToleranceMinutes)
                {
                    IsClockTampered = true;
                    ClockTamperedMessage =
                        "Your system date/time appears to be incorrect.\n" +
                        "Please fix your system clock and try again.";
                    // Sets CurrentScreen directly rather than through SetCurrentScreen, so
                    // StatusMessage is not cleared. The session saved by the callers in this file
                    // stays stored.
                    CurrentScreen = AuthScreen.SystemTimeError;
                    return;
                }
            }
        }

        // Session principal fields
        if (result?.Session is not null)
        {
            if (!string.IsNullOrWhiteSpace(result.Session.ProfileId))
            {
                // The profile id is replaced only by a non-blank value, so an earlier id survives
                // a session that lacks one.
                _currentProfileId = result.Session.ProfileId;
            }

            // Falls back to the mobile number only when no name is set, so a name from sign-up is
            // kept.
            if (string.IsNullOrWhiteSpace(ProfileName))
            {
                ProfileName = NormalizeDashboardProfileName(result.Session.MobileNumber);
            }

            if (!string.IsNullOrWhiteSpace(result.Session.MobileNumber))
            {
                WatermarkPhoneNumber = FormatWatermarkPhone(result.Session.MobileNumber);
            }
        }

        // Watermark Phone
        if (string.IsNullOrWhiteSpace(WatermarkPhoneNumber))
        {
            var sessionMobile = !string.IsNullOrWhiteSpace(LoginMobileNumber)
                ? LoginMobileNumber
                : _lastSignupMobileNumber;
            if (!string.IsNullOrWhiteSpace(sessionMobile))
                WatermarkPhoneNumber = FormatWatermarkPhone(sessionMobile);
        }

        // Fall back to the cached phone number
        if (string.IsNullOrWhiteSpace(WatermarkPhoneNumber))
        {
            var cached = ReadPhoneCache();
            if (!string.IsNullOrWhiteSpace(cached))
                WatermarkPhoneNumber = cached;
        }

        // Whatever number was resolved is written back to the cache for the next fallback.
        if (!string.IsNullOrWhiteSpace(WatermarkPhoneNumber))
            WritePhoneCache(WatermarkPhoneNumber);

        // Final defaults for name and subtitle when neither the session nor sign-up supplied one.
        if (string.IsNullOrWhiteSpace(ProfileName))
            ProfileName = "QuameTec Student";

        if (string.IsNullOrWhiteSpace(ProfileSubtitle))
            ProfileSubtitle = $"10th - CBSE - {System.DateTime.Today.Year}";

        DashboardDateText = System.DateTime.Today.ToString("MMMM dd, yyyy");

        // The section is selected and the screen switched before loading starts. The load task is
        // not awaited, so EnterDashboard returns while data is still arriving.
        SelectSection(AppSection.Dashboard);
        CurrentScreen = AuthScreen.Dashboard;
        StatusMessage = string.Empty;
        LoadInitialDashboardDataAsync();
    }

    /// <summary>
    /// Runs the three loaders one after another on the UI context. If one throws, the ones after it
    /// do not run.
    /// </summary>
    private async Task LoadInitialDashboardDataAsync()
    {
        await LoadDashboardDataAsync().ConfigureAwait(true);
        await LoadLearningDataAsync().ConfigureAwait(true);
        await LoadExamPapersAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Ignores null, then lets EnsureChapterAccess decide whether the chapter may open before
    /// selecting it for playback. The awaited completed task only keeps the async signature.
    /// </summary>
    private async Task HandleChapterSelectionAsync(ChapterCardViewModel chapter)
    {
        if (chapter is null)
        {
            return;
        }

        if (!EnsureChapterAccess(chapter, true))
        {
            return;
        }

        SelectChapterForVideo(chapter);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Fetches the account's profiles, lets the user pick one, and switches to it. Fetch errors and
    /// empty lists end with a message box. IsBusy is raised only around the switch request, not
    /// during the fetch or the picker.
    /// </summary>
    private async Task ShowSwitchProfileDialogAsync()
    {
        if (IsBusy) return;

        IList<ProfileListItemDto> profiles;
        try
        {
            profiles = await _dashboardApiClient.GetProfilesAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Unable to load profiles right now. " + ex.Message,
                "Switch Profile",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        if (profiles == null || profiles.Count == 0)
        {
            MessageBox.Show(
                "No profiles are available for this account.",
                "Switch Profile",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var storedSession = _userSessionStore.Load();
        // The in-memory profile id is passed first and the stored session's id second, so the
        // stored id is used only when the field is blank.
        var currentProfileId = FirstNonEmpty(
            _currentProfileId,
            storedSession?.Session?.ProfileId);

        var selectedProfile = ShowProfilePickerDialog(profiles, currentProfileId);
        if (selectedProfile == null)
        {
            return;
        }

        // Picking the profile already in use does nothing. Ids are compared ignoring case.
        if (string.Equals(selectedProfile.ProfileId, currentProfileId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            IsBusy = true;

            var switchResult = await _dashboardApiClient.SwitchProfileAsync(selectedProfile.ProfileId);
            if (switchResult == null || !switchResult.IsSuccess)
            {
                // A null result or blank message falls back to a generic failure text.
                var failureMessage = switchResult == null || string.IsNullOrWhiteSpace(switchResult.Message)
                    ? "We could not switch to the selected profile. Please try again."
                    : switchResult.Message;

                MessageBox.Show(failureMessage, "Switch Profile", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The new session is saved before RefreshActiveProfileAsync runs, so the store already
            // matches the selected profile while the screen refreshes.
            _userSessionStore.Save(switchResult);
            await RefreshActiveProfileAsync(switchResult, selectedProfile).ConfigureAwait(true);

            MessageBox.Show(
                "You are now using " + GetProfileDisplayName(selectedProfile) + ".",
                "Switch Profile",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
