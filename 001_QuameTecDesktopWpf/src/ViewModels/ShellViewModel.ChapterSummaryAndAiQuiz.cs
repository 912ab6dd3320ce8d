/*
 * Backs the shell's class picker, chapter summary, AI quiz, bookmark and subscription plan
 * screens, plus shared parsing and formatting helpers and static cache file locations. The AI quiz
 * runs in order: subjects load, then picking a subject loads its chapters behind a version
 * counter, then the selected chapters produce a start request whose questions become view models.
 * The user then checks each answer, moves forward and finally submits for a local score. The quiz
 * methods share IsBusy, _activeAttemptId and the QuizChapters and QuizQuestions collections. Every
 * list is refreshed through ReplaceItems, so bound views see a clear followed by one add per item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuameTec.Application.DTOs;
using Microsoft.Win32;

namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed partial class ShellViewModel : BaseViewModel
{
    /// <summary>
    /// Builds a modal window in code and returns the standard at the combo box's selected index, or
    /// null if the user cancels, closes the window another way, or the list is empty. For example,
    /// with standards [X, Y, Z], current name "y" and Submit clicked, the result is standards[1].
    /// </summary>
    private static LookupItemDto? ShowClassPickerDialog(IList<LookupItemDto> standards, string currentStandardName)
    {
        var popup = new Window
        {
            Title = "Change Class",
            Width = 360,
            Height = 200,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = Brushes.White
        };

        var combo = new ComboBox
        {
            Margin = new Thickness(20, 8, 20, 8),
            Height = 32,
            FontSize = 14
        };

        // Only names go into the combo, in list order, so combo index i always maps back to
        // standards[i], even when two standards share a name.
        foreach (var std in standards)
            combo.Items.Add(std.Name);

        if (!string.IsNullOrWhiteSpace(currentStandardName))
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                // Matching ignores case, and the first matching name wins.
                if (string.Equals(combo.Items[i].ToString(), currentStandardName, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i;
                    break;
                }
            }
        }
        // Falls back to the first entry when nothing matched, so a confirmed dialog with a
        // non-empty list never returns null; an empty list leaves the index at -1.
        if (combo.SelectedIndex < 0 && combo.Items.Count > 0)
            combo.SelectedIndex = 0;

        var btnOk = new Button
        {
            Content = "Submit Request",
            Width = 140,
            Height = 36,
            Margin = new Thickness(20, 4, 8, 4),
            Background = Brushes.Firebrick,
            Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold,
            BorderThickness = new Thickness(0)
        };

        var btnCancel = new Button
        {
            Content = "Cancel",
            Width = 80,
            Height = 36,
            Margin = new Thickness(4, 4, 20, 4)
        };

        // Only the Submit handler sets this flag, so Cancel and the window's close button both
        // lead to a null result.
        bool confirmed = false;
        btnOk.Click += (_, _) => { confirmed = true; popup.Close(); };
        btnCancel.Click += (_, _) => popup.Close();

        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        btnRow.Children.Add(btnOk);
        btnRow.Children.Add(btnCancel);

        var stack = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        stack.Children.Add(new TextBlock
        {
            Text = "Select your new class:",
            Margin = new Thickness(20, 0, 20, 4),
            FontSize = 13,
            Foreground = Brushes.DimGray
        });
        stack.Children.Add(combo);
        stack.Children.Add(btnRow);
        popup.Content = stack;

        // When there is no main window, the dialog is shown without an owner.
        var owner = System.Windows.Application.Current?.MainWindow;
        if (owner != null) popup.Owner = owner;
        // ShowDialog blocks until the window closes, so the flag and the combo selection are read
        // only after the user is done.
        popup.ShowDialog();

        return confirmed && combo.SelectedIndex >= 0
            ? standards[combo.SelectedIndex]
            : null;
    }

    private void ResetChapterSummary()
    {
        ChapterSummaryLessonCount = "0";
        ChapterSummaryExerciseCount = "0";
        ChapterSummaryTestCount = "0";
    }

    /// <summary>
    /// Sums the number at the start of each chapter card's text. For example, topic texts "3
    /// Topics" and "12 Topics" give "15"; a card whose text has no leading digits adds 0.
    /// </summary>
    private void UpdateChapterSummary()
    {
        ChapterSummaryLessonCount = Chapters.Sum(card => ParseLeadingCount(card.TopicsText)).ToString();
        ChapterSummaryExerciseCount = Chapters.Sum(card => ParseLeadingCount(card.ExercisesText)).ToString();
        ChapterSummaryTestCount = Chapters.Sum(card => ParseLeadingCount(card.TestsText)).ToString();
    }

    /// <summary>
    /// Returns the value with at most one decimal place, so "85.24" gives "85.2%" and "90" gives
    /// "90%"; unparsable, zero and negative values all give "0%".
    /// </summary>
    private static string FormatAverage(string value)
    {
        var number = ParseDouble(value);
        return number <= 0 ? "0%" : $"{number:0.#}%";
    }

    private static double ParseDouble(string value)
    {
        // Parses with the current culture; null or unparsable text yields 0 rather than throwing.
        return double.TryParse(value, out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// Truncates the position to whole seconds and shows minutes:seconds. For example, "125.7"
    /// becomes 125, which is "Resume from 02:05"; minutes are not wrapped into hours, so 3725 gives
    /// "62:05".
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

    private static int ParseCount(string value)
    {
        // Empty, non-numeric and out-of-range values such as "99999999999" all yield 0.
        return int.TryParse(value, out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// Reads only the digits at the very start of the text. "12 Lessons" gives 12, while "Lessons:
    /// 12" and " 12" give 0 because the first character is not a digit.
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

    private static string BuildCountText(int count, string singular)
    {
        // Only appends "s": (1, "Lesson") gives "1 Lesson" and (0, "Lesson") gives "0 Lessons".
        return $"{count} {(count == 1 ? singular : singular + "s")}";
    }

    /// <summary>
    /// Returns the first space-separated word after trimming, so "  alpha beta " gives "alpha".
    /// Only the space character separates words, so a tab stays inside the word.
    /// </summary>
    private static string ExtractFirstName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var parts = value.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 ? value : parts[0];
    }

    /// <summary>
    /// Clears first and then enumerates the items, so a lazy query is run only after the clear. The
    /// chapter numbering counter in LoadChaptersForQuizAsync advances during this loop. A query
    /// built over the target collection itself would see it already empty.
    /// </summary>
    private static void ReplaceItems<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items)
        {
            target.Add(item);
        }
    }

    private static void ReplaceItems<T>(ObservableCollection<T> target, params T[] items)
    {
        // The cast is needed: passing the array as it is would pick this params overload again and
        // recurse forever, instead of reaching the IEnumerable overload.
        ReplaceItems(target, (IEnumerable<T>)items);
    }

    private void RaiseLearningCollectionStates()
    {
        RaisePropertyChanged(nameof(HasSubjects));
        RaisePropertyChanged(nameof(HasChapters));
        RaisePropertyChanged(nameof(HasLessonVideos));
        RaisePropertyChanged(nameof(HasExerciseVideos));
        RaisePropertyChanged(nameof(HasChapterTests));
    }

    /// <summary>
    /// Opens chapter selection for a subject, or shows the purchase dialog when the user lacks AI
    /// quiz access. The old chapters are cleared before loading, so the previous subject's list
    /// never shows under the new name.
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
        ReplaceItems(QuizChapters, Array.Empty<QuizChapterSelectionViewModel>());
        QuizChapterSelectionMessage = $"Loading topics for {SafeText(subject.SubjectName, "this subject")}...";
        RaisePropertyChanged(nameof(HasQuizChapters));

        // The load is not awaited. Its own catch block turns errors into a message, so nothing
        // escapes to this caller.
        _ = LoadChaptersForQuizAsync(subject.SubjectId, subject.SubjectName);
    }

    /// <summary>
    /// Incremented by every chapter load. A load writes its results only if no newer load has
    /// started, so when subject A (version 1) answers after subject B (version 2), A's chapters are
    /// discarded.
    /// </summary>
    private int _quizChapterLoadVersion;

    private async Task LoadChaptersForQuizAsync(string subjectId, string? subjectName = null)
    {
        try
        {
            // Incremented before the ID check, so even an invalid request supersedes any earlier
            // load still waiting on the API.
            var loadVersion = ++_quizChapterLoadVersion;
            // The subject ID must parse to a positive integer; "abc", "0" and an empty value all
            // stop here with a message.
            if (string.IsNullOrWhiteSpace(subjectId) || !int.TryParse(subjectId, out var subjectIdInt) || subjectIdInt <= 0)
            {
                QuizChapters.Clear();
                QuizChapterSelectionMessage = $"Cannot load chapters: subject ID is missing (subjectName={subjectName ?? "?"}).";
                RaisePropertyChanged(nameof(HasQuizChapters));
                return;
            }

            IList<ChapterDto>? chapters = null;
            try
            {
                // A failed call leaves chapters null, which shows the same "No chapters available"
                // message as an empty result.
                chapters = await _aiQuizApiClient.GetAiChaptersAsync(subjectIdInt);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[AiQuiz] LoadChapters error: " + ex.Message);
            }

            // Checked after the await, because another subject may have been picked while this
            // request was pending.
            if (loadVersion != _quizChapterLoadVersion)
                return;

            if (chapters is null || chapters.Count == 0)
            {
                QuizChapters.Clear();
                QuizChapterSelectionMessage = "No chapters available for this subject.";
                RaisePropertyChanged(nameof(HasQuizChapters));
                return;
            }

            // Captured by the selector and advanced as ReplaceItems enumerates it, giving 1-based
            // numbers in API order.
            var index = 1;

            ReplaceItems(QuizChapters, chapters.Select(c =>
            {
                var currentIndex = index;
                index++;

                // The first chapter is never locked. The rest are locked unless access is resolved
                // and full chapter access is granted; with three chapters and no full access,
                // chapters 2 and 3 are locked.
                var isLocked = !(_hasResolvedSubscriptionAccess && HasFullChapterAccess) && currentIndex > 1;

                return new QuizChapterSelectionViewModel
                {
                    ChapterId = c.ChapterId,
                    RawChapterName = SafeText(c.ChapterName, "Chapter"),
                    ChapterName = $"{currentIndex}. {SafeText(c.ChapterName, "Chapter")}",
                    TopicCount = SafeText(c.TopicCount, "0"),
                    IsSelected = false,
                    IsLocked = isLocked,
                    AccessHint = isLocked ? "Upgrade your subscription to use this chapter in AI Quiz." : "Included in your access."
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
    /// Loads the subjects offered for AI quiz. An unresolved subscription and a resolved one
    /// without AI quiz access both give an empty list without calling the API.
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

        // Reset in finally, so the loading state ends even when the call throws; an exception
        // leaves the previous subject list unchanged.
        IsQuizSubjectsLoading = true;
        try
        {
            var subjects = await _aiQuizApiClient.GetAiSubjectsAsync();
            if (subjects is not null && subjects.Count > 0)
            {
                ReplaceItems(QuizSubjects, subjects.Select(s => new SubjectCardViewModel
                {
                    SubjectId = s.SubjectId,
                    SubjectName = SafeText(s.SubjectName, "Subject"),
                    IconUrl = SubjectIconImagePath(s.SubjectName),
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
            Debug.WriteLine("LoadAiQuizSubjectsAsync error: " + ex.Message);
        }
        finally
        {
            IsQuizSubjectsLoading = false;
        }
    }

    /// <summary>
    /// Checks the current question once; a second call returns early. For choice questions, the
    /// correct option is highlighted and a selected wrong option is marked, while unselected wrong
    /// options are left unmarked. Match questions are only flagged as checked.
    /// </summary>
    private void CheckCurrentAnswer()
    {
        var question = CurrentQuizQuestion;
        if (question is null || question.IsAnswerChecked) return;

        if (!question.IsMatch && question.Options is not null)
        {
            foreach (var option in question.Options)
            {
                if (option.OptionId == question.CorrectAnswerId)
                    option.IsCorrectHighlighted = true;
                else if (option.IsSelected)
                    option.IsWrongHighlighted = true;
            }
        }

        question.IsAnswerChecked = true;
        RaiseQuizQuestionStateProperties();
    }

    /// <summary>
    /// One button drives three steps: check an unchecked answer, move to the next question once
    /// checked, and submit on the last one. With three questions that takes six presses: check and
    /// next twice, then check and submit.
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

        // The bound keeps the index inside the list even if IsLastQuestion and the count disagree.
        if (QuizCurrentIndex < QuizQuestions.Count - 1)
            QuizCurrentIndex++;
    }

    private void UpdateQuizQuestionSelectionState()
    {
        // Exactly one question, the one at _quizCurrentIndex, is marked current; an out-of-range
        // index marks none.
        for (var i = 0; i < QuizQuestions.Count; i++)
        {
            QuizQuestions[i].IsCurrent = i == _quizCurrentIndex;
        }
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
    /// Adds a letter prefix from the zero-based index, so (2, "Paris") gives "C. Paris". Text that
    /// already starts with a letter followed by '.' or ')', such as "b) Paris", is returned
    /// unchanged. Indexes past 25 produce characters after 'Z'.
    /// </summary>
    private static string BuildQuizOptionText(int index, string optionText)
    {
        var cleaned = optionText ?? string.Empty;
        var prefix = $"{(char)('A' + index)}. ";
        if (cleaned.Length >= 2 && char.IsLetter(cleaned[0]) && (cleaned[1] == '.' || cleaned[1] == ')'))
            return cleaned;
        return prefix + cleaned;
    }

    /// <summary>
    /// Starts an AI quiz after checking, in order: access, at least one selected chapter, no locked
    /// chapter, and no operation already in progress.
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

        if (IsBusy)
            return;

        IsBusy = true;
        QuizApiStatus = string.Empty;
        QuizChapterSelectionMessage = $"Generating AI Quiz for {selectedChapters.Count} topic(s)...";

        try
        {
            // Only the first selected chapter's ID and name go into the request, whatever the
            // number selected.
            var first = selectedChapters[0];

            // int.TryParse sets these to 0 when the IDs are not numeric, and subjectId stays 0
            // when no subject is selected.
            int subjectId = 0;
            int chapterId = 0;

            if (SelectedQuizSubject != null)
                int.TryParse(SelectedQuizSubject.SubjectId, out subjectId);

            int.TryParse(first.ChapterId, out chapterId);

            AiQuizStartRequestDto request = new AiQuizStartRequestDto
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
                // Remembered for SubmitQuizAsync; an ID that is not positive makes the submit step
                // finish locally without calling the API.
                _activeAttemptId = result.AttemptId;
                QuizChapterSelectionMessage = "Loading questions...";

                await LoadQuizQuestionsFromResultAsync(result);
            }
            else
            {
                Debug.WriteLine("[AiQuiz] StartQuiz failed: " + (result?.Message ?? "no message"));
                QuizApiStatus = "error";
                QuizChapterSelectionMessage = "Unable to load quiz. Please try again.";
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine("[AiQuiz] StartQuiz exception: " + ex?.ToString());
            QuizApiStatus = "error";
            QuizChapterSelectionMessage = "Unable to load quiz. Please try again.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Turns the start result into question view models and shows the quiz screen. Question types
    /// are compared ignoring case: "MatchThePairs" becomes "match", "FillInTheBlank" becomes
    /// "fillintheblank", and anything else, including null, becomes "mcq". This method sets IsBusy
    /// to false when it ends, even though GenerateAiQuizAsync set it first.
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
                for (var i = 0; i < questions.Count; i++)
                {
                    var q = questions[i];
                    var rawType = (q.QuestionType ?? "MCQ").ToUpperInvariant();
                    var qType = rawType == "MATCHTHEPAIRS"  ? "match"
                             : rawType == "FILLINTHEBLANK"  ? "fillintheblank"
                             :                                "mcq";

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

                    // A match question missing either column falls through to the options branch.
                    if (qType == "match" && q.ColumnA is not null && q.ColumnB is not null)
                    {
                        var colB = new List<QuizAnswerOptionViewModel>();
                        // Right-column IDs are their zero-based positions as strings, "0", "1" and
                        // so on.
                        for (var bi = 0; bi < q.ColumnB.Count; bi++)
                            colB.Add(new QuizAnswerOptionViewModel { OptionId = bi.ToString(), OptionText = q.ColumnB[bi] });

                        for (var ai = 0; ai < q.ColumnA.Count; ai++)
                        {
                            // Each left row gets its own copies of the right-column options, so a
                            // choice in one row does not affect the others.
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
                        for (var optionIndex = 0; optionIndex < q.Options.Count; optionIndex++)
                        {
                            // The option text itself is used as the ID, so answers are compared
                            // with CorrectAnswerId by text, not by letter.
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
                // An empty result still opens the quiz screen, with fixed sample questions and a
                // status line saying so; an exception shows only the error text and leaves the
                // screen hidden.
                ReplaceItems(QuizQuestions, BuildMockQuestions());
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
    /// Two fixed sample questions. Their IDs are not numeric, so SubmitQuizAsync sends them with
    /// QuestionId 0.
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
    /// Clears the list before fetching, so stale rows disappear right away; any exception leaves
    /// the list empty and shows a retry message.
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
    /// Flags the row while the request runs. The topic ID is preferred, and the chapter ID is used
    /// when the topic ID is blank. On failure the flag is reset and the row stays.
    /// </summary>
    private async Task RemoveBookmarkItemAsync(BookmarkItemViewModel item)
    {
        if (item is null)
            return;

        item.IsRemoving = true;

        var id = !string.IsNullOrWhiteSpace(item.TopicId) ? item.TopicId : item.ChapterId;
        var ok = await _contentApiClient.RemoveBookmarkAsync(id);
        if (ok)
            BookmarkItems.Remove(item);
        else
            item.IsRemoving = false;

        // Runs after either outcome, so removing the last row shows the empty message.
        if (BookmarkItems.Count == 0)
            BookmarksStatusMessage = "No bookmarks saved yet.";
    }

    /// <summary>
    /// Loads plans the same way as bookmarks: clear, fetch, then map, with a message for a missing
    /// service, no plans or an exception.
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
                IsPopular = string.Equals(p.IsPopular, "true", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(p.IsPopular, "1", StringComparison.OrdinalIgnoreCase)
            }));
            SubscriptionPlansStatusMessage = string.Empty;
        }
        catch
        {
            SubscriptionPlansStatusMessage = "Failed to load plans. Please try again.";
        }
    }

    /// <summary>
    /// Submits answered questions and scores the quiz locally. Questions with blank answers are not
    /// sent, and a non-numeric question ID is sent as 0.
    /// </summary>
    private async Task SubmitQuizAsync()
    {
        if (IsBusy)
            return;

        IsBusy = true;
        QuizScreenStatusMessage = "Submitting quiz...";

        try
        {
            var answers = new List<AiQuizAnswerDto>();
            foreach (var q in QuizQuestions)
            {
                var answer = q.GetAnswer();
                if (!string.IsNullOrWhiteSpace(answer))
                {
                    int.TryParse(q.QuestionId, out var qId);
                    answers.Add(new AiQuizAnswerDto { QuestionId = qId, SelectedAnswer = answer });
                }
            }

            AiQuizSubmitResultDto submitResult;
            // Without an active attempt the submit is treated as successful locally, so the sample
            // questions can still be scored.
            if (_activeAttemptId > 0)
            {
                var submitRequest = new AiQuizSubmitRequestDto
                {
                    AttemptId = _activeAttemptId,
                    Answers = answers
                };
                submitResult = await _aiQuizApiClient.SubmitQuizAsync(submitRequest);
            }
            else
            {
                submitResult = new AiQuizSubmitResultDto { Success = true, Message = "Quiz completed!" };
            }

            // A null result counts as failure, just like Success being false.
            if (submitResult?.Success != true)
            {
                QuizScreenStatusMessage = "Unable to submit quiz. Please try again.";
                return;
            }

            // Scored locally by comparing each answer with CorrectAnswerId, ignoring case;
            // unanswered questions count as wrong.
            var correctCount = QuizQuestions.Count(q =>
            {
                var answer = q.GetAnswer();
                if (string.IsNullOrWhiteSpace(answer)) return false;
                return string.Equals(answer, q.CorrectAnswerId, StringComparison.OrdinalIgnoreCase);
            });

            var total = QuizQuestions.Count;
            // Integer division floors the percentage. For example, 7 correct out of 9 gives 77,
            // not 77.8. With no questions the result is 0, so there is no division by zero.
            double pct = total > 0 ? correctCount * 100 / total : 0;
            var wrongCount = total - correctCount;

            QuizResultScoreText = $"{correctCount} / {total}";
            QuizResultPercentageText = $"{pct:0}%";
            QuizResultGrade = ComputeGradeBadge(pct);
            QuizResultGradeColor = ComputeGradeColor(pct);
            QuizRightAnswersText = $"{correctCount} Right {(correctCount == 1 ? "Answer" : "Answers")}";
            QuizWrongAnswersText = $"{wrongCount} Wrong {(wrongCount == 1 ? "Answer" : "Answers")}";
            // For example, 8 of 10 gives 80 and "Excellent", 7 of 10 gives 70 and "Good", and 5 of
            // 10 gives "Needs Improvement".
            QuizResultMessage = pct >= 80d ? "Excellent" : pct >= 60d ? "Good" : "Needs Improvement";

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
    /// Static and read-only, so every instance shares these durations.
    /// </summary>
    private static readonly TimeSpan OfflineLicenseValidity = TimeSpan.FromDays(14);
    private static readonly TimeSpan PairedSessionRefreshInterval = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Resolved once, when the class is first used, under the current user's local application data
    /// folder in a "QuameTec" subfolder.
    /// </summary>
    private static readonly string _phoneCacheFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QuameTec",
        "session.cache");
    /// <summary>
    /// Built from a fixed string, so the bytes are the same on every run; changing the string
    /// changes them.
    /// </summary>
    private static readonly byte[] _phoneCacheDpapiEntropy = Encoding.UTF8.GetBytes("QuameTec.Desktop.WatermarkPhoneCache.v1");
    private static readonly string _nameCacheFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QuameTec",
        "profile.cache");
    private static readonly byte[] _nameCacheDpapiEntropy = Encoding.UTF8.GetBytes("QuameTec.Desktop.OfflineIdentityNameCache.v1");
    private static readonly string _deviceRevokedMarkerFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QuameTec", "device.revoked");
}
