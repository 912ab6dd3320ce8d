/*
 * Loads backend data for the shell's dashboard, exam papers, subject and chapter content, chapter
 * tests and relearn mistakes, and maps it into bindable collections and display text. Each loader
 * awaits an API client, turns DTO fields into text with SafeText and FirstNonEmpty fallbacks, and
 * replaces whole collections through ReplaceItems. Several fields carry state between calls: the
 * subscription flags, the current profile id, the selected subject, and the active test and
 * attempt ids. SelectChapterTestAsync sets _activeTestId, StartTestAsync needs it and sets
 * _activeTestAttemptId, and FinishTestAsync needs both. The lesson and exercise selectors mark one
 * item as selected and raise VideoSourceRequested with an absolute Uri or null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Desktop.Wpf.Commands;
using QuameTec.Desktop.Wpf.Diagnostics;
using QuameTec.Desktop.Wpf.Services;
using QuameTec.Desktop.Wpf.Services.Updates;
using QuameTec.Desktop.Wpf.Views;
using QuameTec.Infrastructure.ApiClients;
using QuameTec.Infrastructure.AppUpdates;
using QuameTec.Infrastructure.Services;

namespace QuameTec.Desktop.Wpf.ViewModels
{
    public sealed partial class ShellViewModel : BaseViewModel
    {
        /// <summary>
        /// Runs a clock check, then loads the profile, subscription, trial banner, stats and lesson
        /// progress one after another. The profile must load before the subscription because its id
        /// is passed to the subscription call.
        /// </summary>
        private async Task LoadDashboardDataAsync()
        {
            var serverTime = await _dashboardApiClient.SampleServerTimeAsync().ConfigureAwait(true);
            if (serverTime.HasValue)
            {
                // Takes the absolute gap between the local UTC clock and the server time in
                // minutes. For example, a local clock 7 minutes ahead or behind gives 7, which is
                // over 5, so the time-error screen is shown and nothing else loads. When the
                // server time is unavailable, the check is skipped.
                var skewMinutes = Math.Abs((DateTime.UtcNow - serverTime.Value).TotalMinutes);
                if (skewMinutes > 5)
                {
                    CurrentScreen = AuthScreen.SystemTimeError;
                    return;
                }
            }

            // Reset subscription display properties to avoid stale data.
            SubscriptionPlanName = string.Empty;
            // The dash is a placeholder shown for dates until a fetched subscription supplies real
            // values.
            SubscriptionSince = "—";
            SubscriptionEndDate = "—";
            SubscriptionRemainingDays = string.Empty;
            SubscriptionStatus = string.Empty;
            _rawSubscriptionEndDate = string.Empty;
            // Access counts as unresolved while the subscription loads; it is marked resolved only
            // after the premium flag is decided further down.
            _hasResolvedSubscriptionAccess = false;
            _hasPremiumAccess = false;
            RaisePropertyChanged(nameof(HasActivePremiumSubscription));

            // Fetch student profile.
            var profile = await _dashboardApiClient.GetStudentProfileAsync();
            if (profile != null)
            {
                // FullName is preferred, and ProfileName is used only when FullName is blank.
                ProfileName = NormalizeDashboardProfileName(
                    !string.IsNullOrWhiteSpace(profile.FullName) ? profile.FullName : profile.ProfileName);
                ProfileSubtitle = BuildProfileSubtitle(profile.StandardName, profile.BoardName);
                // A blank school name does not overwrite the value already shown.
                if (!string.IsNullOrWhiteSpace(profile.SchoolName))
                    ProfileSchoolName = profile.SchoolName;
                // Falls back from ProfileId to StudentId. If the profile call returns null,
                // _currentProfileId keeps its earlier value, and that value is still passed to the
                // subscription fetch.
                _currentProfileId = FirstNonEmpty(profile.ProfileId, profile.StudentId);
                _currentProfileMediumId = profile.MediumId;
                _currentProfileStandardName = profile.StandardName;
            }

            // Fetch subscription.
            SubscriptionDto subscription = null;
            // Cleared on every load so that only the latest fetch failure's message is kept.
            _subscriptionFetchDiagnostic = null;
            try
            {
                subscription = await _dashboardApiClient.GetSubscriptionAsync(_currentProfileId);
            }
            catch (Exception ex)
            {
                // A failed fetch is recorded and logged but not rethrown, so subscription stays
                // null, premium access resolves to false and the rest of the dashboard still
                // loads.
                _subscriptionFetchDiagnostic = ex.Message;
                System.Diagnostics.Trace.TraceError("[Subscription] LoadDashboard fetch failed: {0}", ex);
            }
            if (subscription != null)
            {
                var planName = FirstNonEmpty(subscription.PlanName, subscription.SubscriptionName);
                SubscriptionPlanName = !string.IsNullOrWhiteSpace(planName) ? planName : string.Empty;

                // A typed UTC date is preferred over the raw string field; with neither, the dash
                // placeholder stays.
                if (subscription.StartDateUtc.HasValue)
                    SubscriptionSince = FormatSubscriptionDate(subscription.StartDateUtc.Value);
                else if (!string.IsNullOrWhiteSpace(subscription.StartDate))
                    SubscriptionSince = FormatSubscriptionDate(subscription.StartDate);
                else
                    SubscriptionSince = "—";

                // Kept as the raw end-date text, taken from EndDate or else ExpiryDate. It is used
                // below when no typed UTC end date exists.
                _rawSubscriptionEndDate = FirstNonEmpty(subscription.EndDate, subscription.ExpiryDate);
                if (subscription.EndDateUtc.HasValue)
                    SubscriptionEndDate = FormatSubscriptionDate(subscription.EndDateUtc.Value);
                else if (!string.IsNullOrWhiteSpace(_rawSubscriptionEndDate))
                    SubscriptionEndDate = FormatSubscriptionDate(_rawSubscriptionEndDate);
                else
                    SubscriptionEndDate = "—";

                // The remaining days are shown as the backend sent them, without parsing.
                var days = FirstNonEmpty(subscription.RemainingDays, subscription.DaysRemaining);
                SubscriptionRemainingDays = !string.IsNullOrWhiteSpace(days) ? days : string.Empty;

                var status = FirstNonEmpty(subscription.SubscriptionStatus, subscription.Status);
                SubscriptionStatus = !string.IsNullOrWhiteSpace(status) ? CapitalizeFirst(status) : string.Empty;

                // The rule for premium access belongs to the access service; this method only
                // stores its answer.
                _hasPremiumAccess = _subscriptionAccessService.ResolvePremiumAccess(subscription);
            }
            else
            {
                _hasPremiumAccess = false;
            }
            // Notifies bindings of the final premium flag before access is marked resolved and the
            // refresh timer starts.
            RaisePropertyChanged(nameof(HasActivePremiumSubscription));
            _hasResolvedSubscriptionAccess = true;
            StartSubscriptionRefreshTimer();

            if (!_hasPremiumAccess)
            {
                // Try to get free trial days from backend for the banner.
                try
                {
                    // Any exception from this call falls into the empty catch below, and a null
                    // result changes nothing, so in both cases the banner keeps its previous text
                    // and visibility.
                    var trial = await _dashboardApiClient.GetFreeTrialDaysAsync();
                    if (trial != null)
                    {
                        // Takes the first non-empty of four possible field names. For example, "1"
                        // gives "Free trial: 1 day remaining" and "3" gives "3 days remaining",
                        // while "0" or an empty value shows the ended message instead.
                        var days = FirstNonEmpty(trial.FreeTrialDays, trial.RemainingDays, trial.TrialDays, trial.DaysRemaining);
                        if (!string.IsNullOrWhiteSpace(days) && days != "0")
                        {
                            FreeTrialText = "Free trial: " + days + " day" + (days == "1" ? "" : "s") + " remaining";
                            IsFreeTrialBannerVisible = true;
                        }
                        else
                        {
                            FreeTrialText = "Your free trial has ended. Subscribe to continue learning.";
                            IsFreeTrialBannerVisible = true;
                        }
                    }
                }
                catch
                {
                }
            }
            else
            {
                // Premium users never see the trial banner, and its text is cleared.
                IsFreeTrialBannerVisible = false;
                FreeTrialText = string.Empty;
            }

            // Fetch student stats.
            var stats = await _dashboardApiClient.GetStudentStatsAsync();
            if (stats != null)
            {
                // Builds four cards in a fixed order, with missing counts shown as "0". Accent is
                // an ARGB hex colour string, and each icon is a WPF pack URI into this assembly's
                // resources. A null stats result leaves the existing cards in place.
                ReplaceItems(MetricCards,
                    new DashboardMetricCardViewModel
                    {
                        Accent = "#FFFFE2A8",
                        Value = SafeText(stats.TotalTopicsCompleted, "0"),
                        Label = "Topics",
                        IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Images/Icons/topics_icon.png"
                    },
                    new DashboardMetricCardViewModel
                    {
                        Accent = "#FFD5E5FF",
                        Value = SafeText(stats.TotalTestsCompleted, "0"),
                        Label = "Quizzes",
                        IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Images/Icons/quizzes_icon.png"
                    },
                    new DashboardMetricCardViewModel
                    {
                        Accent = "#FFFFD1D1",
                        Value = SafeText(stats.TotalMistakes, "0"),
                        Label = "Mistakes",
                        IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Images/Icons/mistakes_icon.png"
                    },
                    new DashboardMetricCardViewModel
                    {
                        Accent = "#FFD7F0D9",
                        Value = FormatAverage(stats.AverageCorrectAnswers),
                        Label = "Average",
                        IconPath = "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Images/Icons/average_icon.png"
                    });
            }

            // Fetch lesson progress.
            var completed = await _dashboardApiClient.GetCompletedCountsAsync();
            // A null or empty result leaves the existing progress cards in place rather than
            // clearing them.
            if (completed != null && completed.Count > 0)
            {
                // Builds one card per subject. ProgressPercent is used both as text and, parsed,
                // as the bar value. For example, "40" gives "40%", and counts of 3 and 10 give "3
                // of 10 lessons completed".
                ReplaceItems(LessonProgressItems,
                    completed.Select(item => new LessonProgressCardViewModel
                    {
                        Subject = SafeText(item.SubjectName, "Subject"),
                        ProgressText = SafeText(item.ProgressPercent, "0") + "%",
                        CompletedText = SafeText(item.CompletedCount, "0") + " of " + SafeText(item.TotalCount, "0") + " lessons completed",
                        ProgressValue = ParseDouble(item.ProgressPercent),
                        IconUrl = BuildSubjectIconUrl(item.SubjectIconUrl)
                    }));
            }
        }

        /// <summary>
        /// Failures are only written to debug output. A null or empty list leaves the current
        /// papers unchanged.
        /// </summary>
        private async Task LoadExamPapersAsync()
        {
            try
            {
                var papers = await _examPaperApiClient.GetExamPapersAsync();
                if (papers != null && papers.Count > 0)
                {
                    // Titles are numbered by position, starting at 1. The name falls back from
                    // chapter to paper name to "Paper". The subtitle appends the set when present,
                    // for example "Maths (Set-A)".
                    ReplaceItems(ExamPapers, papers.Select((p, i) => new ExamPaperCardViewModel
                    {
                        PaperId = p.PaperId,
                        Title = (i + 1).ToString() + ". " + SafeText(p.ChapterName, SafeText(p.PaperName, "Paper")),
                        Subtitle = SafeText(p.SubjectName, "Subject") + (!string.IsNullOrWhiteSpace(p.Set) ? " (Set-" + p.Set + ")" : ""),
                        ViewsText = SafeText(p.ViewCount, "0") + " views",
                        PrimaryActionText = "Question Paper",
                        SecondaryActionText = "Model Answer",
                        QuestionPdfUrl = p.QuestionPdfUrl,
                        AnswerPdfUrl = p.AnswerPdfUrl
                    }));
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("LoadExamPapersAsync error: " + ex.Message);
            }
        }

        /// <summary>
        /// A blank id skips the view-count call entirely.
        /// </summary>
        private async Task UpdateExamPaperViewCountAsync(string paperId)
        {
            if (!string.IsNullOrWhiteSpace(paperId))
                await _examPaperApiClient.UpdateViewCountAsync(paperId);
        }

        private async Task LoadLearningDataAsync()
        {
            try
            {
                var subjects = await _contentApiClient.GetSubjectsAsync();
                if (subjects == null || subjects.Count == 0)
                {
                    // The empty-state message drives the empty view. The existing Subjects
                    // collection is left as it was.
                    SubjectEmptyStateMessage = "No subjects are available for the active student profile.";
                    RaiseLearningCollectionStates();
                    return;
                }

                // Every card gets the same constant lesson-count text, whatever the subject.
                ReplaceItems(Subjects, subjects.Select(s => new SubjectCardViewModel
                {
                    SubjectId = s.SubjectId,
                    SubjectName = SafeText(s.SubjectName, "Subject"),
                    IconUrl = BuildSubjectIconUrl(s.IconUrl),
                    LessonCountText = "15 Lessons"
                }));

                SubjectEmptyStateMessage = string.Empty;
                RaiseLearningCollectionStates();
            }
            catch
            {
                // On failure, only the message changes and Subjects keeps its previous contents.
                SubjectEmptyStateMessage = "Unable to load subjects right now.";
                RaiseLearningCollectionStates();
            }
        }

        /// <summary>
        /// Delegates directly to the chapter content loader.
        /// </summary>
        private async Task LoadLessonsForSubjectAsync(string chapterId)
        {
            await LoadContentForChapterAsync(chapterId);
        }

        private async Task LoadContentForChapterAsync(string chapterId)
        {
            ChapterCardViewModel requestedChapter;
            // The access check runs before any API call. A locked chapter clears both video lists
            // and shows upgrade messages without fetching content.
            if (!EnsureChapterAccess(chapterId, true, out requestedChapter))
            {
                ReplaceItems(LessonVideos, new LessonVideoItemViewModel[0]);
                ReplaceItems(ExerciseVideos, new LessonVideoItemViewModel[0]);
                LessonEmptyStateMessage = "Upgrade your subscription to unlock this chapter.";
                VideoStatusMessage = "This chapter is locked for free access.";
                RaiseLearningCollectionStates();
                return;
            }

            try
            {
                var contentItems = await _contentApiClient.GetContentAsync(chapterId);
                var subjectName = _selectedSubject != null ? _selectedSubject.SubjectName : string.Empty;

                // Items without a video URL are dropped from both lists. Type "ex" is matched
                // case-insensitively, so "EX" goes to exercises and a null Type goes to lessons.
                var lessonItems = contentItems
                    .Where(item => !string.IsNullOrWhiteSpace(item.VideoUrl)
                                   && !string.Equals(item.Type, "ex", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                var exerciseItems = contentItems
                    .Where(item => !string.IsNullOrWhiteSpace(item.VideoUrl)
                                   && string.Equals(item.Type, "ex", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (lessonItems.Count == 0)
                {
                    VideoStatusMessage = "No lesson videos found.";
                    ReplaceItems(LessonVideos, new LessonVideoItemViewModel[0]);
                    LessonEmptyStateMessage = "This chapter has no playable lessons in the current API response.";
                }
                else
                {
                    ReplaceItems(LessonVideos, lessonItems.Select(item => BuildVideoItemVm(item, subjectName)));
                    LessonEmptyStateMessage = string.Empty;
                    // Selecting the first lesson raises VideoSourceRequested and sets a "Loading:"
                    // status. The next line then replaces that status, so the order of these two
                    // steps matters.
                    SelectLessonVideo(LessonVideos[0]);
                    VideoStatusMessage = "Playing backend lesson video.";
                }

                // Exercises are listed but never auto-selected; only a lesson starts playing on
                // load.
                if (exerciseItems.Count == 0)
                {
                    ReplaceItems(ExerciseVideos, new LessonVideoItemViewModel[0]);
                }
                else
                {
                    ReplaceItems(ExerciseVideos, exerciseItems.Select(item => BuildVideoItemVm(item, subjectName)));
                }

                RaiseLearningCollectionStates();
            }
            catch (Exception ex)
            {
                // The exception message is appended to the status, and both lists are emptied so
                // no videos from the previous chapter remain.
                VideoStatusMessage = "Unable to load content. " + ex.Message;
                ReplaceItems(LessonVideos, new LessonVideoItemViewModel[0]);
                ReplaceItems(ExerciseVideos, new LessonVideoItemViewModel[0]);
                LessonEmptyStateMessage = "Content could not be loaded for this chapter.";
                RaiseLearningCollectionStates();
            }
        }

        /// <summary>
        /// The subtitle reads "chapter · subject", with the subject falling back to the selected
        /// subject's name; a missing chapter leaves a leading " · ". IsCompleted accepts "true" in
        /// any case, or "1".
        /// </summary>
        private static LessonVideoItemViewModel BuildVideoItemVm(ContentItemDto item, string subjectName)
        {
            return new LessonVideoItemViewModel
            {
                TopicId = item.TopicId,
                Title = SafeText(item.TopicName, "Lesson"),
                Subtitle = SafeText(item.ChapterName, string.Empty) + " · " +
                          SafeText(item.SubjectName, subjectName),
                VideoUrl = item.VideoUrl,
                LastPositionText = BuildResumeText(item.LastPositionSeconds),
                IsCompleted = string.Equals(item.IsCompleted, "true", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(item.IsCompleted, "1", StringComparison.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Works like SelectLessonVideo but over ExerciseVideos; the IsSelected flags in
        /// LessonVideos are left untouched. Both selectors write the same SelectedLessonVideo and
        /// current-video properties.
        /// </summary>
        private void SelectExerciseVideo(LessonVideoItemViewModel lesson)
        {
            for (var i = 0; i < ExerciseVideos.Count; i++)
                ExerciseVideos[i].IsSelected = ReferenceEquals(ExerciseVideos[i], lesson);

            SelectedLessonVideo = lesson;
            CurrentVideoTitle = lesson != null ? lesson.Title : string.Empty;
            CurrentVideoSubtitle = lesson != null ? lesson.Subtitle : string.Empty;

            if (lesson == null || string.IsNullOrWhiteSpace(lesson.VideoUrl))
            {
                CurrentVideoSource = null;
                VideoSourceRequested?.Invoke(this, null);
                VideoStatusMessage = "No video URL available for this exercise.";
                return;
            }

            Uri uri;
            // Only absolute URIs are accepted. A relative or malformed URL leaves no source, and
            // listeners receive null.
            if (Uri.TryCreate(lesson.VideoUrl, UriKind.Absolute, out uri))
            {
                CurrentVideoSource = uri;
                VideoStatusMessage = "Playing exercise video.";
                VideoSourceRequested?.Invoke(this, uri);
            }
            else
            {
                CurrentVideoSource = null;
                VideoSourceRequested?.Invoke(this, null);
                VideoStatusMessage = "Invalid video URL for this exercise.";
            }
        }

        private async Task LoadTestsForChapterAsync(string chapterId)
        {
            ChapterCardViewModel requestedChapter;
            // A locked chapter empties the test list. HasChapterTests is raised after every
            // replacement because it is derived from that collection.
            if (!EnsureChapterAccess(chapterId, true, out requestedChapter))
            {
                ReplaceItems(ChapterTests, new ChapterTestListItemViewModel[0]);
                RaisePropertyChanged(nameof(HasChapterTests));
                return;
            }

            try
            {
                var tests = await _chapterTestApiClient.GetTestsByChapterAsync(chapterId);
                if (tests == null || tests.Count == 0)
                {
                    ReplaceItems(ChapterTests, new ChapterTestListItemViewModel[0]);
                    RaisePropertyChanged(nameof(HasChapterTests));
                    return;
                }

                // A duration of "30" becomes "30 min"; when ParseCount yields zero or less, "--"
                // is shown instead.
                ReplaceItems(ChapterTests, tests.Select(t => new ChapterTestListItemViewModel
                {
                    TestId = t.TestId,
                    TestName = SafeText(t.TestName, "Test"),
                    DurationText = ParseCount(t.Duration) > 0 ? t.Duration + " min" : "--",
                    QuestionsText = SafeText(t.TotalQuestions, "0") + " Qs",
                    AttemptsText = SafeText(t.TotalAttempts, "0") + " attempts",
                    Description = SafeText(t.Description, string.Empty),
                    Instruction = SafeText(t.Instruction, string.Empty)
                }));

                RaisePropertyChanged(nameof(HasChapterTests));

                // The first test is selected automatically, which loads its details and sets the
                // active test id.
                if (ChapterTests.Count > 0)
                    SelectChapterTestAsync(ChapterTests[0]);
            }
            catch
            {
                ReplaceItems(ChapterTests, new ChapterTestListItemViewModel[0]);
                RaisePropertyChanged(nameof(HasChapterTests));
            }
        }

        /// <summary>
        /// Selection flags are updated even for null. A null test clears SelectedTest and returns
        /// before any fetch, leaving _activeTestId unchanged.
        /// </summary>
        private async Task SelectChapterTestAsync(ChapterTestListItemViewModel test)
        {
            foreach (var t in ChapterTests)
                t.IsSelected = ReferenceEquals(t, test);

            SelectedTest = test;
            if (test == null) return;

            try
            {
                var details = await _chapterTestApiClient.GetTestDetailsAsync(test.TestId);
                if (details != null)
                {
                    // Detail fields from the server are preferred, with the list item's own text
                    // as the fallback.
                    TestDetailDescription = SafeText(details.Description, SafeText(test.Description, string.Empty));
                    TestDetailInstruction = SafeText(details.Instruction, SafeText(test.Instruction, string.Empty));
                    TestDetailDurationText = ParseCount(details.Duration) > 0 ? details.Duration + " minutes" : "--";
                    TestDetailQuestionsText = SafeText(details.TotalQuestions, "0") + " questions";
                    TestDetailAttemptsText = SafeText(details.TotalAttempts, "0") + " attempts used";
                    // The id comes from the details, or else from the list item. If both fail to
                    // parse, _activeTestId ends up 0, which StartTestAsync treats as having no
                    // test to start.
                    _activeTestId = ParseCount(details.TestId);
                    if (_activeTestId == 0)
                        int.TryParse(test.TestId, out _activeTestId);
                }
                else
                {
                    TestDetailDescription = SafeText(test.Description, string.Empty);
                    TestDetailInstruction = SafeText(test.Instruction, string.Empty);
                    // Without details, the list item's already formatted text is reused, so the
                    // duration reads "min" rather than "minutes".
                    TestDetailDurationText = test.DurationText;
                    TestDetailQuestionsText = test.QuestionsText;
                    TestDetailAttemptsText = test.AttemptsText;
                    int.TryParse(test.TestId, out _activeTestId);
                }
            }
            catch
            {
                // On failure, only the description, instruction and id are refreshed; the
                // duration, questions and attempts texts keep the previous test's values.
                TestDetailDescription = SafeText(test.Description, string.Empty);
                TestDetailInstruction = SafeText(test.Instruction, string.Empty);
                int.TryParse(test.TestId, out _activeTestId);
            }
        }

        private async Task StartTestAsync()
        {
            // Needs an active test and no operation already running. IsBusy blocks re-entry until
            // the finally block resets it.
            if (_activeTestId == 0 || IsBusy) return;
            try
            {
                IsBusy = true;
                TestStatusMessage = "Loading test questions...";
                var response = await _chapterTestApiClient.StartTestAsync(_activeTestId);
                // With no questions returned, the previous TestQuestions and the screen visibility
                // stay as they were.
                if (response == null || response.Questions == null || response.Questions.Count == 0)
                {
                    TestStatusMessage = "No questions returned for this test.";
                    return;
                }

                // An unparsable attempt id gives 0, and FinishTestAsync then refuses to run.
                int.TryParse(response.AttemptId, out _activeTestAttemptId);

                var vms = new List<TestQuestionItemViewModel>();
                for (var i = 0; i < response.Questions.Count; i++)
                {
                    var q = response.Questions[i];
                    // QuestionNumber starts at 1. Options A and B default to empty while C and D
                    // are copied as given. CorrectOption is kept for the local scoring fallback
                    // used when no result comes back.
                    vms.Add(new TestQuestionItemViewModel
                    {
                        ResponseId = q.TestResponseId,
                        QuestionId = q.QuestionId,
                        QuestionNumber = i + 1,
                        QuestionText = SafeText(q.QuestionText, "Question " + (i + 1)),
                        OptionA = SafeText(q.OptionA, string.Empty),
                        OptionB = SafeText(q.OptionB, string.Empty),
                        OptionC = q.OptionC,
                        OptionD = q.OptionD,
                        CorrectOption = q.CorrectOption
                    });
                }

                ReplaceItems(TestQuestions, vms);
                // The index is reset to the first question before the state properties are raised,
                // so bindings read the new position.
                _testCurrentIndex = 0;
                UpdateTestQuestionSelectionState();
                RaiseTestQuestionStateProperties();
                IsTestResultVisible = false;
                IsTestScreenVisible = true;
                TestStatusMessage = string.Empty;
            }
            catch (Exception ex)
            {
                TestStatusMessage = "Failed to start test: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task FinishTestAsync()
        {
            // Needs an attempt from StartTestAsync and no other operation running.
            if (_activeTestAttemptId == 0 || IsBusy) return;
            try
            {
                IsBusy = true;
                TestStatusMessage = "Submitting unanswered questions...";
                
                // Submit any remaining answers that were visited but never submitted individually
                foreach (var q in TestQuestions)
                {
                    // Each question with a selected option and a response id is submitted in turn,
                    // each call awaited. An exception stops the loop, skips completion and jumps
                    // to the catch.
                    if (!string.IsNullOrWhiteSpace(q.SelectedOption) && !string.IsNullOrWhiteSpace(q.ResponseId))
                    {
                        await _chapterTestApiClient.SubmitAnswerAsync(q.ResponseId, q.SelectedOption);
                    }
                }

                TestStatusMessage = "Finishing test...";
                // Completion follows answer submission and comes before the result request, which
                // uses both the attempt id and the test id.
                await _chapterTestApiClient.CompleteTestAsync(_activeTestAttemptId);

                TestStatusMessage = "Loading results...";
                var result = await _chapterTestApiClient.GetTestResultAsync(_activeTestAttemptId, _activeTestId);

                // The result screen is shown before scoring, so it appears even when no server
                // result comes back.
                IsTestScreenVisible = false;
                IsTestResultVisible = true;

                if (result != null)
                {
                    // Scores come from the server counts. For example, TotalCorrect "7" and
                    // TotalQuestions "10" give "7 / 10", "70%" and 3 wrong. A total of 0 gives
                    // "0%" without dividing.
                    var correct = ParseCount(result.TotalCorrect);
                    var total = ParseCount(result.TotalQuestions);
                    var wrong = total - correct;
                    var pct = total > 0 ? (double)correct * 100 / total : 0;
                    TestResultScoreText = correct.ToString() + " / " + total.ToString();
                    TestResultPercentageText = pct.ToString("0") + "%";
                    TestResultCorrectText = correct.ToString();
                    TestResultWrongText = wrong.ToString();
                    TestResultTotalText = total.ToString();
                }
                else
                {
                    // The fallback scores locally by matching each selected option against the
                    // stored CorrectOption. For example, 3 matches out of 4 questions give "3 / 4"
                    // and "75%".
                    var correct = TestQuestions.Count(q => q.SelectedOption == q.CorrectOption);
                    var total = TestQuestions.Count;
                    var pct = total > 0 ? (double)correct * 100 / total : 0;
                    TestResultScoreText = correct.ToString() + " / " + total.ToString();
                    TestResultPercentageText = pct.ToString("0") + "%";
                    TestResultCorrectText = correct.ToString();
                    TestResultWrongText = (total - correct).ToString();
                    TestResultTotalText = total.ToString();
                }

                TestStatusMessage = string.Empty;
            }
            catch (Exception ex)
            {
                TestStatusMessage = "Error finishing test: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void UpdateTestQuestionSelectionState()
        {
        }

        /// <summary>
        /// Raises change notifications for every property derived from the question list or the
        /// current index, so navigation buttons and progress text refresh together.
        /// </summary>
        private void RaiseTestQuestionStateProperties()
        {
            RaisePropertyChanged(nameof(TestCurrentIndex));
            RaisePropertyChanged(nameof(CurrentTestQuestion));
            RaisePropertyChanged(nameof(TestProgressText));
            RaisePropertyChanged(nameof(TestCanGoPrevious));
            RaisePropertyChanged(nameof(TestCanGoNext));
            RaisePropertyChanged(nameof(IsLastTestQuestion));
        }

        /// <summary>
        /// Marks only the matching item as selected and updates the title and subtitle. It then
        /// raises VideoSourceRequested with the parsed URI, or null when the URL is missing or not
        /// absolute.
        /// </summary>
        private void SelectLessonVideo(LessonVideoItemViewModel lesson)
        {
            for (var i = 0; i < LessonVideos.Count; i++)
            {
                LessonVideos[i].IsSelected = ReferenceEquals(LessonVideos[i], lesson);
            }

            SelectedLessonVideo = lesson;
            CurrentVideoTitle = lesson != null ? lesson.Title : string.Empty;
            CurrentVideoSubtitle = lesson != null ? lesson.Subtitle : string.Empty;

            if (lesson == null || string.IsNullOrWhiteSpace(lesson.VideoUrl))
            {
                CurrentVideoSource = null;
                VideoSourceRequested?.Invoke(this, null);
                VideoStatusMessage = "No video URL available for this lesson.";
                return;
            }

            Uri uri;
            if (Uri.TryCreate(lesson.VideoUrl, UriKind.Absolute, out uri))
            {
                CurrentVideoSource = uri;
                // When called from LoadContentForChapterAsync, this status is overwritten
                // immediately afterwards.
                VideoStatusMessage = "Loading: " + lesson.Title;
                VideoSourceRequested?.Invoke(this, uri);
            }
            else
            {
                CurrentVideoSource = null;
                VideoSourceRequested?.Invoke(this, null);
                VideoStatusMessage = "Invalid video URL returned for this lesson.";
            }
        }

        /// <summary>
        /// Loads relearn / subject mistake data.
        /// </summary>
        private async Task LoadRelearnDataAsync()
        {
            // The cards are cleared before the fetch, so an empty result or a failure never leaves
            // stale subjects on screen.
            RelearnStatusMessage = "Loading...";
            ReplaceItems(RelearnSubjects, new RelearnSubjectCardViewModel[0]);

            try
            {
                var subjects = await _relearnApiClient.GetSubjectMistakesAsync();
                if (subjects == null || subjects.Count == 0)
                {
                    RelearnStatusMessage = "No mistakes recorded yet. Keep practicing!";
                    return;
                }

                var cards = new List<RelearnSubjectCardViewModel>();
                foreach (var s in subjects)
                {
                    // Unparsable counts become 0. Plurals follow the count: 1 gives "1 Chapter
                    // Attempted" and 2 gives "2 Chapters Attempted", and mistakes work the same
                    // way.
                    int attempted; int.TryParse(s.ChaptersAttempted, out attempted);
                    int mistakes; int.TryParse(s.TotalMistakes, out mistakes);
                    cards.Add(new RelearnSubjectCardViewModel
                    {
                        SubjectId = s.SubjectId,
                        SubjectName = SafeText(s.SubjectName, "Subject"),
                        ChaptersAttemptedText = attempted.ToString() + " Chapter" + (attempted == 1 ? "" : "s") + " Attempted",
                        MistakesText = mistakes.ToString() + " mistake" + (mistakes == 1 ? "" : "s")
                    });
                }

                ReplaceItems(RelearnSubjects, cards);
                RelearnStatusMessage = string.Empty;
            }
            catch
            {
                // The list was already emptied at the start, so only this message is shown after a
                // failure.
                RelearnStatusMessage = "Failed to load data. Please try again.";
            }
        }
    }
}
