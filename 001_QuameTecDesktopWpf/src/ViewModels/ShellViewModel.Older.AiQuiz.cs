/*
 * Runs the AI quiz flow and several list loaders for the shell view model. A subject pick is gated
 * on AI quiz access and then loads that subject's chapters, with lock flags. Generating a quiz
 * sends the first selected chapter to the quiz API and stores the attempt id. The returned
 * questions are mapped into question view models, which the primary action checks and advances one
 * at a time before submitting and scoring locally. The shared state is `QuizChapters`,
 * `QuizQuestions`, `QuizCurrentIndex`, `_activeAttemptId` and `IsBusy`, and the expected order of
 * calls is select subject, load chapters, generate, load questions, check or advance, then submit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Application.UseCases;
using QuameTec.Infrastructure.Persistence;
using QuameTec.Infrastructure.Security;
using Microsoft.Win32;

namespace QuameTec.Desktop.Wpf.ViewModels
{
    public sealed partial class ShellViewModel : BaseViewModel
    {
        /// <summary>
        /// Parses with `double.TryParse` using the current culture. Null, empty or unparsable input
        /// yields 0 instead of throwing, so callers can treat 0 as "no value".
        /// </summary>
        private static double ParseDouble(string value)
        {
            return double.TryParse(value, out double result) ? result : 0;
        }

        /// <summary>
        /// The int cast truncates any fraction, so "125.7" becomes 125 and gives "Resume from
        /// 02:05". Minutes are not wrapped into hours, so 3725 seconds gives "62:05". Zero,
        /// negative or unparsable input falls back to the start-from-beginning text.
        /// </summary>
        private static string BuildResumeText(string lastPositionSeconds)
        {
            var seconds = (int)ParseDouble(lastPositionSeconds);
            if (seconds <= 0)
            {
                return "Start from beginning";
            }

            var minutes = seconds / 60;
            var remainingSeconds = seconds % 60;
            return $"Resume from {minutes:00}:{remainingSeconds:00}";
        }

        /// <summary>
        /// Null, non-numeric or out-of-range input yields 0.
        /// </summary>
        private static int ParseCount(string value)
        {
            return int.TryParse(value, out int result) ? result : 0;
        }

        /// <summary>
        /// Reads only the digits at the very start of the untrimmed string. "12 lessons" gives 12,
        /// but " 12" gives 0 because the leading space stops `TakeWhile` at once. A digit run too
        /// long for an int also ends as 0 through `ParseCount`.
        /// </summary>
        private static int ParseLeadingCount(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0;
            }

            var digits = new string(value.TakeWhile(char.IsDigit).ToArray());
            return ParseCount(digits);
        }

        /// <summary>
        /// Pluralises by appending "s" to every count other than exactly 1, so 0 gives "0 topics",
        /// 1 gives "1 topic" and 2 gives "2 topics".
        /// </summary>
        private static string BuildCountText(int count, string singular)
        {
            return $"{count} {(count == 1 ? singular : singular + "s")}";
        }

        /// <summary>
        /// Splits on the space character only and returns the first non-empty piece, so "  Ada
        /// Lovelace" gives "Ada". Null or whitespace-only input returns an empty string.
        /// </summary>
        private static string ExtractFirstName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var parts = value.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 0 ? value : parts[0];
        }

        /// <summary>
        /// Clears the target first, so an `ObservableCollection` raises a reset followed by one add
        /// per item. The items are enumerated lazily after the clear, which means any `Select`
        /// lambda passed in runs here and in the order of the source.
        /// </summary>
        private static void ReplaceItems<T>(ObservableCollection<T> target, IEnumerable<T> items)
        {
            target.Clear();
            foreach (var item in items)
                target.Add(item);
        }

        /// <summary>
        /// Raises change notifications for the learning-collection `Has*` flags so bindings re-read
        /// them after the underlying collections are replaced.
        /// </summary>
        private void RaiseLearningCollectionStates()
        {
            RaisePropertyChanged(nameof(HasSubjects));
            RaisePropertyChanged(nameof(HasChapters));
            RaisePropertyChanged(nameof(HasLessonVideos));
            RaisePropertyChanged(nameof(HasExerciseVideos));
            RaisePropertyChanged(nameof(HasChapterTests));
        }

        /// <summary>
        /// Without AI quiz access this only shows the purchase dialog and leaves the selection
        /// untouched. Otherwise it opens the chapter panel in a loading state and starts the
        /// chapter load without awaiting it.
        /// </summary>
        private void SelectSubjectForQuiz(SubjectCardViewModel subject)
        {
            if (!HasAiQuizAccess)
            {
                ShowSubscriptionPurchaseDialog("AI Quiz");
                return;
            }

            SelectedQuizSubject = subject;
            IsQuizChapterSelectionVisible = true;
            // Clears the chapters of any previously selected subject so they are not shown while
            // the new subject's chapters load.
            ReplaceItems(QuizChapters, Array.Empty<QuizChapterSelectionViewModel>());
            QuizChapterSelectionMessage = $"Loading topics for {SafeText(subject.SubjectName, "this subject")}...";
            RaisePropertyChanged(nameof(HasQuizChapters));
            // The task is discarded. `LoadChaptersForQuizAsync` catches every exception itself, so
            // failures surface through `QuizChapterSelectionMessage` rather than as an unobserved
            // task error.
            _ = LoadChaptersForQuizAsync(subject.SubjectId, subject.SubjectName);
        }

        /// <summary>
        /// The subject id must parse to a positive int. Otherwise the chapter list is emptied and
        /// the message names the subject, or "?" when no name is given.
        /// </summary>
        private async Task LoadChaptersForQuizAsync(string subjectId, string? subjectName = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(subjectId) || !int.TryParse(subjectId, out var subjectIdInt) || subjectIdInt <= 0)
                {
                    QuizChapters.Clear();
                    QuizChapterSelectionMessage = $"Cannot load chapters: subject ID is missing (subjectName={subjectName ?? "?"}).";
                    RaisePropertyChanged(nameof(HasQuizChapters));
                    return;
                }

                IList<ChapterDto>? chapters = null;
                // A failure in the API call is only logged, and `chapters` stays null. The user
                // then sees the "No chapters available" text, while the outer catch handles
                // failures while building the view models.
                try
                {
                    chapters = await _aiQuizApiClient.GetAiChaptersAsync(subjectIdInt);
                }
                catch (Exception ex2)
                {
                    Debug.WriteLine($"[AiQuiz] LoadChapters error: {ex2.Message}");
                }

                if (chapters is null || chapters.Count == 0)
                {
                    QuizChapters.Clear();
                    QuizChapterSelectionMessage = "No chapters available for this subject.";
                    RaisePropertyChanged(nameof(HasQuizChapters));
                    return;
                }

                // The lambda captures `index`, which advances as `ReplaceItems` enumerates, so
                // display numbers run 1, 2, 3 in API order. With three chapters and no full
                // access, chapter 1 stays open and chapters 2 and 3 are locked.
                var index = 1;
                ReplaceItems(QuizChapters, chapters.Select(c =>
                {
                    var displayNumber = index++;
                    // Both conditions are needed to unlock everything. Until subscription access
                    // has been resolved, every chapter after the first is locked even for a
                    // full-access user.
                    var isLocked = !(_hasResolvedSubscriptionAccess && HasFullChapterAccess) && displayNumber > 1;

                    return new QuizChapterSelectionViewModel
                    {
                        ChapterId = c.ChapterId,
                        RawChapterName = SafeText(c.ChapterName, "Chapter"),
                        ChapterName = $"{displayNumber}. {SafeText(c.ChapterName, "Chapter")}",
                        TopicCount = SafeText(c.TopicCount, "0"),
                        IsSelected = false,
                        IsLocked = isLocked,
                        AccessHint = isLocked
                            ? "Upgrade your subscription to use this chapter in AI Quiz."
                            : "Included in your access."
                    };
                }));
                QuizChapterSelectionMessage = string.Empty;
                RaisePropertyChanged(nameof(HasQuizChapters));
            }
            catch (Exception ex)
            {
                QuizChapters.Clear();
                QuizChapterSelectionMessage = $"Failed to load chapters (subjectId={subjectId ?? "null"}): {ex.Message}";
                RaisePropertyChanged(nameof(HasQuizChapters));
            }
        }

        /// <summary>
        /// Leaves the quiz subject list empty until subscription access is resolved, and also when
        /// it is resolved without AI quiz access. If the fetch throws, the error is only logged and
        /// `QuizSubjects` keeps whatever it held before. The loading flag is cleared in `finally`
        /// on every path past the access checks.
        /// </summary>
        private async Task LoadAiQuizSubjectsAsync()
        {
            if (!_hasResolvedSubscriptionAccess)
            {
                ReplaceItems(QuizSubjects, Array.Empty<SubjectCardViewModel>());
                return;
            }

            if (_hasResolvedSubscriptionAccess && !HasAiQuizAccess)
            {
                ReplaceItems(QuizSubjects, Array.Empty<SubjectCardViewModel>());
                return;
            }

            IsQuizSubjectsLoading = true;
            try
            {
                var subjects = await _aiQuizApiClient.GetAiSubjectsAsync();
                if (subjects is not null && subjects.Count > 0)
                {
                    // The learning-subject icon map is fetched only when there are quiz subjects
                    // to decorate.
                    var learningSubjectIcons = await LoadLearningSubjectIconMapAsync();
                    ReplaceItems(QuizSubjects, subjects.Select(s => new SubjectCardViewModel
                    {
                        SubjectId = s.SubjectId,
                        SubjectName = SafeText(s.SubjectName, "Subject"),
                        IconUrl = ResolveQuizSubjectIconUrl(s, learningSubjectIcons),
                        LessonCountText = string.Empty
                    }));
                }
                else
                {
                    ReplaceItems(QuizSubjects, Array.Empty<SubjectCardViewModel>());
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"LoadAiQuizSubjectsAsync error: {ex.Message}");
            }
            finally
            {
                IsQuizSubjectsLoading = false;
            }
        }

        /// <summary>
        /// Builds one case-insensitive lookup from learning subjects to icon URLs, keyed by both id
        /// and name. For duplicate keys the first occurrence wins. Because ids and names share one
        /// dictionary, a name equal to another subject's id resolves to whichever was added first.
        /// If the fetch fails, the entries added before the failure are still returned.
        /// </summary>
        private async Task<Dictionary<string, string>> LoadLearningSubjectIconMapAsync()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var learningSubjects = await _contentApiClient.GetSubjectsAsync();
                foreach (var subject in learningSubjects)
                {
                    var iconUrl = BuildSubjectIconUrl(subject.IconUrl);
                    if (!string.IsNullOrWhiteSpace(subject.SubjectId) && !map.ContainsKey(subject.SubjectId))
                        map[subject.SubjectId] = iconUrl;
                    if (!string.IsNullOrWhiteSpace(subject.SubjectName) && !map.ContainsKey(subject.SubjectName))
                        map[subject.SubjectName] = iconUrl;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"LoadLearningSubjectIconMapAsync error: {ex.Message}");
            }

            return map;
        }

        /// <summary>
        /// Tries a match on the subject id first, then on the subject name, and finally falls back
        /// to the quiz subject's own icon. For example, a quiz subject with an unknown id "7" but
        /// the name "physics" still finds a learning subject named "Physics", because the lookup
        /// ignores case.
        /// </summary>
        private static string ResolveQuizSubjectIconUrl(SubjectDto subject, IDictionary<string, string>? learningSubjectIcons)
        {
            if (subject is not null && !string.IsNullOrWhiteSpace(subject.SubjectId))
            {
                if (learningSubjectIcons is not null && learningSubjectIcons.TryGetValue(subject.SubjectId, out var byId))
                    return byId;
            }

            if (subject is not null && !string.IsNullOrWhiteSpace(subject.SubjectName))
            {
                if (learningSubjectIcons is not null && learningSubjectIcons.TryGetValue(subject.SubjectName, out var byName))
                    return byName;
            }

            return BuildSubjectIconUrl(subject?.IconUrl);
        }

        /// <summary>
        /// Does nothing when there is no current question or when it was already checked, so
        /// repeated presses never re-highlight. For choice questions, the option whose id equals
        /// `CorrectAnswerId` (an exact, case-sensitive comparison) is marked correct, and a
        /// selected option that differs is marked wrong. Match questions are only flagged as
        /// checked.
        /// </summary>
        private void CheckCurrentAnswer()
        {
            var q = CurrentQuizQuestion;
            if (q is null || q.IsAnswerChecked)
                return;

            if (!q.IsMatch && q.Options is not null)
            {
                foreach (var option in q.Options)
                {
                    if (option.OptionId == q.CorrectAnswerId)
                        option.IsCorrectHighlighted = true;
                    else if (option.IsSelected)
                        option.IsWrongHighlighted = true;
                }
            }

            // Raises the full set of question state properties so the primary button text and
            // navigation flags reflect the checked state.
            q.IsAnswerChecked = true;
            RaiseQuizQuestionStateProperties();
        }

        /// <summary>
        /// Each press of the primary button moves one step. An unchecked answer is checked first, a
        /// checked answer on the last question submits, and otherwise the quiz advances by one. For
        /// example, with 10 questions at index 9, a checked answer leads to submit.
        /// </summary>
        private async Task HandleQuizPrimaryActionAsync()
        {
            if (!CanUseQuizPrimaryAction)
                return;

            if (!IsCurrentAnswerChecked)
            {
                CheckCurrentAnswer();
                return;
            }

            if (IsLastQuestion)
            {
                await SubmitQuizAsync();
                return;
            }

            // The bounds guard keeps the index from moving past the final question.
            if (QuizCurrentIndex < QuizQuestions.Count - 1)
                QuizCurrentIndex++;
        }

        /// <summary>
        /// Uses the backing field directly and sets `IsCurrent` on exactly the question at that
        /// index. An out-of-range index leaves every question not current.
        /// </summary>
        private void UpdateQuizQuestionSelectionState()
        {
            for (var i = 0; i < QuizQuestions.Count; i++)
                QuizQuestions[i].IsCurrent = i == _quizCurrentIndex;
        }

        private void RaiseQuizQuestionStateProperties()
        {
            RaisePropertyChanged(nameof(QuizCurrentIndex));
            RaisePropertyChanged(nameof(CurrentQuizQuestion));
            RaisePropertyChanged(nameof(QuizProgressText));
            RaisePropertyChanged(nameof(CanGoPrevious));
            RaisePropertyChanged(nameof(CanGoNext));
            RaisePropertyChanged(nameof(IsLastQuestion));
            RaisePropertyChanged(nameof(IsCurrentAnswerChecked));
            RaisePropertyChanged(nameof(IsCurrentQuestionAnswered));
            RaisePropertyChanged(nameof(CanUseQuizPrimaryAction));
            RaisePropertyChanged(nameof(QuizPrimaryActionText));
        }

        /// <summary>
        /// The prefix letter comes from the position, so 0 gives "A. " and 2 gives "C. ". Text that
        /// already starts with a letter followed by '.' or ')' is kept unchanged, so "b) Paris"
        /// stays as it is while "Paris" at index 1 becomes "B. Paris".
        /// </summary>
        private static string BuildQuizOptionText(int index, string? optionText)
        {
            var rawText = optionText ?? string.Empty;
            var prefix = $"{(char)('A' + index)}. ";

            if (rawText.Length >= 2 && char.IsLetter(rawText[0]) && (rawText[1] == '.' || rawText[1] == ')'))
                return rawText;

            return prefix + rawText;
        }

        /// <summary>
        /// The guards run in this order: access, at least one selected chapter, no locked
        /// selection, and not busy. Only the first selected chapter is sent, even though the status
        /// text counts them all, and the quiz API is asked for 10 questions.
        /// </summary>
        private async Task GenerateAiQuizAsync()
        {
            if (!HasAiQuizAccess)
            {
                ShowSubscriptionPurchaseDialog("AI Quiz");
                return;
            }

            var selectedChapters = QuizChapters.Where(c => c.IsSelected).ToList();

            if (selectedChapters.Count == 0)
            {
                QuizChapterSelectionMessage = "Please select at least one topic to generate a quiz.";
                return;
            }

            if (selectedChapters.Any(c => c.IsLocked))
            {
                ShowSubscriptionPurchaseDialog("the selected AI Quiz chapter");
                return;
            }

            // The busy check comes after validation, so selection and lock messages still appear
            // while another operation runs.
            if (IsBusy) return;

            try
            {
                IsBusy = true;
                QuizApiStatus = string.Empty;
                QuizChapterSelectionMessage = $"Generating AI Quiz for {selectedChapters.Count} topic(s)...";

                // "First" follows the order of `QuizChapters`, not the order in which the user
                // ticked the chapters.
                var first = selectedChapters[0];
                var subjectId = 0;
                var chapterId = 0;

                // Ids that fail to parse are sent as 0, because `TryParse` writes 0 on failure.
                if (SelectedQuizSubject is not null)
                    int.TryParse(SelectedQuizSubject.SubjectId, out subjectId);
                int.TryParse(first.ChapterId, out chapterId);

                var request = new AiQuizStartRequestDto
                {
                    SubjectId = subjectId,
                    ChapterId = chapterId,
                    ChapterName = string.IsNullOrWhiteSpace(first.RawChapterName)
                        ? first.ChapterName ?? string.Empty
                        : first.RawChapterName,
                    NumQuestions = 10
                };

                var result = await _aiQuizApiClient.StartQuizAsync(request);

                if (result is not null && result.IsSuccess)
                {
                    QuizApiStatus = "success";
                    // `SubmitQuizAsync` later reads this attempt id, and only a positive id causes
                    // the answers to be sent to the server.
                    _activeAttemptId = result.AttemptId;
                    QuizChapterSelectionMessage = "Loading questions...";
                    // This is awaited inside the `try`. The nested method sets `IsBusy` to false
                    // in its own `finally` before this method's `finally` runs.
                    await LoadQuizQuestionsFromResultAsync(result);
                }
                else
                {
                    var rawMsg = result?.Message;
                    Debug.WriteLine($"[AiQuiz] StartQuiz failed: {rawMsg ?? "no message"}");
                    QuizApiStatus = "error";
                    QuizChapterSelectionMessage = "Unable to load quiz. Please try again.";
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[AiQuiz] StartQuiz exception: {ex}");
                QuizApiStatus = "error";
                QuizChapterSelectionMessage = "Unable to load quiz. Please try again.";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Maps the API questions into view models and opens the quiz screen. If the result has no
        /// questions, built-in sample questions are shown with a preview message instead. When an
        /// exception occurs, only the status message changes and the screen visibility is left as
        /// it was.
        /// </summary>
        private async Task LoadQuizQuestionsFromResultAsync(AiQuizResultDto result)
        {
            try
            {
                IsBusy = true;
                QuizScreenStatusMessage = "Loading questions...";

                var questions = result?.Data;

                if (questions is not null && questions.Count > 0)
                {
                    var vms = new List<QuizQuestionViewModel>();
                    for (int i = 0; i < questions.Count; i++)
                    {
                        var q = questions[i];
                        // The type is uppercased and then matched. Only MATCHTHEPAIRS and
                        // FILLINTHEBLANK get their own types; any other value, including a missing
                        // type (defaulted to "MCQ"), becomes "mcq".
                        var rawType = (q.QuestionType ?? "MCQ").ToUpperInvariant();
                        var qType = rawType switch
                        {
                            "MATCHTHEPAIRS" => "match",
                            "FILLINTHEBLANK" => "fillintheblank",
                            _ => "mcq"
                        };

                        var qvm = new QuizQuestionViewModel
                        {
                            QuestionId = q.QuestionId,
                            QuestionText = q.QuestionText ?? $"Question {i + 1}",
                            QuestionType = qType,
                            CorrectAnswerId = q.CorrectAnswer,
                            QuestionNumber = i + 1,
                            Options = new ObservableCollection<QuizAnswerOptionViewModel>(),
                            MatchPairs = new ObservableCollection<QuizMatchPairViewModel>()
                        };

                        // Column B entries get positional ids "0", "1" and so on. Each left item
                        // receives its own copy of all column B options so that every row's
                        // selection is independent. For example, 3 left and 3 right items give 3
                        // pairs, each with right options "0", "1" and "2". A match question
                        // missing either column falls through to the options branch.
                        if (qType == "match" && q.ColumnA is not null && q.ColumnB is not null)
                        {
                            var colB = new List<QuizAnswerOptionViewModel>();
                            for (int bi = 0; bi < q.ColumnB.Count; bi++)
                            {
                                colB.Add(new QuizAnswerOptionViewModel { OptionId = bi.ToString(), OptionText = q.ColumnB[bi] });
                            }
                            for (int ai = 0; ai < q.ColumnA.Count; ai++)
                            {
                                var rightCol = new ObservableCollection<QuizAnswerOptionViewModel>();
                                foreach (var r in colB)
                                    rightCol.Add(new QuizAnswerOptionViewModel { OptionId = r.OptionId, OptionText = r.OptionText });
                                qvm.MatchPairs.Add(new QuizMatchPairViewModel
                                {
                                    LeftOptionId = ai.ToString(),
                                    LeftText = q.ColumnA[ai],
                                    RightOptions = rightCol
                                });
                            }
                        }
                        else if (q.Options is not null)
                        {
                            // The option id is the raw option text, so `CorrectAnswer` must equal
                            // that text for highlighting and scoring to match. Only the display
                            // text gets the letter prefix.
                            for (int optionIndex = 0; optionIndex < q.Options.Count; optionIndex++)
                            {
                                var optText = q.Options[optionIndex];
                                qvm.Options.Add(new QuizAnswerOptionViewModel
                                {
                                    OptionId = optText,
                                    OptionText = BuildQuizOptionText(optionIndex, optText)
                                });
                            }
                        }

                        vms.Add(qvm);
                    }

                    ReplaceItems(QuizQuestions, vms);
                    QuizCurrentIndex = 0;
                    QuizScreenStatusMessage = string.Empty;
                    IsQuizScreenVisible = true;
                }
                else
                {
                    // Empty or missing data still opens the quiz screen with the sample questions,
                    // and the status text marks them as a preview.
                    var mockVms = BuildMockQuestions();
                    ReplaceItems(QuizQuestions, mockVms);
                    QuizCurrentIndex = 0;
                    QuizScreenStatusMessage = "Preview: sample questions (API returned no data)";
                    IsQuizScreenVisible = true;
                }
            }
            catch (Exception ex)
            {
                QuizScreenStatusMessage = $"Could not load questions: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// The sample ids "mock_1" and "mock_2" do not parse as ints. The option texts are already
        /// letter-prefixed, and the option ids are short keys rather than option text.
        /// </summary>
        private static List<QuizQuestionViewModel> BuildMockQuestions()
        {
            return new List<QuizQuestionViewModel>
            {
                new()
                {
                    QuestionId = "mock_1",
                    QuestionText = "Which is the largest planet in our solar system?",
                    QuestionType = "mcq",
                    QuestionNumber = 1,
                    CorrectAnswerId = "b",
                    Options = new ObservableCollection<QuizAnswerOptionViewModel>
                    {
                        new() { OptionId = "a", OptionText = "A. Earth" },
                        new() { OptionId = "b", OptionText = "B. Jupiter" },
                        new() { OptionId = "c", OptionText = "C. Saturn" },
                        new() { OptionId = "d", OptionText = "D. Mars" }
                    },
                    MatchPairs = new ObservableCollection<QuizMatchPairViewModel>()
                },
                new()
                {
                    QuestionId = "mock_2",
                    QuestionText = "Water boils at 100°C at standard atmospheric pressure.",
                    QuestionType = "true_false",
                    QuestionNumber = 2,
                    CorrectAnswerId = "true",
                    Options = new ObservableCollection<QuizAnswerOptionViewModel>
                    {
                        new() { OptionId = "true", OptionText = "A. True" },
                        new() { OptionId = "false", OptionText = "B. False" }
                    },
                    MatchPairs = new ObservableCollection<QuizMatchPairViewModel>()
                }
            };
        }

        /// <summary>
        /// Returns with a message when no bookmark client is present. The list is cleared before
        /// fetching so stale entries never show, and any exception leaves it empty with a failure
        /// message.
        /// </summary>
        private async Task LoadBookmarksAsync()
        {
            if (_bookmarkApiClient is null)
            {
                BookmarksStatusMessage = "Bookmark service is not available.";
                return;
            }

            BookmarksStatusMessage = "Loading...";
            ReplaceItems(BookmarkItems, Array.Empty<BookmarkItemViewModel>());

            try
            {
                var items = await _bookmarkApiClient.GetBookmarksAsync();
                if (items is null || items.Count == 0)
                {
                    BookmarksStatusMessage = "No bookmarks saved yet.";
                    return;
                }

                ReplaceItems(BookmarkItems, items.Select(b => new BookmarkItemViewModel
                {
                    ChapterId = b.ChapterId,
                    ChapterName = SafeText(b.ChapterName, "Chapter"),
                    SubjectName = SafeText(b.SubjectName, string.Empty),
                    TopicId = b.TopicId,
                    TopicName = SafeText(b.TopicName, string.Empty)
                }));
                BookmarksStatusMessage = string.Empty;
            }
            catch
            {
                BookmarksStatusMessage = "Failed to load bookmarks. Please try again.";
            }
        }

        /// <summary>
        /// Sets `IsRemoving` while the call runs. The id sent prefers `TopicId` and falls back to
        /// `ChapterId`, and removal goes through the content client. On a false result the flag is
        /// cleared so the item can be tried again.
        /// </summary>
        private async Task RemoveBookmarkItemAsync(BookmarkItemViewModel item)
        {
            if (item is null) return;

            item.IsRemoving = true;
            var id = !string.IsNullOrWhiteSpace(item.TopicId) ? item.TopicId : item.ChapterId;
            var ok = await _contentApiClient.RemoveBookmarkAsync(id);

            if (ok)
                BookmarkItems.Remove(item);
            else
                item.IsRemoving = false;

            // Shows the empty-state text once the last bookmark is gone.
            if (BookmarkItems.Count == 0)
                BookmarksStatusMessage = "No bookmarks saved yet.";
        }

        /// <summary>
        /// Follows the same pattern as the bookmark loader: a null client gives a message, the list
        /// is cleared first, and an empty result or a failure each get their own text. `IsPopular`
        /// is true only for "true" in any case or for "1".
        /// </summary>
        private async Task LoadSubscriptionPlansAsync()
        {
            if (_subscriptionPlansApiClient is null)
            {
                SubscriptionPlansStatusMessage = "Subscription plans service is not available.";
                return;
            }

            SubscriptionPlansStatusMessage = "Loading plans...";
            ReplaceItems(SubscriptionPlans, Array.Empty<SubscriptionPlanViewModel>());

            try
            {
                var plans = await _subscriptionPlansApiClient.GetPlansAsync();
                if (plans is null || plans.Count == 0)
                {
                    SubscriptionPlansStatusMessage = "No plans available right now.";
                    return;
                }

                ReplaceItems(SubscriptionPlans, plans.Select(p => new SubscriptionPlanViewModel
                {
                    PlanId = p.PlanId,
                    PlanName = SafeText(p.PlanName, "Plan"),
                    PriceText = SafeText(p.Price, "Contact us"),
                    DurationText = SafeText(p.Duration, string.Empty),
                    Description = SafeText(p.Description, string.Empty),
                    IsPopular = string.Equals(p.IsPopular, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(p.IsPopular, "1", StringComparison.OrdinalIgnoreCase)
                }));
                SubscriptionPlansStatusMessage = string.Empty;
            }
            catch
            {
                SubscriptionPlansStatusMessage = "Failed to load plans. Please try again.";
            }
        }

        /// <summary>
        /// Answers are collected only for questions with a non-blank answer, and a question id that
        /// does not parse is sent as 0. With a positive attempt id, a failed submit stops here and
        /// keeps the quiz screen open with a retry message. Without an attempt id, a local success
        /// result is used instead.
        /// </summary>
        private async Task SubmitQuizAsync()
        {
            if (IsBusy) return;

            try
            {
                IsBusy = true;
                QuizScreenStatusMessage = "Submitting quiz...";

                var answers = new List<AiQuizAnswerDto>();
                foreach (var q in QuizQuestions)
                {
                    var answer = q.GetAnswer();
                    if (!string.IsNullOrWhiteSpace(answer))
                    {
                        int.TryParse(q.QuestionId, out var qId);
                        answers.Add(new AiQuizAnswerDto
                        {
                            QuestionId = qId,
                            SelectedAnswer = answer
                        });
                    }
                }

                AiQuizSubmitResultDto? submitResult;
                if (_activeAttemptId > 0)
                {
                    var submitRequest = new AiQuizSubmitRequestDto
                    {
                        AttemptId = _activeAttemptId,
                        Answers = answers
                    };
                    submitResult = await _aiQuizApiClient.SubmitQuizAsync(submitRequest);
                    if (submitResult is null || !submitResult.Success)
                    {
                        Debug.WriteLine($"[AiQuiz] SubmitQuiz failed: {submitResult?.Message ?? "no message"}");
                        QuizScreenStatusMessage = "Submit failed. Please try again.";
                        return;
                    }
                }
                else
                {
                    submitResult = new AiQuizSubmitResultDto { Success = true, Message = "Quiz completed!" };
                }

                // The score is always computed locally against `CorrectAnswerId`, ignoring case,
                // regardless of what the server returned. Unanswered questions count as wrong.
                var correctCount = QuizQuestions.Count(q =>
                {
                    var submitted = q.GetAnswer();
                    if (string.IsNullOrWhiteSpace(submitted)) return false;
                    return string.Equals(submitted, q.CorrectAnswerId, StringComparison.OrdinalIgnoreCase);
                });

                var score = correctCount.ToString();
                var total = QuizQuestions.Count.ToString();
                // Integer division truncates the percentage, so 2 correct out of 3 gives 66 and 7
                // out of 10 gives 70.
                var pctStr = QuizQuestions.Count > 0
                    ? (correctCount * 100 / QuizQuestions.Count).ToString()
                    : "0";

                if (!double.TryParse(pctStr, out var pct))
                    pct = 0;

                if (!int.TryParse(score, out var scoreInt)) scoreInt = 0;
                if (!int.TryParse(total, out var totalInt)) totalInt = QuizQuestions.Count;
                // The wrong count includes unanswered questions. For example, 7 correct out of 10
                // with one left blank gives "7 / 10", "70%", "Good", "7 Right Answers" and "3
                // Wrong Answers".
                var wrongInt = totalInt - scoreInt;

                QuizResultScoreText = $"{score} / {total}";
                QuizResultPercentageText = $"{pct:0}%";
                QuizResultGrade = ComputeGradeBadge(pct);
                QuizResultGradeColor = ComputeGradeColor(pct);
                QuizRightAnswersText = $"{scoreInt} Right {(scoreInt == 1 ? "Answer" : "Answers")}";
                QuizWrongAnswersText = $"{wrongInt} Wrong {(wrongInt == 1 ? "Answer" : "Answers")}";
                // The thresholds are at least 80 for "Excellent", at least 60 for "Good", and
                // anything lower for "Needs Improvement".
                QuizResultMessage = pct >= 80 ? "Excellent" : pct >= 60 ? "Good" : "Needs Improvement";

                IsQuizScreenVisible = false;
                IsQuizResultVisible = true;
            }
            catch (Exception ex)
            {
                QuizScreenStatusMessage = $"Submit failed: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The file is stored per user under local application data, in the QuameTec folder.
        /// </summary>
        private static readonly string _phoneCacheFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuameTec", "watermark_phone.txt");

        /// <summary>
        /// Sits in the same per-user folder as the phone cache file. Both paths are computed once,
        /// when the type is initialised.
        /// </summary>
        private static readonly string _introSeenFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuameTec", "intro_seen.flag");
    }
}
