/*
 * Loads backend data and turns it into the view models behind the shell's learning screens: exam
 * papers, subjects, chapter lessons and exercise videos, chapter tests, the relearn list, report
 * statistics and FAQs. Each loader awaits an API client and maps the DTO strings through SafeText,
 * ParseCount or ParseDouble. It then swaps the results into bound collections with ReplaceItems,
 * or sets status and empty-state messages when a response is empty or a call throws. Selecting a
 * video plays it only when the URL is an absolute URI and EnsureOnlineWatermarkAvailableOrBlock
 * passes, and then raises VideoSourceRequested. A test runs in a fixed order:
 * SelectChapterTestAsync sets _activeTestId, StartTestAsync needs that id and sets
 * _activeTestAttemptId, and FinishTestAsync needs the attempt id to submit, complete and score.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using QuameTec.Application.DTOs;

namespace QuameTec.Desktop.Wpf.ViewModels
{
    public sealed partial class ShellViewModel : BaseViewModel
    {
        /// <summary>
        /// Titles are numbered from 1 in response order, and each falls back from chapter name to
        /// paper name to "Paper". For example, a second paper with chapter "Optics", subject
        /// "Physics" and set "B" becomes "2. Optics" with subtitle "Physics (Set-B)". Errors are
        /// only written to debug output, so ExamPapers keeps whatever it held before.
        /// </summary>
        private async Task LoadExamPapersAsync()
        {
            try
            {
                var papers = await _examPaperApiClient.GetExamPapersAsync();
                if (papers != null && papers.Count > 0)
                {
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
                else
                {
                    // A null or empty response clears the list, so papers from an earlier load are
                    // not left on screen.
                    ExamPapers.Clear();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("LoadExamPapersAsync error: " + ex.Message);
            }
        }

        /// <summary>
        /// A blank id skips the call. Any exception from the client is not caught here and reaches
        /// the caller.
        /// </summary>
        private async Task UpdateExamPaperViewCountAsync(string paperId)
        {
            if (!string.IsNullOrWhiteSpace(paperId))
                await _examPaperApiClient.UpdateViewCountAsync(paperId);
        }

        /// <summary>
        /// On a null or empty response the Subjects collection is left as it was and only the
        /// message changes. RaiseLearningCollectionStates runs on every exit path, so bound
        /// empty-state flags are re-read.
        /// </summary>
        private async Task LoadLearningDataAsync()
        {
            try
            {
                var subjects = await _contentApiClient.GetSubjectsAsync();
                if (subjects is null || subjects.Count == 0)
                {
                    SubjectEmptyStateMessage = "No subjects are available for the active student profile.";
                    RaiseLearningCollectionStates();
                    return;
                }

                // LessonCountText is the same literal on every card; this code does not count any
                // lessons.
                ReplaceItems(Subjects, subjects.Select(s => new SubjectCardViewModel
                {
                    SubjectId = s.SubjectId,
                    SubjectName = SafeText(s.SubjectName, "Subject"),
                    IconUrl = SubjectIconImagePath(s.SubjectName),
                    LessonCountText = "15 Lessons"
                }));
                // An empty message is how the view learns that subjects are present.
                SubjectEmptyStateMessage = string.Empty;
                RaiseLearningCollectionStates();
            }
            catch
            {
                SubjectEmptyStateMessage = "Unable to load subjects right now.";
                RaiseLearningCollectionStates();
            }
        }
        /// <summary>
        /// Lessons and exercises come from one content call, so loading lessons also loads a
        /// chapter's exercises.
        /// </summary>
        private async Task LoadLessonsForChapterAsync(string chapterId) => await LoadContentForChapterAsync(chapterId);

        /// <summary>
        /// Chapter access is checked before any API call. When access is denied, both video lists
        /// are emptied and the locked messages are shown. Items are split by Type: "ex" in any
        /// letter case goes to exercises and every other type goes to lessons. Items with a blank
        /// VideoUrl are dropped from both lists.
        /// </summary>
        private async Task LoadContentForChapterAsync(string chapterId)
        {
            if (!EnsureChapterAccess(chapterId, true, out var requestedChapter))
            {
                ReplaceItems(LessonVideos, Array.Empty<LessonVideoItemViewModel>());
                ReplaceItems(ExerciseVideos, Array.Empty<LessonVideoItemViewModel>());
                LessonEmptyStateMessage = "Upgrade your subscription to unlock this chapter.";
                VideoStatusMessage = "This chapter is locked for free access.";
                RaiseLearningCollectionStates();
                return;
            }

            try
            {
                var contentItems = await _contentApiClient.GetContentAsync(chapterId);
                // The selected subject's name fills in for items that carry no subject name. It is
                // empty when no subject is selected.
                var subjectName = _selectedSubject?.SubjectName ?? string.Empty;

                var lessonItems = contentItems
                    .Where(item => !string.IsNullOrWhiteSpace(item.VideoUrl) &&
                                   !string.Equals(item.Type, "ex", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                var exerciseItems = contentItems
                    .Where(item => !string.IsNullOrWhiteSpace(item.VideoUrl) &&
                                   string.Equals(item.Type, "ex", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // When the chapter has no lessons, both the list and the empty-state text say so,
                // and the message points at the API response.
                if (lessonItems.Count == 0)
                {
                    VideoStatusMessage = "No lesson videos found.";
                    ReplaceItems(LessonVideos, Array.Empty<LessonVideoItemViewModel>());
                    LessonEmptyStateMessage = "This chapter has no playable lessons in the current API response.";
                }
                else
                {
                    ReplaceItems(LessonVideos, lessonItems.Select(item => BuildVideoItemVm(item, subjectName)));
                    LessonEmptyStateMessage = string.Empty;
                    // The first lesson is selected automatically, which runs the URL and watermark
                    // checks in SelectLessonVideo and raises VideoSourceRequested.
                    SelectLessonVideo(LessonVideos[0]);
                    VideoStatusMessage = "Playing backend lesson video.";
                }

                // Exercises are only listed here and none is selected; an exercise starts playing
                // only through SelectExerciseVideo.
                if (exerciseItems.Count == 0)
                {
                    ReplaceItems(ExerciseVideos, Array.Empty<LessonVideoItemViewModel>());
                }
                else
                {
                    ReplaceItems(ExerciseVideos, exerciseItems.Select(item => BuildVideoItemVm(item, subjectName)));
                }

                RaiseLearningCollectionStates();
            }
            catch (Exception ex)
            {
                // The exception text is shown to the user. Both lists are cleared so videos from
                // the previously loaded chapter don't remain.
                VideoStatusMessage = "Unable to load content. " + ex.Message;
                ReplaceItems(LessonVideos, Array.Empty<LessonVideoItemViewModel>());
                ReplaceItems(ExerciseVideos, Array.Empty<LessonVideoItemViewModel>());
                LessonEmptyStateMessage = "Content could not be loaded for this chapter.";
                RaiseLearningCollectionStates();
            }
        }

        /// <summary>
        /// Turns one content item into a list row. The subtitle always contains the " · "
        /// separator, even when the chapter name is blank. IsCompleted arrives as a string: "true"
        /// in any case or "1" counts as done, and anything else, including null, does not. For
        /// example, "TRUE" gives true and "yes" gives false.
        /// </summary>
        private static LessonVideoItemViewModel BuildVideoItemVm(ContentItemDto item, string subjectName)
        {
            return new LessonVideoItemViewModel
            {
                TopicId = item.TopicId,
                Title = SafeText(item.TopicName, "Lesson"),
                Subtitle = SafeText(item.ChapterName, string.Empty) + " · " + SafeText(item.SubjectName, subjectName),
                VideoUrl = item.VideoUrl,
                LastPositionText = BuildResumeText(item.LastPositionSeconds),
                IsCompleted = string.Equals(item.IsCompleted, "true", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(item.IsCompleted, "1", StringComparison.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Follows the same steps as SelectLessonVideo, but over ExerciseVideos and with exercise
        /// wording. It also sets SelectedLessonVideo, so the completion handler sees whichever
        /// video was chosen last. The checks run in order: missing URL, then watermark
        /// availability, then absolute-URI parsing. Every failure path clears CurrentVideoSource
        /// and raises VideoSourceRequested with null, so the player is told to stop.
        /// </summary>
        private void SelectExerciseVideo(LessonVideoItemViewModel lesson)
        {
            // Only the matching item stays selected; passing null deselects every item.
            for (var i = 0; i < ExerciseVideos.Count; i++)
                ExerciseVideos[i].IsSelected = ExerciseVideos[i] == lesson;

            SelectedLessonVideo = lesson;
            CurrentVideoTitle = lesson is null ? string.Empty : lesson.Title;
            CurrentVideoSubtitle = lesson is null ? string.Empty : lesson.Subtitle;

            if (lesson is null || string.IsNullOrWhiteSpace(lesson.VideoUrl))
            {
                CurrentVideoSource = null;
                VideoSourceRequested?.Invoke(this, null);
                VideoStatusMessage = "No video URL available for this exercise.";
            }
            else if (!EnsureOnlineWatermarkAvailableOrBlock())
            {
                CurrentVideoSource = null;
                VideoSourceRequested?.Invoke(this, null);
                VideoStatusMessage = "Playback blocked - no mobile number available to watermark this video.";
            }
            else if (Uri.TryCreate(lesson.VideoUrl, UriKind.Absolute, out var uri))
            {
                CurrentVideoSource = uri;
                VideoStatusMessage = "Playing exercise video.";
                // The event is raised after CurrentVideoSource and the status text are set, so
                // handlers that read the view model see the new state.
                VideoSourceRequested?.Invoke(this, uri);
            }
            else
            {
                CurrentVideoSource = null;
                VideoSourceRequested?.Invoke(this, null);
                VideoStatusMessage = "Invalid video URL for this exercise.";
            }
        }

        /// <summary>
        /// Denied access, a null or empty response, and a failed call all leave ChapterTests empty.
        /// HasChapterTests is raised explicitly on every one of these exits.
        /// </summary>
        private async Task LoadTestsForChapterAsync(string chapterId)
        {
            if (!EnsureChapterAccess(chapterId, true, out var requestedChapter))
            {
                ReplaceItems(ChapterTests, Array.Empty<ChapterTestListItemViewModel>());
                RaisePropertyChanged(nameof(HasChapterTests));
                return;
            }

            try
            {
                var tests = await _chapterTestApiClient.GetTestsByChapterAsync(chapterId);
                if (tests is null || tests.Count == 0)
                {
                    ReplaceItems(ChapterTests, Array.Empty<ChapterTestListItemViewModel>());
                    RaisePropertyChanged(nameof(HasChapterTests));
                    return;
                }

                // Duration shows "<value> min" only when ParseCount gives a positive number,
                // otherwise "--". For example, "30" becomes "30 min" and "0" becomes "--".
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

                // Selecting the first test fetches its details and sets _activeTestId, which the
                // start button depends on.
                if (ChapterTests.Count > 0)
                    SelectChapterTestAsync(ChapterTests[0]);
            }
            catch
            {
                ReplaceItems(ChapterTests, Array.Empty<ChapterTestListItemViewModel>());
                RaisePropertyChanged(nameof(HasChapterTests));
            }
        }

        /// <summary>
        /// The detail texts prefer the details response and fall back to the list item's text.
        /// _activeTestId comes from details.TestId when that parses to a nonzero value, otherwise
        /// from the list item's TestId. If neither is numeric the id stays 0, and StartTestAsync
        /// then does nothing. When the call throws, only the description, instruction and id are
        /// refreshed; the duration, questions and attempts texts keep their earlier values.
        /// </summary>
        private async Task SelectChapterTestAsync(ChapterTestListItemViewModel test)
        {
            foreach (var t in ChapterTests) t.IsSelected = t == test;
            SelectedTest = test;

            // A null test clears every selection flag and SelectedTest, but _activeTestId keeps
            // the last test's id.
            if (test is null) return;

            try
            {
                var details = await _chapterTestApiClient.GetTestDetailsAsync(test.TestId);
                if (details is not null)
                {
                    TestDetailDescription = SafeText(details.Description, SafeText(test.Description, string.Empty));
                    TestDetailInstruction = SafeText(details.Instruction, SafeText(test.Instruction, string.Empty));
                    TestDetailDurationText = ParseCount(details.Duration) > 0 ? details.Duration + " minutes" : "--";
                    TestDetailQuestionsText = SafeText(details.TotalQuestions, "0") + " questions";
                    TestDetailAttemptsText = SafeText(details.TotalAttempts, "0") + " attempts used";
                    _activeTestId = ParseCount(details.TestId);
                    // int.TryParse writes 0 when it fails, so a non-numeric list id also leaves
                    // the id at 0.
                    if (_activeTestId == 0) int.TryParse(test.TestId, out _activeTestId);
                }
                else
                {
                    TestDetailDescription = SafeText(test.Description, string.Empty);
                    TestDetailInstruction = SafeText(test.Instruction, string.Empty);
                    TestDetailDurationText = test.DurationText;
                    TestDetailQuestionsText = test.QuestionsText;
                    TestDetailAttemptsText = test.AttemptsText;
                    int.TryParse(test.TestId, out _activeTestId);
                }
            }
            catch
            {
                TestDetailDescription = SafeText(test.Description, string.Empty);
                TestDetailInstruction = SafeText(test.Instruction, string.Empty);
                int.TryParse(test.TestId, out _activeTestId);
            }
        }

        /// <summary>
        /// Runs only when a test id is set and nothing else is busy. IsBusy is set inside the try,
        /// so the finally block clears it on every exit, including the early return when no
        /// questions come back.
        /// </summary>
        private async Task StartTestAsync()
        {
            if (_activeTestId == 0 || IsBusy) return;

            try
            {
                IsBusy = true;
                TestStatusMessage = "Loading test questions...";

                var response = await _chapterTestApiClient.StartTestAsync(_activeTestId);
                if (response is null || response.Questions is null || response.Questions.Count == 0)
                {
                    TestStatusMessage = "No questions returned for this test.";
                    return;
                }

                // If the attempt id does not parse it stays 0, and FinishTestAsync later returns
                // at once.
                int.TryParse(response.AttemptId, out _activeTestAttemptId);

                var vms = new List<TestQuestionItemViewModel>();
                // Question numbers and fallback texts count from 1 in list order. Options A and B
                // are turned into empty strings when missing, while C and D are passed on exactly
                // as received.
                for (int i = 0; i < response.Questions.Count; i++)
                {
                    var q = response.Questions[i];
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
                // The index is reset to the first question before the navigation properties are
                // raised, so the progress text and previous/next state reflect question 1.
                _testCurrentIndex = 0;
                UpdateTestQuestionSelectionState();
                RaiseTestQuestionStateProperties();
                // The result panel is hidden before the test screen is shown, so the two are never
                // visible together.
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

        /// <summary>
        /// The steps run in a fixed order: each question that has both an answer and a response id
        /// is submitted, then the attempt is completed, then the result is fetched. If any call
        /// throws, control jumps to the catch before the screens are switched, so the test screen
        /// stays visible with the error message.
        /// </summary>
        private async Task FinishTestAsync()
        {
            if (_activeTestAttemptId == 0 || IsBusy) return;

            try
            {
                IsBusy = true;
                TestStatusMessage = "Submitting unanswered questions...";

                foreach (var q in TestQuestions)
                {
                    if (!string.IsNullOrWhiteSpace(q.SelectedOption) && !string.IsNullOrWhiteSpace(q.ResponseId))
                        await _chapterTestApiClient.SubmitAnswerAsync(q.ResponseId, q.SelectedOption);
                }

                TestStatusMessage = "Finishing test...";
                await _chapterTestApiClient.CompleteTestAsync(_activeTestAttemptId);

                TestStatusMessage = "Loading results...";
                var result = await _chapterTestApiClient.GetTestResultAsync(_activeTestAttemptId, _activeTestId);

                IsTestScreenVisible = false;
                IsTestResultVisible = true;

                // The server's counts are preferred. Wrong is total minus correct, and the
                // percentage is guarded against a zero total. For example, 7 correct of 10 gives
                // "7 / 10", "70%" and 3 wrong. The "0" format rounds, so 2 of 3 shows "67%".
                if (result is not null)
                {
                    var correct = ParseCount(result.TotalCorrect);
                    var total = ParseCount(result.TotalQuestions);
                    var wrong = total - correct;
                    var pct = total > 0 ? correct * 100d / total : 0d;
                    TestResultScoreText = correct.ToString() + " / " + total.ToString();
                    TestResultPercentageText = pct.ToString("0") + "%";
                    TestResultCorrectText = correct.ToString();
                    TestResultWrongText = wrong.ToString();
                    TestResultTotalText = total.ToString();
                }
                else
                {
                    // Without a server result, the score is computed locally by counting questions
                    // whose SelectedOption equals CorrectOption under ordinal string comparison.
                    var correct = TestQuestions.Count(q => q.SelectedOption == q.CorrectOption);
                    var total = TestQuestions.Count;
                    var pct = total > 0 ? correct * 100d / total : 0d;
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
        /// Raises change notifications for all the computed test-navigation properties, so bindings
        /// re-read them after the index or the question list changes.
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
        /// Used for lessons, both from auto-selection after a chapter load and from auto-advance.
        /// It runs the same ordered checks as SelectExerciseVideo, and while a valid URI loads the
        /// status reads "Loading: " plus the title.
        /// </summary>
        private void SelectLessonVideo(LessonVideoItemViewModel lesson)
        {
            for (var i = 0; i < LessonVideos.Count; i++)
            {
                LessonVideos[i].IsSelected = LessonVideos[i] == lesson;
            }

            SelectedLessonVideo = lesson;
            CurrentVideoTitle = lesson is null ? string.Empty : lesson.Title;
            CurrentVideoSubtitle = lesson is null ? string.Empty : lesson.Subtitle;

            if (lesson is null || string.IsNullOrWhiteSpace(lesson.VideoUrl))
            {
                CurrentVideoSource = null;
                VideoSourceRequested?.Invoke(this, null);
                VideoStatusMessage = "No video URL available for this lesson.";
            }
            else if (!EnsureOnlineWatermarkAvailableOrBlock())
            {
                CurrentVideoSource = null;
                VideoSourceRequested?.Invoke(this, null);
                VideoStatusMessage = "Playback blocked - no mobile number available to watermark this video.";
            }
            else if (Uri.TryCreate(lesson.VideoUrl, UriKind.Absolute, out var uri))
            {
                CurrentVideoSource = uri;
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
        /// Called when online playback ends; it is public async void, so nothing awaits it.
        /// Continuations use ConfigureAwait(true) so they resume on the captured context and can
        /// update bound state. The completion badge is set only when the progress API returns true.
        /// </summary>
        public async void RecordOnlineLessonPlaybackCompletedAndAutoAdvance()
        {
            var justFinished = SelectedLessonVideo;
            if (justFinished is null) return;

            // The finished lesson is reported completed first, so its badge and the counts follow.
            if (await _contentApiClient.UpdateVideoProgressAsync(new VideoProgressUpdateRequestDto { TopicId = justFinished.TopicId, IsCompleted = 1 }).ConfigureAwait(true))
            {
                justFinished.IsCompleted = true;
            }

            // IndexOf gives -1 when the finished video came from ExerciseVideos or the lesson list
            // has been replaced since. In that case, or when the last lesson just ended, there is
            // no auto-advance.
            var index = LessonVideos.IndexOf(justFinished);
            if (index < 0 || index + 1 >= LessonVideos.Count) return;

            var next = LessonVideos[index + 1];
            // There is a two-second pause before moving on to the next lesson.
            await Task.Delay(2000).ConfigureAwait(true);

            // If the user picked a different video during the pause, that choice is kept and the
            // next lesson is not selected.
            if (!ReferenceEquals(SelectedLessonVideo, justFinished)) return;
            SelectLessonVideo(next);
        }

        /// <summary>
        /// The list is cleared and "Loading..." is shown before the call, so no stale cards appear
        /// while waiting.
        /// </summary>
        private async Task LoadRelearnDataAsync()
        {
            RelearnStatusMessage = "Loading...";
            ReplaceItems(RelearnSubjects, Array.Empty<RelearnSubjectCardViewModel>());
            try
            {
                var subjects = await _relearnApiClient.GetSubjectMistakesAsync();
                if (subjects is null || subjects.Count == 0)
                {
                    RelearnStatusMessage = "No mistakes recorded yet. Keep practicing!";
                    return;
                }

                var cards = new System.Collections.Generic.List<RelearnSubjectCardViewModel>();
                foreach (var s in subjects)
                {
                    // Counts that don't parse become 0. Pluralisation depends on the parsed
                    // number: 1 gives "1 Chapter Attempted", 3 gives "3 Chapters Attempted", and 0
                    // gives "0 mistakes".
                    int.TryParse(s.ChaptersAttempted, out var attempted);
                    int.TryParse(s.TotalMistakes, out var mistakes);
                    cards.Add(new RelearnSubjectCardViewModel
                    {
                        SubjectId = s.SubjectId,
                        SubjectName = SafeText(s.SubjectName, "Subject"),
                        IconUrl = SubjectIconImagePath(s.SubjectName),
                        ChaptersAttemptedText = attempted.ToString() + " Chapter" + (attempted == 1 ? "" : "s") + " Attempted",
                        MistakesText = mistakes.ToString() + " mistake" + (mistakes == 1 ? "" : "s")
                    });
                }

                ReplaceItems(RelearnSubjects, cards);
                RelearnStatusMessage = string.Empty;
            }
            catch
            {
                RelearnStatusMessage = "Failed to load data. Please try again.";
            }
        }

        /// <summary>
        /// Loads four report sections one after another inside a single try. Each section changes
        /// only when its response is not null. If any call throws, the rest are skipped silently
        /// and their texts and collections keep their previous values.
        /// </summary>
        private async Task LoadReportsDataAsync()
        {
            try
            {
                var stats = await _dashboardApiClient.GetStudentStatsAsync();
                if (stats is not null)
                {
                    ReportAiQuizzesText = SafeText(stats.TotalAiQuizCompleted, "0");
                    ReportChaptersText = SafeText(stats.TotalChaptersCompleted, "0");
                    ReportTopicsText = SafeText(stats.TotalTopicsCompleted, "0");
                    ReportTestsText = SafeText(stats.TotalTestsCompleted, "0");

                    var avg = ParseDouble(stats.AverageCorrectAnswers);
                    // An average at or below zero shows "0%". Otherwise it is rounded, so 86.4
                    // shows "86%" with grade A2.
                    ReportTotalScoreText = avg <= 0 ? "0%" : avg.ToString("0") + "%";
                    ReportGradeText = ComputeGradeBadge(avg);
                    ReportGradeColor = ComputeGradeColor(avg);
                }

                var subjectGrades = await _dashboardApiClient.GetSubjectGradesAsync();
                if (subjectGrades is not null && subjectGrades.Count > 0)
                {
                    // When the learning subjects haven't been loaded yet, they are loaded here
                    // too. Any error from that load is ignored so the reports keep loading.
                    if (Subjects.Count == 0)
                    {
                        try
                        {
                            var subjectsForLearning = await _contentApiClient.GetSubjectsAsync();
                            if (subjectsForLearning is not null && subjectsForLearning.Count > 0)
                            {
                                ReplaceItems(Subjects, subjectsForLearning.Select(s => new SubjectCardViewModel
                                {
                                    SubjectId = s.SubjectId,
                                    SubjectName = SafeText(s.SubjectName, "Subject"),
                                    IconUrl = SubjectIconImagePath(s.SubjectName),
                                    LessonCountText = "15 Lessons"
                                }));
                                RaiseLearningCollectionStates();
                            }
                        }
                        catch
                        {
                        }
                    }

                    ReplaceItems(ReportSubjectGrades, subjectGrades.Select(sg => new ReportSubjectGradeViewModel
                    {
                        SubjectName = SafeText(sg.SubjectName, "Subject"),
                        IconUrl = SubjectIconImagePath(sg.SubjectName),
                        GradeBadge = ComputeGradeBadge(ParseDouble(sg.VideoPercent)),
                        GradeColor = ComputeGradeColor(ParseDouble(sg.VideoPercent))
                    }));

                    // Fallback: if student stats didn't include TotalChaptersCompleted, derive it from the subject list.
                    if (string.IsNullOrWhiteSpace(ReportChaptersText) || ReportChaptersText == "0")
                    {
                        // For example, a stats value of "0" together with five subject grade rows
                        // gives "5".
                        ReportChaptersText = subjectGrades.Count.ToString();
                    }
                }

                // The year and month come from the local clock.
                var activity = await _dashboardApiClient.GetMonthlyActivityAsync(DateTime.Today.Year, DateTime.Today.Month);
                if (activity is not null)
                {
                    // StudyDays is used first, then ActivityCount; if both are blank, the entries
                    // in ActiveDates are counted instead. The singular form is used only for the
                    // exact string "1", and the month name follows the current culture. If none of
                    // the three has a value, the text stays unchanged.
                    var days = FirstNonEmpty(new[] { activity.StudyDays, activity.ActivityCount });
                    if (!string.IsNullOrWhiteSpace(days))
                    {
                        var monthName = DateTime.Today.ToString("MMMM");
                        MonthlyStudyDaysText = days + " study day" + (days == "1" ? "" : "s") + " in " + monthName;
                    }
                    else if (activity.ActiveDates is not null && activity.ActiveDates.Count > 0)
                    {
                        var monthName = DateTime.Today.ToString("MMMM");
                        MonthlyStudyDaysText = activity.ActiveDates.Count.ToString() + " study day" + (activity.ActiveDates.Count == 1 ? "" : "s") + " in " + monthName;
                    }
                }

                var monthlyGrades = await _dashboardApiClient.GetMonthlyGradesAsync(DateTime.Today.Year);
                if (monthlyGrades is not null && monthlyGrades.Count > 0)
                {
                    // Keys are the Month strings, with "0" used when a month is blank.
                    // ToDictionary throws on a duplicate key, and the outer catch then skips the
                    // bars. Keys must be unpadded numbers such as "3" to match the lookup below,
                    // because "03" would never be found.
                    var lookup = monthlyGrades.ToDictionary(mg => SafeText(mg.Month, "0"), mg => ParseDouble(mg.Average));
                    var currentMonth = DateTime.Today.Month;
                    var months = new[] { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
                    // There are always twelve bars, Jan to Dec. A month without data gets an
                    // average of 0, because TryGetValue outputs the default when the key is
                    // missing.
                    ReplaceItems(ReportMonthlyBars, months.Select((m, i) =>
                    {
                        lookup.TryGetValue((i + 1).ToString(), out var avg);
                        return new ReportMonthlyBarViewModel
                        {
                            MonthLabel = m,
                            Average = avg,
                            IsCurrentMonth = (i + 1) == currentMonth
                        };
                    }));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each FAQ takes its question from Question or else Title, and its answer from Answer or
        /// else Description. Entries with no question are dropped. A null or empty response, or an
        /// error, leaves the current FAQs unchanged.
        /// </summary>
        private async Task LoadFaqsFromApiAsync()
        {
            try
            {
                var faqs = await _dashboardApiClient.GetFaqsAsync();
                if (faqs is null || faqs.Count == 0) return;

                HelpViewModel.UpdateFaqs(
                    faqs.Select(f =>
                        {
                            var q = FirstNonEmpty(new[] { f.Question, f.Title });
                            var a = FirstNonEmpty(new[] { f.Answer, f.Description });
                            if (string.IsNullOrWhiteSpace(q)) return null;
                            return new FaqViewModel { Question = q, Answer = a ?? string.Empty };
                        })
                        .Where(f => f is not null));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lower bounds are inclusive: 91 gives A1, 90.5 gives A2, 41 gives C2, and 40.9 or any
        /// negative value gives D.
        /// </summary>
        private static string ComputeGradeBadge(double percent)
        {
            if (percent >= 91) return "A1";
            if (percent >= 81) return "A2";
            if (percent >= 71) return "B1";
            if (percent >= 61) return "B2";
            if (percent >= 51) return "C1";
            if (percent >= 41) return "C2";
            return "D";
        }

        /// <summary>
        /// Returns one color string per band, using the same thresholds as ComputeGradeBadge so a
        /// badge and its color always match. Changing a threshold in one method means changing it
        /// in the other as well.
        /// </summary>
        private static string ComputeGradeColor(double percent)
        {
            if (percent >= 91) return "#FF4CAF50";
            if (percent >= 81) return "#FF66BB6A";
            if (percent >= 71) return "#FF42A5F5";
            if (percent >= 61) return "#FF64B5F6";
            if (percent >= 51) return "#FFFF7043";
            if (percent >= 41) return "#FFFFA726";
            return "#FFEF5350";
        }

        /// <summary>
        /// Returns 1 when no user type is selected or its Id is not an integer.
        /// </summary>
        private int ParseTypeId() => SelectedUserType is not null && int.TryParse(SelectedUserType.Id, out var t) ? t : 1;

        /// <summary>
        /// A number that normalizes to blank gives just "+91"; otherwise the normalized digits
        /// follow "+91 " with a space.
        /// </summary>
        private static string FormatMobileDisplay(string value)
        {
            var normalized = NormalizeMobileNumber(value);
            return string.IsNullOrWhiteSpace(normalized) ? "+91" : "+91 " + normalized;
        }

        /// <summary>
        /// A non-blank session number always replaces the current watermark number. If the
        /// watermark number is still blank after that, the cached value is used. Whatever value is
        /// finally set is written back to the cache, so a number that came from the cache is
        /// rewritten as it is.
        /// </summary>
        private void ResolveWatermarkPhone(string sessionMobileNumber)
        {
            if (!string.IsNullOrWhiteSpace(sessionMobileNumber))
                WatermarkPhoneNumber = FormatWatermarkPhone(sessionMobileNumber);

            if (string.IsNullOrWhiteSpace(WatermarkPhoneNumber))
            {
                var cached = ReadPhoneCache();
                if (!string.IsNullOrWhiteSpace(cached))
                    WatermarkPhoneNumber = cached;
            }

            if (!string.IsNullOrWhiteSpace(WatermarkPhoneNumber))
                WritePhoneCache(WatermarkPhoneNumber);
        }
    }
}
