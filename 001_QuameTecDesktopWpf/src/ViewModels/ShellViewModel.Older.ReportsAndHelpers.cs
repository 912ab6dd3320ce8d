/*
 * Part of the shell view model that fills the Reports screen and FAQ list from the dashboard and
 * content APIs, and holds the helpers the rest of the shell uses to format text, grades, phone
 * numbers and dates. LoadReportsDataAsync runs its API calls in a fixed order, stats, subject
 * grades, monthly activity, then monthly grades, and writes each result into bound properties and
 * collections as it goes. Chapter access rests on two fields, _hasResolvedSubscriptionAccess and
 * _hasPremiumAccess: a 30-minute DispatcherTimer refreshes the premium flag, and
 * RefreshChapterLockStates then recomputes every chapter's lock, badge and hint from it. The
 * profile and class pickers build small modal WPF windows in code and return the chosen DTO, or
 * null when the user cancels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuameTec.Application.DTOs;
using QuameTec.Application.Interfaces;
using QuameTec.Domain.Enums;

namespace QuameTec.Desktop.Wpf.ViewModels
{
    public sealed partial class ShellViewModel : BaseViewModel
    {
        // ─── Reports Data (user-specific) ──

        private async System.Threading.Tasks.Task LoadReportsDataAsync()
        {
            // One try covers every step, so an exception from any call ends the method at that
            // point: properties set by earlier steps keep their new values and later sections keep
            // their old ones.
            try
            {
                var stats = await _dashboardApiClient.GetStudentStatsAsync();
                if (stats != null)
                {
                    // SafeText trims the value and substitutes "0" when it is blank, so the
                    // Reports tiles never show an empty string.
                    var aiQuizzes = SafeText(stats.TotalAiQuizCompleted, "0");
                    var chapters = SafeText(stats.TotalChaptersCompleted, "0");
                    ReportAiQuizzesText = aiQuizzes;
                    ReportChaptersText = chapters;
                    ReportTopicsText = SafeText(stats.TotalTopicsCompleted, "0");
                    ReportTestsText = SafeText(stats.TotalTestsCompleted, "0");
                    var avg = ParseDouble(stats.AverageCorrectAnswers);
                    // Zero or negative averages show as "0%"; otherwise the "0" format rounds to a
                    // whole number, e.g. 72.6 becomes "73%".
                    ReportTotalScoreText = avg <= 0 ? "0%" : $"{avg:0}%";
                    // The badge and its color come from the same average through the same
                    // thresholds, so they always agree.
                    ReportGradeText = ComputeGradeBadge(avg);
                    ReportGradeColor = ComputeGradeColor(avg);
                }

                // Resolve subject icon URLs as fallback when the API IconUrl is empty
                var stalledGrades = await _dashboardApiClient.GetSubjectGradesAsync();
                // The icon lookup, the Subjects fallback and the chapters fallback below all run
                // only when at least one subject grade is returned.
                if (stalledGrades != null && stalledGrades.Count > 0)
                {
                    // Both maps ignore case, so a grade row can match a subject whose id or name
                    // differs only in letter case.
                    var iconByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var iconById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // A failure while loading subjects is swallowed here, leaving both maps empty;
                    // the grade list is still built and rows without their own IconUrl get the
                    // default icon.
                    try
                    {
                        var subjectsForIcons = await _contentApiClient.GetSubjectsAsync();
                        if (subjectsForIcons != null)
                        {
                            foreach (var s in subjectsForIcons)
                            {
                                var builtUrl = BuildSubjectIconUrl(s.IconUrl);
                                var sid = (s.SubjectId ?? string.Empty).Trim();
                                var sname = (s.SubjectName ?? string.Empty).Trim();
                                // Later subjects with the same id or name overwrite earlier
                                // entries, so the last one wins.
                                if (sid.Length > 0) iconById[sid] = builtUrl;
                                if (sname.Length > 0) iconByName[sname] = builtUrl;
                            }

                            // Populate subject cards on the home screen when none are loaded yet
                            if (Subjects.Count == 0 && subjectsForIcons.Count > 0)
                            {
                                ReplaceItems(Subjects, subjectsForIcons.Select(s => new SubjectCardViewModel
                                {
                                    SubjectId = s.SubjectId,
                                    SubjectName = SafeText(s.SubjectName, "Subject"),
                                    IconUrl = BuildSubjectIconUrl(s.IconUrl),
                                    LessonCountText = "15 Lessons"
                                }));
                                // The collection was replaced directly, so the states that depend
                                // on it are raised by hand.
                                RaiseLearningCollectionStates();
                            }
                        }
                    }
                    catch { }

                    // Each grade row picks its icon in this order: its own IconUrl, then a match
                    // by subject id, then by subject name, then the packaged default.
                    ReplaceItems(ReportSubjectGrades, stalledGrades.Select(sg =>
                    {
                        // The subject's badge and color are driven by VideoPercent, not by a test
                        // or quiz score.
                        var videoPercent = ParseDouble(sg.VideoPercent);

                        string iconUrl;
                        var sgId = (sg.SubjectId ?? string.Empty).Trim();
                        var sgName = (sg.SubjectName ?? string.Empty).Trim();
                        if (!string.IsNullOrWhiteSpace(sg.IconUrl))
                        {
                            // A non-blank IconUrl from the grade row wins, and it still goes
                            // through BuildSubjectIconUrl so relative paths become absolute.
                            iconUrl = BuildSubjectIconUrl(sg.IconUrl);
                        }
                        else if (sgId.Length > 0 && iconById.TryGetValue(sgId, out iconUrl)) { }
                        else if (sgName.Length > 0 && iconByName.TryGetValue(sgName, out iconUrl)) { }
                        else
                        {
                            iconUrl = BuildSubjectIconUrl(null);
                        }

                        // Uses the same thresholds as the overall grade, e.g. a VideoPercent of 65
                        // gives "B2".
                        var grade = ComputeGradeBadge(videoPercent);

                        return new ReportSubjectGradeViewModel
                        {
                            SubjectName = SafeText(sg.SubjectName, "Subject"),
                            IconUrl = iconUrl,
                            GradeBadge = grade,
                            GradeColor = ComputeGradeColor(videoPercent)
                        };
                    }));

                    // When the API reports no chapters, fall back to the number of graded subjects
                    if (string.IsNullOrWhiteSpace(ReportChaptersText) || ReportChaptersText == "0")
                    {
                        // ReportChaptersText was set in the stats step above, so this fallback
                        // depends on that step running first; when stats were null and the text is
                        // still blank or "0", the count of graded subjects is shown instead.
                        ReportChaptersText = stalledGrades.Count.ToString();
                    }
                }

                // Asks for the current year and month from the local clock.
                var activity = await _dashboardApiClient.GetMonthlyActivityAsync(DateTime.Today.Year, DateTime.Today.Month);
                if (activity != null)
                {
                    // StudyDays is preferred and ActivityCount is the fallback; both are trimmed
                    // text, not numbers.
                    var days = FirstNonEmpty(activity.StudyDays, activity.ActivityCount);
                    if (!string.IsNullOrWhiteSpace(days))
                    {
                        // "MMMM" gives the full month name in the current culture.
                        var monthName = DateTime.Today.ToString("MMMM");
                        // The singular form is used only when the text is exactly "1", e.g. "1
                        // study day in …" against "4 study days in …".
                        MonthlyStudyDaysText = days + " study day" + (days == "1" ? "" : "s") + " in " + monthName;
                    }
                    else if (activity.ActiveDates != null && activity.ActiveDates.Count > 0)
                    {
                        // When neither count field has text, the number of entries in ActiveDates
                        // is shown instead; if that list is also empty the existing text stays.
                        var monthName = DateTime.Today.ToString("MMMM");
                        // Same wording as above, with singular only for a count of exactly 1.
                        MonthlyStudyDaysText = activity.ActiveDates.Count + " study day" + (activity.ActiveDates.Count == 1 ? "" : "s") + " in " + monthName;
                    }
                }

                // Grades for the whole current year are fetched so all twelve bars can be drawn at
                // once.
                var monthlyGrades = await _dashboardApiClient.GetMonthlyGradesAsync(DateTime.Today.Year);
                if (monthlyGrades != null && monthlyGrades.Count > 0)
                {
                    // The keys are the trimmed Month text, with blank months becoming "0"; two
                    // rows with the same key make ToDictionary throw, which the outer catch
                    // swallows, leaving the bars unchanged.
                    var lookup = monthlyGrades.ToDictionary(
                        mg => SafeText(mg.Month, "0"),
                        mg => ParseDouble(mg.Average));
                    // Marks the bar for today's month so it can be highlighted.
                    var currentMonth = DateTime.Today.Month;
                    // Twelve fixed labels are used, so the chart always has twelve bars whatever
                    // the API returns.
                    var months = new[] { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
                    // Builds one bar for every month, with i running from 0 to 11.
                    ReplaceItems(ReportMonthlyBars, months.Select((m, i) =>
                    {
                        // Looks months up as "1" to "12", so a Month value such as "03" never
                        // matches; TryGetValue leaves avg at 0 when no row exists, giving an empty
                        // bar rather than a gap.
                        double avg; lookup.TryGetValue((i + 1).ToString(), out avg);
                        // IsCurrentMonth is true for exactly one of the twelve bars.
                        return new ReportMonthlyBarViewModel { MonthLabel = m, Average = avg, IsCurrentMonth = (i + 1) == currentMonth };
                    }));
                }
            }
            catch
            {
            }
        }

        // ─── FAQs from Backend ──

        private async System.Threading.Tasks.Task LoadFaqsFromApiAsync()
        {
            // Any exception leaves the FAQs already in HelpViewModel untouched.
            try
            {
                var faqs = await _dashboardApiClient.GetFaqsAsync();
                // An empty or null response returns before UpdateFaqs is called, so the current
                // list is not cleared.
                if (faqs == null || faqs.Count == 0) return;

                HelpViewModel.UpdateFaqs(
                    faqs.Select(f =>
                    {
                        // Question falls back to Title and Answer to Description; FirstNonEmpty
                        // trims and returns an empty string when both are blank.
                        var question = FirstNonEmpty(f.Question, f.Title);
                        var answer = FirstNonEmpty(f.Answer, f.Description);
                        // Entries with no question text are turned into null here and removed by
                        // the Where below, while a missing answer is allowed.
                        if (string.IsNullOrWhiteSpace(question)) return null;
                        return new FaqViewModel
                        {
                            Question = question,
                            Answer = answer ?? string.Empty
                        };
                    }).Where(f => f != null));
            }
            catch { /* silently fall back to local FAQs */ }
        }

        // ─── Grade Computation Helpers ──

        private static string ComputeGradeBadge(double percent)
        {
            // Checks run from the top band down, so the first threshold met decides; e.g. 90.5 is
            // below 91 and gives "A2", and anything below 41 gives "D".
            if (percent >= 91) return "A1";
            if (percent >= 81) return "A2";
            if (percent >= 71) return "B1";
            if (percent >= 61) return "B2";
            if (percent >= 51) return "C1";
            if (percent >= 41) return "C2";
            return "D";
        }

        /// <summary>
        /// Uses the same bands as ComputeGradeBadge and returns an ARGB hex string in #AARRGGBB
        /// form for the view to use as a brush color.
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
        /// Turns whatever icon path the API sends into a URI the image controls can load.
        /// </summary>
        private static string BuildSubjectIconUrl(string rawUrl)
        {
            // A null or blank path falls back to the app icon packaged as a WPF resource.
            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                return "pack://application:,,,/QuameTec.Desktop.Wpf;component/Assets/Branding/quametec_app_icon.png";
            }
            // Absolute http and https URLs are returned unchanged, with the scheme matched
            // regardless of case.
            if (rawUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                rawUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return rawUrl;
            }
            // WPF pack URIs already point at local resources, so they also pass through unchanged.
            if (rawUrl.StartsWith("pack://", StringComparison.OrdinalIgnoreCase))
            {
                return rawUrl;
            }
            // Leading slashes or backslashes are removed so the join below never doubles the
            // separator, e.g. "/icons/a.png" becomes "icons/a.png".
            var clean = rawUrl.TrimStart('/', '\\');
            var url = "https://learning-portal.example/application/" + clean;
            // Debug.WriteLine is compiled only into DEBUG builds, so release builds do not log
            // here.
            System.Diagnostics.Debug.WriteLine("Subject Icon URL: " + url);
            return url;
        }

        /// <summary>
        /// Reads the selected user type's Id as an integer.
        /// </summary>
        private int ParseTypeId()
        {
            int typeId;
            // Returns 1 when nothing is selected or when the Id is not a valid integer.
            return SelectedUserType != null && int.TryParse(SelectedUserType.Id, out typeId)
                ? typeId
                : 1;
        }

        /// <summary>
        /// Formats a phone number for display with the +91 prefix.
        /// </summary>
        private static string FormatMobileDisplay(string value)
        {
            var normalized = NormalizeMobileNumber(value);
            // An empty number still shows the bare "+91" prefix, e.g. "98765 43210" gives "+91
            // 9876543210".
            return string.IsNullOrWhiteSpace(normalized) ? "+91" : "+91 " + normalized;
        }

        /// <summary>
        /// Saves the formatted phone number to the file at _phoneCacheFilePath.
        /// </summary>
        private static void WritePhoneCache(string formattedPhone)
        {
            try
            {
                // The parent directory is created first because File.WriteAllText does not create
                // missing folders.
                var dir = Path.GetDirectoryName(_phoneCacheFilePath);
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // Null is written as an empty file, and any IO or permission error is swallowed so
                // a failed cache write never reaches the caller.
                File.WriteAllText(_phoneCacheFilePath, formattedPhone ?? string.Empty);
            }
            catch { }
        }

        /// <summary>
        /// Reads back the phone number saved by WritePhoneCache.
        /// </summary>
        private static string ReadPhoneCache()
        {
            try
            {
                // Returns the trimmed file text, or an empty string when the file is missing or
                // cannot be read.
                if (File.Exists(_phoneCacheFilePath))
                    return (File.ReadAllText(_phoneCacheFilePath) ?? string.Empty).Trim();
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Formats a phone number for the watermark; unlike FormatMobileDisplay, blank input gives
        /// an empty string rather than a bare "+91".
        /// </summary>
        private static string FormatWatermarkPhone(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var normalized = NormalizeMobileNumber(value);
            // NormalizeMobileNumber has already removed one leading "91"; this removes a second
            // one only if the result is still 12 digits starting with "91".
            if (normalized.Length == 12 && normalized.StartsWith("91"))
                normalized = normalized.Substring(2);
            return "+91 " + normalized;
        }

        /// <summary>
        /// Shared by all phone helpers; the output holds digits only and has no country prefix.
        /// </summary>
        private static string NormalizeMobileNumber(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Every non-digit is dropped, so "+91-98765 43210" becomes "919876543210".
            var normalized = new string(value.Where(char.IsDigit).ToArray());

            // Handle "91" prefix for a 10-digit mobile number.
            if (normalized.StartsWith("91", StringComparison.Ordinal) && normalized.Length > 10)
            {
                // The 12-digit example above becomes "9876543210"; a 10-digit number that happens
                // to start with 91 is left alone because its length is not over 10.
                normalized = normalized.Substring(2);
            }

            return normalized;
        }

        /// <summary>
        /// Falls back to a fixed student label when no name is available; otherwise trims the name.
        /// </summary>
        private static string NormalizeDashboardProfileName(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "QuameTec Student" : value.Trim();
        }

        /// <summary>
        /// Builds a subtitle of the form "standard - board - year".
        /// </summary>
        private static string BuildProfileSubtitle(string standardName, string boardName)
        {
            var standard = SafeText(standardName, "Class");
            var board = SafeText(boardName, "Board");
            // ShowChangeClassDialogAsync later splits this text on '-' to get the board back, so
            // it relies on this "standard - board - year" shape.
            return standard + " - " + board + " - " + DateTime.Today.Year;
        }

        /// <summary>
        /// Used throughout the file to trim a value or substitute a default when the value is
        /// blank.
        /// </summary>
        private static string SafeText(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, trimmed.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            // Returns an empty string, never null, when all values are blank, so callers can test
            // it with IsNullOrWhiteSpace.
            return string.Empty;
        }

        /// <summary>
        /// Formats a date as two-digit day, abbreviated month and four-digit year, in the current
        /// culture.
        /// </summary>
        private static string FormatSubscriptionDate(DateTime date)
        {
            return date.ToString("dd MMM yyyy");
        }

        private static string FormatSubscriptionDate(string raw)
        {
            // Blank input is returned exactly as given, which may be null.
            if (string.IsNullOrWhiteSpace(raw)) return raw;
            DateTime date;
            // Parsing uses the current culture; text it cannot parse is returned trimmed rather
            // than dropped.
            return DateTime.TryParse(raw, out date) ? date.ToString("dd MMM yyyy") : raw.Trim();
        }

        /// <summary>
        /// Upper-cases the first letter and lower-cases the rest, e.g. "eNGLISH" becomes "English".
        /// </summary>
        private static string CapitalizeFirst(string value)
        {
            // Null or blank input is returned unchanged.
            if (string.IsNullOrWhiteSpace(value)) return value;
            var trimmed = value.Trim();
            return char.ToUpper(trimmed[0]) + (trimmed.Length > 1 ? trimmed.Substring(1).ToLower() : string.Empty);
        }

        /// <summary>
        /// Full access needs both flags: the subscription check must have finished and it must have
        /// granted premium access.
        /// </summary>
        private bool HasFullChapterAccess => _hasResolvedSubscriptionAccess && _hasPremiumAccess;

        /// <summary>
        /// AI quizzes are unlocked by exactly the same condition as chapters.
        /// </summary>
        private bool HasAiQuizAccess => HasFullChapterAccess;

        /// <summary>
        /// Checks whether a chapter may be opened, optionally showing the purchase prompt when it
        /// may not.
        /// </summary>
        private bool EnsureChapterAccess(ChapterCardViewModel chapter, bool showPurchaseDialog)
        {
            if (chapter == null)
            {
                return false;
            }
            // The first chapter in each subject is always free.
            if (Chapters.Count > 0 && Chapters[0] == chapter)
            {
                return true;
            }
            if (HasFullChapterAccess)
            {
                return true;
            }
            if (showPurchaseDialog)
            {
                ShowSubscriptionPurchaseDialog(chapter.ChapterName);
            }

            return false;
        }

        /// <summary>
        /// Finds the chapter by id, ignoring case, among the loaded Chapters and hands it to the
        /// card overload.
        /// </summary>
        private bool EnsureChapterAccess(string chapterId, bool showPurchaseDialog, out ChapterCardViewModel chapter)
        {
            chapter = Chapters.FirstOrDefault(
                c => string.Equals(c.ChapterId, chapterId, StringComparison.OrdinalIgnoreCase));
            if (chapter != null)
            {
                return EnsureChapterAccess(chapter, showPurchaseDialog);
            }
            // An id that is not in the loaded list gets no free-chapter rule, so only a
            // subscription opens it.
            if (HasFullChapterAccess)
            {
                return true;
            }
            if (showPurchaseDialog)
            {
                // No card exists to name, so the dialog gets a generic label.
                ShowSubscriptionPurchaseDialog("this chapter");
            }
            return false;
        }

        /// <summary>
        /// Shows a Yes/No prompt about buying a subscription.
        /// </summary>
        private void ShowSubscriptionPurchaseDialog(string chapterName)
        {
            var chapterLabel = string.IsNullOrWhiteSpace(chapterName) ? "this chapter" : chapterName;
            string message;

            // The label "AI Quiz", matched regardless of case, gets its own message because the
            // free-chapter wording does not fit quizzes.
            if (string.Equals(chapterLabel, "AI Quiz", StringComparison.OrdinalIgnoreCase))
            {
                message = "AI Quiz is available with a QuameTec subscription.\n\n"
                    + "Choose Yes to view purchase help and contact sales, or No to stay on the free preview.";
            }
            else
            {
                message = "Free access includes only the first chapter of each subject.\n\n"
                    + chapterLabel + " is available with a QuameTec subscription.\n\n"
                    + "Choose Yes to view purchase help and contact sales, or No to stay on the free preview.";
            }

            var result = System.Windows.MessageBox.Show(
                message,
                "Unlock Premium Chapters",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Information);

            // Yes runs the contact-sales command only if it exists and can execute, then always
            // switches to the Subscription section; No does nothing.
            if (result == System.Windows.MessageBoxResult.Yes)
            {
                if (ContactSalesCommand != null && ContactSalesCommand.CanExecute(null))
                {
                    ContactSalesCommand.Execute(null);
                }
                SelectSection(AppSection.Subscription);
            }
        }

        /// <summary>
        /// Starts the background timer that rechecks the subscription.
        /// </summary>
        private void StartSubscriptionRefreshTimer()
        {
            // Stops any running timer first, so repeated calls never leave two timers firing.
            StopSubscriptionRefreshTimer();

            // Refresh every 30 minutes to keep subscription status accurate
            _subscriptionRefreshTimer = new System.Windows.Threading.DispatcherTimer();
            // The first tick comes a full interval after Start, not at once.
            _subscriptionRefreshTimer.Interval = TimeSpan.FromMinutes(30);
            // DispatcherTimer raises Tick on the UI thread, so the refresh can update bound
            // properties and show message boxes directly.
            _subscriptionRefreshTimer.Tick += async (_, __) => await RefreshSubscriptionAccessAsync();
            _subscriptionRefreshTimer.Start();
        }

        /// <summary>
        /// Does nothing when no timer is running.
        /// </summary>
        private void StopSubscriptionRefreshTimer()
        {
            if (_subscriptionRefreshTimer == null) return;
            _subscriptionRefreshTimer.Stop();
            // Clearing the field lets StartSubscriptionRefreshTimer and later calls see that no
            // timer is running.
            _subscriptionRefreshTimer = null;
        }

        /// <summary>
        /// Rechecks premium access and updates chapter locks when it changes.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshSubscriptionAccessAsync()
        {
            // Captures the previous state so a change can be detected after the call.
            var hadPremium = _hasPremiumAccess;
            try
            {
                var subscription = await _dashboardApiClient.GetSubscriptionAsync(_currentProfileId);
                if (subscription != null)
                {
                    // A successful fetch clears any earlier failure message.
                    _subscriptionFetchDiagnostic = null;
                    var rawEndDate = FirstNonEmpty(subscription.EndDate, subscription.ExpiryDate);
                    _rawSubscriptionEndDate = rawEndDate;
                    // ResolvePremiumAccess decides from the returned subscription whether premium
                    // access is granted.
                    _hasPremiumAccess = _subscriptionAccessService.ResolvePremiumAccess(subscription);
                }
                else
                {
                    // A null response counts as no subscription, which can turn an active premium
                    // state into the expired path below.
                    _hasPremiumAccess = false;
                }

                // Always notify subscription state after refresh
                RaisePropertyChanged(nameof(HasActivePremiumSubscription));
            }
            catch (Exception ex)
            {
                // Subscription refresh failed - keep last known state
                _subscriptionFetchDiagnostic = ex.Message;
                // On an exception _hasPremiumAccess is not touched, so hadPremium equals it and
                // the lock refresh below is skipped.
                System.Diagnostics.Trace.TraceError("[Subscription] Background refresh failed: {0}", ex);
            }

            // Update chapter locks on change and notify user if subscription just expired
            if (hadPremium != _hasPremiumAccess)
            {
                // Lock states are recomputed only when the flag actually flipped.
                RefreshChapterLockStates();

                // Only a change from premium to free shows the expiry notice; gaining access
                // updates the locks silently.
                if (hadPremium && !_hasPremiumAccess)
                {
                    System.Windows.MessageBox.Show(
                        "Your QuameTec subscription has expired.\n\n"
                        + "Access has been updated to the free preview.",
                        "Subscription Expired",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Recomputes the lock, badge and hint of every chapter from HasFullChapterAccess.
        /// </summary>
        private void RefreshChapterLockStates()
        {
            for (var i = 0; i < Chapters.Count; i++)
            {
                var chapter = Chapters[i];
                // Index 0 is never locked, which matches the free-chapter rule in
                // EnsureChapterAccess.
                var shouldLock = i != 0 && !HasFullChapterAccess;
                chapter.IsLocked = shouldLock;
                // Three badge states are possible: "Premium" when locked, "Included" with a
                // subscription, and "Preview" for the free first chapter.
                chapter.AccessBadgeText = shouldLock
                    ? "Premium"
                    : (HasFullChapterAccess ? "Included" : "Preview");
                chapter.AccessHint = shouldLock
                    ? "Unlock this chapter with a subscription."
                    : (HasFullChapterAccess ? "Included in your subscription." : "Included in free access.");
            }

            // Handles a user who is inside a chapter when access is lost: the chapter list is
            // hidden and a chapter is active.
            if (!HasFullChapterAccess && !IsChapterListVisible && !string.IsNullOrWhiteSpace(_activeChapterId))
            {
                var activeChapter = Chapters.FirstOrDefault(c => string.Equals(c.ChapterId, _activeChapterId, StringComparison.OrdinalIgnoreCase));
                if (activeChapter != null && activeChapter.IsLocked)
                {
                    // Goes back to the chapter list, clears the active chapter and empties the
                    // video list so no locked video stays on screen.
                    IsChapterListVisible = true;
                    _activeChapterId = null;
                    ReplaceItems(LessonVideos, new LessonVideoItemViewModel[0]);
                    VideoStatusMessage = "Subscription expired. Renew to access this chapter.";
                }
            }

            // Raised last so the views see the final lock states and list visibility.
            RaiseLearningCollectionStates();
        }

        /// <summary>
        /// Parses a count from text.
        /// </summary>
        private static int ParsePositiveNumber(string value)
        {
            int parsed;
            // Non-numeric, zero and negative values all become 0, so callers can use 0 to mean
            // nothing usable was given.
            return int.TryParse(value, out parsed) && parsed > 0
                ? parsed
                : 0;
        }

        /// <summary>
        /// Shows a modal list of profiles and returns the chosen profile, or null on cancel.
        /// </summary>
        private static QuameTec.Application.DTOs.ProfileListItemDto ShowProfilePickerDialog(
            System.Collections.Generic.IList<QuameTec.Application.DTOs.ProfileListItemDto> profiles,
            string currentProfileId)
        {
            var window = new System.Windows.Window
            {
                Title = "Switch Profile",
                Width = 420,
                Height = 220,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                Background = System.Windows.Media.Brushes.White
            };

            var headerText = new System.Windows.Controls.TextBlock
            {
                Text = "Choose a profile",
                Margin = new System.Windows.Thickness(20, 20, 20, 4),
                FontSize = 18,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.Black
            };

            var subtitleText = new System.Windows.Controls.TextBlock
            {
                Text = "Switching profile refreshes subscription, class, and learning data.",
                Margin = new System.Windows.Thickness(20, 0, 20, 8),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = System.Windows.Media.Brushes.DimGray
            };

            var combo = new System.Windows.Controls.ComboBox
            {
                Margin = new System.Windows.Thickness(20, 8, 20, 8),
                Height = 36,
                FontSize = 14
            };

            // Combo items are added in the same order as profiles, so a combo index is also an
            // index into profiles.
            for (int i = 0; i < profiles.Count; i++)
            {
                combo.Items.Add(BuildProfileOptionText(profiles[i], currentProfileId));
                // The loop does not stop at a match, so if several profiles match the current id
                // or are flagged active ("true" or "1"), the last one is selected.
                if (string.Equals(profiles[i].ProfileId, currentProfileId, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(profiles[i].IsActive, "true", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(profiles[i].IsActive, "1", StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i;
                }
            }
            // With no match, the first profile is preselected so Switch always has a choice.
            if (combo.SelectedIndex < 0 && combo.Items.Count > 0)
                combo.SelectedIndex = 0;

            var switchButton = new System.Windows.Controls.Button
            {
                Content = "Switch Profile",
                Width = 130,
                Height = 36,
                Margin = new System.Windows.Thickness(20, 4, 8, 4),
                Background = System.Windows.Media.Brushes.Firebrick,
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = System.Windows.FontWeights.SemiBold,
                BorderThickness = new System.Windows.Thickness(0),
                IsDefault = true
            };

            var cancelButton = new System.Windows.Controls.Button
            {
                Content = "Cancel",
                Width = 80,
                Height = 36,
                Margin = new System.Windows.Thickness(8, 4, 20, 4),
                Background = System.Windows.Media.Brushes.White,
                Foreground = System.Windows.Media.Brushes.Black
            };

            QuameTec.Application.DTOs.ProfileListItemDto selected = null;
            switchButton.Click += (_, __) =>
            {
                // The bounds check guards against an empty list, where SelectedIndex stays -1.
                if (combo.SelectedIndex >= 0 && combo.SelectedIndex < profiles.Count)
                {
                    selected = profiles[combo.SelectedIndex];
                    // Setting DialogResult to true is what makes ShowDialog return true below.
                    window.DialogResult = true;
                    window.Close();
                }
            };

            cancelButton.Click += (_, __) =>
            {
                window.DialogResult = false;
                window.Close();
            };

            var buttonRow = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            buttonRow.Children.Add(switchButton);
            buttonRow.Children.Add(cancelButton);

            var panel = new System.Windows.Controls.StackPanel();
            panel.Children.Add(headerText);
            panel.Children.Add(subtitleText);
            panel.Children.Add(combo);
            panel.Children.Add(buttonRow);

            window.Content = panel;

            // Closing the window any other way, or choosing Cancel, returns null, so the caller
            // can treat null as no change.
            return window.ShowDialog() == true ? selected : null;
        }

        /// <summary>
        /// Builds the combo line for one profile: its name, an optional "(Current)" marker, then
        /// its class and board.
        /// </summary>
        private static string BuildProfileOptionText(
            QuameTec.Application.DTOs.ProfileListItemDto profile,
            string currentProfileId)
        {
            var displayName = GetProfileDisplayName(profile);
            var standard = SafeText(profile?.StandardName, "Class");
            var board = SafeText(profile?.BoardName, "Board");
            var medium = profile?.MediumName;
            var metadata = standard + " - " + board;
            // Medium is appended only when present, e.g. "QuameTec Student  |  Class - Board" when
            // every field is blank.
            if (!string.IsNullOrWhiteSpace(medium))
                metadata += " - " + medium;

            // Uses the same current-profile test as the preselection in ShowProfilePickerDialog,
            // so the marked entry and the preselected one agree.
            return profile != null
                && (string.Equals(profile.ProfileId, currentProfileId, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(profile.IsActive, "true", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(profile.IsActive, "1", StringComparison.OrdinalIgnoreCase))
                ? displayName + " (Current)  |  " + metadata
                : displayName + "  |  " + metadata;
        }

        private static string GetProfileDisplayName(QuameTec.Application.DTOs.ProfileListItemDto profile)
        {
            // ProfileName is preferred, then FullName, then the default student label.
            return SafeText(FirstNonEmpty(profile?.ProfileName, profile?.FullName), "QuameTec Student");
        }

        /// <summary>
        /// Lets the user ask to change class within their current medium.
        /// </summary>
        private async System.Threading.Tasks.Task ShowChangeClassDialogAsync()
        {
            System.Collections.Generic.IList<QuameTec.Application.DTOs.LookupItemDto> standards = new System.Collections.Generic.List<QuameTec.Application.DTOs.LookupItemDto>();
            // Without a medium id no request is made and the list stays empty, which leads to the
            // warning below.
            if (!string.IsNullOrWhiteSpace(_currentProfileMediumId))
            {
                standards = await _authApiClient.GetStandardsAsync(new QuameTec.Application.DTOs.LookupRequestDto
                {
                    MediumId = _currentProfileMediumId
                });
            }

            // A null or empty list from the API shows the same warning as a missing medium.
            if (standards == null || standards.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "Could not load class list for your current medium. Please try again later.",
                    "Change Class",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The current standard name is passed so the picker can preselect it.
            var selectedItem = ShowClassPickerDialog(standards, _currentProfileStandardName);
            if (selectedItem == null)
            {
                return;
            }

            // Submits the request with the selected standard's Id and null as the second argument;
            // exceptions from this call are not caught here.
            var ok = await _dashboardApiClient.SubmitClassChangeAsync(selectedItem.Id, null);
            if (ok)
            {
                // Local values are updated at once even though the change still waits for admin
                // approval.
                _currentProfileStandardName = selectedItem.Name;
                // Recovers the board from segment 1 of the "standard - board - year" subtitle; a
                // name that itself contains '-' would move the segments.
                ProfileSubtitle = BuildProfileSubtitle(selectedItem.Name, ProfileSubtitle.Split('-').Length > 1 ? ProfileSubtitle.Split('-')[1].Trim() : string.Empty);
                System.Windows.MessageBox.Show(
                    "Your class change request to " + selectedItem.Name + " has been submitted and is pending admin approval.",
                    "Change Class",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            else
            {
                System.Windows.MessageBox.Show(
                    "Failed to submit the class change request. Please try again later.",
                    "Change Class",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows a modal class list and returns the chosen standard, or null on cancel.
        /// </summary>
        private static QuameTec.Application.DTOs.LookupItemDto ShowClassPickerDialog(
            System.Collections.Generic.IList<QuameTec.Application.DTOs.LookupItemDto> standards,
            string currentStandardName)
        {
            var window = new System.Windows.Window
            {
                Title = "Change Class",
                Width = 360,
                Height = 200,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                Background = System.Windows.Media.Brushes.White
            };

            var combo = new System.Windows.Controls.ComboBox
            {
                Margin = new System.Windows.Thickness(20, 8, 20, 8),
                Height = 32,
                FontSize = 14
            };

            // Items are the standard names, added in the same order as standards, so a combo index
            // maps straight back to its DTO.
            foreach (var std in standards)
                combo.Items.Add(std.Name);

            // Preselects the first name that matches the current standard, ignoring case; with no
            // match, index 0 is used.
            if (!string.IsNullOrWhiteSpace(currentStandardName))
            {
                for (int i = 0; i < combo.Items.Count; i++)
                {
                    if (string.Equals(combo.Items[i].ToString(), currentStandardName, StringComparison.OrdinalIgnoreCase))
                    {
                        combo.SelectedIndex = i;
                        break;
                    }
                }
            }
            if (combo.SelectedIndex < 0 && combo.Items.Count > 0)
                combo.SelectedIndex = 0;

            var updateButton = new System.Windows.Controls.Button
            {
                Content = "Submit Request",
                Width = 140,
                Height = 36,
                Margin = new System.Windows.Thickness(20, 4, 8, 4),
                Background = System.Windows.Media.Brushes.Firebrick,
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = System.Windows.FontWeights.SemiBold,
                BorderThickness = new System.Windows.Thickness(0)
            };

            var cancelButton = new System.Windows.Controls.Button
            {
                Content = "Cancel",
                Width = 80,
                Height = 36,
                Margin = new System.Windows.Thickness(4, 4, 20, 4)
            };

            bool confirmed = false;
            // Only Submit sets confirmed; Cancel and the window's close button both leave it
            // false.
            updateButton.Click += (_, __) => { confirmed = true; window.Close(); };
            cancelButton.Click += (_, __) => { window.Close(); };

            var buttonRow = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            buttonRow.Children.Add(updateButton);
            buttonRow.Children.Add(cancelButton);

            var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 16, 0, 0) };
            var label = new System.Windows.Controls.TextBlock
            {
                Text = "Select your new class:",
                Margin = new System.Windows.Thickness(20, 0, 20, 4),
                FontSize = 13,
                Foreground = System.Windows.Media.Brushes.DimGray
            };
            panel.Children.Add(label);
            panel.Children.Add(combo);
            panel.Children.Add(buttonRow);

            window.Content = panel;
            // The main window becomes the owner when one exists, so CenterOwner places the dialog
            // over it.
            var mainWindow = System.Windows.Application.Current?.MainWindow;
            if (mainWindow != null)
                window.Owner = mainWindow;
            window.ShowDialog();

            // Returns null unless Submit was pressed and a class is selected.
            return confirmed && combo.SelectedIndex >= 0 ? standards[combo.SelectedIndex] : null;
        }

        /// <summary>
        /// Shows zero counts when no chapters are loaded.
        /// </summary>
        private void ResetChapterSummary()
        {
            ChapterSummaryLessonCount = "0";
            ChapterSummaryExerciseCount = "0";
            ChapterSummaryTestCount = "0";
        }

        private void UpdateChapterSummary()
        {
            // Each total is the sum, over all chapter cards, of the count ParseLeadingCount reads
            // from that card's text.
            ChapterSummaryLessonCount = Chapters.Sum(card => ParseLeadingCount(card.TopicsText)).ToString();
            ChapterSummaryExerciseCount = Chapters.Sum(card => ParseLeadingCount(card.ExercisesText)).ToString();
            ChapterSummaryTestCount = Chapters.Sum(card => ParseLeadingCount(card.TestsText)).ToString();
        }

        /// <summary>
        /// Formats an average as a percentage.
        /// </summary>
        private static string FormatAverage(string value)
        {
            var parsed = ParseDouble(value);
            // Zero or negative averages show as "0%"; others keep at most one decimal place, e.g.
            // 72.26 becomes "72.3%" and 80 becomes "80%".
            return parsed <= 0d ? "0%" : $"{parsed:0.#}%";
        }
    }
}
