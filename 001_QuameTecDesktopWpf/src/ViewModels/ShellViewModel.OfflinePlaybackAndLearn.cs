/*
 * Gates offline lesson playback and drives the learning dashboard. Before playback starts, the
 * code checks device revocation, a watermark number, the validity window, entitlement and a
 * content key, then hands a decrypting-stream factory to the player via OfflineStreamRequested.
 * One tracked item and its start time feed usage sessions, which end on stop, on a switch or on
 * completion, and completion can advance to the next lesson. Entering the dashboard checks the
 * session and the server clock before loading data in order. Switching profile re-issues the
 * session, wipes profile-bound state and reloads. Chapter loads are versioned, so only the latest
 * subject's response is applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using QuameTec.Application.DTOs;
using QuameTec.Domain.Enums;

namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed partial class ShellViewModel : BaseViewModel
{
    /// <summary>
    /// Asks the user for a mobile number to watermark with. The number is applied to this run only
    /// when an offline credential exists, and is then also signed and saved into that credential.
    /// Returns true only if a watermark number ends up set; every refusal path shows or logs its
    /// reason and returns false.
    /// </summary>
    private bool TryRecoverWatermarkPhoneFromUser(
        QuameTec.Application.DTOs.AuthResultDto? storedCredential,
        string? reason)
    {
        // This path must not back-door past an actual Forced Logout / revocation event.
        if (IsDeviceRevoked())
        {
            // The revocation check is repeated here on purpose, so a typed number can never
            // restore playback on a device that carries the revoked marker file.
            Infrastructure.Diagnostics.AppErrorLog.Log(
                "Watermark",
                "TryRecoverWatermarkPhoneFromUser refused - device.revoked marker exists at " +
                _deviceRevokedMarkerFilePath +
                ". This should be unreachable (caller must check IsDeviceRevoked first); refusing here too rather than showing the prompt.");
            // Refusing before any window is created means no prompt is shown on a revoked device.
            return false;
        }

        // Stays null when the dialog is cancelled or closed, and the length check below then
        // blocks playback.
        string? typedNumber = null;

        // Owner the prompt to the *current* main window so it centers over whatever the
        // user was just looking at instead of defaulting to the app's first-created window.
        var promptOwner = System.Windows.Application.Current?.MainWindow;
        // The reason text is passed to the prompt so the user sees why a number is being
        // requested.
        var promptWindow = new Views.WatermarkPhonePromptWindow(reason);
        // A window cannot own itself, so Owner is set only when MainWindow exists and is a
        // different window from the new prompt.
        if (promptOwner is not null && !ReferenceEquals(promptOwner, promptWindow))
        {
            promptWindow.Owner = promptOwner;
        }

        // ShowDialog blocks until the prompt closes, and only an explicit true result takes the
        // entered number.
        if (promptWindow.ShowDialog() == true)
        {
            typedNumber = promptWindow.EnteredPhoneNumber;
        }

        // Validation runs on the normalized form. A result that is blank or shorter than 10
        // characters is rejected; for example, a 5-digit entry normalizes to fewer than 10
        // characters and is blocked.
        var normalized = NormalizeMobileNumber(typedNumber);
        if (string.IsNullOrWhiteSpace(normalized) || normalized.Length < 10)
        {
            // Cancelling and entering a bad number end the same way: a log entry, a blocking
            // message box and false.
            Infrastructure.Diagnostics.AppErrorLog.Log(
                "Watermark",
                "User recovery prompt cancelled or entered an invalid number - hard-blocking playback.");
            System.Windows.MessageBox.Show(
                "Playback is blocked: no verified mobile number is available to watermark this video with.\n\n" +
                $"Reason: {reason}\n\nSign in again (online or offline) to restore it, then try playing this video again.",
                "Watermark Unavailable",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Exclamation);
            // Returning here leaves WatermarkPhoneNumber and the credential untouched.
            return false;
        }

        // Only ever grant anything to an actual, signed-in offline credential.
        // If there's no offline credential on this device at all, we must NOT let a
        // typed number alone stand in for a real offline licence - refuse instead.
        if (storedCredential is null)
        {
            // Reaching this branch means a well-formed number was typed but there is no stored
            // credential to attach it to, so nothing is applied, even in memory.
            Infrastructure.Diagnostics.AppErrorLog.Log(
                "Watermark",
                $"User supplied a number but no offline credential file exists on this device " +
                $"(genuine logout, not a clone) - refusing to grant playback from a typed number alone.");
            System.Windows.MessageBox.Show(
                "Playback is blocked: this device is not signed in.\n\n" +
                "Complete Offline Login again to restore access - typing a mobile number here cannot " +
                "substitute for signing in.",
                "Not Signed In",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Exclamation);
            // This refusal comes before ResolveWatermarkPhone, so the typed number never reaches
            // the watermark.
            return false;
        }

        // Make THIS run watermark immediately.
        ResolveWatermarkPhone(normalized);

        // If the offline credential store exists, fold this into the credential too.
        // Otherwise the user-supplied number only protects this run (in-memory).
        try
        {
            // Both conditions must hold for the number to be persisted; otherwise it lives only in
            // memory for this run.
            if (_offlineCredentialStore is not null && storedCredential is not null)
            {
                // A credential without a session gets a new, empty session so the number has
                // somewhere to live.
                if (storedCredential.Session is null)
                {
                    storedCredential.Session = new AuthSessionDto();
                }
                storedCredential.Session.MobileNumber = normalized;
                // The session is signed after MobileNumber changes and before the save, so the
                // stored signature covers the new number.
                SignOfflineIdentity(storedCredential.Session);
                _offlineCredentialStore.Save(storedCredential);
                // Reached only after Save returns without throwing.
                Infrastructure.Diagnostics.AppErrorLog.Log(
                    "Watermark",
                    "User supplied a number at playback time - persisted into offline credential file.");
            }
            else
            {
                Infrastructure.Diagnostics.AppErrorLog.Log(
                    "Watermark",
                    $"User supplied a number, but no offline credential store/file to persist it into " +
                    $"(credential store present={_offlineCredentialStore is not null}, storedCredential present={storedCredential is not null}) - only in-memory for this run.");
            }
        }
        catch (Exception ex)
        {
            // A persistence failure is logged and swallowed, because the in-memory watermark set
            // above still lets this run play.
            Infrastructure.Diagnostics.AppErrorLog.LogException("Watermark", "Failed to persist recovered number into offline credential file.", ex);
        }

        // Success is judged by the resulting WatermarkPhoneNumber rather than by the persist step,
        // so a failed save can still return true.
        return !string.IsNullOrWhiteSpace(WatermarkPhoneNumber);
    }

    /// <summary>
    /// Runs the playback gates in a fixed order and stops at the first one that fails, reporting
    /// through OfflineStatusMessage and sometimes a message box. Only after every gate passes does
    /// it open the stream, switch session tracking and raise OfflineStreamRequested.
    /// </summary>
    private void PlayOfflineContent(OfflineContentItemDto? item)
    {
        // Returns silently when there is nothing to play or no decryption/content provider is
        // configured; no status message is set.
        if (item is null || _encryptionService is null || _activeContentProvider is null)
        {
            return;
        }

        // Refuse to serve this device's content past an explicit forced logout.
        if (IsDeviceRevoked())
        {
            // Revocation is checked before the watermark prompt, so a revoked device never sees
            // the recovery dialog.
            OfflineStatusMessage = "This device's offline licence was removed (Forced Logout). Complete Offline Login/Field Install again to restore access.";
            return;
        }

        // Watermark must never be silently empty - re-check BEFORE we even ask for
        // the content key.
        if (!EnsureWatermarkAvailableOrBlock())
        {
            // The watermark check runs before the content key is requested, so no key is fetched
            // for a video that would play without a number on it.
            OfflineStatusMessage = "Playback blocked - no mobile number available to watermark this video.";
            return;
        }

        // Content not yet valid is rejected before expiry and entitlement are checked.
        if (item.IsNotYetValid)
        {
            // Example: a Standard of "10th" gives "10th standard", and a blank Standard gives
            // "This content".
            var name = string.IsNullOrWhiteSpace(item.Standard) ? "This content" : $"{item.Standard} standard";
            // The unlock date is shown in local time as day, full month name and four-digit year.
            OfflineStatusMessage = $"{name} unlocks on {item.ValidFromUtc.ToLocalTime():d MMMM yyyy}.";
            System.Windows.MessageBox.Show(
                $"{name} unlocks on {item.ValidFromUtc.ToLocalTime():d MMMM yyyy}.",
                "Not Yet Available", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        if (item.IsExpired)
        {
            // The dialog text points at the system clock as a likely cause, since expiry is judged
            // against local time.
            OfflineStatusMessage = $"'{item.Title}' appears expired (was valid until {item.ValidUntilUtc.ToLocalTime():dd MMM yyyy}).";
            System.Windows.MessageBox.Show(
                "This package appears expired. If your system date/time is incorrect, fix it and try again. " +
                "If your clock is correct and this still looks wrong, contact QuameTec support.",
                "Package Expired", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Refuse to play unless the current entitlement explicitly includes this
        // specific package - never use mere presence in the cache as proof of access.
        if (!IsPackageEntitled(item.PackageId))
        {
            // Items that are only cached but not named in the current entitlement are refused
            // here.
            OfflineStatusMessage = $"'{item.Title}' is not part of this device's current offline license - re-import or re-verify to refresh your entitlement.";
            return;
        }

        // A missing key stops playback before any stream is opened.
        if (!_activeContentProvider.TryGetContentKey(item, out var contentKey))
        {
            OfflineStatusMessage = $"No content key available for '{item.Title}' - cannot play.";
            return;
        }

        // Any exception from opening the stream onward is caught and reported as a playback
        // failure.
        try
        {
            // A fresh decrypting reader is opened for every caller instead of sharing
            // one Stream across callers.
            Func<System.IO.Stream> openPlaybackStream = () =>
            {
                // Each invocation opens its own encrypted stream and wraps it, so consumers that
                // re-open get independent readers with their own position.
                var encryptedStream = _activeContentProvider.OpenEncryptedStream(item);
                return _encryptionService.CreateDecryptingStream(encryptedStream, contentKey);
            };

            // The first stream is opened eagerly, inside the try. If the file or key is bad, the
            // failure lands in the catch before any tracking state changes.
            var playbackStream = openPlaybackStream();

            // Cleanly close out the previous tracked session (if any) before beginning
            // a new one.
            if (_currentlyTrackedOfflineItem is not null)
            {
                // Switching directly from one lesson to another records the previous one as not
                // completed.
                RecordCurrentOfflineSessionEnded(completed: false);
            }
            _currentlyTrackedOfflineItem = item;
            // The start time is read later by RecordCurrentOfflineSessionEnded to compute the
            // session duration.
            _currentlyTrackedOfflineStartedAtUtc = DateTime.UtcNow;
            // Usage tracking is best-effort, and a tracking exception never stops playback.
            try { _usageTrackingService?.RecordContentStarted(item); } catch (Exception) { /* best-effort */ }

            // Notifies bindings so the watermark overlay reflects the current number and request
            // code for this video.
            RaisePropertyChanged(nameof(OfflineWatermarkText));
            RaisePropertyChanged(nameof(OfflineWatermarkRequestCode));

            IsOfflinePlaybackActive = true;
            OfflinePlaybackSourcePath = item.LocalEncryptedFilePath;
            CurrentOfflineVideoTitle = item.Title;
            CurrentOfflineVideoSubtitle = item.PackageTitle;
            // Uses the Subject when Chapter is blank and the Chapter when Subject is blank; when
            // both are set, for example "Algebra" and "Maths", the result is "Algebra • Maths".
            CurrentOfflineVideoBreadcrumb = string.IsNullOrWhiteSpace(item.Chapter) ? item.Subject : string.IsNullOrWhiteSpace(item.Subject) ? item.Chapter : $"{item.Chapter} • {item.Subject}";
            OfflineStatusMessage = $"Playing '{item.Title}' (offline, decrypted in memory).";

            // Highlight the playing lesson in the row above the player.
            foreach (var lesson in OfflineLessonItems)
                lesson.IsSelected = lesson.FileId == item.FileId;
            // The ToList snapshot means ReplaceItems receives a separate list rather than the
            // collection it is replacing.
            ReplaceItems(OfflineLessonItems, OfflineLessonItems.ToList());

            // Pass the stream factory too, so a consumer can re-open a fresh
            // decrypting reader per request.
            OfflineStreamRequested?.Invoke(this, new OfflineStreamRequest(
                playbackStream,
                openPlaybackStream,
                _activeContentProvider is not null && ReferenceEquals(_activeContentProvider, _pairedLanContentProvider)));
        }
        catch (Exception ex)
        {
            // On failure, IsOfflinePlaybackActive is reset, but any tracking switch that already
            // happened remains.
            IsOfflinePlaybackActive = false;
            OfflineStatusMessage = $"Playback failed for '{item.Title}': {ex.Message}";
        }
    }

    /// <summary>
    /// Called when the currently-playing offline lesson reports end-of-media.
    /// Records the session as completed and plays the NEXT lesson in the list after
    /// a 2 second gap. Stops silently after the final lesson.
    /// </summary>
    public async void RecordOfflineLessonPlaybackCompletedAndAutoAdvance()
    {
        // The item must be captured before the session end is recorded, because recording clears
        // _currentlyTrackedOfflineItem.
        var justFinished = _currentlyTrackedOfflineItem;
        RecordCurrentOfflineSessionEnded(completed: true);

        // A completion with nothing tracked, for example after a stop, records nothing and does
        // not advance.
        if (justFinished is null)
        {
            return;
        }

        var items = OfflineLessonItems;
        var currentIndex = -1;
        for (var i = 0; i < items.Count; i++)
        {
            // Matches by FileId. Example: with three lessons and index 0 just finished, the next
            // lesson at index 1 is chosen.
            if (items[i].FileId == justFinished.FileId) { currentIndex = i; break; }
        }

        // Stops when the finished item is no longer in the list or was the last one. Example: with
        // three lessons and index 2 finished, 2 + 1 >= 3, so playback stops.
        if (currentIndex < 0 || currentIndex + 1 >= items.Count)
        {
            return;
        }

        // The next item is chosen before the delay, so list changes during the wait do not alter
        // the choice.
        var nextItem = items[currentIndex + 1];

        // 2 second gap before auto-playing the next lesson.
        await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(true);

        // User may have started something else during the 2 seconds - in which
        // case a new tracked item is already set.
        if (_currentlyTrackedOfflineItem is not null)
        {
            return;
        }

        // The next lesson passes through every playback gate again, including revocation,
        // watermark and entitlement.
        PlayOfflineContent(nextItem);
    }

    /// <summary>
    /// Best-effort session-end tracking for the currently-played offline lesson;
    /// swallows any unexpected faults so a tracking hiccup can never break playback.
    /// </summary>
    private void RecordCurrentOfflineSessionEnded(bool completed)
    {
        // Shared by stop, switch and completion, so all three paths record a session end the same
        // way.
        var item = _currentlyTrackedOfflineItem;
        if (item is null)
        {
            return;
        }

        // Elapsed time is clamped at zero if the clock moved backwards; for example, a start 330
        // seconds ago records 330.
        var durationSeconds = (long)Math.Max(0, (DateTime.UtcNow - _currentlyTrackedOfflineStartedAtUtc).TotalSeconds);
        var fileId = item.FileId;

        // The field is cleared before the tracking call, so a tracking exception cannot cause the
        // same session to be recorded twice.
        _currentlyTrackedOfflineItem = null;

        try
        {
            _usageTrackingService?.RecordContentEnded(fileId, durationSeconds, completed);
        }
        catch (Exception)
        {
            // Never let tracking break playback.
        }
    }

    /// <summary>
    /// Ends the tracked session as incomplete, clears the title fields and the lesson highlight,
    /// then raises OfflineStreamRequested with null to tell the player to drop its stream.
    /// </summary>
    private void StopOfflinePlayback()
    {
        RecordCurrentOfflineSessionEnded(completed: false);

        IsOfflinePlaybackActive = false;
        CurrentOfflineVideoTitle = string.Empty;
        CurrentOfflineVideoSubtitle = string.Empty;
        CurrentOfflineVideoBreadcrumb = string.Empty;

        foreach (var lesson in OfflineLessonItems)
            lesson.IsSelected = false;
        // Same snapshot refresh as in PlayOfflineContent, here after every IsSelected flag has
        // been cleared.
        ReplaceItems(OfflineLessonItems, OfflineLessonItems.ToList());

        OfflineStreamRequested?.Invoke(this, null);
    }

    /// <summary>
    /// Validates the session, checks the server clock, fills profile and watermark fields, then
    /// switches to the Dashboard screen and starts the data loads.
    /// </summary>
    private void EnterDashboard(AuthResultDto result)
    {
        if (!IsValidSession(result))
        {
            // An invalid session is wiped from the store and the user is sent back to the Welcome
            // screen.
            _userSessionStore.Clear();
            SetCurrentScreen(AuthScreen.Welcome);
            return;
        }

        // The clock check runs only when the server sent a parsable time. A missing or malformed
        // value skips it.
        if (!string.IsNullOrWhiteSpace(result.ServerTimeUtc) &&
            DateTime.TryParse(
                result.ServerTimeUtc,
                null,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var serverTimeUtc))
        {
            // RoundtripKind keeps any offset or Z in the text, and ToUniversalTime puts both sides
            // of the comparison in UTC.
            var serverTimeUtcNormalized = serverTimeUtc.ToUniversalTime();
            var localTimeUtc = DateTime.UtcNow;
            // Positive when the server is ahead of this machine. Example: server 30 minutes ahead
            // gives 30, and only a value above ClockSkewToleranceMinutes blocks entry. A local
            // clock running ahead gives a negative value and never trips this check.
            var skewMinutes = (serverTimeUtcNormalized - localTimeUtc).TotalMinutes;

            if (skewMinutes > ClockSkewToleranceMinutes)
            {
                IsClockTampered = true;
                ClockTamperedMessage =
                    "Your system date/time appears to be incorrect.\n" +
                    "Please fix your system clock and try again.";
                // The Dashboard setup below is skipped entirely while the clock is judged wrong.
                CurrentScreen = AuthScreen.SystemTimeError;
                return;
            }
        }

        if (result?.Session is not null)
        {
            // Remember the session's profile so later profile-scoped requests use it.
            if (!string.IsNullOrWhiteSpace(result.Session.ProfileId))
            {
                // A blank ProfileId leaves the previous _currentProfileId in place.
                _currentProfileId = result.Session.ProfileId;
            }

            // When no name is set, the profile name starts from the normalized mobile number. The
            // "QuameTec Student" fallback below only applies if that also comes out empty.
            if (string.IsNullOrWhiteSpace(ProfileName))
            {
                // The existing ProfileName is kept when one is already set.
                ProfileName = NormalizeDashboardProfileName(result.Session.MobileNumber);
            }
        }

        // Prefer the session's number before falling back to login-entered text.
        var sessionMobileNumber = result?.Session?.MobileNumber;
        // The fallback order is the session number, then the number typed at login, then the
        // number used at signup.
        var lastKnownMobileNumber = !string.IsNullOrWhiteSpace(LoginMobileNumber)
            ? LoginMobileNumber
            : _lastSignupMobileNumber;
        var phoneNumber = !string.IsNullOrWhiteSpace(sessionMobileNumber)
            ? sessionMobileNumber
            : lastKnownMobileNumber;

        if (!string.IsNullOrWhiteSpace(phoneNumber))
        {
            // When no source has a number, OnlineWatermarkPhoneNumber keeps its previous value.
            OnlineWatermarkPhoneNumber = FormatWatermarkPhone(phoneNumber);
        }

        if (string.IsNullOrWhiteSpace(ProfileName))
        {
            ProfileName = "QuameTec Student";
        }

        if (string.IsNullOrWhiteSpace(ProfileSubtitle))
        {
            // The default subtitle is used only when none is set and carries the current local
            // year.
            ProfileSubtitle = $"10th - CBSE - {DateTime.Today.Year}";
        }

        DashboardDateText = DateTime.Today.ToString("MMMM dd, yyyy");
        SelectSection(AppSection.Dashboard);
        CurrentScreen = AuthScreen.Dashboard;
        StatusMessage = string.Empty;
        // Started without awaiting, so EnterDashboard returns at once while the loads continue in
        // the background.
        LoadInitialDashboardDataAsync();
    }

    /// <summary>
    /// The three loads run one after another, not in parallel. If an earlier load throws, the later
    /// ones do not run.
    /// </summary>
    private async Task LoadInitialDashboardDataAsync()
    {
        await LoadDashboardDataAsync();
        await LoadLearningDataAsync();
        await LoadExamPapersAsync();
    }

    /// <summary>
    /// Does nothing for a null chapter or when EnsureChapterAccess refuses. Otherwise it hands off
    /// to SelectChapterForVideo, which starts its own loads.
    /// </summary>
    private async Task HandleChapterSelectionAsync(ChapterCardViewModel? chapter)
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

        // Awaiting a completed task only keeps this method async; nothing is actually awaited.
        await Task.CompletedTask;
    }

    private async Task ShowSwitchProfileDialogAsync()
    {
        // The IsBusy check prevents a second switch from starting while one is in flight.
        if (IsBusy)
        {
            return;
        }

        IList<ProfileListItemDto> profiles;
        try
        {
            // A load failure shows its message and aborts before any picker is shown.
            profiles = await _dashboardApiClient.GetProfilesAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Unable to load profiles right now. {ex.Message}",
                "Switch Profile",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        if (profiles is null || profiles.Count == 0)
        {
            MessageBox.Show(
                "No profiles are available for this account.",
                "Switch Profile",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var storedSession = _userSessionStore.Load();
        // Prefers the in-memory profile id and falls back to the stored session's id.
        var currentProfileId = FirstNonEmpty(
            _currentProfileId,
            storedSession?.Session?.ProfileId);
        var selectedProfile = ShowProfilePickerDialog(profiles, currentProfileId);
        if (selectedProfile is null)
        {
            return;
        }

        // Picking the current profile, compared case-insensitively, is a no-op with no API call.
        if (string.Equals(selectedProfile.ProfileId, currentProfileId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            // IsBusy is raised only for the switch itself, and the finally block below lowers it
            // on every exit path, including failures and thrown exceptions.
            IsBusy = true;

            // Re-issues THIS device's own session scoped to the selected profile.
            var switchResult = await _dashboardApiClient.SwitchProfileAsync(selectedProfile.ProfileId);
            if (switchResult is null || !switchResult.IsSuccess)
            {
                var failureMessage = switchResult is not null && !string.IsNullOrWhiteSpace(switchResult.Message)
                    ? switchResult.Message
                    : "We could not switch to the selected profile. Please try again.";
                MessageBox.Show(
                    failureMessage,
                    "Switch Profile",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Only THIS device's own saved session is overwritten here.
            _userSessionStore.Save(switchResult);
            await RefreshActiveProfileAsync(switchResult, selectedProfile).ConfigureAwait(true);

            MessageBox.Show(
                $"You are now using {GetProfileDisplayName(selectedProfile)}.",
                "Switch Profile",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Makes the switched profile current, wipes every profile-bound view and reloads dashboard
    /// data, then reloads the reports, quiz and relearn data that are in use.
    /// </summary>
    private async Task RefreshActiveProfileAsync(AuthResultDto session, ProfileListItemDto? selectedProfile)
    {
        // The id from the server session wins, and the picked profile's id is only the fallback.
        if (session?.Session is not null && !string.IsNullOrWhiteSpace(session.Session.ProfileId))
        {
            _currentProfileId = session.Session.ProfileId;
        }
        else if (selectedProfile is not null)
        {
            _currentProfileId = selectedProfile.ProfileId;
        }

        // The reset runs before the name and subtitle are set and before any reload, so stale data
        // from the old profile is never shown alongside the new one.
        ResetProfileBoundData();

        if (selectedProfile is not null)
        {
            ProfileName = NormalizeDashboardProfileName(GetProfileDisplayName(selectedProfile));
            PersistOfflineDisplayNameBestEffort(ProfileName);
            // Uses the picked profile's standard when present and otherwise keeps the previous
            // one; the same fallback is then stored in the field on the next line.
            ProfileSubtitle = BuildProfileSubtitle(
                FirstNonEmpty(
                    selectedProfile.StandardName,
                    _currentProfileStandardName),
                selectedProfile.BoardName);
            _currentProfileStandardName = FirstNonEmpty(selectedProfile.StandardName, _currentProfileStandardName);
            _currentProfileMediumName = FirstNonEmpty(selectedProfile.MediumName, _currentProfileMediumName);
            _currentProfileBoardName = FirstNonEmpty(selectedProfile.BoardName, _currentProfileBoardName);
        }

        await LoadInitialDashboardDataAsync();

        // Reports reload only when the Reports section is currently selected.
        if (_selectedSection == AppSection.Reports)
        {
            await LoadReportsDataAsync();
        }

        // Quiz subjects reload when AI Quiz is selected or QuizSubjects is non-empty at this
        // point.
        if (_selectedSection == AppSection.AiQuiz || QuizSubjects.Count > 0)
        {
            await LoadAiQuizSubjectsAsync();
        }

        if (_selectedSection == AppSection.Relearn || RelearnSubjects.Count > 0)
        {
            await LoadRelearnDataAsync();
        }
    }

    /// <summary>
    /// Clears every profile-scoped view: learning, tests, quiz, relearn, reports, library, metrics,
    /// exam papers and subscription. It then raises the derived flags so bindings update.
    /// </summary>
    private void ResetProfileBoundData()
    {
        SelectedSubject = null;
        SelectedLessonVideo = null;
        IsChapterListVisible = false;
        CurrentVideoSource = null;
        // Raising VideoSourceRequested with null tells the video consumer to drop its current
        // source.
        VideoSourceRequested?.Invoke(this, null);
        CurrentVideoTitle = "No lesson selected";
        CurrentVideoSubtitle = "Pick a lesson from Learn with Animation to start playback.";
        VideoStatusMessage = "Loading lessons for the selected profile...";
        SubjectEmptyStateMessage = "Loading subjects for the selected profile...";
        ChapterEmptyStateMessage = "Select a subject to load its chapters.";
        LessonEmptyStateMessage = "Choose a chapter to see its lesson queue.";
        ResetChapterSummary();
        ReplaceItems(Subjects, Array.Empty<SubjectCardViewModel>());
        ReplaceItems(Chapters, Array.Empty<ChapterCardViewModel>());
        ReplaceItems(LessonVideos, Array.Empty<LessonVideoItemViewModel>());
        ReplaceItems(ExerciseVideos, Array.Empty<LessonVideoItemViewModel>());
        ReplaceItems(ChapterTests, Array.Empty<ChapterTestListItemViewModel>());
        ReplaceItems(TestQuestions, Array.Empty<TestQuestionItemViewModel>());
        SelectedTest = null;
        IsTestScreenVisible = false;
        IsTestResultVisible = false;
        TestStatusMessage = string.Empty;
        // Zeroing the active test and quiz ids means no later submit can reference an attempt from
        // the old profile.
        _activeTestAttemptId = 0;
        _activeTestId = 0;
        _activeChapterId = null;
        SelectedQuizSubject = null;
        IsQuizChapterSelectionVisible = false;
        IsQuizScreenVisible = false;
        IsQuizResultVisible = false;
        QuizApiStatus = string.Empty;
        QuizChapterSelectionMessage = string.Empty;
        QuizScreenStatusMessage = string.Empty;
        ReplaceItems(QuizSubjects, Array.Empty<SubjectCardViewModel>());
        ReplaceItems(QuizChapters, Array.Empty<QuizChapterSelectionViewModel>());
        ReplaceItems(QuizQuestions, Array.Empty<QuizQuestionViewModel>());
        _activeAttemptId = 0;
        ReplaceItems(RelearnSubjects, Array.Empty<RelearnSubjectCardViewModel>());
        RelearnStatusMessage = string.Empty;
        ReplaceItems(ReportSubjectGrades, Array.Empty<ReportSubjectGradeViewModel>());
        ReplaceItems(LibraryBooks, Array.Empty<LibraryBookCardViewModel>());
        LibraryHouseStatusMessage = string.Empty;
        MetricCards.Clear();
        LessonProgressItems.Clear();
        ExamPapers.Clear();
        SubscriptionPlanName = string.Empty;
        SubscriptionSince = "—";
        SubscriptionEndDate = "—";
        SubscriptionRemainingDays = string.Empty;
        SubscriptionStatus = string.Empty;
        // Both subscription flags are reset, so chapters loaded before access is resolved again
        // are locked past the first one.
        _hasResolvedSubscriptionAccess = false;
        _hasPremiumAccess = false;
        RaisePropertyChanged(nameof(HasActivePremiumSubscription));
        RaiseLearningCollectionStates();
        RaisePropertyChanged(nameof(HasChapterTests));
        RaisePropertyChanged(nameof(HasQuizChapters));
    }

    /// <summary>
    /// Clears chapter and lesson state for the new subject and shows the chapter list in its
    /// loading state, then starts the chapter fetch.
    /// </summary>
    private void SelectSubjectForLearning(SubjectCardViewModel subject)
    {
        SelectedSubject = subject;
        IsChapterListVisible = true;
        ReplaceItems(Chapters, Array.Empty<ChapterCardViewModel>());
        ResetChapterSummary();
        ReplaceItems(LessonVideos, Array.Empty<LessonVideoItemViewModel>());
        IsChapterError = false;
        ChapterEmptyStateMessage = $"Loading chapters for {SafeText(subject.SubjectName, "this subject")}...";
        LessonEmptyStateMessage = "Choose a chapter to see its lesson queue.";
        CurrentVideoSource = null;
        VideoSourceRequested?.Invoke(this, null);
        RaiseLearningCollectionStates();

        // This is fire-and-forget; the method handles its own errors. Only the latest request
        // updates the chapters, so a slow response for an earlier subject is ignored.
        LoadChaptersForSubjectAsync(subject.SubjectId);
    }

    /// <summary>
    /// Hides the chapter list, records the active chapter, switches to the first content tab and
    /// clears test state. It then starts the content and test loads for the chapter, both unawaited
    /// and running concurrently.
    /// </summary>
    private void SelectChapterForVideo(ChapterCardViewModel chapter)
    {
        IsChapterListVisible = false;
        _activeChapterId = chapter.ChapterId;
        ContentTabIndex = 0;
        CurrentVideoTitle = "No lesson selected";
        CurrentVideoSubtitle = string.Empty;
        VideoStatusMessage = "Loading lessons...";
        LessonEmptyStateMessage = "Loading lesson queue...";
        ReplaceItems(ExerciseVideos, Array.Empty<LessonVideoItemViewModel>());

        ReplaceItems(ChapterTests, Array.Empty<ChapterTestListItemViewModel>());
        ReplaceItems(TestQuestions, Array.Empty<TestQuestionItemViewModel>());
        SelectedTest = null;
        IsTestScreenVisible = false;
        IsTestResultVisible = false;

        LoadContentForChapterAsync(chapter.ChapterId);
        LoadTestsForChapterAsync(chapter.ChapterId);
    }

    /// <summary>
    /// Incremented on every chapter request. Example: selecting one subject (version 1) and then
    /// another (version 2) means the first response sees 1 != 2 and is discarded.
    /// </summary>
    private int _chapterLoadVersion;

    private async Task LoadChaptersForSubjectAsync(string subjectId)
    {
        var requestVersion = ++_chapterLoadVersion;
        try
        {
            var response = await _contentApiClient.GetChaptersAsync(subjectId);
            // Checked right after the await, so a slower response for an earlier subject never
            // overwrites a newer list.
            if (requestVersion != _chapterLoadVersion) return;
            var chapters = response?.Chapters;
            if (chapters is null || chapters.Count == 0)
            {
                // An empty or missing chapter list shows an explanatory message instead of an
                // error.
                Chapters.Clear();
                ResetChapterSummary();
                ChapterEmptyStateMessage = "No chapters were returned for this subject yet.";
                RaiseLearningCollectionStates();
                return;
            }

            // Display numbering counts up from exactly 1, in list order.
            var displayNumber = 1;

            ReplaceItems(
                Chapters,
                chapters.Select(c =>
                {
                    var topicsCount = ParseCount(c.TopicCount);
                    var exercisesCount = ParseCount(c.ExerciseCount);
                    var testsCount = ParseCount(c.TestCount);
                    // isFirstChapter is read before the initializer's displayNumber++ runs, so the
                    // first card sees 1.
                    var isFirstChapter = displayNumber == 1;
                    // The first listed chapter is always open. Every other chapter is locked
                    // unless subscription access has been resolved and HasFullChapterAccess is
                    // true. Example: without a subscription, three chapters show Preview, Premium
                    // and Premium.
                    var isLocked = !isFirstChapter && !(_hasResolvedSubscriptionAccess && HasFullChapterAccess);

                    return new ChapterCardViewModel
                    {
                        ChapterId = c.ChapterId,
                        ChapterName = $"{displayNumber++}. {SafeText(c.ChapterName, "Chapter")}",
                        TopicsText = BuildCountText(topicsCount, "Topic"),
                        ExercisesText = BuildCountText(exercisesCount, "Exercise"),
                        TestsText = BuildCountText(testsCount, "Test"),
                        BookmarkLabel = "Bookmark",
                        IsLocked = isLocked,
                        AccessBadgeText = isLocked ? "Premium" : HasFullChapterAccess ? "Included" : "Preview",
                        AccessHint = isLocked ? "Unlock this chapter with a subscription." : HasFullChapterAccess ? "Included in your subscription." : "Included in free access."
                    };
                }));

            // Server totals are used when any of them is positive. Otherwise the summary falls
            // back to UpdateChapterSummary.
            if (response.TotalLessons > 0 || response.TotalExercises > 0 || response.TotalTests > 0)
            {
                ChapterSummaryLessonCount = response.TotalLessons.ToString();
                ChapterSummaryExerciseCount = response.TotalExercises.ToString();
                ChapterSummaryTestCount = response.TotalTests.ToString();
            }
            else
            {
                UpdateChapterSummary();
            }
            ChapterEmptyStateMessage = string.Empty;
            RaiseLearningCollectionStates();

            // Best-effort in the background: highlight any chapters the student has
            // already bookmarked. A failure here just leaves them all showing the
            // default "Bookmark" (unset) state.
            _ = InitializeChapterBookmarkStatesAsync();

            // Counts are enriched only when every chapter's TopicCount is blank; a single filled
            // value skips enrichment.
            var allCountsMissing = chapters.All(c => string.IsNullOrWhiteSpace(c.TopicCount));
            if (allCountsMissing)
            {
                _ = EnrichChapterCountsAsync();
            }
        }
        catch (Exception ex)
        {
            // An error from a superseded request is ignored just like a stale success.
            if (requestVersion != _chapterLoadVersion) return;
            Chapters.Clear();
            ResetChapterSummary();
            IsChapterError = true;
            ChapterEmptyStateMessage = ex.Message;
            RaiseLearningCollectionStates();
        }
    }

    /// <summary>
    /// Best-effort: fetches this student's existing bookmarks once per chapter-list
    /// load and marks any matching chapter cards as already-bookmarked. Failures are
    /// swallowed on purpose - a transient API error here only means chapters stay
    /// un-highlighted until the next subject selection.
    /// </summary>
    private async Task InitializeChapterBookmarkStatesAsync()
    {
        // Without a bookmark client, every card keeps its default unbookmarked state.
        if (_bookmarkApiClient is null)
        {
            return;
        }

        try
        {
            var bookmarks = await _bookmarkApiClient.GetBookmarksAsync();
            if (bookmarks is null || bookmarks.Count == 0)
            {
                return;
            }

            // Ids are matched case-insensitively, and null ids become empty strings.
            var bookmarkedIds = new HashSet<string>(
                bookmarks.Select(b => b.ChapterId ?? string.Empty),
                StringComparer.OrdinalIgnoreCase);

            // The loop runs over whatever Chapters holds when the response arrives.
            foreach (var chapter in Chapters)
            {
                // Chapters with blank ids are skipped, so the empty-string entries in the set
                // never match a card. This loop only ever sets cards to bookmarked, never clears
                // them.
                if (!string.IsNullOrWhiteSpace(chapter.ChapterId) && bookmarkedIds.Contains(chapter.ChapterId))
                {
                    chapter.IsBookmarked = true;
                }
            }
        }
        catch
        {
            // Intentionally swallowed - see method summary.
        }
    }

    /// <summary>
    /// Bookmarks (or un-bookmarks) the given chapter card and, on success, mirrors
    /// the change into the in-memory Bookmarks list.
    /// </summary>
    private async Task ToggleBookmarkAsync(ChapterCardViewModel? chapter)
    {
        if (chapter is null || string.IsNullOrWhiteSpace(chapter.ChapterId))
        {
            return;
        }

        // The current IsBookmarked state decides whether this call removes or adds the bookmark.
        if (chapter.IsBookmarked)
        {
            // The card changes only when the server reports success; a false result leaves it
            // unchanged.
            var removed = await _contentApiClient.RemoveBookmarkAsync(chapter.ChapterId);
            if (removed)
            {
                chapter.IsBookmarked = false;

                // Mirror the server-side removal into the in-memory Bookmarks list
                // right away too, so the Bookmarks section doesn't still list this
                // chapter.
                var existing = BookmarkItems.FirstOrDefault(b =>
                    string.Equals(b.ChapterId, chapter.ChapterId, StringComparison.OrdinalIgnoreCase));
                if (existing is not null)
                {
                    BookmarkItems.Remove(existing);
                    // When the last bookmark is removed, the Bookmarks section's empty-state text
                    // is restored.
                    if (BookmarkItems.Count == 0)
                    {
                        BookmarksStatusMessage = "No bookmarks saved yet.";
                    }
                }
            }
            return;
        }

        var added = await _contentApiClient.AddBookmarkAsync(chapter.ChapterId);
        if (added)
        {
            chapter.IsBookmarked = true;

            // Mirror the successful server-side save into the in-memory Bookmarks list
            // right away (without waiting for a Bookmarks-section reload).
            var alreadyListed = BookmarkItems.Any(b =>
                string.Equals(b.ChapterId, chapter.ChapterId, StringComparison.OrdinalIgnoreCase));
            if (!alreadyListed)
            {
                // The subject name comes from the currently selected subject, not from the chapter
                // card.
                var subjectName = _selectedSubject?.SubjectName ?? string.Empty;
                BookmarkItems.Add(new BookmarkItemViewModel
                {
                    ChapterId = chapter.ChapterId,
                    ChapterName = chapter.ChapterName,
                    SubjectName = SafeText(subjectName, string.Empty)
                });

                // The empty-state text is cleared only if it is the exact "No bookmarks saved
                // yet." message, so any other status text is left alone.
                if (BookmarksStatusMessage == "No bookmarks saved yet.")
                {
                    BookmarksStatusMessage = string.Empty;
                }
            }
        }
    }

}
