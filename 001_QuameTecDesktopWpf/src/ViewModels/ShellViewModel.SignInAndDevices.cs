/*
 * Holds the bindable state for the test, learning and chapter-summary screens, and runs the OTP
 * sign-in and sign-up flows, including device-limit recovery. Login sends an OTP, switches to the
 * OTP screen, then hands the verification task to VerifyAndStoreAsync. That method either finishes
 * the login through CompleteSuccessfulLoginAsync or, on a device-limit code, fills
 * DeviceLimitDevices and removes the least recently active device. RemoveDeviceAsync then retries
 * verification with the OTP already entered. CompleteSuccessfulLoginAsync branches on
 * _loginFlowKind to run the technician and end-user legs of field installation, an offline save,
 * or a normal online session. The async handlers share IsBusy as a guard against overlapping
 * requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Desktop.Wpf.Views;

namespace QuameTec.Desktop.Wpf.ViewModels
{
    public sealed partial class ShellViewModel : BaseViewModel
    {
        public string TestDetailQuestionsText
        {
            get { return _testDetailQuestionsText; }
            set
            {
                // Like the other simple setters here, an unchanged value returns early so no
                // redundant PropertyChanged is raised.
                if (_testDetailQuestionsText == value) return;
                _testDetailQuestionsText = value;
                RaisePropertyChanged(nameof(TestDetailQuestionsText));
            }
        }

        public string TestDetailAttemptsText
        {
            get { return _testDetailAttemptsText; }
            set
            {
                if (_testDetailAttemptsText == value) return;
                _testDetailAttemptsText = value;
                RaisePropertyChanged(nameof(TestDetailAttemptsText));
            }
        }

        public bool IsTestScreenVisible
        {
            get { return _isTestScreenVisible; }
            set
            {
                if (_isTestScreenVisible == value) return;
                _isTestScreenVisible = value;
                RaisePropertyChanged(nameof(IsTestScreenVisible));
                // IsTestListPanelVisible is computed from this field, so it has to be re-raised
                // here or its binding would keep the old value.
                RaisePropertyChanged(nameof(IsTestListPanelVisible));
            }
        }

        public bool IsTestResultVisible
        {
            get { return _isTestResultVisible; }
            set
            {
                if (_isTestResultVisible == value) return;
                _isTestResultVisible = value;
                RaisePropertyChanged(nameof(IsTestResultVisible));
                // Same reason as in IsTestScreenVisible: the list panel's visibility depends on
                // this flag as well.
                RaisePropertyChanged(nameof(IsTestListPanelVisible));
            }
        }

        /// <summary>
        /// The list panel shows only while neither the test screen nor the result view is up; for
        /// example, screen false and result false gives true, and either one true gives false.
        /// </summary>
        public bool IsTestListPanelVisible { get { return !_isTestScreenVisible && !_isTestResultVisible; } }

        public int TestCurrentIndex
        {
            get { return _testCurrentIndex; }
            // There is no equality check or range check here: every assignment refreshes selection
            // state and re-raises the question properties, and an out-of-range index simply makes
            // CurrentTestQuestion null.
            set
            {
                _testCurrentIndex = value;
                UpdateTestQuestionSelectionState();
                RaiseTestQuestionStateProperties();
            }
        }

        public TestQuestionItemViewModel CurrentTestQuestion
        {
            get
            {
                // Guards the indexer: with 5 questions, an index of 5 or -1 returns null rather
                // than throwing.
                if (TestQuestions.Count == 0 || _testCurrentIndex < 0 || _testCurrentIndex >= TestQuestions.Count) return null;
                return TestQuestions[_testCurrentIndex];
            }
        }

        public void SelectAnswerFromView(string optionKey)
        {
            TestQuestionItemViewModel current = CurrentTestQuestion;
            // A blank key or no current question is ignored silently, so a stray view event cannot
            // set an empty answer.
            if (current == null || string.IsNullOrWhiteSpace(optionKey)) return;
            current.SelectedOption = optionKey;
            // Re-raising the question state after the answer changes lets bindings that depend on
            // the current selection refresh.
            RaiseTestQuestionStateProperties();
        }

        public string TestProgressText
        {
            // Shows a one-based position: index 0 of 10 questions gives "Question 1 of 10"; an
            // empty list gives an empty string.
            get { return TestQuestions.Count == 0 ? string.Empty : "Question " + (_testCurrentIndex + 1) + " of " + TestQuestions.Count; }
        }

        public bool TestCanGoPrevious { get { return _testCurrentIndex > 0; } }
        /// <summary>
        /// With no questions, Count - 1 is -1, so 0 &lt; -1 is false and Next stays disabled.
        /// </summary>
        public bool TestCanGoNext { get { return _testCurrentIndex < TestQuestions.Count - 1; } }
        /// <summary>
        /// With 3 questions at index 2, TestCanGoNext is false and this is true; the Count check
        /// keeps an empty list from counting as last.
        /// </summary>
        public bool IsLastTestQuestion { get { return TestQuestions.Count > 0 && _testCurrentIndex == TestQuestions.Count - 1; } }

        public string TestStatusMessage
        {
            get { return _testStatusMessage; }
            set
            {
                if (_testStatusMessage == value) return;
                _testStatusMessage = value;
                RaisePropertyChanged(nameof(TestStatusMessage));
            }
        }

        public string TestResultScoreText
        {
            get { return _testResultScoreText; }
            set
            {
                if (_testResultScoreText == value) return;
                _testResultScoreText = value;
                RaisePropertyChanged(nameof(TestResultScoreText));
            }
        }

        public string TestResultPercentageText
        {
            get { return _testResultPercentageText; }
            set
            {
                if (_testResultPercentageText == value) return;
                _testResultPercentageText = value;
                RaisePropertyChanged(nameof(TestResultPercentageText));
            }
        }

        public string TestResultCorrectText
        {
            get { return _testResultCorrectText; }
            set
            {
                if (_testResultCorrectText == value) return;
                _testResultCorrectText = value;
                RaisePropertyChanged(nameof(TestResultCorrectText));
            }
        }

        public string TestResultWrongText
        {
            get { return _testResultWrongText; }
            set
            {
                if (_testResultWrongText == value) return;
                _testResultWrongText = value;
                RaisePropertyChanged(nameof(TestResultWrongText));
            }
        }

        public string TestResultTotalText
        {
            get { return _testResultTotalText; }
            set
            {
                if (_testResultTotalText == value) return;
                _testResultTotalText = value;
                RaisePropertyChanged(nameof(TestResultTotalText));
            }
        }
        public string SubjectEmptyStateMessage
        {
            get { return _subjectEmptyStateMessage; }
            set
            {
                if (_subjectEmptyStateMessage == value) return;
                _subjectEmptyStateMessage = value;
                RaisePropertyChanged(nameof(SubjectEmptyStateMessage));
            }
        }

        public string ChapterEmptyStateMessage
        {
            get { return _chapterEmptyStateMessage; }
            set
            {
                if (_chapterEmptyStateMessage == value) return;
                _chapterEmptyStateMessage = value;
                RaisePropertyChanged(nameof(ChapterEmptyStateMessage));
            }
        }

        public bool IsChapterError
        {
            get { return _isChapterError; }
            set
            {
                if (_isChapterError == value) return;
                _isChapterError = value;
                RaisePropertyChanged(nameof(IsChapterError));
            }
        }

        public string LessonEmptyStateMessage
        {
            get { return _lessonEmptyStateMessage; }
            set
            {
                if (_lessonEmptyStateMessage == value) return;
                _lessonEmptyStateMessage = value;
                RaisePropertyChanged(nameof(LessonEmptyStateMessage));
            }
        }

        public SubjectCardViewModel SelectedSubject
        {
            get { return _selectedSubject; }
            set
            {
                // Reference equality is used, so a different instance with the same data still
                // counts as a change.
                if (ReferenceEquals(_selectedSubject, value)) return;
                _selectedSubject = value;
                RaisePropertyChanged(nameof(SelectedSubject));
                // Both dependent flags read _selectedSubject, so they are re-raised together with
                // the selection.
                RaisePropertyChanged(nameof(IsSubjectSelectedForLearning));
                RaisePropertyChanged(nameof(IsVideoPlayerVisible));
            }
        }

        public bool IsSubjectSelectedForLearning { get { return _selectedSubject != null; } }

        public bool IsChapterListVisible
        {
            get { return _isChapterListVisible; }
            set
            {
                if (_isChapterListVisible == value) return;
                _isChapterListVisible = value;
                RaisePropertyChanged(nameof(IsChapterListVisible));
                // IsVideoPlayerVisible also depends on this flag and is re-raised here.
                RaisePropertyChanged(nameof(IsVideoPlayerVisible));
            }
        }

        /// <summary>
        /// The player shows only once a subject is chosen and the chapter list is hidden; a subject
        /// with the list still open gives false.
        /// </summary>
        public bool IsVideoPlayerVisible { get { return _selectedSubject != null && !_isChapterListVisible; } }

        public string ChapterSummaryLessonCount
        {
            get { return _chapterSummaryLessonCount; }
            set
            {
                if (_chapterSummaryLessonCount == value) return;
                _chapterSummaryLessonCount = value;
                RaisePropertyChanged(nameof(ChapterSummaryLessonCount));
            }
        }

        public string ChapterSummaryExerciseCount
        {
            get { return _chapterSummaryExerciseCount; }
            set
            {
                if (_chapterSummaryExerciseCount == value) return;
                _chapterSummaryExerciseCount = value;
                RaisePropertyChanged(nameof(ChapterSummaryExerciseCount));
            }
        }

        public string ChapterSummaryTestCount
        {
            get { return _chapterSummaryTestCount; }
            set
            {
                if (_chapterSummaryTestCount == value) return;
                _chapterSummaryTestCount = value;
                RaisePropertyChanged(nameof(ChapterSummaryTestCount));
            }
        }

        /// <summary>
        /// Switching screens always clears StatusMessage, so callers that want a message on the new
        /// screen must set it after this call, as the login and sign-up handlers do.
        /// </summary>
        private void SetCurrentScreen(AuthScreen screen)
        {
            CurrentScreen = screen;
            StatusMessage = string.Empty;
        }

        private async Task SubmitLoginAsync()
        {
            // Returns without any message while another request is running, so repeated clicks do
            // not send a second OTP.
            if (IsBusy) return;

            string mobileNumber = NormalizeMobileNumber(LoginMobileNumber);
            if (string.IsNullOrWhiteSpace(mobileNumber))
            {
                StatusMessage = "Enter your mobile number to receive an OTP.";
                return;
            }

            // The normalized number is written back so the field shows it and the OTP step reads
            // the same value.
            LoginMobileNumber = mobileNumber;

            try
            {
                IsBusy = true;
                StatusMessage = "Sending login OTP...";
                var result = await _authApiClient.SendLoginOtpAsync(new LoginOtpRequestDto
                {
                    MobileNumber = mobileNumber
                });

                // On failure the server's message stays visible; on success it is replaced below,
                // after SetCurrentScreen has cleared it.
                StatusMessage = result.Message;
                if (result.IsSuccess)
                {
                    SetCurrentScreen(AuthScreen.LoginOtp);
                    StatusMessage = "OTP sent. Enter it to continue.";
                }
            }
            finally
            {
                // Runs even if the send throws; the exception still propagates to the caller.
                IsBusy = false;
            }
        }

        private async Task SubmitLoginOtpAsync()
        {
            if (IsBusy) return;

            if (string.IsNullOrWhiteSpace(LoginOtp))
            {
                StatusMessage = "Enter the OTP sent to your mobile number.";
                return;
            }

            // The verify task is created here, as an argument, so the request starts before
            // VerifyAndStoreAsync sets IsBusy; a null profile name leaves ProfileName unchanged on
            // success.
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

        private async Task SubmitSignUpAsync()
        {
            if (IsBusy) return;

            string mobileNumber = NormalizeMobileNumber(SignupMobileNumber);
            // All seven fields are required, and the mobile number is checked after normalization,
            // so an input that normalizes to blank is rejected too.
            if (string.IsNullOrWhiteSpace(SignupFullName) ||
                string.IsNullOrWhiteSpace(SignupSchoolName) ||
                SelectedBoard == null ||
                SelectedMedium == null ||
                SelectedStandard == null ||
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
                var result = await _authApiClient.SendSignupOtpAsync(new SignupOtpRequestDto
                {
                    MobileNumber = mobileNumber,
                    TypeId = ParseTypeId()
                });

                StatusMessage = result.Message;
                if (result.IsSuccess)
                {
                    // The OTP is later verified against this remembered number rather than against
                    // the current field value.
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

        private async Task SubmitSignUpOtpAsync()
        {
            if (IsBusy) return;

            if (string.IsNullOrWhiteSpace(SignupOtp))
            {
                StatusMessage = "Enter the OTP sent for sign up.";
                return;
            }

            // Two server steps run in order: verify the OTP, then create the profile. The profile
            // is never created when verification fails.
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
                // The board, medium and standard are sent by name, not by id.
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
                    // Ensures the saved session always carries a mobile number, using the form's
                    // number when the server omits one.
                    if (signupResult.Session == null) signupResult.Session = new AuthSessionDto();
                    if (string.IsNullOrWhiteSpace(signupResult.Session.MobileNumber))
                        signupResult.Session.MobileNumber = NormalizeMobileNumber(SignupMobileNumber);
                    // Unlike the login path, no server time is sampled here, so null is stored
                    // with the session.
                    _userSessionStore.Save(signupResult, null);
                    // Runs after the session is saved and before the dashboard opens.
                    ApplySignupProfileMetadata();
                    EnterDashboard(signupResult);
                    return;
                }

                StatusMessage = signupResult.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Awaits a verification started by the caller. On success it delegates to
        /// CompleteSuccessfulLoginAsync; on failure it shows a message and handles the device-limit
        /// case. failureMessage is used only when the server sends no message.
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
                    await CompleteSuccessfulLoginAsync(result, mobileNumber, preferredProfileName).ConfigureAwait(true);
                    return;
                }

                // Show the most informative message the server gave us first; it may carry
                // device-specific guidance that the fallback alone would hide.
                StatusMessage = !string.IsNullOrWhiteSpace(result.Message) ? result.Message : failureMessage;

                // Case-insensitive, so "device_limit_reached" also matches.
                var isDeviceLimit = string.Equals(
                    result.Code,
                    "DEVICE_LIMIT_REACHED",
                    StringComparison.OrdinalIgnoreCase);

                if (isDeviceLimit)
                {
                    DeviceLimitMessage = result.Message;
                    ReplaceItems(DeviceLimitDevices, BuildDeviceLimitDeviceViewModels(result.Devices));
                    IsDeviceLimitReached = true;
                    // Resetting the counter gives each fresh OTP verification the full
                    // automatic-removal budget. The retry inside RemoveDeviceAsync does not reset
                    // it, so repeated limits within one sign-in are capped at
                    // MaxAutoDeviceRemovalsPerSignIn.
                    _autoDeviceRemovalAttempts = 0;
                    // This runs while IsBusy is still true. RemoveDeviceAsync does not check
                    // IsBusy, so the chain proceeds.
                    await AutoRemoveLeastRecentDeviceAsync().ConfigureAwait(true);
                }
                else
                {
                    // Any other failure clears leftover device-limit state so an old device list
                    // is not shown.
                    IsDeviceLimitReached = false;
                    DeviceLimitDevices.Clear();
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task CompleteSuccessfulLoginAsync(AuthResultDto result, string mobileNumber, string preferredProfileName = null)
        {
            // Guarantees a session object with a mobile number before any of the save paths below
            // use it.
            if (result.Session == null) result.Session = new AuthSessionDto();
            if (string.IsNullOrWhiteSpace(result.Session.MobileNumber) && !string.IsNullOrWhiteSpace(mobileNumber))
                result.Session.MobileNumber = mobileNumber;

            DateTime? serverTime = null;
            // A failed time sample is ignored: serverTime stays null, the technician leg falls
            // back to the local UTC clock, and the save calls receive null.
            try { serverTime = await _dashboardApiClient.SampleServerTimeAsync().ConfigureAwait(true); }
            catch { /* non-fatal */ }

            // Branch the post-login behaviour when this login is part of the
            // field-installation ceremony. The technician's login is the first
            // leg: we capture the trusted UTC anchor, show a "hand over the
            // device" prompt, and route the UI to a fresh Login screen for the
            // end-user. We do NOT enter the student dashboard until the end-user
            // has logged in too. The end-user's login goes through this same code
            // path and we transition out of field-install mode at that point.
            if (_loginFlowKind == LoginFlowKind.FieldInstallTechnician)
            {
                // The technician leg saves no session. It records the time anchor, the
                // technician's number and the verified flag, then switches the flow to the
                // end-user leg so the next successful login takes the branch below.
                _fieldInstallAnchorServerTimeUtc = serverTime ?? DateTime.UtcNow;
                _fieldInstallTechnicianVerified = true;
                _fieldInstallTechnicianMobile = mobileNumber;
                _loginFlowKind = LoginFlowKind.FieldInstallEndUser;
                // Pre-fills the end user's number from the active token, or leaves it blank when
                // there is no token or no number.
                LoginMobileNumber = _activeFieldInstallToken?.EndUserMobileNumber ?? string.Empty;
                LoginOtp = string.Empty;
                StatusMessage = "Technician verified. Hand the device to the end user to verify their own mobile number.";
                RaiseFieldInstallPropertiesChanged();
                SetCurrentScreen(AuthScreen.Login);
                return;
            }

            if (_loginFlowKind == LoginFlowKind.FieldInstallEndUser)
            {
                // Marks the second leg verified, then continues into the offline block below,
                // whose condition includes this flow kind.
                _fieldInstallEndUserVerified = true;
                RaiseFieldInstallPropertiesChanged();
                // Fall through into the regular field-install-mode save path below.
            }

            // This offline path never calls _userSessionStore.Save. It signs the identity, stores
            // offline credentials with the sampled time (skipped if the store is null), refreshes
            // entitlements and caches the display name.
            if (_loginFlowKind == LoginFlowKind.MasterModeOffline ||
                _loginFlowKind == LoginFlowKind.FieldInstallEndUser)
            {
                SignOfflineIdentity(result.Session);
                _offlineCredentialStore?.Save(result, serverTime);
                ClearDeviceRevokedMarker();

                if (result.Session != null)
                    await RefreshOfflineLicenseEntitlementsAsync(result.Session.UserId).ConfigureAwait(true);

                // Cache the student display name for offline use.
                await CacheStudentDisplayNameForOfflineUseAsync(result).ConfigureAwait(true);

                // The flow kind goes back to OnlineLogin so the next login uses the normal online
                // path.
                _loginFlowKind = LoginFlowKind.OnlineLogin;
                LoginOtp = string.Empty;
                EnterOfflineLibrary(result);
                return;
            }

            // Normal online login: the session is saved with the sampled server time before the
            // dashboard is entered.
            _userSessionStore.Save(result, serverTime);

            if (!string.IsNullOrWhiteSpace(preferredProfileName))
                ProfileName = preferredProfileName;

            LoginOtp = string.Empty;
            EnterDashboard(result);
        }

        /// <summary>
        /// Adapter for the array that device-limit results carry; the conversion itself is shared
        /// with the manage-devices list.
        /// </summary>
        private static IList<DeviceInfoViewModel> BuildDeviceLimitDeviceViewModels(DeviceInfoDto[] devices)
        {
            return BuildDeviceViewModels(devices);
        }

        private static IList<DeviceInfoViewModel> BuildDeviceViewModels(IEnumerable<DeviceInfoDto> devices)
        {
            var result = new List<DeviceInfoViewModel>();
            // A null list yields an empty list, and null entries are skipped below.
            if (devices == null) return result;

            foreach (var item in devices)
            {
                if (item == null) continue;
                var lastActiveText = "Last active unknown";
                DateTime? lastActiveAtUtc = null;
                DateTime parsedLastActive;
                // Invariant culture with RoundtripKind keeps a UTC "Z" or offset suffix.
                // Unparseable or missing text leaves "Last active unknown" and a null timestamp,
                // which AutoRemoveLeastRecentDeviceAsync sorts as the oldest device.
                if (DateTime.TryParse(item.LastActiveAtUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out parsedLastActive))
                {
                    // Displayed in local time with invariant month abbreviations; the stored value
                    // is converted back to UTC for ordering.
                    lastActiveText = "Last active " + parsedLastActive.ToLocalTime().ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
                    lastActiveAtUtc = parsedLastActive.ToUniversalTime();
                }
                result.Add(new DeviceInfoViewModel
                {
                    Jti = item.Jti,
                    DeviceLabel = string.IsNullOrWhiteSpace(item.DeviceLabel) ? item.DeviceType ?? "Device" : item.DeviceLabel,
                    DeviceType = item.DeviceType,
                    LastActiveText = lastActiveText,
                    LastActiveAtUtc = lastActiveAtUtc,
                    IsCurrent = item.IsCurrent
                });
            }

            return result;
        }

        private async Task OpenManageDevicesAsync()
        {
            // The panel opens and the list clears before the request, so old entries never show
            // while loading.
            IsManageDevicesVisible = true;
            ManageDevicesStatusMessage = "Loading devices...";
            ManageDevices.Clear();
            try
            {
                var devices = await _dashboardApiClient.GetDevicesAsync().ConfigureAwait(true);
                ReplaceItems(ManageDevices, BuildDeviceViewModels(devices));
                ManageDevicesStatusMessage = ManageDevices.Count == 0 ? "No active devices found." : string.Empty;
            }
            catch (Exception ex)
            {
                // Errors stay in the panel's own message and do not escape the handler, and IsBusy
                // is not used here.
                ManageDevicesStatusMessage = "Failed to load devices: " + ex.Message;
            }
        }

        private async Task RemoveManagedDeviceAsync(DeviceInfoViewModel device)
        {
            // The IsRemoving check stops a second removal of the same device while one is still
            // pending.
            if (device == null || string.IsNullOrWhiteSpace(device.Jti) || device.IsRemoving) return;
            try
            {
                device.IsRemoving = true;
                var result = await _authApiClient.RemoveDeviceAsync(device.Jti).ConfigureAwait(true);
                if (!result.IsSuccess)
                {
                    // A failed removal leaves the device in the list and shows the server's text,
                    // or a generic message.
                    ManageDevicesStatusMessage = !string.IsNullOrWhiteSpace(result.Message)
                        ? result.Message
                        : "Could not remove that device. Please try again.";
                    return;
                }
                // If the removed device was this device, the token is now revoked -
                // clear local state and return to Login.
                var wasCurrentDevice = device.IsCurrent;
                ManageDevices.Remove(device);
                ManageDevicesStatusMessage = ManageDevices.Count == 0 ? "No active devices found." : string.Empty;
                if (wasCurrentDevice)
                {
                    IsManageDevicesVisible = false;
                    Logout();
                }
            }
            finally
            {
                // Cleared even after the row was removed, so the same instance is never stuck in
                // the removing state.
                device.IsRemoving = false;
            }
        }

        private async Task RemoveDeviceAsync(DeviceInfoViewModel device)
        {
            // Same guard as in RemoveManagedDeviceAsync, applied to the device-limit list.
            if (device == null || string.IsNullOrWhiteSpace(device.Jti) || device.IsRemoving) return;

            try
            {
                device.IsRemoving = true;

                var result = await _authApiClient.RemoveDeviceAsync(device.Jti).ConfigureAwait(true);
                if (!result.IsSuccess)
                {
                    StatusMessage = !string.IsNullOrWhiteSpace(result.Message)
                        ? result.Message
                        : "Could not remove that device. Please try again.";
                    return;
                }

                DeviceLimitDevices.Remove(device);
                if (DeviceLimitDevices.Count == 0)
                {
                    // The limit flag clears only when the list is empty; the retry below may set
                    // it again.
                    IsDeviceLimitReached = false;
                }

                string mobileNumber = NormalizeMobileNumber(LoginMobileNumber);
                // A removal response that already carries an access token is treated as the login
                // result, so no second verification is needed.
                if (!string.IsNullOrWhiteSpace(result.AccessToken))
                {
                    await CompleteSuccessfulLoginAsync(result, mobileNumber).ConfigureAwait(true);
                    return;
                }

                string otp = LoginOtp;
                // A retry needs both the number and the previously entered OTP; without them the
                // user is asked to enter them again.
                if (string.IsNullOrWhiteSpace(mobileNumber) || string.IsNullOrWhiteSpace(otp))
                {
                    StatusMessage = "Device removed. Enter your mobile number and OTP again to continue.";
                    return;
                }

                var retryResult = await _authApiClient.VerifyLoginOtpAsync(new VerifyOtpRequestDto
                {
                    MobileNumber = mobileNumber,
                    Otp = otp
                }).ConfigureAwait(true);

                if (retryResult.IsSuccess)
                {
                    await CompleteSuccessfulLoginAsync(retryResult, mobileNumber).ConfigureAwait(true);
                    return;
                }

                // Another limit hit triggers one more automatic removal. The attempt counter is
                // not reset here, so this recursion stops at the cap.
                if (string.Equals(retryResult.Code, "DEVICE_LIMIT_REACHED", StringComparison.OrdinalIgnoreCase))
                {
                    DeviceLimitMessage = retryResult.Message;
                    ReplaceItems(DeviceLimitDevices, BuildDeviceLimitDeviceViewModels(retryResult.Devices));
                    IsDeviceLimitReached = true;
                    await AutoRemoveLeastRecentDeviceAsync().ConfigureAwait(true);
                    return;
                }

                // Spent codes are detected by message text, because the retry reuses an OTP that
                // may already have been used or may have expired.
                if (IsSpentOtpMessage(retryResult.Message))
                {
                    // Clear the spent value and dispatch a fresh OTP so the next
                    // manual attempt has a working code.
                    LoginOtp = string.Empty;

                    var otpResult = await _authApiClient.SendLoginOtpAsync(new LoginOtpRequestDto
                    {
                        MobileNumber = mobileNumber
                    }).ConfigureAwait(true);

                    // On success a fixed instruction is shown; on failure the server's message is
                    // preferred over the generic fallback.
                    StatusMessage = otpResult.IsSuccess
                        ? "Device removed. Your earlier code had expired - we've sent a new OTP, enter it below to continue."
                        : !string.IsNullOrWhiteSpace(otpResult.Message)
                            ? otpResult.Message
                            : "Device removed, but the new OTP could not be sent. Please try again.";
                    return;
                }

                // Any other retry failure shows the server's message or a generic one.
                StatusMessage = !string.IsNullOrWhiteSpace(retryResult.Message)
                    ? retryResult.Message
                    : "Could not complete sign-in. Please try again.";
            }
            finally
            {
                device.IsRemoving = false;
            }
        }

        private async Task AutoRemoveLeastRecentDeviceAsync()
        {
            // Stops once the per-sign-in budget is used up, leaving the user to pick a device
            // manually.
            if (_autoDeviceRemovalAttempts >= MaxAutoDeviceRemovalsPerSignIn) return;

            // Only other devices that have a Jti and are not already being removed qualify. A null
            // timestamp counts as DateTime.MinValue, so with devices A (unknown), B (older) and C
            // (newer), A is picked.
            var target = DeviceLimitDevices
                .Where(d => !d.IsCurrent && !d.IsRemoving && !string.IsNullOrWhiteSpace(d.Jti))
                .OrderBy(d => d.LastActiveAtUtc ?? DateTime.MinValue)
                .FirstOrDefault();

            // Returns quietly when nothing qualifies, for example when only the current device is
            // listed.
            if (target == null) return;

            // Counted before the removal, so a failed removal still uses up an attempt.
            _autoDeviceRemovalAttempts++;
            StatusMessage = "Device limit reached - removing '" + target.DeviceLabel + "' and signing you in...";
            await RemoveDeviceAsync(target).ConfigureAwait(true);
        }

        private static bool IsSpentOtpMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return false;
            var lowered = message.ToLowerInvariant();
            // Matches case-insensitively on substrings, so "OTP has Expired" gives true and a
            // blank message gives false.
            return lowered.Contains("expired") || lowered.Contains("invalid otp") || lowered.Contains("invalid or expired");
        }

        private async Task PrepareSignupAsync()
        {
            SetCurrentScreen(AuthScreen.SignUp);
            // Lookups load only once: after Boards has items, a later visit just switches screens.
            if (Boards.Count > 0) return;

            IsBusy = true;
            StatusMessage = "Loading signup options...";
            try
            {
                // User types and boards are fetched one after the other. An exception propagates,
                // IsBusy is still reset, and the loading message stays visible.
                var userTypes = await _authApiClient.GetUserTypesAsync();
                ReplaceItems(UserTypes, userTypes);
                // The first item becomes the default only when nothing is selected yet, so a
                // choice the user already made is kept.
                if (UserTypes.Count > 0 && SelectedUserType == null) SelectedUserType = UserTypes[0];

                var boards = await _authApiClient.GetBoardsAsync();
                ReplaceItems(Boards, boards);
                if (Boards.Count > 0 && SelectedBoard == null) SelectedBoard = Boards[0];
                StatusMessage = string.Empty;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The medium and standard selections are cleared through the backing fields, so their
        /// setters do not trigger cascading reloads while the lists are emptied.
        /// </summary>
        private async Task LoadMediumsAsync()
        {
            // Both dependent lists are emptied first so mediums and standards from the previous
            // board never remain; with no board, they stay empty.
            ReplaceItems(Mediums, new LookupItemDto[0]);
            ReplaceItems(Standards, new LookupItemDto[0]);
            _selectedMedium = null; _selectedStandard = null;
            RaisePropertyChanged(nameof(SelectedMedium)); RaisePropertyChanged(nameof(SelectedStandard));
            if (SelectedBoard == null) return;
            var mediums = await _authApiClient.GetMediumsAsync(new LookupRequestDto { BoardId = SelectedBoard.Id });
            ReplaceItems(Mediums, mediums);
            // The first medium is assigned through the property, unlike the clearing above, so its
            // setter's normal reactions run.
            if (Mediums.Count > 0) SelectedMedium = Mediums[0];
        }

        private async Task LoadStandardsAsync()
        {
            // The same pattern one level down: standards are emptied and the selection is cleared
            // through the field before loading for the current medium.
            ReplaceItems(Standards, new LookupItemDto[0]);
            _selectedStandard = null;
            RaisePropertyChanged(nameof(SelectedStandard));
            if (SelectedMedium == null) return;
            var standards = await _authApiClient.GetStandardsAsync(new LookupRequestDto { MediumId = SelectedMedium.Id });
            ReplaceItems(Standards, standards);
            // Defaults to the first standard through the property once the list is filled; with an
            // empty result, no standard is selected.
            if (Standards.Count > 0) SelectedStandard = Standards[0];
        }
    }
}
