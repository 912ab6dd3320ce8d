/*
 * Drives the shell's section switching, startup gating and dashboard loading for the desktop
 * client. Choosing a section resets learning and quiz state, then starts that section's loaders
 * without awaiting them. Startup checks maintenance mode and the minimum version, then either
 * restores a saved session, opens the offline library, or shows the welcome screen. The dashboard
 * load checks the server clock, then fills profile, subscription, trial, stats and progress. The
 * profile board, standard and medium names stored during that load decide which bundled CSV ebooks
 * the Library House shows.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using QuameTec.Application.Interfaces;
using QuameTec.Application.DTOs;
using QuameTec.Application.UseCases;
using QuameTec.Domain.Enums;
using System.Reflection;
using System.IO;

namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed partial class ShellViewModel : BaseViewModel
{
    /// <summary>
    /// Fills each chapter card's topic, exercise and test labels by fetching that chapter's
    /// content. Chapters run one after another, and the summary is rebuilt after every chapter, so
    /// labels appear as they arrive. A failed request leaves that card as it was and the loop goes
    /// on to the next chapter.
    /// </summary>
    private async Task EnrichChapterCountsAsync()
    {
        for (var i = 0; i < Chapters.Count; i++)
        {
            var card = Chapters[i];
            // Locked chapters are skipped without showing the purchase dialog, so no content is
            // requested for them.
            if (!EnsureChapterAccess(card, showPurchaseDialog: false))
            {
                continue;
            }

            try
            {
                var items = await _contentApiClient.GetContentAsync(card.ChapterId);
                if (items is null)
                {
                    continue;
                }

                // An item with no type counts as a topic. For example, types null, "video",
                // "exercise", "test" and "quiz" give 2 topics, 1 exercise and 1 test; "quiz"
                // matches no bucket.
                var topicCount = items.Count(x => string.IsNullOrWhiteSpace(x.Type) || x.Type == "video" || x.Type == "topic");
                var exerciseCount = items.Count(x => x.Type == "exercise" || x.Type == "self_exercise");
                var testCount = items.Count(x => x.Type == "test");

                card.TopicsText = BuildCountText(topicCount, "Topic");
                card.ExercisesText = BuildCountText(exerciseCount, "Exercise");
                card.TestsText = BuildCountText(testCount, "Test");
                UpdateChapterSummary();
            }
            catch
            {
                // Keep partial counts if any chapter count request fails.
            }
        }
    }

    /// <summary>
    /// Moves to a section: it marks the matching nav item, sets the header text, clears learning
    /// and quiz state that belongs only to other sections, raises the section flags, then starts
    /// that section's loader without awaiting it.
    /// </summary>
    private void SelectSection(AppSection section)
    {
        _selectedSection = section;

        for (var i = 0; i < NavigationItems.Count; i++)
        {
            // Only items whose section equals the target are marked selected, so a single section
            // is highlighted and the rest are cleared.
            NavigationItems[i].IsSelected = NavigationItems[i].Section == section;
        }

        switch (section)
        {
            case AppSection.Dashboard:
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
            case AppSection.LibraryHouse:
                DashboardSectionTitle = "Library House";
                DashboardSectionSubtitle = "Browse ebooks by subject and open them instantly in the PDF reader.";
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
            case AppSection.Help:
                DashboardSectionTitle = "Help & Support";
                DashboardSectionSubtitle = "We're here to help you anytime.";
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

        // Learning and AI Quiz share the subject and chapter state, so it survives only while one
        // of those two is active; any other section drops the subject and resets the chapter
        // summary and empty-state messages.
        if (section != AppSection.Learning && section != AppSection.AiQuiz)
        {
            SelectedSubject = null;
            IsChapterListVisible = false;
            ResetChapterSummary();
            ChapterEmptyStateMessage = "Select a subject to load its chapters.";
            LessonEmptyStateMessage = "Choose a chapter to see its lesson queue.";
            RaiseLearningCollectionStates();
        }

        // Leaving AI Quiz abandons any quiz in progress: the attempt id goes back to 0 and the
        // chapter and question lists are emptied, so returning starts a new quiz.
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
        RaisePropertyChanged(nameof(IsLibraryHouseSectionSelected));
        RaisePropertyChanged(nameof(IsDownloadsSectionSelected));
        RaisePropertyChanged(nameof(IsReportsSectionSelected));
        RaisePropertyChanged(nameof(IsProfileSectionSelected));
        RaisePropertyChanged(nameof(OfflineWatermarkRequestCode));
        RaisePropertyChanged(nameof(IsHelpSectionSelected));
        RaisePropertyChanged(nameof(IsRelearnSectionSelected));
        RaisePropertyChanged(nameof(IsBookmarksSectionSelected));
        RaisePropertyChanged(nameof(IsSubscriptionPlansSectionSelected));
        RaisePropertyChanged(nameof(IsBannerVisible));
        RaisePropertyChanged(nameof(DashboardBannerImage));

        // The loaders below are started with a discard, so this method returns before the data
        // arrives, and their exceptions are not seen here.
        if (section == AppSection.Reports)
        {
            _ = LoadReportsDataAsync();
        }

        if (section == AppSection.Learning)
        {
            // Learning data is fetched only while no subjects are loaded, so later visits reuse
            // the list already shown.
            if (Subjects.Count == 0)
            {
                _ = LoadLearningDataAsync();
            }
        }

        if (section == AppSection.LibraryHouse)
        {
            _ = LoadLibraryHouseDataAsync();
        }

        if (section == AppSection.AiQuiz)
        {
            // Subscription access is still unknown until the dashboard load finishes, so the quiz
            // lists are emptied and a waiting message is shown instead of loading subjects.
            if (!_hasResolvedSubscriptionAccess)
            {
                ReplaceItems(QuizSubjects, Array.Empty<SubjectCardViewModel>());
                ReplaceItems(QuizChapters, Array.Empty<QuizChapterSelectionViewModel>());
                QuizChapterSelectionMessage = "Checking subscription access for AI Quiz...";
                return;
            }

            // Once access is known and the user lacks AI Quiz rights, the lists stay empty and the
            // purchase dialog opens; the return skips the subject load.
            if (_hasResolvedSubscriptionAccess && !HasAiQuizAccess)
            {
                ReplaceItems(QuizSubjects, Array.Empty<SubjectCardViewModel>());
                ReplaceItems(QuizChapters, Array.Empty<QuizChapterSelectionViewModel>());
                QuizChapterSelectionMessage = "AI Quiz is available with an active subscription.";
                ShowSubscriptionPurchaseDialog("AI Quiz");
                return;
            }

            if (QuizSubjects.Count == 0)
            {
                _ = LoadAiQuizSubjectsAsync();
            }
        }

        if (section == AppSection.Relearn)
        {
            _ = LoadRelearnDataAsync();
        }

        if (section == AppSection.Bookmarks)
        {
            _ = LoadBookmarksAsync();
        }

        if (section == AppSection.SubscriptionPlans)
        {
            _ = LoadSubscriptionPlansAsync();
        }

        if (section == AppSection.Help)
        {
            _ = LoadFaqsFromApiAsync();
        }
    }

    /// <summary>
    /// Builds the Library House list by putting the bundled CSV books for the current profile
    /// first, then adding API books for every subject fetched in parallel. The whole list replaces
    /// LibraryBooks in one step.
    /// </summary>
    private async Task LoadLibraryHouseDataAsync()
    {
        // Only populate once; keep the list stable across section revisits
        if (LibraryBooks.Count > 0)
        {
            // An earlier load that produced books is kept as it is. An empty earlier result leaves
            // the count at 0, so the next visit tries the load again.
            LibraryHouseStatusMessage = "Tap a book cover to open the ebook in the PDF viewer.";
            return;
        }

        LibraryHouseStatusMessage = "Loading ebooks...";
        IsLibraryHouseLoading = true;

        try
        {
            var libraryBooks = new List<LibraryBookCardViewModel>();

            // Baseline ebooks from the bundled CSV; API adds subject variety
            libraryBooks.AddRange(GetBundledLibraryBooksForCurrentProfile());

            if (_libraryApiClient is not null)
            {
                // Ensure subjects are loaded before fetching all ebooks
                if (Subjects.Count == 0)
                {
                    // Subjects are needed to know which subject ids to query, so the learning data
                    // is awaited here when none are loaded yet.
                    await LoadLearningDataAsync();
                }

                if (Subjects.Count > 0)
                {
                    // Fetch books for all subjects in parallel
                    var tasks = Subjects
                        .Select(subject => FetchBooksForSubjectAsync(subject.SubjectId, subject.SubjectName))
                        .ToList();

                    // Results come back in the order of Subjects. A null entry means that subject
                    // failed or had no books, and it is skipped.
                    var results = await Task.WhenAll(tasks);
                    foreach (var booksList in results)
                    {
                        if (booksList is not null)
                        {
                            libraryBooks.AddRange(booksList);
                        }
                    }
                }
            }

            ReplaceItems(LibraryBooks, libraryBooks);

            LibraryHouseStatusMessage = LibraryBooks.Count == 0
                ? "No ebooks available yet."
                : "Tap a book cover to open the ebook in the PDF viewer.";
        }
        catch (Exception ex)
        {
            // Any failure replaces the status with the exception message, and the books gathered
            // so far are dropped because the replace step is never reached.
            LibraryHouseStatusMessage = "Error loading ebooks: " + ex.Message;
        }
        finally
        {
            IsLibraryHouseLoading = false;
        }
    }

    /// <summary>
    /// Reads the embedded CSV once into a static cache. Rows need at least six fields: column 0 is
    /// ignored, columns 1 to 3 hold the thumbnail, title and PDF link, column 4 is the standard and
    /// column 5 is the medium code.
    /// </summary>
    private static List<EbalbharatiBookRow> LoadEbalbharatiBooksFromEmbeddedCsv()
    {
        // A cache is stored even after a failed or partial read, so a broken resource is not read
        // again for the life of the process.
        if (_ebalbharatiBooksCache is not null) return _ebalbharatiBooksCache;

        var results = new List<EbalbharatiBookRow>();
        try
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream("QuameTec.Desktop.Wpf.Assets.LibraryHouse.ebalbharati_books.csv");
            if (stream is not null)
            {
                using var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8);
                var first = true;
                string? line;
                while ((line = reader.ReadLine()) is not null)
                {
                    // The first line is the header and is always skipped, even if it holds data.
                    if (first) { first = false; continue; }
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    var parts = ParseCsvLine(line);
                    if (parts.Count < 6) continue;

                    // Rows whose standard is not a whole number are dropped. The medium code is
                    // upper-cased so it can be compared directly with "EM" and "MM" later.
                    if (!int.TryParse(parts[4].Trim(), out var standard)) continue;
                    results.Add(new EbalbharatiBookRow
                    {
                        ThumbnailUrl = parts[1].Trim(),
                        BookTitle = parts[2].Trim(),
                        PdfUrl = parts[3].Trim(),
                        Standard = standard,
                        MediumCode = parts[5].Trim().ToUpperInvariant()
                    });
                }
            }
        }
        catch (Exception ex)
        {
            QuameTec.Infrastructure.Offline.Pairing.PairingDiagnosticsLog.Log(
                "LoadEbalbharatiBooksFromEmbeddedCsv failed: " + ex);
        }

        _ebalbharatiBooksCache = results;
        return results;
    }

    /// <summary>
    /// Splits one CSV line, honouring quoted fields and doubled quotes. For example, a,"b,""c"""
    /// gives two fields: a and b,"c". An empty line gives one empty field, and a trailing comma
    /// adds an empty last field.
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        var fields = new List<string>();
        var sb = new System.Text.StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    // Inside quotes, a doubled quote is read as a single literal quote and the
                    // index skips the second quote; a lone quote closes the quoted part.
                    if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else inQuotes = false;
                }
                else sb.Append(c);
            }
            else
            {
                if (c == '"') inQuotes = true;
                else if (c == ',') { fields.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(c);
            }
        }

        // The last field has no comma after it, so it is added once the loop ends.
        fields.Add(sb.ToString());
        return fields;
    }

    /// <summary>
    /// Picks bundled books that match the profile's board, standard and medium. A profile with no
    /// board containing "Maharashtra", no digit in its standard, or a medium that is neither
    /// English nor Marathi gets an empty list.
    /// </summary>
    private List<LibraryBookCardViewModel> GetBundledLibraryBooksForCurrentProfile()
    {
        var results = new List<LibraryBookCardViewModel>();
        var board = _currentProfileBoardName;
        var standardName = _currentProfileStandardName ?? string.Empty;
        var mediumName = _currentProfileMediumName ?? string.Empty;

        if (string.IsNullOrWhiteSpace(board) ||
            board.IndexOf("Maharashtra", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return results;
        }

        // The first run of digits is taken as the standard, so "Class 10" and "10th" both give 10.
        var stdMatch = System.Text.RegularExpressions.Regex.Match(standardName, @"\d+");
        if (!stdMatch.Success) return results;
        var std = int.Parse(stdMatch.Value);

        string? mediumCode = null;
        // English is checked first, so a medium name that contains both words maps to "EM".
        if (mediumName.IndexOf("English", StringComparison.OrdinalIgnoreCase) >= 0) mediumCode = "EM";
        else if (mediumName.IndexOf("Marathi", StringComparison.OrdinalIgnoreCase) >= 0) mediumCode = "MM";
        if (mediumCode is null) return results;

        var allBooks = LoadEbalbharatiBooksFromEmbeddedCsv();
        var titleSuffix = mediumCode == "EM" ? "English Medium" : "Marathi Medium";

        foreach (var row in allBooks)
        {
            if (row.Standard != std || row.MediumCode != mediumCode) continue;
            results.Add(new LibraryBookCardViewModel
            {
                BookTitle = row.BookTitle,
                Subject = $"Class {row.Standard} - {titleSuffix}",
                ThumbnailUrl = row.ThumbnailUrl,
                PdfUrl = row.PdfUrl
            });
        }
        return results;
    }

    /// <summary>
    /// Loads one subject's API books as cards, with placeholder text for a missing name or subject.
    /// It returns null rather than an empty list when the id is blank, no books come back, or the
    /// call throws, and the caller skips those nulls.
    /// </summary>
    private async Task<List<LibraryBookCardViewModel>?> FetchBooksForSubjectAsync(string subjectId, string subjectName)
    {
        try
        {
            if (_libraryApiClient is null || string.IsNullOrWhiteSpace(subjectId)) return null;

            var books = await _libraryApiClient.GetLibraryBooksAsync(subjectId).ConfigureAwait(false);
            if (books is null || books.Count == 0) return null;

            return books
                .Select(book => new LibraryBookCardViewModel
                {
                    BookTitle = book.EbookName ?? "Unknown Book",
                    Subject = subjectName ?? "Unknown Subject",
                    ThumbnailUrl = book.ThumbnailUrl,
                    PdfUrl = book.EbookUrl
                })
                .ToList();
        }
        catch
        {
            // Return null on failure so we can gracefully continue with other subjects
            return null;
        }
    }

    private bool IsSectionSelected(AppSection section)
    {
        return _selectedSection == section;
    }

    private void OnUnauthorizedResponseReceived(object? sender, EventArgs e)
    {
        // The event can be raised off the UI thread, so the work is queued on the application
        // dispatcher before any bound property changes.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(
            DispatcherPriority.Normal, new Action(() =>
            {
                // Only a session on the dashboard is ended. Once the screen is Welcome, repeated
                // unauthorized responses do nothing.
                if (CurrentScreen == AuthScreen.Dashboard)
                {
                    _userSessionStore.Clear();
                    StatusMessage = "Your session has expired. Please log in again.";
                    SetCurrentScreen(AuthScreen.Welcome);
                }
            }));
    }

    /// <summary>
    /// A stored session is usable only if it succeeded, carries an access token and a user id, and
    /// was saved no more than 30 days ago. For example, a save 31 days ago gives 31 &gt; 30 and
    /// fails; a missing or unparseable save time also fails.
    /// </summary>
    private static bool IsValidSession(AuthResultDto? session)
    {
        if (session is null ||
            !session.IsSuccess ||
            string.IsNullOrWhiteSpace(session.AccessToken) ||
            session.Session is null ||
            string.IsNullOrWhiteSpace(session.Session.UserId))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(session.SavedAtUtc))
        {
            return false;
        }

        // RoundtripKind keeps the UTC or offset marker from the saved text, so ToUniversalTime
        // converts that moment correctly.
        if (!DateTime.TryParse(session.SavedAtUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var savedAtUtc))
        {
            return false;
        }

        return (DateTime.UtcNow - savedAtUtc.ToUniversalTime()).TotalDays <= 30;
    }

    /// <summary>
    /// Drops every piece of per-user state, including devices, the subscription timer, access
    /// flags, OTPs and video, before returning to the welcome screen.
    /// </summary>
    private void Logout()
    {
        IsManageDevicesVisible = false;
        ManageDevices.Clear();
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
        OnlineWatermarkPhoneNumber = string.Empty;
        // A null source tells listeners to stop and release any video that is playing.
        VideoSourceRequested?.Invoke(this, null);
        SetCurrentScreen(AuthScreen.Welcome);
    }

    /// <summary>
    /// Retries the clock check. It stays on the current screen while local time is more than
    /// ClockSkewToleranceMinutes off server time; when the server time cannot be read, the check
    /// passes and the dashboard opens.
    /// </summary>
    private async Task RetryClockCheckAsync()
    {
        var serverTime = await _dashboardApiClient.SampleServerTimeAsync().ConfigureAwait(true);
        if (serverTime.HasValue)
        {
            // The skew has no sign, so a local clock ahead or behind counts the same. A local
            // 10:00 against a server 10:07 gives 7 minutes.
            var skew = Math.Abs((DateTime.UtcNow - serverTime.Value).TotalMinutes);
            if (skew > ClockSkewToleranceMinutes)
                return;
        }

        IsClockTampered = false;
        ClockTamperedMessage = string.Empty;
        CurrentScreen = AuthScreen.Dashboard;
        // Started without an await, so this method finishes before the dashboard data arrives.
        LoadInitialDashboardDataAsync();
    }

    /// <summary>
    /// Startup gate: maintenance mode, then the minimum version, then session restore. When the
    /// settings client is absent or returns nothing, both checks are skipped.
    /// </summary>
    private async Task InitializeAppAsync()
    {
        CurrentScreen = AuthScreen.Loading;

        // Check maintenance mode and minimum version before anything else
        if (_generalApiClient is not null)
        {
            var settings = await _generalApiClient.GetBusinessSettingsAsync().ConfigureAwait(true);
            if (settings is not null)
            {
                // Maintenance is on only when the flag is "true" or "1" in any letter case; any
                // other value lets startup go on.
                if (string.Equals(settings.MaintenanceMode, "true", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(settings.MaintenanceMode, "1", StringComparison.OrdinalIgnoreCase))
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

        await StartNormalFlow().ConfigureAwait(true);

        // If normal flow didn't take over an install token, try auto-resuming Master Mode
        if (_activeFieldInstallToken is null)
        {
            // When no field install token was set during the normal flow, a resume of Master Mode
            // is tried.
            TryAutoResumeMasterMode();
        }
    }

    /// <summary>
    /// Restores a saved session if it passes IsValidSession; otherwise it clears the store, tries
    /// the offline library, and shows the welcome screen only if that fails too.
    /// </summary>
    private async Task StartNormalFlow()
    {
        var session = _userSessionStore.Load();
        if (IsValidSession(session))
        {
            EnterDashboard(session!);
            return;
        }

        // An invalid or expired session is wiped, so the next start does not test it again.
        _userSessionStore.Clear();

        if (await TryAutoEnterOfflineLibraryAsync().ConfigureAwait(true))
        {
            return;
        }

        SetCurrentScreen(AuthScreen.Welcome);
    }

    /// <summary>
    /// Same check as RetryClockCheckAsync but with a fixed five-minute limit, and it does not reset
    /// the tamper flags.
    /// </summary>
    private async Task RetrySystemTimeCheckAsync()
    {
        var serverTime = await _dashboardApiClient.SampleServerTimeAsync().ConfigureAwait(true);
        if (serverTime.HasValue)
        {
            var skew = Math.Abs((DateTime.UtcNow - serverTime.Value).TotalMinutes);
            if (skew > 5.0)
                return;
        }

        CurrentScreen = AuthScreen.Dashboard;
        LoadInitialDashboardDataAsync();
    }

    /// <summary>
    /// Loads the dashboard in a fixed order: clock check, profile, subscription, trial, stats, then
    /// subject progress. The profile ids and names stored here are read by the subscription call
    /// and the bundled library filter.
    /// </summary>
    private async Task LoadDashboardDataAsync()
    {
        var serverTime = await _dashboardApiClient.SampleServerTimeAsync().ConfigureAwait(true);
        if (serverTime.HasValue)
        {
            var skewMinutes = Math.Abs((DateTime.UtcNow - serverTime.Value).TotalMinutes);
            // A local clock more than five minutes away from the server stops the load on the
            // system time error screen before any user data is fetched.
            if (skewMinutes > 5.0)
            {
                CurrentScreen = AuthScreen.SystemTimeError;
                return;
            }
        }

        // Subscription fields and access flags are reset first, so old values never show during
        // the fetch, and AI Quiz shows its waiting message while access is unresolved.
        SubscriptionPlanName = string.Empty;
        SubscriptionSince = "—";
        SubscriptionEndDate = "—";
        SubscriptionRemainingDays = string.Empty;
        SubscriptionStatus = string.Empty;
        _rawSubscriptionEndDate = string.Empty;
        _hasResolvedSubscriptionAccess = false;
        _hasPremiumAccess = false;
        RaisePropertyChanged(nameof(HasActivePremiumSubscription));

        var profile = await _dashboardApiClient.GetStudentProfileAsync();
        if (profile is not null)
        {
            ProfileName = NormalizeDashboardProfileName(
                !string.IsNullOrWhiteSpace(profile.FullName) ? profile.FullName : profile.ProfileName);
            ProfileSubtitle = BuildProfileSubtitle(profile.StandardName, profile.BoardName);
            if (!string.IsNullOrWhiteSpace(profile.SchoolName))
                ProfileSchoolName = profile.SchoolName;

            // Resolve canonical profile ID used for the subscription API.
            _currentProfileId = FirstNonEmpty(profile.ProfileId, profile.StudentId);
            _currentProfileMediumId = profile.MediumId;
            _currentProfileStandardName = profile.StandardName;
            _currentProfileMediumName = profile.MediumName;
            _currentProfileBoardName = profile.BoardName;
        }

        SubscriptionDto? subscription = null;
        _subscriptionFetchDiagnostic = null;
        try
        {
            subscription = await _dashboardApiClient.GetSubscriptionAsync(_currentProfileId);
        }
        catch (Exception ex)
        {
            // A failed subscription fetch is recorded for diagnostics and then treated the same as
            // having no subscription, so premium access ends up false.
            _subscriptionFetchDiagnostic = ex.Message;
            System.Diagnostics.Trace.TraceError("[Subscription] LoadDashboard fetch failed: {0}", ex);
        }

        if (subscription is not null)
        {
            var planName = FirstNonEmpty(subscription.PlanName, subscription.SubscriptionName);
            SubscriptionPlanName = !string.IsNullOrWhiteSpace(planName) ? planName : string.Empty;

            // A typed UTC date wins over the raw string, and a dash is shown when neither is
            // present.
            if (subscription.StartDateUtc.HasValue)
                SubscriptionSince = FormatSubscriptionDate(subscription.StartDateUtc.Value);
            else if (!string.IsNullOrWhiteSpace(subscription.StartDate))
                SubscriptionSince = FormatSubscriptionDate(subscription.StartDate!);
            else
                SubscriptionSince = "—";

            // The raw end date is kept apart from the formatted one, using the expiry date when
            // the end date is empty.
            _rawSubscriptionEndDate = FirstNonEmpty(subscription.EndDate, subscription.ExpiryDate);
            if (subscription.EndDateUtc.HasValue)
                SubscriptionEndDate = FormatSubscriptionDate(subscription.EndDateUtc.Value);
            else if (!string.IsNullOrWhiteSpace(_rawSubscriptionEndDate))
                SubscriptionEndDate = FormatSubscriptionDate(_rawSubscriptionEndDate!);
            else
                SubscriptionEndDate = "—";

            var days = FirstNonEmpty(subscription.RemainingDays, subscription.DaysRemaining);
            SubscriptionRemainingDays = !string.IsNullOrWhiteSpace(days) ? days : string.Empty;

            var status = FirstNonEmpty(subscription.SubscriptionStatus, subscription.Status);
            SubscriptionStatus = !string.IsNullOrWhiteSpace(status) ? CapitalizeFirst(status) : string.Empty;

            _hasPremiumAccess = _subscriptionAccessService.ResolvePremiumAccess(subscription);
        }
        else
        {
            _hasPremiumAccess = false;
        }

        RaisePropertyChanged(nameof(HasActivePremiumSubscription));
        // Access becomes resolved only after the premium flag is final, so AI Quiz never acts on a
        // half-loaded result. The refresh timer starts at that point.
        _hasResolvedSubscriptionAccess = true;
        StartSubscriptionRefreshTimer();

        if (!_hasPremiumAccess)
        {
            try
            {
                var trial = await _dashboardApiClient.GetFreeTrialDaysAsync();
                if (trial is not null)
                {
                    var days = FirstNonEmpty(trial.FreeTrialDays, trial.RemainingDays, trial.TrialDays, trial.DaysRemaining);
                    // A missing trial value or "0" shows the ended message. "1" gives "day" and
                    // any other count gives "days", so "3" reads as "Free trial: 3 days
                    // remaining".
                    if (!string.IsNullOrWhiteSpace(days) && days != "0")
                    {
                        FreeTrialText = $"Free trial: {days} day{(days == "1" ? "" : "s")} remaining";
                        IsFreeTrialBannerVisible = true;
                    }
                    else
                    {
                        FreeTrialText = "Your free trial has ended. Subscribe to continue learning.";
                        IsFreeTrialBannerVisible = true;
                    }
                }
            }
            catch { }
        }
        else
        {
            IsFreeTrialBannerVisible = false;
            FreeTrialText = string.Empty;
        }

        var stats = await _dashboardApiClient.GetStudentStatsAsync();
        if (stats is not null)
        {
            ReplaceItems(MetricCards, new[]
            {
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
                }
            });
        }

        // Progress cards take their icon from the subject name. SubjectIconUrl is only read to log
        // subjects that arrived without one.
        var completed = await _dashboardApiClient.GetCompletedCountsAsync();
        if (completed is not null && completed.Count > 0)
        {
            var missingIconSubjects = completed
                .Where(c => string.IsNullOrWhiteSpace(c.SubjectIconUrl))
                .Select(c => SafeText(c.SubjectName, c.SubjectId))
                .ToList();
            if (missingIconSubjects.Count > 0)
            {
                QuameTec.Infrastructure.Offline.Pairing.PairingDiagnosticsLog.Log(
                    $"GetCompletedCountsAsync: server returned no image_url for {missingIconSubjects.Count} of {completed.Count} subject(s): {string.Join(", ", missingIconSubjects)}");
            }

            // Missing values show as 0, so a progress of "45" shows "45%" and an empty total shows
            // "of 0 lessons completed".
            ReplaceItems(LessonProgressItems, completed.Select(item => new LessonProgressCardViewModel
            {
                Subject = SafeText(item.SubjectName, "Subject"),
                ProgressText = SafeText(item.ProgressPercent, "0") + "%",
                CompletedText = SafeText(item.CompletedCount, "0") + " of " + SafeText(item.TotalCount, "0") + " lessons completed",
                ProgressValue = ParseDouble(item.ProgressPercent),
                IconUrl = SubjectIconImagePath(item.SubjectName)
            }));
        }
    }
}
