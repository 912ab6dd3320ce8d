/*
 * Drives the dashboard side of the shell: switching the active profile, navigating between
 * sections, loading a subject's chapters with their access badges, counts and bookmarks, and the
 * startup path from the maintenance and version gates through the intro slides to a saved session.
 * Profile and section changes first clear the related state, then start API loads. Most loads are
 * started fire-and-forget and await with ConfigureAwait(true), so their continuations return to
 * the calling context before touching bound collections. Chapter loads share a version counter so
 * only the newest response is applied. Startup calls InitializeAppAsync, which ends in
 * StartNormalFlow or stops on the Maintenance, UpdateRequired or Intro screen.
 */
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Entities;
using QuameTec.Domain.Enums;
using QuameTec.Desktop.Wpf.Services;
using QuameTec.Desktop.Wpf.Views;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace QuameTec.Desktop.Wpf.ViewModels
{
    public sealed partial class ShellViewModel : BaseViewModel
    {
        /// <summary>
        /// Switches the dashboard to another profile and reloads what depends on it. Both arguments
        /// are optional; with neither, the current profile id stays as it is and only the reset and
        /// reload run.
        /// </summary>
        private async Task RefreshActiveProfileAsync(
            AuthResultDto? session = null,
            ProfileListItemDto? selectedProfile = null)
        {
            // The session's profile id takes precedence over the selected list item. The list item
            // is used only when the session has no usable profile id.
            if (session?.Session != null && !string.IsNullOrWhiteSpace(session.Session.ProfileId))
                _currentProfileId = session.Session.ProfileId;
            else if (selectedProfile != null)
                _currentProfileId = selectedProfile.ProfileId;

            // Clears every profile-bound collection and flag before the header is updated, so
            // nothing from the previous profile stays on screen while the new data loads.
            ResetProfileBoundData();

            if (selectedProfile != null)
            {
                // The header is set from the list item only. A refresh driven by the session alone
                // leaves ProfileName and ProfileSubtitle as the reset left them.
                ProfileName = NormalizeDashboardProfileName(GetProfileDisplayName(selectedProfile));
                ProfileSubtitle = BuildProfileSubtitle(
                    FirstNonEmpty(selectedProfile.StandardName, _currentProfileStandardName),
                    selectedProfile.BoardName);
            }

            // The base dashboard data is awaited first. The section-specific loads below run one
            // after another once it finishes, not in parallel.
            await LoadInitialDashboardDataAsync().ConfigureAwait(true);

            if (_selectedSection == AppSection.Reports)
                await LoadReportsDataAsync().ConfigureAwait(true);
            // Quiz subjects reload when AI Quiz is the open section, or when the collection
            // already holds items at this point, which can only come from the dashboard load above
            // since the reset emptied it.
            if (_selectedSection == AppSection.AiQuiz || QuizSubjects.Count > 0)
                await LoadAiQuizSubjectsAsync().ConfigureAwait(true);
            if (_selectedSection == AppSection.Relearn || RelearnSubjects.Count > 0)
                await LoadRelearnDataAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Returns every Learn, test, quiz, Re-Learn, report and subscription field to its empty
        /// state. The subscription access flags are cleared too, so access checks treat the new
        /// profile as unresolved until its subscription is loaded again.
        /// </summary>
        private void ResetProfileBoundData()
        {
            SelectedSubject = null;
            SelectedLessonVideo = null;
            IsChapterListVisible = false;
            CurrentVideoSource = null;
            // Raising the event with a null source tells any listener to drop the current video,
            // in addition to clearing the bound CurrentVideoSource property.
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
            // Zero means no active test attempt, the same value used for _activeAttemptId below.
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
            MetricCards.Clear();
            LessonProgressItems.Clear();
            ExamPapers.Clear();
            SubscriptionPlanName = string.Empty;
            SubscriptionSince = "—";
            SubscriptionEndDate = "—";
            SubscriptionRemainingDays = string.Empty;
            SubscriptionStatus = string.Empty;
            // These access flags are backing fields written directly, so the properties computed
            // from them must be raised by hand.
            _hasResolvedSubscriptionAccess = false;
            _hasPremiumAccess = false;
            RaisePropertyChanged(nameof(HasActivePremiumSubscription));
            RaiseLearningCollectionStates();
            RaisePropertyChanged(nameof(HasChapterTests));
            RaisePropertyChanged(nameof(HasQuizChapters));
        }

        /// <summary>
        /// Opens the chapter list for a subject. The old chapters and lessons are cleared first so
        /// the previous subject's chapters are not shown while the new ones load.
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
            // This is fire-and-forget, and the load method catches its own errors. Only the latest
            // request updates the chapters, so a slow response for an earlier subject is ignored.
            _ = LoadChaptersForSubjectAsync(subject.SubjectId);
        }

        /// <summary>
        /// Hides the chapter list and resets the content tab to the first tab, then starts the
        /// lesson content load and the test load for the chapter as two independent tasks. Neither
        /// task waits for the other, so they may finish in either order.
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
            _ = LoadContentForChapterAsync(chapter.ChapterId);
            _ = LoadTestsForChapterAsync(chapter.ChapterId);
        }

        /// <summary>
        /// Incremented at the start of each chapter load. Example: a request for subject A captures
        /// 1 and a request for subject B captures 2; when A's response arrives its 1 no longer
        /// equals 2, so it is discarded on both the success and the error path.
        /// </summary>
        private int _chapterLoadVersion;

        private async Task LoadChaptersForSubjectAsync(string subjectId)
        {
            var requestVersion = ++_chapterLoadVersion;
            try
            {
                var response = await _contentApiClient
                    .GetChaptersAsync(subjectId)
                    .ConfigureAwait(true);
                if (requestVersion != _chapterLoadVersion) return;
                var chapters = response?.Chapters;

                // A null response and an empty chapter list are handled alike: the chapters and
                // summary are cleared and an empty-state message is shown instead of an error.
                if (chapters == null || chapters.Count == 0)
                {
                    Chapters.Clear();
                    ResetChapterSummary();
                    ChapterEmptyStateMessage = "No chapters were returned for this subject yet.";
                    RaiseLearningCollectionStates();
                    return;
                }

                // The counter is captured by the lambda and increments as the sequence is
                // enumerated, so numbering follows API order: the first chapter becomes "1.
                // <name>", the second "2. <name>".
                var index = 1;
                ReplaceItems(Chapters, chapters.Select(c =>
                {
                    var topicCount = ParseCount(c.TopicCount);
                    var exerciseCount = ParseCount(c.ExerciseCount);
                    var testCount = ParseCount(c.TestCount);
                    var isFirst = index == 1;
                    // The first chapter is never locked. Every later chapter is locked unless
                    // subscription access has been resolved and grants full chapter access.
                    // Example with access unresolved: chapter 1 shows "Preview" (or "Included" if
                    // HasFullChapterAccess), and chapters 2 and 3 show "Premium".
                    var isLocked = !(_hasResolvedSubscriptionAccess && HasFullChapterAccess) && !isFirst;
                    var number = index++;
                    return new ChapterCardViewModel
                    {
                        ChapterId = c.ChapterId,
                        ChapterName = $"{number}. {SafeText(c.ChapterName, "Chapter")}",
                        TopicsText = BuildCountText(topicCount, "Topic"),
                        ExercisesText = BuildCountText(exerciseCount, "Exercise"),
                        TestsText = BuildCountText(testCount, "Test"),
                        BookmarkLabel = "Bookmark",
                        IsLocked = isLocked,
                        AccessBadgeText = isLocked ? "Premium" : HasFullChapterAccess ? "Included" : "Preview",
                        AccessHint = isLocked
                            ? "Unlock this chapter with a subscription."
                            : HasFullChapterAccess ? "Included in your subscription." : "Included in free access."
                    };
                }));

                // The totals reported by the API are used when any of them is positive. When all
                // three are zero, UpdateChapterSummary computes the summary from the cards
                // instead. The null-forgiving operator is valid because a non-null chapter list
                // implies a non-null response.
                if (response!.TotalLessons > 0 || response!.TotalExercises > 0 || response!.TotalTests > 0)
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
                // Bookmark flags are filled in afterwards without awaiting, so cards can appear
                // unbookmarked at first and update when the bookmark list arrives.
                _ = InitializeChapterBookmarkStatesAsync();

                // Runs only when every chapter came back without a topic count. Per-chapter counts
                // are then computed by fetching each chapter's content.
                if (chapters.All(c => string.IsNullOrWhiteSpace(c.TopicCount)))
                    _ = EnrichChapterCountsAsync();
            }
            catch (Exception ex)
            {
                // Error text goes straight from the exception into the empty-state message, with
                // IsChapterError set so the view can show the error state.
                if (requestVersion != _chapterLoadVersion) return;
                Chapters.Clear();
                ResetChapterSummary();
                IsChapterError = true;
                ChapterEmptyStateMessage = ex.Message;
                RaiseLearningCollectionStates();
            }
        }

        /// <summary>
        /// Marks the loaded chapter cards that match a saved bookmark. It only sets flags to true
        /// and never clears them, and any failure is swallowed so the chapter list stays usable
        /// without bookmark state.
        /// </summary>
        private async Task InitializeChapterBookmarkStatesAsync()
        {
            if (_bookmarkApiClient == null) return;
            try
            {
                var bookmarks = await _bookmarkApiClient.GetBookmarksAsync().ConfigureAwait(true);
                if (bookmarks == null || bookmarks.Count == 0) return;
                // Chapter ids are compared case-insensitively. Null bookmark ids become empty
                // strings, and these never match because blank card ids are skipped below.
                var bookmarkedIds = new HashSet<string>(bookmarks.Select(b => b.ChapterId ?? string.Empty), StringComparer.OrdinalIgnoreCase);
                foreach (var chapter in Chapters)
                {
                    if (!string.IsNullOrWhiteSpace(chapter.ChapterId) && bookmarkedIds.Contains(chapter.ChapterId))
                        chapter.IsBookmarked = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds or removes a bookmark on the server, and only after a successful call updates the
        /// card flag and the local BookmarkItems list. A false result leaves both unchanged. Locked
        /// chapters are rejected first, with the plans shown.
        /// </summary>
        private async Task ToggleBookmarkAsync(ChapterCardViewModel chapter)
        {
            if (!EnsureChapterAccess(chapter, showPlans: true)) return;
            if (chapter.IsBookmarked)
            {
                var ok = await _contentApiClient.RemoveBookmarkAsync(chapter.ChapterId).ConfigureAwait(true);
                if (ok)
                {
                    chapter.IsBookmarked = false;
                    var existing = BookmarkItems.FirstOrDefault(b =>
                        string.Equals(b.ChapterId, chapter.ChapterId, StringComparison.OrdinalIgnoreCase));
                    if (existing != null)
                    {
                        BookmarkItems.Remove(existing);
                        // Removing the last item brings back the empty-list message that the add
                        // branch clears.
                        if (BookmarkItems.Count == 0)
                            BookmarksStatusMessage = "No bookmarks saved yet.";
                    }
                }
            }
            else
            {
                var ok = await _contentApiClient.AddBookmarkAsync(chapter.ChapterId).ConfigureAwait(true);
                if (ok)
                {
                    chapter.IsBookmarked = true;
                    var alreadyListed = BookmarkItems.Any(b =>
                        string.Equals(b.ChapterId, chapter.ChapterId, StringComparison.OrdinalIgnoreCase));
                    // Prevents a duplicate entry when the list already holds this chapter, for
                    // example when it was loaded from the server earlier.
                    if (!alreadyListed)
                    {
                        // The subject name comes from the currently selected subject, so a
                        // bookmark added while no subject is selected gets an empty subject name.
                        var subjectName = _selectedSubject != null ? _selectedSubject.SubjectName : string.Empty;
                        BookmarkItems.Add(new BookmarkItemViewModel
                        {
                            ChapterId = chapter.ChapterId,
                            ChapterName = chapter.ChapterName,
                            SubjectName = SafeText(subjectName, string.Empty)
                        });
                        if (BookmarksStatusMessage == "No bookmarks saved yet.")
                            BookmarksStatusMessage = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Fetches each chapter's content one after another and rewrites the card counts from it.
        /// Chapters that fail the access check are skipped, so locked cards keep the counts they
        /// were built with. A failure on one chapter is swallowed and the loop moves on to the
        /// next.
        /// </summary>
        private async Task EnrichChapterCountsAsync()
        {
            // The loop uses an index and re-reads Chapters.Count after every await, because the
            // collection is the live bound one and can change while a request is in flight.
            for (var i = 0; i < Chapters.Count; i++)
            {
                var card = Chapters[i];
                if (!EnsureChapterAccess(card)) continue;
                try
                {
                    var items = await _contentApiClient
                        .GetContentAsync(card.ChapterId)
                        .ConfigureAwait(true);

                    if (items == null) continue;

                    // Items with a blank type count as topics along with "video" and "topic".
                    // Example: types ["video", "", "exercise", "test"] give 2 topics, 1 exercise
                    // and 1 test. Any other type value is not counted anywhere.
                    var topicCount    = items.Count(x => string.IsNullOrWhiteSpace(x.Type) || x.Type == "video" || x.Type == "topic");
                    var exerciseCount = items.Count(x => x.Type == "exercise" || x.Type == "self_exercise");
                    var testCount     = items.Count(x => x.Type == "test");

                    card.TopicsText    = BuildCountText(topicCount,    "Topic");
                    card.ExercisesText = BuildCountText(exerciseCount, "Exercise");
                    card.TestsText     = BuildCountText(testCount,     "Test");
                    // The summary is recomputed after every card so the totals grow as each
                    // chapter finishes.
                    UpdateChapterSummary();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Selects a navigation section: it updates the nav highlight and banner texts, clears
        /// state that belongs to the section being left, raises the visibility properties, and
        /// starts that section's data load.
        /// </summary>
        private void SelectSection(AppSection section)
        {
            _selectedSection = section;

            foreach (var item in NavigationItems)
                item.IsSelected = item.Section == section;

            switch (section)
            {
                case AppSection.Home:
                    DashboardSectionTitle = "Today's learning snapshot";
                    DashboardSectionSubtitle = "Pick up where you left off with animation, AI, reports, and revision.";
                    break;
                case AppSection.Learning:
                    DashboardSectionTitle = "Learn with animation";
                    DashboardSectionSubtitle = "Continue guided lessons, revise topics, and restart unfinished chapters.";
                    break;
                case AppSection.AiQuiz:
                    DashboardSectionTitle = "QuizBuddy AI";
                    DashboardSectionSubtitle = "Launch AI practice, adaptive quizzes, and quick doubt solving.";
                    break;
                case AppSection.Reports:
                    DashboardSectionTitle = "Reports";
                    DashboardSectionSubtitle = "Review your averages, mistakes, and progress across subjects.";
                    break;
                case AppSection.Profile:
                    DashboardSectionTitle = "Profile";
                    DashboardSectionSubtitle = "Manage your account, subscriptions, and preferences.";
                    break;
                case AppSection.Relearn:
                    DashboardSectionTitle = "Re-Learn";
                    DashboardSectionSubtitle = "Fix mistakes, grow fast.";
                    break;
                case AppSection.Bookmarks:
                    DashboardSectionTitle = "Bookmarks";
                    DashboardSectionSubtitle = "Your saved chapters and topics.";
                    break;
                case AppSection.SubscriptionPlans:
                    DashboardSectionTitle = "Subscription Plans";
                    DashboardSectionSubtitle = "Choose a plan that works for you.";
                    break;
                default:
                    DashboardSectionTitle = "QuameTec";
                    DashboardSectionSubtitle = "Continue your structured learning journey.";
                    break;
            }

            // Leaving both Learning and AI Quiz closes the subject and chapter view. Moving
            // between those two keeps it, because both use the subject selection.
            if (section != AppSection.Learning && section != AppSection.AiQuiz)
            {
                SelectedSubject = null;
                IsChapterListVisible = false;
                ResetChapterSummary();
                ChapterEmptyStateMessage = "Select a subject to load its chapters.";
                LessonEmptyStateMessage = "Choose a chapter to see its lesson queue.";
                RaiseLearningCollectionStates();
            }

            // Any quiz in progress is dropped when navigating away from AI Quiz, including the
            // attempt id, so returning starts from subject selection.
            if (section != AppSection.AiQuiz)
            {
                SelectedQuizSubject = null;
                IsQuizChapterSelectionVisible = false;
                IsQuizScreenVisible = false;
                IsQuizResultVisible = false;
                QuizApiStatus = string.Empty;
                QuizChapterSelectionMessage = string.Empty;
                QuizScreenStatusMessage = string.Empty;
                _activeAttemptId = 0;
                ReplaceItems(QuizChapters, Array.Empty<QuizChapterSelectionViewModel>());
                ReplaceItems(QuizQuestions, Array.Empty<QuizQuestionViewModel>());
            }

            RaisePropertyChanged(nameof(IsHomeSectionSelected));
            RaisePropertyChanged(nameof(IsNonHomeSectionSelected));
            RaisePropertyChanged(nameof(IsLearningSectionSelected));
            RaisePropertyChanged(nameof(IsDownloadsSectionSelected));
            RaisePropertyChanged(nameof(IsReportsSectionSelected));
            RaisePropertyChanged(nameof(IsProfileSectionSelected));
            RaisePropertyChanged(nameof(IsHelpSectionSelected));
            RaisePropertyChanged(nameof(IsRelearnSectionSelected));
            RaisePropertyChanged(nameof(IsBookmarksSectionSelected));
            RaisePropertyChanged(nameof(IsSubscriptionPlansSectionSelected));
            RaisePropertyChanged(nameof(IsBannerVisible));
            RaisePropertyChanged(nameof(DashboardBannerImage));

            if (section == AppSection.Reports)
                _ = LoadReportsDataAsync();
            if (section == AppSection.Learning)
            {
                // Learning subjects are loaded only once; later visits reuse the collection until
                // a profile reset empties it.
                if (Subjects.Count == 0) _ = LoadLearningDataAsync();
            }
            if (section == AppSection.AiQuiz)
            {
                // While the subscription is still unresolved, the quiz lists are emptied and a
                // waiting message is shown with no load started. Returning here only skips AI Quiz
                // work, since every remaining branch is for another section.
                if (!_hasResolvedSubscriptionAccess)
                {
                    ReplaceItems(QuizSubjects, Array.Empty<SubjectCardViewModel>());
                    ReplaceItems(QuizChapters, Array.Empty<QuizChapterSelectionViewModel>());
                    QuizChapterSelectionMessage = "Checking subscription access for AI Quiz...";
                    return;
                }

                // With access resolved but not granted, the quiz lists are emptied and the
                // purchase dialog opens for AI Quiz instead of loading subjects.
                if (_hasResolvedSubscriptionAccess && !HasAiQuizAccess)
                {
                    ReplaceItems(QuizSubjects, Array.Empty<SubjectCardViewModel>());
                    ReplaceItems(QuizChapters, Array.Empty<QuizChapterSelectionViewModel>());
                    QuizChapterSelectionMessage = "AI Quiz is available with an active subscription.";
                    ShowSubscriptionPurchaseDialog("AI Quiz");
                    return;
                }

                if (QuizSubjects.Count == 0) _ = LoadAiQuizSubjectsAsync();
            }
            // Re-Learn, Bookmarks, Subscription Plans and Help reload on every visit, unlike
            // Learning and AI Quiz, which skip the load when their collection already has items.
            if (section == AppSection.Relearn)
                _ = LoadRelearnDataAsync();
            if (section == AppSection.Bookmarks)
                _ = LoadBookmarksAsync();
            if (section == AppSection.SubscriptionPlans)
                _ = LoadSubscriptionPlansAsync();
            if (section == AppSection.Help)
                _ = LoadFaqsFromApiAsync();
        }

        private bool IsSectionSelected(AppSection section)
        {
            return _selectedSection == section;
        }

        /// <summary>
        /// Handles an unauthorized API response by clearing the stored session and returning to the
        /// welcome screen. The work is queued on the application dispatcher so the UI properties
        /// are changed on the UI thread whatever thread raised the event.
        /// </summary>
        private void OnUnauthorizedResponseReceived(object? sender, EventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // Only acts while the dashboard is shown, so further unauthorized responses that
                // arrive after the first has switched screens have no effect.
                if (CurrentScreen == AuthScreen.Dashboard)
                {
                    _userSessionStore.Clear();
                    StatusMessage = "Your session has expired. Please log in again.";
                    SetCurrentScreen(AuthScreen.Welcome);
                }
            }));
        }

        /// <summary>
        /// Accepts a stored session only if it succeeded, has an access token and a user id, and
        /// was saved no more than 30 days ago.
        /// </summary>
        private static bool IsValidSession(AuthResultDto? session)
        {
            if (session == null || !session.IsSuccess ||
                string.IsNullOrWhiteSpace(session.AccessToken) ||
                session.Session == null ||
                string.IsNullOrWhiteSpace(session.Session.UserId))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(session.SavedAtUtc)) return false;

            // RoundtripKind keeps a "Z" or offset in the stored text, and ToUniversalTime converts
            // a local or unspecified time to UTC before subtracting. Example: saved 31 days ago
            // gives TotalDays 31, which is over 30, so the session is rejected. Text that does not
            // parse also rejects it.
            if (!DateTime.TryParse(session.SavedAtUtc,
                    null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime savedAt))
                return false;

            return (DateTime.UtcNow - savedAt.ToUniversalTime()).TotalDays <= 30;
        }

        /// <summary>
        /// Clears subscription state, the stored session, OTP fields and the status text, and stops
        /// any playing video before showing the welcome screen. The subscription refresh timer is
        /// stopped before the access flags are reset.
        /// </summary>
        private void Logout()
        {
            StopSubscriptionRefreshTimer();
            _hasResolvedSubscriptionAccess = false;
            _hasPremiumAccess = false;
            RaisePropertyChanged(nameof(HasActivePremiumSubscription));
            _rawSubscriptionEndDate = string.Empty;
            _subscriptionFetchDiagnostic = null;
            _userSessionStore.Clear();
            LoginOtp = string.Empty;
            SignupOtp = string.Empty;
            StatusMessage = string.Empty;
            CurrentVideoSource = null;
            VideoStatusMessage = string.Empty;
            VideoSourceRequested?.Invoke(this, null);
            SetCurrentScreen(AuthScreen.Welcome);
        }

        /// <summary>
        /// Checks the local clock against the server again. It stays on the clock warning only when
        /// the server time was obtained and the absolute difference, ahead or behind, exceeds
        /// ClockSkewToleranceMinutes. When the server time cannot be sampled, the check passes and
        /// the dashboard opens.
        /// </summary>
        private async Task RetryClockCheckAsync()
        {
            var serverTime = await _dashboardApiClient.SampleServerTimeAsync().ConfigureAwait(true);
            if (serverTime.HasValue)
            {
                var skew = Math.Abs((DateTime.UtcNow - serverTime.Value).TotalMinutes);
                if (skew > ClockSkewToleranceMinutes) return;
            }

            IsClockTampered = false;
            ClockTamperedMessage = string.Empty;
            CurrentScreen = AuthScreen.Dashboard;
            _ = LoadInitialDashboardDataAsync();
        }

        /// <summary>
        /// Startup sequence. Maintenance mode is checked first, then the minimum version, then the
        /// one-time intro, and only then the saved-session flow. Each gate that applies sets its
        /// screen and returns. Without a general API client, both server checks and the API slides
        /// are skipped.
        /// </summary>
        private async Task InitializeAppAsync()
        {
            if (_generalApiClient != null)
            {
                var settings = await _generalApiClient.GetBusinessSettingsAsync().ConfigureAwait(true);
                if (settings != null)
                {
                    // Maintenance is on only for "true" (any case) or "1". Any other value,
                    // including empty, lets startup continue.
                    if (string.Equals(settings.MaintenanceMode, "true", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(settings.MaintenanceMode, "1",    StringComparison.OrdinalIgnoreCase))
                    {
                        MaintenanceMessage = !string.IsNullOrWhiteSpace(settings.MaintenanceMessage)
                            ? settings.MaintenanceMessage
                            : "QuameTec is currently under maintenance.\nPlease check back soon.";
                        CurrentScreen = AuthScreen.Maintenance;
                        return;
                    }

                    if (!string.IsNullOrWhiteSpace(settings.MinVersion))
                    {
                        if (Version.TryParse(settings.MinVersion, out var minVer))
                        {
                            var appVer = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0);
                            if (appVer < minVer)
                            {
                                UpdateRequiredMessage = !string.IsNullOrWhiteSpace(settings.UpdateMessage)
                                    ? settings.UpdateMessage
                                    : "A newer version of QuameTec is required.\nPlease update the app to continue.";
                                _updateUrl = settings.UpdateUrl;
                                RaisePropertyChanged(nameof(HasUpdateUrl));
                                CurrentScreen = AuthScreen.UpdateRequired;
                                return;
                            }
                        }
                    }
                }
            }

            // The intro is shown only while the marker file is missing. Only the file's existence
            // is checked here; its content is not read.
            if (!System.IO.File.Exists(_introSeenFilePath))
            {
                var slides = new List<IntroSlideViewModel>();
                if (_generalApiClient != null)
                {
                    var dtos = await _generalApiClient.GetIntroSlidesAsync().ConfigureAwait(true);
                    foreach (var s in dtos)
                        slides.Add(new IntroSlideViewModel
                        {
                            Title = s.Title ?? string.Empty,
                            Subtitle = s.Subtitle ?? string.Empty,
                            Description = s.Description ?? string.Empty,
                            ImageUrl = s.ImageUrl ?? string.Empty,
                            Icon = s.Icon ?? string.Empty,
                            AccentColor = s.AccentColor ?? "#FF2196F3"
                        });
                }
                // With no slides returned, the intro is marked seen right away, so later launches
                // skip the slide request entirely.
                if (slides.Count > 0)
                {
                    ReplaceItems(IntroSlides, slides);
                    _introSlideIndex = 0;
                    RaisePropertyChanged(nameof(IntroSlideIndex));
                    RaisePropertyChanged(nameof(CurrentIntroSlide));
                    RaisePropertyChanged(nameof(IntroIsLastSlide));
                    CurrentScreen = AuthScreen.Intro;
                    return;
                }
                MarkIntroSeen();
            }

            StartNormalFlow();
        }

        /// <summary>
        /// Moves to the next slide, or finishes the intro when the current slide is the last one.
        /// </summary>
        private void AdvanceIntroSlide()
        {
            if (IntroIsLastSlide)
                FinishIntro();
            else
                IntroSlideIndex++;
        }

        /// <summary>
        /// Marks the intro seen and shows the welcome screen. StartNormalFlow then moves on to the
        /// dashboard when a valid saved session exists.
        /// </summary>
        private void FinishIntro()
        {
            MarkIntroSeen();
            CurrentScreen = AuthScreen.Welcome;
            StartNormalFlow();
        }

        /// <summary>
        /// Writes the marker file with an ISO 8601 UTC timestamp, creating its folder if needed. A
        /// failure is swallowed, which means the intro is shown again on the next launch.
        /// </summary>
        private static void MarkIntroSeen()
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(_introSeenFilePath);
                if (!System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir!);
                System.IO.File.WriteAllText(_introSeenFilePath, DateTime.UtcNow.ToString("O"));
            }
            catch { }
        }

        /// <summary>
        /// Resumes a saved session when IsValidSession accepts it; otherwise the stored session is
        /// cleared so an expired or incomplete one is not loaded again, and the welcome screen is
        /// shown.
        /// </summary>
        private void StartNormalFlow()
        {
            var savedSession = _userSessionStore.Load();
            if (IsValidSession(savedSession))
            {
                EnterDashboard(savedSession!);
            }
            else
            {
                _userSessionStore.Clear();
                SetCurrentScreen(AuthScreen.Welcome);
            }
        }

        /// <summary>
        /// Same check as RetryClockCheckAsync but with a fixed 5-minute limit, and it leaves
        /// IsClockTampered and its message as they are. Example: server 10:00 and local 10:07 give
        /// a skew of 7, which is over 5, so the screen does not change.
        /// </summary>
        private async Task RetrySystemTimeCheckAsync()
        {
            var serverTime = await _dashboardApiClient.SampleServerTimeAsync().ConfigureAwait(true);
            if (serverTime.HasValue)
            {
                var skew = Math.Abs((DateTime.UtcNow - serverTime.Value).TotalMinutes);
                if (skew > 5.0) return;
            }

            CurrentScreen = AuthScreen.Dashboard;
            _ = LoadInitialDashboardDataAsync();
        }
    }
}
